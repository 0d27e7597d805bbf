using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using System.Net.Sockets;
using System.Net;
using TaldaZa.Animation;

namespace ChessClub
{
	/// <summary>
	/// A TCP socket connection that obeys the strict lifecycle necessary for Windows Phone.
	/// </summary>
	public class NetStream : GameComponent
	{
		// -- how long a connection can survive without communication
		public const Int32 DisconnectTimeout = 300;

		// -- the size of the network receive packet
		protected Byte[] _receiveBuffer = new Byte[1024];

		// -- packets that haven't been sent yet
		protected Queue<Byte[]> _outbound = new Queue<Byte[]> ();

		// -- packets received from the server;
		// ... note that gui has to dequeue them because it knows line separation, it's not our job.
		protected Queue<Byte[]> _inbound = new Queue<Byte[]> ();

		// -- internal socket, null if disconnected
		protected Socket _socket;

		// -- internal server when connected
		protected string _server;
		
		// -- internal network states
		protected Boolean _receiveOutstanding;

		// -- thread protection; used wherever read cannot be protected on a data structure
		protected object _lock = new object ();

		/**************************************************** public readonly */

		public NetStreamState State { get; protected set; }

		/***************************************************** public settable */

		/// <summary>
		/// If set to true, attempt to maintain a connection.  If the server changes, automatically
		/// reconnect.
		/// </summary>
		public Boolean Connect { get; set; }

		/// <summary>
		/// Combined host:port, without a protocol.
		/// </summary>
		public String Server { get; set; }

		/***************************************************** public settable */

		public TimeSpan ExpectSendDelay = TimeSpan.FromMilliseconds (3000);
		public TimeSpan ExpectReceiveDelay = TimeSpan.FromMilliseconds (3000);
		/// <summary>
		/// Time since the last successful receive. It grows by each Update's elapsed game time and
		/// drops to zero in onDataReceived.
		/// </summary>
		public TimeSpan LagSince { get; private set; }

		/************************************************* public constructor */

		public NetStream (Game game) : base (game)
		{
			State = NetStreamState.Disconnected;
			Connect = false;
			Server = null;

			// -- make sure we'll be called
			game.Components.Add (this);
		}

		/********************************************************** public api */

		public void Send (Byte [] data)
		{
			// -- no packets get sent until we're connected
			if (Connect)
			{
				// -- thread protection:
				// queuing uses the same lock as receiving, so that no other thread sees the update while this one
				// ... is editing the queue
				lock (_lock)
				{
					// Packets queued while still connecting wait here until connected, but a
					// disconnect clears them. A Send while Connect is false is dropped, not kept.
					_outbound.Enqueue (data);
				}
			}
		}

		/// <summary>
		/// Returns one received chunk, or null when none is waiting. A chunk is whatever one
		/// receive delivered, not necessarily one line.
		/// </summary>
		public Byte [] Receive ()
		{
			// -- impl: see Send for thread change protection details
			Byte [] result = null;

			lock (_lock)
			{
				if (_inbound.Count > 0)
				{
					result = _inbound.Dequeue ();
				}
			}

			return result;
		}

		public override void Update (GameTime gameTime)
		{
			// -- process socket updates in order
			lock (_lock)
			{
				LagSince += gameTime.ElapsedGameTime;

				// -- maintain the connection across server changes, until connection is no longer desired
				if (Connect)
				{
					// -- begin a connection if the server is different
					if (Server != _server || State == NetStreamState.Disconnected)
					{
						// While Connect holds, this branch runs on every Update that finds the
						// state Disconnected. A failed connect is therefore tried again on the
						// next frame.
						State = NetStreamState.Connecting;

						// -- discard any old sockets, just to make sure they're buried properly
						if (_socket != null)
						{
							_socket.Dispose ();
						}

						// -- a receive outstanding on the old socket will never complete for the new one
						_receiveOutstanding = false;

						// -- create a new socket and callback
						try
						{
							SocketAsyncEventArgs args = new SocketAsyncEventArgs();
							// Server is "host:port". A null Server throws here, is written off by
							// the catch, and is retried next Update. No colon, or a port that
							// doesn't parse, gives port 23.
							args.RemoteEndPoint = new DnsEndPoint (serverToHost (Server), serverToPort (Server), AddressFamily.InterNetwork);
							args.Completed += new EventHandler<SocketAsyncEventArgs> (onConnected);
							debug ("> connecting to server=" + Server, null);

							// _server is recorded before connecting. The next Update then sees no
							// server change and doesn't start over while this connect is pending.
							_server = Server;
							_socket = new Socket (args.RemoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
							// A false return means the operation finished synchronously and
							// Completed will not be raised, so the handler is called directly. The
							// lock is re-entrant, so calling the handler while holding it is
							// allowed.
							if (!_socket.ConnectAsync (args)) onConnected (_socket, args);
						}
						// -- if there was an exception at any stage of building the connection, write off this connection
						catch 
						{
							disconnect ();
						}
					}
				}
				// -- close the connection if it is no longer desired
				else
				{
					if (State != NetStreamState.Disconnected)
					{
						debug ("> disconnecting", null);
						disconnect ();
					}
				}

				// -- send and receive over existing connection
				if (State == NetStreamState.Connected)
				{
					// -- send any pending packets
					while (_outbound.Count != 0)
					{
						// Each packet gets its own event args, so several sends may be in flight
						// at once. A send that fails at once disconnects, which clears _outbound
						// and ends this loop.
						Byte [] data = _outbound.Dequeue ();
						SocketAsyncEventArgs args = new SocketAsyncEventArgs ();
						args.SetBuffer (data, 0, data.Length);
						args.Completed += new EventHandler<SocketAsyncEventArgs> (onDataSent);
						// Same synchronous-completion rule as the connect.
						if (!_socket.SendAsync (args)) onDataSent (_socket, args);
					}

					// -- only one receive task should be outstanding at a time, it's assumed that chunks will always be a
					// LF ending complete section of text, and the ChessServer will buffer all assembly if that were not the
					// case; a send that failed at once has disconnected
					if (!_receiveOutstanding && State == NetStreamState.Connected)
					{
						_receiveOutstanding = true;
						SocketAsyncEventArgs args = new SocketAsyncEventArgs ();
						// All receives share one buffer, which is why only one may be outstanding.
						// onDataReceived copies out of it before the next receive reuses it.
						args.SetBuffer (_receiveBuffer, 0, _receiveBuffer.Length);
						args.Completed += new EventHandler<SocketAsyncEventArgs> (onDataReceived);
						if (!_socket.ReceiveAsync (args)) onDataReceived (_socket, args);
					}
				}
			}
		}

		/******************************************* private async completions */

		void onConnected (object sender, SocketAsyncEventArgs e)
		{
			lock (_lock)
			{
				// -- a connect begun for an earlier socket (the server changed meanwhile) says nothing about this one
				if (sender != _socket) return;
				// -- reject the connection if the socket did not say it completed successfully
				if (e.SocketError != SocketError.Success)
				{
					debug ("> connect failed: " + e.SocketError, null);
					// Failure leaves the state Disconnected, so the next Update tries again while
					// Connect holds.
					disconnect ();
				}
				else
				{
					State = NetStreamState.Connected;
					debug ("> connected", null);
				}
			}
		}

		void onDataSent (object sender, SocketAsyncEventArgs e)
		{
			lock (_lock)
			{
				// -- perform sanity check that we got this event from the right socket
				if (sender != _socket)
				{
					debug ("> send-completion from weird socket; ignoring", null);
				}

				// -- disconnect on failure
				else if (e.SocketError != SocketError.Success)
				{
					debug ("> send failed", null);
					disconnect ();
				}
			}
		}

		void onDataReceived (object sender, SocketAsyncEventArgs e)
		{
			lock (_lock)
			{
				// -- perform sanity check that we got this event from the right socket
				if (sender != _socket)
				{
					debug ("> receive from weird socket; ignoring", null);
				}

				// -- disconnect on failure, or when the server has closed the connection (a receive of no bytes)
				else if (e.SocketError != SocketError.Success || e.BytesTransferred == 0)
				{
					debug ("> receive failed", null);
					// The next Update reconnects if Connect is still set.
					disconnect ();
				}

				// -- good case further down
				else
				{
					// -- a successful receive resets the lag counter
					LagSince = TimeSpan.Zero;

					// -- start new receive task
					_receiveOutstanding = false;

					// -- queue received data (a receive of no bytes has disconnected above)
					Byte [] copy = new Byte [e.BytesTransferred];
					Array.Copy (e.Buffer, copy, e.BytesTransferred);
					debug ("> received ", copy);
					_inbound.Enqueue (copy);
				}
			}
		}

		/**************************************************** private routines */

		protected void disconnect ()
		{
			State = NetStreamState.Disconnected;
			// Unread inbound chunks and unsent packets are discarded as well, so nothing carries
			// over to the next connection.
			_inbound.Clear ();
			_outbound.Clear ();
			_receiveOutstanding = false;
			if (_socket != null) _socket.Dispose ();
			_socket = null;
		}

		/********************************************* private string helpers */
		
		public void debug (String text, Byte [] data)
		{
		}

		public void debug (String text)
		{
			debug (text, null);
		}

		protected string serverToHost (string server)
		{
			int colon;

			if ((colon = server.IndexOf (':')) != -1)
			{
				return server.Substring (0, colon);
			}
			else
			{
				return server;
			}
		}

		protected int serverToPort (string server)
		{
			try
			{
				int colon;
				
				if ((colon = server.IndexOf (':')) != -1)
				{
					return Int32.Parse (server.Substring (colon + 1));
				}
			}
			catch
			{

			}

			// Default port when Server has no colon or its port part doesn't parse.
			return 23;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Text;

namespace ChessClub
{
	/// <summary>
	/// This class interprets FICS's protocol, splitting the data received from the
	/// server into lines, and handing each line to the FicsCommand that reads it.
	/// </summary>
	public class FicsCracker
	{
		/// <summary>
		/// The game server which owns this cracker.
		/// </summary>
		public FicsServer FicsServer;

		/// <summary>
		/// A Q contains the lines received while logging in; FicsServer.OnReceive reads them.
		/// </summary>
		public Queue<String> Received = new Queue<String>();

		/// <summary>
		/// True between the finger's ratings header and the first line after its ratings.
		/// </summary>
		public bool IsReadingFinger;

		/// <summary>
		/// We use this string as delimiters for lines.
		/// </summary>
		protected Char[] CRLF = new Char[] { '\r', '\n' };

		/// <summary>
		/// We use this object to help us convert byte buffers into strings.
		/// </summary>
		protected UTF8Encoding _encoding = new UTF8Encoding();

		/// <summary>
		/// The text of a line whose end has not arrived yet.
		/// </summary>
		protected String _partial = "";

		/// <summary>
		/// The move history being collected after a "moves N" command, or null.
		/// </summary>
		protected List<ChessGameEvent> _moveList;
		protected int _moveListGameID;
		protected bool _moveListFailed;

		public FicsCracker(FicsServer server)
		{
			this.FicsServer = server;
		}

		/// <summary>
		/// This function is used to reset our state, e.g. if we have
		/// reconnected to the server and we want to start over.
		/// </summary>
		public void Clear()
		{
			this.Received.Clear();
			_partial = "";
			_moveList = null;
			IsReadingFinger = false;
		}

		public void PurgeRatings()
		{
			if (!IsReadingFinger)
			{
				FicsServer.Ratings = null;
			}
		}

		/// <summary>
		/// The lines of the move history that follow will be collected and reported for this game.
		/// </summary>
		public void ExpectMoveList(int gameID)
		{
			_moveList = new List<ChessGameEvent>();
			_moveListGameID = gameID;
			_moveListFailed = false;
		}

		/// <summary>
		/// To pump this object, take whatever the socket has received and split it into lines.
		/// A prompt ("login: ", "password: ", "fics% ") ends without a newline, so text left at
		/// the end that ends like a prompt is a line too; any other text waits for the rest of its line.
		/// </summary>
		/// <param name="stream">the stream from which we pull the raw data</param>
		public void Update(NetStream stream)
		{
			Byte[] data;

			while ((data = stream.Receive()) != null)
			{
				String allText = _partial + _encoding.GetString(data);

				int begin = 0;
				int end = 0;

				while ((end = allText.IndexOfAny(CRLF, begin)) != -1)
				{
					if (end != begin)
					{
						processLine(allText.Substring(begin, end - begin));
					}

					begin = end + 1;
				}

				_partial = allText.Substring(begin);

				if (_partial.EndsWith(": ") || _partial.EndsWith("% "))
				{
					processLine(_partial);
					_partial = "";
				}
			}
		}

		/// <summary>
		/// Lines received while logging in go to the Received Q; afterwards each line goes
		/// to the FicsCommand Is*/Process* pair that reads it.
		/// </summary>
		protected void processLine(String text)
		{
			if (FicsServer.Status != Server.LoginStatus.Ready)
			{
				this.Received.Enqueue(text);
				return;
			}

			try
			{
				FicsCommand command = new FicsCommand(FicsServer, text);

				if (_moveList != null)
				{
					if (command.IsMoveHistory())
					{
						if (!_moveListFailed && !command.ProcessMoveHistory(_moveList))
						{
							_moveListFailed = true;
						}
						return;
					}
					if (text.TrimStart().StartsWith("{"))
					{
						List<ChessGameEvent> moveList = _moveList;
						_moveList = null;
						if (!_moveListFailed)
						{
							FicsServer.OnEventMoveList(_moveListGameID, new ChessBoard(), moveList);
						}
						return;
					}
				}

				if (IsReadingFinger)
				{
					if (command.IsFingerData())
					{
						command.AppendRating();
						return;
					}
					IsReadingFinger = false;
					command.EndRatings();
				}

				if (command.IsStyle12())
				{
					command.ProcessStyle12();
				}
				else if (command.IsGameAnnounce())
				{
					command.ProcessGameAnnounce();
				}
				else if (command.IsNewGameAnnounce())
				{
					command.ProcessNewGameAnnounce();
				}
				else if (Misc.LineBegins(text, "{Game "))
				{
					command.ProcessGameEnd();
				}
				else if (command.IsKibitz())
				{
					command.ProcessKibitz();
				}
				else if (command.IsTell())
				{
					command.ProcessTell();
				}
				else if (command.IsOffer())
				{
					command.ProcessOffer();
				}
				else if (command.IsFingerStart())
				{
					IsReadingFinger = true;
					command.StartRatings();
				}
			}
			catch (Exception)
			{
			}
		}
	}
}

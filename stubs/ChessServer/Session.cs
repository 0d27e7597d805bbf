using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ChessServer
{
	// Stand-in: a connection to the stand-in chess server, as far as its FICS and ICC protocols (freechess.org, chessclub.com) are alike.

	/// <summary>
	/// Accepts connections on a loopback port, each a session of the listener's protocol.
	/// </summary>
	public class Listener
	{
		public int Port;
		protected Club _club;
		protected TcpListener _listener;
		protected Func<Club, TcpClient, int, Session> _create;
		protected List<Session> _sessions = new List<Session>();
		protected int _count;

		public Listener(Club club, int port, Func<Club, TcpClient, int, Session> create)
		{
			_club = club;
			_create = create;
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
			new Thread(accept) { IsBackground = true }.Start();
		}

		void accept()
		{
			try
			{
				while (true)
				{
					Session session = _create(_club, _listener.AcceptTcpClient(), ++_count);
					lock (_sessions)
						_sessions.Add(session);
					new Thread(session.Run) { IsBackground = true }.Start();
				}
			}
			catch (Exception)
			{
			}
		}

		public void Stop()
		{
			_listener.Stop();
			lock (_sessions)
				foreach (Session session in _sessions)
					session.Disconnect();
		}
	}

	/// <summary>
	/// One connection: login, then commands, and the club's events written in the protocol's lines.
	/// </summary>
	public abstract class Session : Seat
	{
		protected Club _club;
		protected TcpClient _client;
		protected Stream _stream;
		protected int _number;
		protected object _out = new object();
		protected bool _atPrompt;
		protected string _state = "login";
		protected Account _account;
		// the log's name for the protocol ("fics", "icc") and its prompt
		protected string _protocol, _prompt;

		protected Session(Club club, TcpClient client, int number, string protocol, string prompt)
		{
			_club = club;
			_client = client;
			_stream = client.GetStream();
			_number = number;
			_protocol = protocol;
			_prompt = prompt;
		}

		public void Run()
		{
			try
			{
				greet();
				List<byte> bytes = new List<byte>();
				byte[] buffer = new byte[4096];
				int count;
				while ((count = _stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					bool plain = !decrypt(buffer, 0, count);
					for (int i = 0; i < count; i++)
					{
						if (buffer[i] != (byte)'\n')
						{
							bytes.Add(buffer[i]);
							continue;
						}
						received(bytes.ToArray());
						bytes.Clear();
						// a line can turn the client's encryption on for what follows it
						if (plain && decrypt(buffer, i + 1, count - i - 1))
							plain = false;
					}
				}
			}
			catch (Exception)
			{
			}
			if (User != null)
				_club.Leave(User);
			Disconnect();
		}

		// the banner and the first login question
		protected abstract void greet();

		// decrypts the bytes in place once the client encrypts; false while it does not
		protected virtual bool decrypt(byte[] buffer, int start, int count)
		{
			return false;
		}

		// one line from the client, without its '\n'
		protected abstract void received(byte[] bytes);

		/********************************************************** output */

		protected void raw(string text)
		{
			lock (_out)
			{
				try
				{
					byte[] data = encode(text);
					_stream.Write(data, 0, data.Length);
				}
				catch (Exception)
				{
				}
			}
		}

		// the bytes the client reads for the text
		protected virtual byte[] encode(string text)
		{
			return Encoding.UTF8.GetBytes(text);
		}

		protected void line(string text)
		{
			lock (_out)
			{
				_club.Write(_protocol + _number + " > " + text);
				raw((_atPrompt ? "\n" : "") + text + "\n");
				_atPrompt = false;
			}
		}

		protected void prompt()
		{
			lock (_out)
			{
				if (!_atPrompt && _state == "session")
				{
					raw(_prompt);
					_atPrompt = true;
				}
			}
		}

		public void Disconnect()
		{
			try
			{
				_client.Close();
			}
			catch (Exception)
			{
			}
		}

		/********************************************************** login */

		// the answer to "password: ": the session, or the protocol's refusal and the login question again
		protected void password(string text, params string[] refusal)
		{
			if (text == _account.Password)
				enter(_account.Name, _account);
			else
			{
				foreach (string refused in refusal)
					line(refused);
				_state = "login";
				raw("login: ");
			}
		}

		// the user enters the club under the name, with the protocol's welcome; the session begins
		protected abstract void enter(string name, Account account);

		/********************************************************** commands */

		protected void command(string text)
		{
			string word = text.Split(' ')[0];
			string rest = text.Substring(word.Length).Trim();
			string[] args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			string reply = null;
			switch (word.ToLower())
			{
			case "set":
				break;
			case "seek":
				reply = _club.SeekGame(User, number(args, 0, 5), number(args, 1, 0), args.Contains("r"));
				break;
			case "unseek":
				reply = _club.Unseek(User);
				break;
			case "match":
				reply = args.Length == 0 ? "Usage: match <name> [minutes increment] [r|u]" : _club.Match(User, args[0], number(args, 1, 5), number(args, 2, 0), args.Contains("r"));
				break;
			case "accept":
				reply = _club.Accept(User);
				break;
			case "decline":
				reply = _club.Decline(User);
				break;
			case "resign":
				reply = _club.Resign(User);
				break;
			case "flag":
				reply = _club.Flag(User);
				break;
			case "draw":
				reply = _club.MakeOffer(User, OfferKind.Draw, 0);
				break;
			case "abort":
				reply = _club.MakeOffer(User, OfferKind.Abort, 0);
				break;
			case "adjourn":
				reply = _club.MakeOffer(User, OfferKind.Adjourn, 0);
				break;
			case "takeback":
				reply = _club.MakeOffer(User, OfferKind.Takeback, number(args, 0, 1));
				break;
			case "unobserve":
				reply = _club.Unobserve(User);
				break;
			case "unfollow":
				reply = _club.Unfollow(User);
				break;
			case "unexamine":
				reply = _club.Unexamine(User);
				break;
			case "tell":
				reply = args.Length < 2 ? "Usage: tell <name> <text>" : _club.Tell(User, args[0], rest.Substring(args[0].Length).Trim());
				break;
			case "finger":
				finger(args.Length > 0 ? args[0] : User.Name);
				break;
			case "quit":
				line("Thank you for using the stand-in chess server.");
				Disconnect();
				break;
			default:
				reply = command(word, rest, args, text);
				break;
			}
			if (!string.IsNullOrEmpty(reply))
				line(reply);
		}

		// a command the protocol takes in its own way (or a move, or none): the reply, or null
		protected abstract string command(string word, string rest, string[] args, string text);

		protected static int number(string[] args, int index, int otherwise)
		{
			int value;
			return args.Length > index && int.TryParse(args[index], out value) ? value : otherwise;
		}

		protected static int rating(User user, string category)
		{
			return user == null || user.Account == null ? 0 : user.Account.RatingOf(category);
		}

		void finger(string name)
		{
			Account account = _club.Finger(name);
			if (account == null)
			{
				line(name + " has no account here, and no ratings.");
				return;
			}
			finger(account);
		}

		// the account's ratings in the lines the protocol's client reads
		protected abstract void finger(Account account);

		/********************************************************** the club's events */

		public override void Challenged(Challenge challenge)
		{
			line("Challenge: " + challenge.From.Name + " (" + rating(challenge.From, "blitz") + ") " + challenge.To.Name + " (" + rating(challenge.To, "blitz") + ") " + (challenge.Rated ? "rated" : "unrated") + " " + challenge.Minutes + " " + challenge.Increment + ".");
			line("You can \"accept\" or \"decline\", or \"match\" back with other terms.");
			prompt();
		}

		public override void Close()
		{
			line("**** Another login took this name; this connection is closed. ****");
			Disconnect();
		}
	}
}

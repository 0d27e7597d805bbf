/*
 * Serves one ICC-style connection. An optional timestamp handshake switches on decryption of input
 * and encryption of output. Login and password states come next, then commands run through the
 * club. The club's events go out as level-2 datagrams for each type the client enabled in
 * level2settings, and as plain lines otherwise. For a position, the per-game count of moves
 * already sent decides between a full move list, a single move and a takeback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ChessServer
{
	// Stand-in: the ICC protocol of the stand-in chess server (stands in for chessclub.com, and for WCL, which speaks it
	// too). Written from what the client reads: IccServer.OnReceive and IccTimestamp (login, timestamp handshake),
	// IccCracker (datagrams, the ping and board-follows characters, finger's rating lines) and IccDatagram (the fields
	// of each datagram). A plain terminal (nc) logs in without timestamp and level 2, and gets plain lines.

	/// <summary>
	/// One ICC connection: login, then commands, and the club's events as level-2 datagrams (or plain lines).
	/// </summary>
	public class IccSession : Session
	{
		const char Ping = '\x9C', EndOfBoard = '\x9D', BoardFollows = '\x9E';
		const byte AckPing = 0x9A, AckBoard = 0x9B;
		const int WhoAmI = 0, MyGameStarted = 15, MyGameResult = 16, StartedObserving = 18, OffersInMyGame = 21, Takeback = 22,
			Backward = 23, SendMoves = 24, MoveList = 25, KibitzDg = 26, PersonalTell = 31, ShoutDg = 32, Flip = 39, Msec = 56;
		static readonly Regex Stamp = new Regex("^[0-9]+ ");

		protected IccTimestampServer _timestamp;
		protected IccCipher _receive, _send;
		protected string _level2 = "";
		protected DateTime _lastPing;
		protected Dictionary<Game, int> _sent = new Dictionary<Game, int>();

		public IccSession(Club club, TcpClient client, int number) : base(club, client, number, "icc", "aics% ")
		{
		}

		protected override void greet()
		{
			line("Chess Club stand-in chess server, ICC protocol.");
			line("Log in with a name and password from the accounts file, or as \"guest\".");
			raw("login: ");
		}

		// the client encrypts what follows its Timestamp-Client line
		protected override bool decrypt(byte[] buffer, int start, int count)
		{
			if (_receive != null)
				_receive.Apply(buffer, start, count);
			return _receive != null;
		}

		/********************************************************** output */

		// ICC's command characters go as single bytes, the rest as UTF-8; encrypted once the timestamp is verified
		protected override byte[] encode(string text)
		{
			List<byte> data = new List<byte>();
			foreach (char c in text)
			{
				if (c >= '\x80' && c <= '\x9F')
					data.Add((byte)c);
				else
					data.AddRange(Encoding.UTF8.GetBytes(c.ToString()));
			}
			byte[] bytes = data.ToArray();
			if (_send != null)
				_send.Apply(bytes, 0, bytes.Length);
			return bytes;
		}

		bool level2(int type)
		{
			return type < _level2.Length && _level2[type] == '1';
		}

		void datagram(int type, string fields)
		{
			_club.Write("icc" + _number + " > DG " + type + " " + fields);
			raw("\x19(" + type + " " + fields + "\x19)");
		}

		static string quote(string text)
		{
			return "{" + text.Replace("}", ")") + "}";
		}

		void ping()
		{
			if (_send != null)
			{
				_lastPing = DateTime.Now;
				raw(Ping + DateTime.Now.Ticks.ToString() + "\n");
			}
		}

		/********************************************************** login */

		protected override void received(byte[] bytes)
		{
			if (bytes.Length > 0 && bytes[0] == AckPing)
			{
				long ticks;
				if (long.TryParse(Encoding.ASCII.GetString(bytes, 1, bytes.Length - 1).Trim(), out ticks))
					_club.Write("icc" + _number + " < ping answered in " + (DateTime.Now.Ticks - ticks) / TimeSpan.TicksPerMillisecond + " ms");
				return;
			}
			if (bytes.Length > 0 && bytes[0] == AckBoard)
			{
				_club.Write("icc" + _number + " < board acknowledged");
				return;
			}
			string text = Encoding.UTF8.GetString(bytes).TrimEnd('\r');
			_club.Write("icc" + _number + " < " + text);
			if (_send != null)
				text = Stamp.Replace(text, "");
			string trimmed = text.Trim();
			if (_timestamp != null && _send == null)
			{
				// the first encrypted line: the client's verify
				if (!trimmed.StartsWith("Quenby was here"))
				{
					Disconnect();
					return;
				}
				_send = _timestamp.Send;
				raw("Quenby was here\n");
			}
			else if (_state == "login")
			{
				if (trimmed.StartsWith("Timestamp-Client "))
				{
					_timestamp = IccTimestampServer.Answer(trimmed);
					if (_timestamp == null)
						line("Timestamp: this client key is not known here.");
					else
					{
						raw("Timestamp-Server " + _timestamp.ServerKey + "\n");
						_receive = _timestamp.Receive;
					}
				}
				else if (trimmed.StartsWith("level2settings="))
					_level2 = trimmed.Substring(15);
				else if (trimmed.ToLower() == "guest")
					enter(_club.NewGuestName(), null);
				else if (trimmed != "")
				{
					_account = _club.Finger(trimmed.Split(' ')[0]);
					if (_account == null)
					{
						line("\"" + trimmed + "\" is not a registered name.");
						raw("login: ");
					}
					else
					{
						_state = "password";
						raw("password: ");
					}
				}
			}
			else if (_state == "password")
				password(text, "Invalid password.");
			else if (trimmed != "")
			{
				command(trimmed);
				if (DateTime.Now - _lastPing > TimeSpan.FromSeconds(10))
					ping();
				prompt();
			}
		}

		protected override void enter(string name, Account account)
		{
			_club.Enter(name, account, this);
			// The titles field is always sent empty, where ICC fills in the user's titles.
			if (level2(WhoAmI))
				datagram(WhoAmI, User.Name + " {}");
			line("**** Starting ICC session as " + User.Name + " ****");
			_state = "session";
			ping();
			prompt();
		}

		/********************************************************** commands */

		protected override string command(string word, string rest, string[] args, string text)
		{
			string reply = null;
			Game game;
			switch (word.ToLower())
			{
			case "observe":
				lock (_club)
				{
					User player = args.Length > 0 ? _club.Find(args[0]) : null;
					game = player != null ? _club.CurrentGame(player) : null;
					reply = _club.Observe(User, game != null ? game.Id : number(args, 0, 0));
				}
				break;
			case "follow":
				// *bullet, *blitz, *standard: the club's lightning, blitz and standard games
				reply = args.Length == 0 ? "Usage: follow <name> or *bullet, *blitz, *standard" : _club.Follow(User, args[0].StartsWith("*") ? "/" + (args[0] == "*bullet" ? 'l' : args[0][1]) : args[0]);
				break;
			case "kibitz":
			case "whisper":
			case "xkibitz":
			case "xwhisper":
				// xkibitz and xwhisper name the game; ICC sends your own kibitz back to you
				game = word.StartsWith("x") ? _club.FindGame(number(args, 0, 0)) : _club.CurrentGame(User);
				rest = word.StartsWith("x") && args.Length > 0 ? rest.Substring(args[0].Length).Trim() : rest;
				reply = _club.Kibitz(User, game, rest, word.EndsWith("whisper"));
				if (reply == null)
					Text(word.EndsWith("whisper") ? TextKind.Whisper : TextKind.Kibitz, User, game, rest);
				break;
			case "say":
				reply = _club.Say(User, rest);
				if (reply == null)
					Text(TextKind.Say, User, User.Playing, rest);
				break;
			case "shout":
				lock (_club)
					foreach (User user in _club.Users)
						if (user.Seat is IccSession)
							((IccSession)user.Seat).shouted(User, rest);
				break;
			default:
				reply = User.Playing != null || User.Examining != null ? _club.MakeMove(User, text) : word + ": Command not found.";
				break;
			}
			return reply;
		}

		// the rating lines IccCracker.PullFinger reads, under the header IccServer looks for; ICC calls lightning bullet
		protected override void finger(Account account)
		{
			line("Statistics for " + account.Name + ":");
			line("                  rating [need]  win  loss  draw  disc   best");
			// The disconnection column is always 0 here, where ICC counts each player's
			// disconnections.
			foreach (Rating r in account.Ratings)
				line(string.Format("{0,-16} {1,6}        {2,5} {3,5} {4,5} {5,5}  {6,5} ({7})", r.Category == "Lightning" ? "Bullet" : r.Category, r.Value, r.Win, r.Loss, r.Draw, 0, r.Best, r.BestDate));
		}

		void shouted(User from, string text)
		{
			if (level2(ShoutDg))
				datagram(ShoutDg, from.Name + " {} 0 " + quote(text));
			else
				line(from.Name + " shouts: " + text);
			prompt();
		}

		/********************************************************** the club's events */

		bool mine(Game game)
		{
			return game.White == User || game.Black == User || game.Examiners.Contains(User);
		}

		public override void GameStarted(Game game)
		{
			int type = mine(game) ? MyGameStarted : StartedObserving;
			string category = game.Examined ? "examined" : game.Category;
			if (level2(type))
			{
				_sent.Remove(game);
				datagram(type, game.Id + " " + game.WhiteName + " " + game.BlackName + " 0 " + category + " " + (game.Rated ? 1 : 0) + " " + game.Minutes + " " + game.Increment + " " +
					game.Minutes + " " + game.Increment + " " + (game.Examined ? 0 : 1) + " {} " + rating(game.White, category) + " " + rating(game.Black, category) + " 0 {} {} 0 0 0 0 0");
				if (game.Examined ? game.BlackName == User.Name : game.Black == User)
					datagram(Flip, game.Id + " 1");
			}
			else
				line((type == MyGameStarted ? "Creating game " : "You are now observing game ") + game.Id + ": " + game.WhiteName + " vs. " + game.BlackName + ", " + (game.Rated ? "rated " : "unrated ") + category + " " + game.Minutes + " " + game.Increment);
			prompt();
		}

		public override void Position(Game game)
		{
			if (!level2(MoveList))
			{
				plainPosition(game);
				return;
			}
			int sent;
			if (!_sent.TryGetValue(game, out sent))
				sent = -1;
			int count = game.Moves.Count;
			if (_send != null)
				raw(BoardFollows + "\n");
			if (sent == -1 || count > sent + 1)
			{
				StringBuilder sb = new StringBuilder(game.Id + " ");
				if (new string(game.Start.Squares) == new string(Board.FromFen(Board.StartFen).Squares))
					sb.Append('*');
				else
					for (int rank = 7; rank >= 0; rank--)
						for (int file = 0; file < 8; file++)
							sb.Append(game.Start.Squares[rank * 8 + file] == '.' ? '-' : game.Start.Squares[rank * 8 + file]);
				for (int i = 0; i < count; i++)
					sb.Append(" {" + game.Sans[i] + " " + smith(game.Moves[i]) + "}");
				datagram(MoveList, sb.ToString());
			}
			else if (count == sent + 1)
				datagram(SendMoves, game.Id + " " + game.Sans[count - 1] + " " + smith(game.Moves[count - 1]) + " 0");
			else if (count < sent)
				datagram(game.Examined ? Backward : Takeback, game.Id + " " + (sent - count));
			_sent[game] = count;
			if (game.Timed)
			{
				// The last field, which says whether the clock is running, is always 0 here, where
				// ICC sends 1 while that clock runs.
				datagram(Msec, game.Id + " W " + Math.Max(0, game.ClockMs(true)) + " 0");
				datagram(Msec, game.Id + " B " + Math.Max(0, game.ClockMs(false)) + " 0");
			}
			if (_send != null)
				raw(EndOfBoard.ToString());
		}

		static string smith(Move move)
		{
			return Move.Square(move.From) + Move.Square(move.To) + (move.Promotion != '\0' ? char.ToUpper(move.Promotion).ToString() : "");
		}

		// for a plain terminal: the last move, the clocks and the board
		void plainPosition(Game game)
		{
			Func<bool, string> clock = white => { long s = Math.Max(0, game.ClockMs(white)) / 1000; return s / 60 + ":" + (s % 60).ToString("00"); };
			string last = game.Moves.Count == 0 ? "start" : (game.Moves.Count + 1) / 2 + (game.Moves.Count % 2 == 1 ? ". " : ". ... ") + game.Sans[game.Moves.Count - 1];
			line("Game " + game.Id + " (" + game.WhiteName + " vs. " + game.BlackName + "): " + last + (game.Timed ? "   clocks " + clock(true) + " - " + clock(false) : ""));
			for (int rank = 7; rank >= 0; rank--)
				line("  " + (rank + 1) + "  " + string.Join(" ", Enumerable.Range(0, 8).Select(file => game.Board.Squares[rank * 8 + file])));
			line("     a b c d e f g h   " + (game.Board.WhiteToMove ? "White" : "Black") + " to move");
			prompt();
		}

		public override void GameEnded(Game game)
		{
			if (level2(MyGameResult))
			{
				string reason = game.Reason, result = game.Result, code = result;
				if (reason.EndsWith("resigns"))
					code = "Res";
				else if (reason.EndsWith("checkmated"))
					code = "Mat";
				else if (reason.EndsWith("forfeits on time"))
					code = "Fla";
				else if (reason.Contains("ran out of time and"))
					code = "TM";
				else if (reason.Contains("stalemate"))
					code = "Sta";
				else if (reason.Contains("mating material"))
					code = "NM";
				else if (reason.Contains("disconnection"))
					code = result == "0-1" ? "wq" : "bq";
				else if (reason.Contains("aborted"))
				{
					code = "Agr";
					result = "aborted";
				}
				else if (reason.Contains("adjourned"))
					code = "Adj";
				else if (reason.Contains("agreement"))
					code = "Agr";
				datagram(MyGameResult, game.Id + " " + (game.Examined ? 0 : 1) + " " + code + " " + result + " " + quote(reason));
			}
			else
				line("{Game " + game.Id + " (" + game.WhiteName + " vs. " + game.BlackName + ") " + game.Reason + "} " + game.Result);
			_sent.Remove(game);
			prompt();
		}

		public override void Offered(Game game, User from, OfferKind kind, int count)
		{
			if (level2(OffersInMyGame))
			{
				Func<OfferKind, bool, string> has = (k, white) => game.Offers.Any(o => o.Kind == k && (o.From == game.White) == white) ? "1" : "0";
				Func<bool, int> takeback = white => game.Offers.Where(o => o.Kind == OfferKind.Takeback && (o.From == game.White) == white).Select(o => o.Count).DefaultIfEmpty(0).Max();
				datagram(OffersInMyGame, game.Id + " " + has(OfferKind.Draw, true) + " " + has(OfferKind.Draw, false) + " " + has(OfferKind.Adjourn, true) + " " + has(OfferKind.Adjourn, false) + " " +
					has(OfferKind.Abort, true) + " " + has(OfferKind.Abort, false) + " " + takeback(true) + " " + takeback(false));
			}
			else if (kind == OfferKind.Takeback)
				line(from.Name + " would like to take back " + count + " half move(s); \"accept\" or \"decline\".");
			else
				line(from.Name + " offers to " + kind.ToString().ToLower() + " the game; type \"" + kind.ToString().ToLower() + "\" to accept.");
			prompt();
		}

		public override void Text(TextKind kind, User from, Game game, string text)
		{
			if ((kind == TextKind.Kibitz || kind == TextKind.Whisper) && level2(KibitzDg))
				datagram(KibitzDg, game.Id + " " + from.Name + " {} 0 " + quote(text));
			else if ((kind == TextKind.Say || kind == TextKind.Tell) && level2(PersonalTell))
				datagram(PersonalTell, from.Name + " {} " + quote(text) + (kind == TextKind.Tell ? " 4" : " 0"));
			else if (kind == TextKind.Kibitz || kind == TextKind.Whisper)
				line(from.Name + "[" + game.Id + "] " + (kind == TextKind.Kibitz ? "kibitzes: " : "whispers: ") + text);
			else
				line(from.Name + (kind == TextKind.Say ? " says: " : " tells you: ") + text);
			prompt();
		}
	}
}

/*
 * Serves one FICS-style connection. It decodes each input line, whether timeseal-framed or plain,
 * and walks a login state machine through login, guest or password, then session. In session it
 * sends commands to the club and writes the club's game, offer and chat events back as FICS text
 * lines and style-12 boards.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ChessServer
{
	// Stand-in: the FICS line protocol of the stand-in chess server (stands in for freechess.org). Written from what the
	// client reads: FicsServer.OnReceive (login), FicsCommand (style 12, game lines, offers, chat, finger) and
	// TimesealEncryptor (lines the client encodes, decoded here); a plain terminal (nc) needs no timeseal.

	/// <summary>
	/// One FICS connection: login, then commands, and the club's events written as FICS lines.
	/// </summary>
	public class FicsSession : Session
	{
		// TimesealEncryptor.Key: the client encodes with it, so the server decodes with it
		protected static readonly byte[] TimesealKey = Encoding.ASCII.GetBytes("TIMESEAL_KEY_PLACEHOLDER");
		protected static readonly Regex MoveLike = new Regex(@"^([a-h][1-8][-x]?[a-h][1-8](=?[qrbnQRBN])?|[KQRBN]?[a-h]?[1-8]?x?[a-h][1-8](=?[QRBN])?[+#]?|[oO0]-[oO0](-[oO0])?[+#]?)$");

		protected string _name;

		public FicsSession(Club club, TcpClient client, int number) : base(club, client, number, "fics", "fics% ")
		{
		}

		protected override void greet()
		{
			line("Chess Club stand-in chess server, FICS protocol.");
			line("Log in as \"guest\", or with a name and password from the accounts file.");
			raw("\nlogin: ");
		}

		protected override void received(byte[] bytes)
		{
			string text = decode(bytes);
			_club.Write("fics" + _number + " < " + text);
			received(text);
		}

		// a timeseal line ends in 0x80; its bytes are un-keyed, its blocks of twelve unswapped, its timestamp cut off
		static string decode(byte[] data)
		{
			if (data.Length == 0 || data[data.Length - 1] != 0x80)
				return Encoding.UTF8.GetString(data).TrimEnd('\r');
			int length = data.Length - 1;
			byte[] plain = new byte[length];
			for (int i = 0; i < length; i++)
				plain[i] = (byte)(((byte)(data[i] + 32) ^ TimesealKey[i % TimesealKey.Length]) & 0x7F);
			for (int block = 0; block + 11 < length; block += 12)
			{
				swap(plain, block, block + 11);
				swap(plain, block + 2, block + 9);
				swap(plain, block + 4, block + 7);
			}
			int end = Array.IndexOf(plain, (byte)0x18);
			return Encoding.UTF8.GetString(plain, 0, end < 0 ? length : end);
		}

		static void swap(byte[] data, int a, int b)
		{
			byte t = data[a];
			data[a] = data[b];
			data[b] = t;
		}

		/********************************************************** login */

		void received(string text)
		{
			string trimmed = text.Trim();
			if (_state == "login")
			{
				if (trimmed.StartsWith("TIMESTAMP|") || trimmed == "")
				{
					if (trimmed == "")
						raw("login: ");
					return;
				}
				_name = trimmed.Split(' ')[0];
				_account = _club.Finger(_name);
				if (_name.ToLower() == "guest")
					offerGuest();
				else if (_account != null)
				{
					_state = "password";
					raw("password: ");
				}
				else
				{
					// An unregistered name is swapped for a freshly generated guest name here,
					// whereas FICS offers to let that same name enter as an unregistered player.
					line("\"" + _name + "\" is not a registered name.");
					offerGuest();
				}
			}
			else if (_state == "guest")
				enter(_name, null);
			else if (_state == "password")
				password(text, "", "**** Invalid password! ****");
			else if (trimmed != "")
			{
				command(trimmed);
				prompt();
			}
		}

		void offerGuest()
		{
			_name = _club.NewGuestName();
			_account = null;
			_state = "guest";
			line("Press return to enter the server as \"" + _name + "\":");
		}

		protected override void enter(string name, Account account)
		{
			_club.Enter(name, account, this);
			line("**** Starting FICS session as " + User.Name + " ****");
			_state = "session";
			prompt();
		}

		/********************************************************** commands */

		protected override string command(string word, string rest, string[] args, string text)
		{
			string reply = null;
			switch (word.ToLower())
			{
			case "sought":
				// Every seek line labels its category blitz and shows the blitz rating, whatever
				// the seek's time control, where FICS shows each seek's own type and matching
				// rating.
				foreach (Seek seek in _club.Sought())
					line(string.Format("{0,3} {1,4} {2,-17} {3,3} {4,3} {5} {6}", seek.Index, rating(seek.User, "blitz"), seek.User.Name, seek.Minutes, seek.Increment, seek.Rated ? "rated" : "unrated", "blitz"));
				break;
			case "play":
				reply = _club.Play(User, number(args, 0, 0));
				break;
			case "moves":
				moves(args.Length > 0 ? _club.FindGame(number(args, 0, 0)) : _club.CurrentGame(User));
				break;
			case "observe":
				reply = _club.Observe(User, number(args, 0, 0));
				break;
			case "follow":
				reply = args.Length == 0 ? "Usage: follow <name> or /l, /b, /s" : _club.Follow(User, args[0]);
				break;
			case "kibitz":
			case "whisper":
				reply = _club.Kibitz(User, _club.CurrentGame(User), rest, word == "whisper");
				break;
			case "xkibitz":
			case "xwhisper":
				reply = _club.Kibitz(User, _club.FindGame(number(args, 0, 0)), rest.Substring(args.Length > 0 ? args[0].Length : 0).Trim(), word == "xwhisper");
				break;
			case "say":
				reply = _club.Say(User, rest);
				break;
			default:
				if (MoveLike.IsMatch(text) && (User.Playing != null || User.Examining != null))
					reply = _club.MakeMove(User, text);
				else
					reply = word + ": Command not found.";
				break;
			}
			return reply;
		}

		static string tag(User user)
		{
			return user.Bot != null ? "(B)" : (user.Account != null ? "(M)" : "(U)");
		}

		protected override void finger(Account account)
		{
			line("Finger of " + account.Name + ":");
			line("");
			line("             rating     RD      win    loss    draw   total   best");
			// The RD column is always printed as 0.0 here, where FICS shows each player's own
			// rating deviation.
			foreach (Rating r in account.Ratings)
				line(string.Format("{0,-12} {1,6}  {2,7}  {3,6}  {4,6}  {5,6}  {6,6}  {7,5} {8}", r.Category, r.Value, "0.0", r.Win, r.Loss, r.Draw, r.Win + r.Loss + r.Draw, r.Best, r.BestDate));
			line("");
		}

		/********************************************************** game lines */

		string describe(Game game, bool plusForGuests)
		{
			string category = game.Examined ? "examined" : game.Category;
			Func<User, string, string> rated = (u, n) => n + " (" + (u != null && u.Account != null ? u.Account.RatingOf(category).ToString() : (plusForGuests ? "++++" : "0")) + ")";
			return rated(game.White, game.WhiteName) + " " + rated(game.Black, game.BlackName) + " " + (game.Rated ? "rated " : "unrated ") + category + " " + game.Minutes + " " + game.Increment;
		}

		public override void GameStarted(Game game)
		{
			if (game.White == User || game.Black == User)
				line("Creating: " + describe(game, true));
			else if (game.Examiners.Contains(User))
				line("You are now examining game " + game.Id + ".");
			else
				line("Game " + game.Id + ": " + describe(game, false));
			prompt();
		}

		public override void Position(Game game)
		{
			line(style12(game));
			prompt();
		}

		string style12(Game game)
		{
			Board b = game.Board;
			StringBuilder sb = new StringBuilder("<12>");
			for (int rank = 7; rank >= 0; rank--)
			{
				sb.Append(' ');
				for (int file = 0; file < 8; file++)
					sb.Append(b.Squares[rank * 8 + file] == '.' ? '-' : b.Squares[rank * 8 + file]);
			}
			int relation;
			if (game.Examined)
				relation = game.Examiners.Contains(User) ? 2 : -2;
			else if (game.White == User || game.Black == User)
				relation = b.WhiteToMove == (game.White == User) ? -1 : 1;
			else
				relation = 0;
			string verbose = "none", san = "none", time = "(0:00)";
			if (game.Moves.Count > 0)
			{
				Move move = game.Moves[game.Moves.Count - 1];
				Board before = game.Boards[game.Boards.Count - 2];
				char piece = char.ToUpper(before.Squares[move.From]);
				if (piece == 'K' && Math.Abs(move.To - move.From) == 2)
					verbose = move.To > move.From ? "o-o" : "o-o-o";
				else
					verbose = piece + "/" + Move.Square(move.From) + "-" + Move.Square(move.To) + (move.Promotion != '\0' ? "=" + char.ToUpper(move.Promotion) : "");
				san = game.Sans[game.Sans.Count - 1];
				int seconds = game.MoveSeconds[game.MoveSeconds.Count - 1];
				time = "(" + seconds / 60 + ":" + (seconds % 60).ToString("00") + ")";
			}
			bool flip = game.Examined ? game.BlackName == User.Name : game.Black == User;
			sb.AppendFormat(" {0} {1} {2} {3} {4} {5} {6}", b.WhiteToMove ? "W" : "B", b.EnPassantFile, b.WhiteShort ? 1 : 0, b.WhiteLong ? 1 : 0, b.BlackShort ? 1 : 0, b.BlackLong ? 1 : 0, b.Reversible);
			sb.AppendFormat(" {0} {1} {2} {3} {4} {5}", game.Id, game.WhiteName, game.BlackName, relation, game.Minutes, game.Increment);
			sb.AppendFormat(" {0} {1} {2} {3} {4}", strength(b, true), strength(b, false), Math.Max(0, game.ClockMs(true) / 1000), Math.Max(0, game.ClockMs(false) / 1000), b.MoveNumber);
			// The line stops after the flip field, whereas FICS style 12 goes on with a
			// clock-is-ticking flag and lag fields.
			sb.AppendFormat(" {0} {1} {2} {3}", verbose, time, san, flip ? 1 : 0);
			return sb.ToString();
		}

		static int strength(Board board, bool white)
		{
			return board.Squares.Where(p => p != '.' && Board.IsWhite(p) == white).Sum(p => "PNBRQK".IndexOf(char.ToUpper(p)) switch { 0 => 1, 1 => 3, 2 => 3, 3 => 5, 4 => 9, _ => 0 });
		}

		void moves(Game game)
		{
			if (game == null)
			{
				line("There is no such game.");
				return;
			}
			line("Movelist for game " + game.Id + ":");
			line("");
			line(game.WhiteName + " vs. " + game.BlackName + " --- " + game.Started.ToString("ddd MMM d, HH:mm yyyy"));
			line((game.Rated ? "Rated " : "Unrated ") + game.Category + " match, initial time: " + game.Minutes + " minutes, increment: " + game.Increment + " seconds.");
			line("");
			line("Move  " + game.WhiteName.PadRight(19) + game.BlackName);
			line("----  ----------------   ----------------");
			for (int i = 0; i < game.Sans.Count; i += 2)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(((i / 2 + game.Start.MoveNumber) + ".").PadLeft(4) + "  ");
				for (int j = i; j < i + 2 && j < game.Sans.Count; j++)
					sb.Append(game.Sans[j].PadRight(8) + ("(" + game.MoveSeconds[j] / 60 + ":" + (game.MoveSeconds[j] % 60).ToString("00") + ")").PadRight(11));
				line(sb.ToString().TrimEnd());
			}
			line("      {Still in progress} *");
		}

		public override void GameEnded(Game game)
		{
			line("{Game " + game.Id + " (" + game.WhiteName + " vs. " + game.BlackName + ") " + game.Reason + "} " + game.Result);
			prompt();
		}

		public override void Offered(Game game, User from, OfferKind kind, int count)
		{
			if (kind == OfferKind.Draw)
				line(from.Name + " offers you a draw.");
			else if (kind == OfferKind.Takeback)
				line(from.Name + " would like to take back " + count + " half move(s).");
			else
				line(from.Name + " would like to " + (kind == OfferKind.Abort ? "abort" : "adjourn") + " the game; type \"" + (kind == OfferKind.Abort ? "abort" : "adjourn") + "\" to accept.");
			prompt();
		}

		public override void Text(TextKind kind, User from, Game game, string text)
		{
			if (kind == TextKind.Kibitz || kind == TextKind.Whisper)
				line(from.Name + tag(from) + "[" + game.Id + "] " + (kind == TextKind.Kibitz ? "kibitzes: " : "whispers: ") + text);
			else
				line(from.Name + tag(from) + (kind == TextKind.Say ? " says: " : " tells you: ") + text);
			prompt();
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ChessServer
{
	// Stand-in: the game core of the stand-in chess server that stands in for FICS and ICC. It knows no protocol:
	// accounts, users, seeks and matches, games with clocks, offers and results, observing and following, chat,
	// finger ratings and the three bots. Each protocol front end (FicsSession, ...) gives every user a Seat.

	public class Rating
	{
		public string Category;
		public int Value, Win, Loss, Draw, Best;
		public string BestDate;
	}

	public class Account
	{
		public string Name;
		public string Password;
		public List<Rating> Ratings = new List<Rating>();

		public int RatingOf(string category)
		{
			Rating rating = Ratings.FirstOrDefault(r => r.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
			return rating == null ? 0 : rating.Value;
		}
	}

	public enum OfferKind { Draw, Abort, Adjourn, Takeback }
	public enum TextKind { Kibitz, Whisper, Say, Tell }

	/// <summary>
	/// What a protocol front end does for its user when something happens in the club.
	/// </summary>
	public abstract class Seat
	{
		public User User;
		// the user now plays, examines or observes the game
		public abstract void GameStarted(Game game);
		// the game's position changed: a move, a takeback, a set-up
		public abstract void Position(Game game);
		// the game is over: game.Result and game.Reason
		public abstract void GameEnded(Game game);
		public abstract void Offered(Game game, User from, OfferKind kind, int count);
		public abstract void Text(TextKind kind, User from, Game game, string text);
		public abstract void Challenged(Challenge challenge);
		// a plain notice for the user
		public abstract void Notice(string text);
		// another login took this name
		public abstract void Close();
	}

	public class User
	{
		public string Name;
		public Account Account;
		public Seat Seat;
		public Bot Bot;
		public Game Playing;
		public Game Examining;
		public List<Game> Observing = new List<Game>();
		public string Following;
		public User LastOpponent;

		public bool IsGuest { get { return Account == null && Bot == null; } }
	}

	public class Seek
	{
		public int Index;
		public User User;
		public int Minutes, Increment;
		public bool Rated;
	}

	public class Challenge
	{
		public User From, To;
		public int Minutes, Increment;
		public bool Rated;
	}

	public class Offer
	{
		public User From;
		public OfferKind Kind;
		public int Count;
	}

	public class Game
	{
		public int Id;
		public User White, Black;
		public string WhiteName, BlackName;
		public int Minutes, Increment;
		public bool Rated;
		public bool Examined;
		public Board Start;
		public List<Board> Boards = new List<Board>();
		public List<Move> Moves = new List<Move>();
		public List<string> Sans = new List<string>();
		public List<int> MoveSeconds = new List<int>();
		public long WhiteMs, BlackMs;
		public DateTime TurnStarted;
		public List<User> Observers = new List<User>();
		public List<User> Examiners = new List<User>();
		public List<Offer> Offers = new List<Offer>();
		public bool Over;
		public string Result, Reason;
		public DateTime Started = DateTime.Now;

		public Board Board { get { return Boards[Boards.Count - 1]; } }
		public bool Timed { get { return !Examined && (Minutes > 0 || Increment > 0); } }

		// lightning, blitz or standard, from the expected length of the game
		public string Category
		{
			get
			{
				int estimate = Minutes + Increment * 2 / 3;
				return estimate <= 3 ? "lightning" : (estimate < 15 ? "blitz" : "standard");
			}
		}

		// the clock of a side now, with the running turn taken off
		public long ClockMs(bool white)
		{
			long ms = white ? WhiteMs : BlackMs;
			if (Timed && !Over && Board.WhiteToMove == white)
				ms -= (long)(DateTime.Now - TurnStarted).TotalMilliseconds;
			return ms;
		}

		public User Opponent(User user)
		{
			return user == White ? Black : (user == Black ? White : null);
		}

		public IEnumerable<User> Everyone
		{
			get
			{
				List<User> all = new List<User>();
				foreach (User user in new[] { White, Black }.Concat(Examiners).Concat(Observers))
					if (user != null && !all.Contains(user))
						all.Add(user);
				return all;
			}
		}
	}

	public class Club
	{
		public Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
		public List<User> Users = new List<User>();
		public List<Game> Games = new List<Game>();
		public List<Seek> Seeks = new List<Seek>();
		public List<Challenge> Challenges = new List<Challenge>();
		public LectureBot LectureBot;
		public PuzzleBot PuzzleBot;
		public EndgameBot EndgameBot;
		public TextWriter Log;
		protected int _nextGameId = 1;
		protected int _nextSeekIndex = 1;
		protected Random _random = new Random();
		protected List<KeyValuePair<DateTime, Action>> _later = new List<KeyValuePair<DateTime, Action>>();
		protected Timer _timer;

		/// <summary>
		/// Reads accounts.txt, lecture.txt, puzzles.txt and endgames.txt from the data folder and starts the bots.
		/// </summary>
		public Club(string dataDir, int lectureStepMs, TextWriter log)
		{
			Log = log;
			foreach (string line in dataLines(Path.Combine(dataDir, "accounts.txt")))
			{
				string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				Account account = new Account { Name = words[0], Password = words[1] };
				foreach (string word in words.Skip(2))
				{
					string[] f = word.Split(':');
					account.Ratings.Add(new Rating { Category = f[0], Value = int.Parse(f[1]), Win = int.Parse(f[2]), Loss = int.Parse(f[3]), Draw = int.Parse(f[4]), Best = int.Parse(f[5]), BestDate = f[6] });
				}
				Accounts[account.Name] = account;
			}
			LectureBot = new LectureBot(this, dataLines(Path.Combine(dataDir, "lecture.txt")), lectureStepMs);
			PuzzleBot = new PuzzleBot(this, dataLines(Path.Combine(dataDir, "puzzles.txt")));
			EndgameBot = new EndgameBot(this, dataLines(Path.Combine(dataDir, "endgames.txt")));
			_timer = new Timer(tick, null, 100, 100);
		}

		static List<string> dataLines(string path)
		{
			return File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).ToList();
		}

		public void Stop()
		{
			_timer.Dispose();
		}

		public void Write(string text)
		{
			if (Log != null)
				lock (Log)
					Log.WriteLine(text);
		}

		/********************************************************** users */

		public User Find(string name)
		{
			return Users.FirstOrDefault(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
		}

		public string NewGuestName()
		{
			lock (this)
			{
				string name;
				do
					name = "Guest" + new string(Enumerable.Range(0, 4).Select(i => (char)('A' + _random.Next(26))).ToArray());
				while (Find(name) != null);
				return name;
			}
		}

		public User AddBot(string name, Bot bot)
		{
			User user = new User { Name = name, Bot = bot };
			Users.Add(user);
			return user;
		}

		/// <summary>
		/// A user enters with a seat; an earlier login of the same name is closed.
		/// </summary>
		public User Enter(string name, Account account, Seat seat)
		{
			lock (this)
			{
				User old = Find(name);
				if (old != null && old.Seat != null)
				{
					old.Seat.Close();
					leave(old);
				}
				User user = new User { Name = account != null ? account.Name : name, Account = account, Seat = seat };
				seat.User = user;
				Users.Add(user);
				Write("enter " + user.Name);
				return user;
			}
		}

		public void Leave(User user)
		{
			lock (this)
				leave(user);
		}

		void leave(User user)
		{
			if (!Users.Contains(user))
				return;
			Write("leave " + user.Name);
			if (user.Playing != null)
			{
				Game game = user.Playing;
				end(game, user == game.White ? "0-1" : "1-0", user.Name + " forfeits by disconnection");
			}
			unexamine(user);
			unobserve(user);
			Seeks.RemoveAll(s => s.User == user);
			Challenges.RemoveAll(c => c.From == user || c.To == user);
			Users.Remove(user);
		}

		public Account Finger(string name)
		{
			lock (this)
			{
				Account account;
				return Accounts.TryGetValue(name, out account) ? account : null;
			}
		}

		/********************************************************** seeks and matches */

		public string SeekGame(User user, int minutes, int increment, bool rated)
		{
			lock (this)
			{
				if (user.Playing != null)
					return "You are playing a game.";
				Seek other = Seeks.FirstOrDefault(s => s.User != user && s.Minutes == minutes && s.Increment == increment);
				if (other != null)
				{
					startGame(other.User, user, minutes, increment, other.Rated && rated);
					return null;
				}
				Seek seek = new Seek { Index = _nextSeekIndex++, User = user, Minutes = minutes, Increment = increment, Rated = rated };
				Seeks.Add(seek);
				Write("seek " + user.Name + " " + minutes + " " + increment);
				return "Your seek has been posted with index " + seek.Index + ".";
			}
		}

		public string Unseek(User user)
		{
			lock (this)
			{
				Seeks.RemoveAll(s => s.User == user);
				return "Your seeks have been removed.";
			}
		}

		public List<Seek> Sought()
		{
			lock (this)
				return new List<Seek>(Seeks);
		}

		public string Play(User user, int index)
		{
			lock (this)
			{
				Seek seek = Seeks.FirstOrDefault(s => s.Index == index && s.User != user);
				if (seek == null)
					return "That seek is not available.";
				if (user.Playing != null)
					return "You are playing a game.";
				startGame(seek.User, user, seek.Minutes, seek.Increment, seek.Rated);
				return null;
			}
		}

		public string Match(User user, string name, int minutes, int increment, bool rated)
		{
			lock (this)
			{
				User target = Find(name);
				if (target == null)
					return "No user named \"" + name + "\" is logged in.";
				if (target == user)
					return "You can't match yourself.";
				if (user.Playing != null)
					return "You are playing a game.";
				Challenge theirs = Challenges.FirstOrDefault(c => c.From == target && c.To == user && c.Minutes == minutes && c.Increment == increment);
				if (theirs != null)
				{
					startGame(target, user, minutes, increment, theirs.Rated && rated);
					return null;
				}
				Challenges.RemoveAll(c => c.From == user && c.To == target);
				Challenge challenge = new Challenge { From = user, To = target, Minutes = minutes, Increment = increment, Rated = rated };
				Challenges.Add(challenge);
				if (target.Seat != null)
					target.Seat.Challenged(challenge);
				return "Issuing a challenge to " + target.Name + ".";
			}
		}

		protected void startGame(User white, User black, int minutes, int increment, bool rated)
		{
			Game game = new Game { Id = _nextGameId++, White = white, Black = black, WhiteName = white.Name, BlackName = black.Name, Minutes = minutes, Increment = increment };
			game.Rated = rated && white.Account != null && black.Account != null;
			StartGame(game, Board.FromFen(Board.StartFen));
		}

		/// <summary>
		/// Starts a played game (White and Black set) or an examined one (Examiners set) from a position.
		/// </summary>
		public void StartGame(Game game, Board start)
		{
			if (game.Id == 0)
				game.Id = _nextGameId++;
			game.Start = start;
			game.Boards.Add(start);
			game.WhiteMs = game.BlackMs = game.Minutes * 60000L;
			game.TurnStarted = DateTime.Now;
			Games.Add(game);
			Write("game " + game.Id + " " + game.WhiteName + " vs. " + game.BlackName + (game.Examined ? " examined" : " " + game.Minutes + " " + game.Increment));
			foreach (User player in game.Everyone)
			{
				Seeks.RemoveAll(s => s.User == player);
				Challenges.RemoveAll(c => c.From == player || c.To == player);
				if (!game.Examined)
					player.Playing = game;
				else
					player.Examining = game;
				if (player.Seat != null)
				{
					player.Seat.GameStarted(game);
					player.Seat.Position(game);
				}
			}
			foreach (User follower in Users.ToList())
				if (follower.Following != null && follower.Observing.Count == 0 && follows(follower, game))
					observe(follower, game);
		}

		bool follows(User follower, Game game)
		{
			string f = follower.Following;
			if (f.StartsWith("/"))
				return !game.Examined && game.White.Bot == null && game.Black.Bot == null && game.White != follower && game.Black != follower && game.Category[0] == f[1];
			return game.Everyone.Any(u => u.Name.Equals(f, StringComparison.OrdinalIgnoreCase) && !game.Observers.Contains(u));
		}

		/********************************************************** moves */

		public string MakeMove(User user, string text)
		{
			lock (this)
			{
				Game game = user.Playing ?? user.Examining;
				if (game == null)
					return null;
				if (!game.Examined && game.Board.WhiteToMove != (user == game.White))
					return "It is not your move.";
				Move move = game.Board.ParseMove(text);
				if (move == null)
					return "Illegal move (" + text + ").";
				Apply(game, move);
				return "";
			}
		}

		/// <summary>
		/// Plays a legal move in a game: clocks, the position to everyone, the game's end, the bots.
		/// </summary>
		public void Apply(Game game, Move move)
		{
			Board before = game.Board;
			int seconds = (int)(DateTime.Now - game.TurnStarted).TotalSeconds;
			if (game.Timed)
			{
				long left = game.ClockMs(before.WhiteToMove) + game.Increment * 1000L;
				if (before.WhiteToMove)
					game.WhiteMs = left;
				else
					game.BlackMs = left;
			}
			game.TurnStarted = DateTime.Now;
			game.Sans.Add(before.San(move));
			game.Moves.Add(move);
			game.MoveSeconds.Add(seconds);
			game.Boards.Add(before.Apply(move));
			game.Offers.Clear();
			Write("move " + game.Id + " " + game.Sans[game.Sans.Count - 1]);
			position(game);
			Board after = game.Board;
			if (!game.Examined)
			{
				bool mover = before.WhiteToMove;
				string moverName = mover ? game.WhiteName : game.BlackName;
				string otherName = mover ? game.BlackName : game.WhiteName;
				if (after.LegalMoves().Count == 0 && after.InCheck(after.WhiteToMove))
					end(game, mover ? "1-0" : "0-1", otherName + " checkmated");
				else if (after.LegalMoves().Count == 0)
					end(game, "1/2-1/2", "Game drawn by stalemate");
				else if (!after.CanMate(true) && !after.CanMate(false))
					end(game, "1/2-1/2", "Neither player has mating material");
			}
			foreach (User bot in game.Everyone.Where(u => u.Bot != null).ToList())
				bot.Bot.Moved(game);
		}

		void position(Game game)
		{
			foreach (User user in game.Everyone)
				if (user.Seat != null)
					user.Seat.Position(game);
		}

		/// <summary>
		/// Takes back halfmoves (all that were played, at most).
		/// </summary>
		public void Backward(Game game, int count)
		{
			count = Math.Min(count, game.Moves.Count);
			if (count == 0)
				return;
			for (int i = 0; i < count; i++)
			{
				int last = game.Moves.Count - 1;
				game.Moves.RemoveAt(last);
				game.Sans.RemoveAt(last);
				game.MoveSeconds.RemoveAt(last);
				game.Boards.RemoveAt(last + 1);
			}
			game.Offers.Clear();
			game.TurnStarted = DateTime.Now;
			Write("back " + game.Id + " " + count);
			position(game);
		}

		/********************************************************** offers and results */

		public string Resign(User user)
		{
			lock (this)
			{
				Game game = user.Playing;
				if (game == null)
					return "You are not playing a game.";
				end(game, user == game.White ? "0-1" : "1-0", user.Name + " resigns");
				return null;
			}
		}

		public string Flag(User user)
		{
			lock (this)
			{
				Game game = user.Playing;
				if (game == null)
					return "You are not playing a game.";
				if (!flagged(game))
					return "Your opponent is not out of time.";
				return null;
			}
		}

		bool flagged(Game game)
		{
			bool white = game.Board.WhiteToMove;
			if (!game.Timed || game.Over || game.ClockMs(white) > 0)
				return false;
			if (white) game.WhiteMs = 0; else game.BlackMs = 0;
			string loser = white ? game.WhiteName : game.BlackName, winner = white ? game.BlackName : game.WhiteName;
			if (!game.Board.CanMate(!white))
				end(game, "1/2-1/2", loser + " ran out of time and " + winner + " has no material to mate");
			else
				end(game, white ? "0-1" : "1-0", loser + " forfeits on time");
			return true;
		}

		/// <summary>
		/// Draw, abort, adjourn or takeback: accepts the opponent's standing offer of that kind, or makes the offer.
		/// </summary>
		public string MakeOffer(User user, OfferKind kind, int count)
		{
			lock (this)
			{
				Game game = user.Playing;
				if (game == null)
					return "You are not playing a game.";
				User opponent = game.Opponent(user);
				Offer theirs = game.Offers.FirstOrDefault(o => o.From == opponent && o.Kind == kind && kind != OfferKind.Takeback);
				if (theirs != null || (kind == OfferKind.Abort && game.Moves.Count == 0))
				{
					accept(game, theirs ?? new Offer { From = opponent, Kind = kind });
					return null;
				}
				game.Offers.RemoveAll(o => o.From == user && o.Kind == kind);
				game.Offers.Add(new Offer { From = user, Kind = kind, Count = count });
				if (opponent.Seat != null)
					opponent.Seat.Offered(game, user, kind, count);
				if (opponent.Bot != null)
					opponent.Bot.Offered(game, kind);
				return "Offer sent to " + opponent.Name + ".";
			}
		}

		/// <summary>
		/// Accepts the opponent's latest offer, or else the latest challenge to the user.
		/// </summary>
		public string Accept(User user)
		{
			lock (this)
			{
				Game game = user.Playing;
				Offer offer = game == null ? null : game.Offers.LastOrDefault(o => o.From != user);
				if (offer != null)
				{
					accept(game, offer);
					return null;
				}
				Challenge challenge = Challenges.LastOrDefault(c => c.To == user);
				if (challenge != null && user.Playing == null && challenge.From.Playing == null)
				{
					startGame(challenge.From, user, challenge.Minutes, challenge.Increment, challenge.Rated);
					return null;
				}
				return "There are no offers pending to you.";
			}
		}

		public string Decline(User user)
		{
			lock (this)
			{
				Game game = user.Playing;
				int count = Challenges.RemoveAll(c => c.To == user) + (game == null ? 0 : game.Offers.RemoveAll(o => o.From != user));
				return count == 0 ? "There are no offers pending to you." : "You decline the offers.";
			}
		}

		void accept(Game game, Offer offer)
		{
			game.Offers.Remove(offer);
			if (offer.Kind == OfferKind.Draw)
				end(game, "1/2-1/2", "Game drawn by mutual agreement");
			else if (offer.Kind == OfferKind.Abort)
				end(game, "*", game.Moves.Count == 0 ? "Game aborted on move 1" : "Game aborted by mutual agreement");
			else if (offer.Kind == OfferKind.Adjourn)
				end(game, "*", "Game adjourned by mutual agreement");
			else
				Backward(game, offer.Count);
		}

		/// <summary>
		/// Ends a played game: the result line to everyone in it, then the bots.
		/// </summary>
		public void End(Game game, string result, string reason)
		{
			lock (this)
				end(game, result, reason);
		}

		void end(Game game, string result, string reason)
		{
			if (game.Over)
				return;
			game.Over = true;
			game.Result = result;
			game.Reason = reason;
			Write("end " + game.Id + " " + reason + " " + result);
			foreach (User user in game.Everyone)
			{
				if (user.Seat != null)
					user.Seat.GameEnded(game);
				user.Observing.Remove(game);
				if (user.Playing == game)
				{
					user.Playing = null;
					user.LastOpponent = game.Opponent(user);
				}
			}
			Games.Remove(game);
			foreach (User bot in new[] { game.White, game.Black }.Where(u => u != null && u.Bot != null))
				bot.Bot.Ended(game);
			// followers go on to the next game they follow
			foreach (User follower in game.Observers.ToList())
			{
				Game next = follower.Following == null ? null : Games.FirstOrDefault(g => follows(follower, g));
				if (next != null && follower.Observing.Count == 0)
					observe(follower, next);
			}
		}

		/********************************************************** observing */

		public Game FindGame(int id)
		{
			lock (this)
				return Games.FirstOrDefault(g => g.Id == id);
		}

		public string Observe(User user, int id)
		{
			lock (this)
			{
				Game game = Games.FirstOrDefault(g => g.Id == id);
				if (game == null)
					return "There is no such game.";
				observe(user, game);
				return null;
			}
		}

		void observe(User user, Game game)
		{
			if (game.Observers.Contains(user))
				return;
			game.Observers.Add(user);
			user.Observing.Add(game);
			if (user.Seat != null)
			{
				user.Seat.GameStarted(game);
				user.Seat.Position(game);
			}
		}

		/// <summary>
		/// Follows a player's games, or with "/l", "/b" or "/s" the lightning, blitz or standard games.
		/// </summary>
		public string Follow(User user, string what)
		{
			lock (this)
			{
				user.Following = what;
				Game game = Games.FirstOrDefault(g => follows(user, g));
				if (game != null)
					observe(user, game);
				return "You will now be following " + what + "'s games.";
			}
		}

		public string Unfollow(User user)
		{
			lock (this)
			{
				user.Following = null;
				return "You will not follow any player's games.";
			}
		}

		public string Unobserve(User user)
		{
			lock (this)
			{
				int count = user.Observing.Count;
				unobserve(user);
				return count == 0 ? "You are not observing any games." : "Removing game from observation list.";
			}
		}

		void unobserve(User user)
		{
			foreach (Game game in user.Observing)
				game.Observers.Remove(user);
			user.Observing.Clear();
		}

		public string Unexamine(User user)
		{
			lock (this)
			{
				if (user.Examining == null)
					return "You are not examining any games.";
				unexamine(user);
				return "You are no longer examining a game.";
			}
		}

		// an examined game closes when its last person (not bot) leaves it
		void unexamine(User user)
		{
			Game game = user.Examining;
			if (game == null)
				return;
			user.Examining = null;
			game.Examiners.Remove(user);
			if (!game.Examiners.Any(u => u.Bot == null))
				Close(game);
		}

		/// <summary>
		/// Closes an examined game: nobody examines or observes it any longer.
		/// </summary>
		public void Close(Game game)
		{
			Games.Remove(game);
			foreach (User other in game.Everyone.ToList())
			{
				other.Observing.Remove(game);
				if (other.Examining == game)
					other.Examining = null;
			}
			foreach (User bot in game.Examiners.Where(u => u.Bot != null))
				bot.Bot.Ended(game);
		}

		/********************************************************** chat */

		public Game CurrentGame(User user)
		{
			return user.Playing ?? user.Examining ?? user.Observing.LastOrDefault();
		}

		/// <summary>
		/// A kibitz goes to everyone at the game, a whisper to its observers and examiners; not back to the sender.
		/// </summary>
		public string Kibitz(User user, Game game, string text, bool whisper)
		{
			lock (this)
			{
				if (game == null)
					return "You are not playing, examining, or observing a game.";
				foreach (User other in game.Everyone)
					if (other != user && other.Seat != null && (!whisper || (other != game.White && other != game.Black)))
						other.Seat.Text(whisper ? TextKind.Whisper : TextKind.Kibitz, user, game, text);
				Write((whisper ? "whisper " : "kibitz ") + user.Name + " " + game.Id + ": " + text);
				return null;
			}
		}

		public string Say(User user, string text)
		{
			lock (this)
			{
				User other = user.Playing != null ? user.Playing.Opponent(user) : user.LastOpponent;
				if (other == null || !Users.Contains(other))
					return "I don't know whom to say that to.";
				if (other.Seat != null)
					other.Seat.Text(TextKind.Say, user, user.Playing, text);
				Write("say " + user.Name + " to " + other.Name + ": " + text);
				return null;
			}
		}

		public string Tell(User user, string name, string text)
		{
			lock (this)
			{
				User other = Find(name);
				if (other == null)
					return "No user named \"" + name + "\" is logged in.";
				Write("tell " + user.Name + " to " + other.Name + ": " + text);
				if (other.Bot != null)
					other.Bot.Told(user, text);
				else
					other.Seat.Text(TextKind.Tell, user, null, text);
				return null;
			}
		}

		// a bot's tell to a user (called by the bots, under the lock)
		public void TellFrom(User bot, User user, string text)
		{
			Write("tell " + bot.Name + " to " + user.Name + ": " + text);
			if (user.Seat != null && Users.Contains(user))
				user.Seat.Text(TextKind.Tell, bot, null, text);
		}

		/********************************************************** time */

		// runs the action later under the lock (bots' replies and steps)
		public void Later(int ms, Action action)
		{
			_later.Add(new KeyValuePair<DateTime, Action>(DateTime.Now.AddMilliseconds(ms), action));
		}

		void tick(object state)
		{
			lock (this)
			{
				try
				{
					foreach (Game game in Games.ToList())
						flagged(game);
					List<KeyValuePair<DateTime, Action>> due = _later.Where(l => l.Key <= DateTime.Now).ToList();
					_later.RemoveAll(l => due.Contains(l));
					foreach (KeyValuePair<DateTime, Action> action in due)
						action.Value();
				}
				catch (Exception e)
				{
					Write("tick failed: " + e);
				}
			}
		}
	}
}

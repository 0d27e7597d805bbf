using System;
using System.Collections.Generic;
using System.Linq;

namespace ChessServer
{
	// Stand-in: the server's three bots (lecturebot, puzzlebot, endgamebot), with their lecture, puzzles and endings from
	// the data files. Their words are those the client looks for (FicsServer.filterGameText). They run under the club's lock.

	public abstract class Bot
	{
		public Club Club;
		public User User;

		protected Bot(Club club, string name)
		{
			Club = club;
			User = club.AddBot(name, this);
		}

		public virtual void Told(User from, string text) { }
		public virtual void Moved(Game game) { }
		public virtual void Ended(Game game) { }

		protected void tell(User user, string text)
		{
			Club.TellFrom(User, user, text);
		}

		// before the bot sets up a game for the user: false (and says so) while the user plays one, else the user stops examining
		protected bool ready(User user)
		{
			if (user.Playing != null)
			{
				tell(user, "You are playing a game.");
				return false;
			}
			Club.Unexamine(user);
			return true;
		}

		protected static string[] fields(string line)
		{
			return line.Split('|').Select(f => f.Trim()).ToArray();
		}
	}

	/// <summary>
	/// Examines its lecture game for its followers, step by step: a move, or a line it kibitzes; then starts again.
	/// </summary>
	public class LectureBot : Bot
	{
		public Game Game;
		protected List<string> _steps = new List<string>();
		protected int _step;
		protected int _stepMs;

		public LectureBot(Club club, List<string> lecture, int stepMs) : base(club, "lecturebot")
		{
			_stepMs = stepMs;
			foreach (string line in lecture)
			{
				if (line.StartsWith(">"))
					_steps.Add(line);
				else
					_steps.AddRange(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
			}
			lock (club)
				begin();
		}

		void begin()
		{
			Game = new Game { WhiteName = "lecturebot", BlackName = "students", Examined = true };
			Game.Examiners.Add(User);
			Club.StartGame(Game, Board.FromFen(Board.StartFen));
			_step = 0;
			Club.Later(_stepMs, step);
		}

		void step()
		{
			if (_step >= _steps.Count)
			{
				Club.Close(Game);
				begin();
				return;
			}
			string text = _steps[_step++];
			if (text.StartsWith(">"))
				Club.Kibitz(User, Game, text.Substring(1).Trim(), false);
			else
				Club.Apply(Game, Game.Board.ParseMove(text));
			Club.Later(_step >= _steps.Count ? _stepMs * 3 : _stepMs, step);
		}
	}

	/// <summary>
	/// Sets up a problem (gm1 easy, gt3 medium, gt hard) as a game its solver examines, answers the solver's right moves,
	/// takes back wrong ones, and gives hints.
	/// </summary>
	public class PuzzleBot : Bot
	{
		protected class Solving
		{
			public User User;
			public Game Game;
			public string[] Puzzle;
			public string[] Solution;
			public int Step, Wrong, Hints;
			public bool BotMoving;
		}

		protected List<string[]> _puzzles;
		protected List<Solving> _solving = new List<Solving>();
		protected Dictionary<string, int> _next = new Dictionary<string, int>();

		public PuzzleBot(Club club, List<string> puzzles) : base(club, "puzzlebot")
		{
			_puzzles = puzzles.Select(fields).ToList();
		}

		public override void Told(User from, string text)
		{
			string word = text.Trim().Split(' ')[0].ToLower();
			Solving s = _solving.FirstOrDefault(x => x.User == from);
			if (word == "hint")
			{
				if (s == null || s.Step >= s.Solution.Length)
				{
					tell(from, "Sorry, there is no hint available.");
					return;
				}
				s.Hints++;
				tell(from, "try moving the piece on " + s.Solution[s.Step].Substring(0, 2) + ".");
				return;
			}
			List<string[]> kind = _puzzles.Where(p => p[0] == word).ToList();
			if (kind.Count == 0)
			{
				tell(from, "Type \"tell puzzlebot gm1\", \"gt3\" or \"gt\" for a problem, \"hint\" for a hint.");
				return;
			}
			if (!ready(from))
				return;
			int next;
			_next.TryGetValue(word, out next);
			_next[word] = next + 1;
			string[] puzzle = kind[next % kind.Count];
			Board board = Board.FromFen(puzzle[1]);
			s = new Solving { User = from, Puzzle = puzzle, Solution = puzzle[2].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) };
			s.Game = new Game { Examined = true, WhiteName = board.WhiteToMove ? from.Name : Name, BlackName = board.WhiteToMove ? Name : from.Name };
			s.Game.Examiners.Add(from);
			s.Game.Examiners.Add(User);
			_solving.Add(s);
			Club.StartGame(s.Game, board);
			tell(from, "This is problem " + (next % kind.Count + 1) + " of the " + word + " problems.");
			tell(from, puzzle[3]);
		}

		string Name { get { return User.Name; } }

		public override void Moved(Game game)
		{
			Solving s = _solving.FirstOrDefault(x => x.Game == game);
			if (s == null || s.BotMoving)
				return;
			Move move = game.Moves[game.Moves.Count - 1];
			if (s.Step >= s.Solution.Length || !same(move, s.Solution[s.Step]))
			{
				s.Wrong++;
				Club.Later(300, () =>
				{
					Club.Backward(game, 1);
					tell(s.User, "There is a better move.");
				});
				return;
			}
			s.Step++;
			if (s.Step >= s.Solution.Length)
			{
				tell(s.User, "You solved problem " + s.Puzzle[0] + " in " + (s.Solution.Length + 1) / 2 + " moves.");
				tell(s.User, "You made " + s.Wrong + " wrong moves and needed " + s.Hints + " hints.");
				tell(s.User, "To solve the next problem type \"tell puzzlebot " + s.Puzzle[0] + "\".");
				return;
			}
			Club.Later(400, () =>
			{
				if (!Club.Games.Contains(game) || s.Step >= s.Solution.Length)
					return;
				s.BotMoving = true;
				Club.Apply(game, game.Board.ParseMove(s.Solution[s.Step++]));
				s.BotMoving = false;
			});
		}

		static bool same(Move move, string coordinates)
		{
			return (Move.Square(move.From) + Move.Square(move.To) + (move.Promotion == '\0' ? "" : move.Promotion.ToString())) == coordinates.ToLower();
		}

		public override void Ended(Game game)
		{
			_solving.RemoveAll(x => x.Game == game);
		}
	}

	/// <summary>
	/// Sets up an ending (by the client's EndgameType names) as a game its user examines with the white pieces, and defends
	/// the black side with legal moves; says when the user mated, stalemated or can no longer mate. "back" takes back the
	/// user's last move.
	/// </summary>
	public class EndgameBot : Bot
	{
		protected Dictionary<string, string> _endings = new Dictionary<string, string>();
		protected Dictionary<Game, string> _playing = new Dictionary<Game, string>();
		protected bool _moving;

		public EndgameBot(Club club, List<string> endings) : base(club, "endgamebot")
		{
			foreach (string[] f in endings.Select(fields))
				_endings[f[0]] = f[1];
		}

		public override void Told(User from, string text)
		{
			string[] words = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			Game game = from.Examining;
			if (words.Length > 0 && words[0] == "back")
			{
				if (game != null && _playing.ContainsKey(game))
					Club.Backward(game, game.Board.WhiteToMove ? 2 : 1);
				return;
			}
			if (words.Length < 2 || words[0] != "play" || !_endings.ContainsKey(words[1]))
			{
				tell(from, "Type \"tell endgamebot play <ending>\" with one of: " + string.Join(", ", _endings.Keys) + ".");
				return;
			}
			if (!ready(from))
				return;
			game = new Game { Examined = true, WhiteName = from.Name, BlackName = User.Name };
			game.Examiners.Add(from);
			game.Examiners.Add(User);
			_playing[game] = words[1];
			Club.StartGame(game, Board.FromFen(_endings[words[1]]));
			tell(from, "Hello from endgamebot. Mate my king; \"tell endgamebot back\" takes back your last move.");
		}

		public override void Moved(Game game)
		{
			string ending;
			if (_moving || game.Board.WhiteToMove || !_playing.TryGetValue(game, out ending))
				return;
			User user = game.Examiners.First(u => u != User);
			string again = "To play again type \"tell endgamebot play " + ending + "\".";
			if (game.Board.LegalMoves().Count == 0 && game.Board.InCheck(false))
			{
				tell(user, "You mated in " + (game.Moves.Count + 1) / 2 + " moves.");
				tell(user, again);
				return;
			}
			if (game.Board.LegalMoves().Count == 0)
			{
				tell(user, "Stalemate. " + again);
				return;
			}
			int moves = game.Moves.Count;
			Club.Later(300, () =>
			{
				if (!Club.Games.Contains(game) || game.Moves.Count != moves)
					return;
				_moving = true;
				Club.Apply(game, defend(game.Board));
				_moving = false;
				if (!game.Board.CanMate(true))
					tell(user, "Sorry, this position is drawn. " + again);
			});
		}

		// the defence: a capture that cannot be taken back, else no mate in one, the most room for the king, the centre
		static Move defend(Board board)
		{
			Move best = null;
			int bestScore = int.MinValue;
			foreach (Move move in board.LegalMoves())
			{
				Board after = board.Apply(move);
				int score = 0;
				if (board.Squares[move.To] != '.' && !after.Attacked(move.To, true))
					score += 1000;
				if (after.LegalMoves().Any(m => { Board b = after.Apply(m); return b.InCheck(false) && b.LegalMoves().Count == 0; }))
					score -= 500;
				Board again = after.Clone();
				again.WhiteToMove = false;
				score += 4 * again.LegalMoves().Count;
				int king = Array.IndexOf(after.Squares, 'k');
				score -= Math.Abs(2 * (king % 8) - 7) + Math.Abs(2 * (king / 8) - 7);
				if (score > bestScore)
				{
					best = move;
					bestScore = score;
				}
			}
			return best;
		}

		public override void Ended(Game game)
		{
			_playing.Remove(game);
		}
	}
}

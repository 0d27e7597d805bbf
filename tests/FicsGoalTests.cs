/*
 * Drives the program, started through Harness, against a StandIn server on loopback ports. Each
 * test sets Preferences, calls ReconstructServer or Transition to choose a login or goal, then
 * steps frames with FramesUntil until the program's Server reaches the expected state. Connect
 * returns a game already at LoginStatus.Ready, and Move turns four-character coordinate text into
 * a ChessMove. Where an opponent is needed, a Seat on the same port sends raw server commands, and
 * the test checks its received text with Has. The game is disposed before its StandIn is stopped.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ChessServer;
using TaldaZa.Animation;
using Xunit;

namespace ChessClub.Tests
{
	/// <summary>
	/// Each goal played by the program against the stand-in FICS server on a loopback port; a second seat is a plain client.
	/// </summary>
	public class FicsGoalTests
	{
		/// <summary>
		/// A null login means a guest with an empty Login. The preferences must be set before
		/// ReconstructServer so the new connection is built from them. The helper returns only once
		/// the status reaches Ready; FramesUntil fails the test if that takes more than its frame
		/// limit.
		/// </summary>
		static ChessClub Connect(StandIn server, string login = null, string password = "")
		{
			var game = Harness.Start();
			game.Preferences.ServerType = ServerType.FICS;
			game.Preferences.IsGuest = login == null;
			game.Preferences.Login = login ?? "";
			game.Preferences.Password = password;
			game.Preferences.ServerAddress = "localhost:" + server.FicsPort;
			game.Preferences.ShowChat = true;
			game.ReconstructServer();
			game.FramesUntil(() => game.Server.Status == Server.LoginStatus.Ready);
			return game;
		}

		/// <summary>
		/// File letters and rank digits become zero-based indices, so "d1d8" gives x1=3, y1=0,
		/// x2=3, y2=7. Only four characters are read, and no promotion is set.
		/// </summary>
		static ChessMove Move(string text)
		{
			return new ChessMove { x1 = text[0] - 'a', y1 = text[1] - '1', x2 = text[2] - 'a', y2 = text[3] - '1' };
		}

		[Fact]
		public void GuestMemberIccWrongPasswordAndUnknownNameLoginsEachEndTheOneBefore()
		{
			var server = StandIn.Start(0);
			using (var game = Connect(server))
			{
				// The guest name is kept so the test can later confirm that the StandIn's Club has
				// dropped that login.
				var guest = game.Server.Identity;
				Assert.StartsWith("Guest", guest);
				var prefs = game.Preferences;
				// Rebuilding the server with member preferences replaces the guest connection. The
				// wait ends only when the identity has changed to the member name.
				prefs.IsGuest = false;
				prefs.Login = "alice";
				prefs.Password = "wonderland";
				game.ReconstructServer();
				game.FramesUntil(() => game.Server.Status == Server.LoginStatus.Ready && game.Server.Identity == "alice");
				// The guest's absence from the Club shows that the old connection was closed, not
				// just joined by a new one.
				game.FramesUntil(() => { lock (server.Club) return server.Club.Find(guest) == null; });
				// -- another login takes the name and the server closes the program's connection: the program logs in again
				using (var other = new Seat(server.FicsPort, "alice", "wonderland"))
					game.FramesUntil(() => other.Has("Another login took this name"));
				// The Seat is already disposed here. Changing ServerType and the port moves the
				// program to the same StandIn's ICC listener.
				prefs.ServerType = ServerType.ICC;
				prefs.ServerAddress = "localhost:" + server.IccPort;
				prefs.Login = "bob";
				prefs.Password = "builder";
				game.ReconstructServer();
				game.FramesUntil(() => game.Server.Status == Server.LoginStatus.Ready);
				// The FICS member disappearing from the Club confirms that the switch to ICC
				// closed the FICS login.
				game.FramesUntil(() => { lock (server.Club) return server.Club.Find("alice") == null; });
				prefs.ServerType = ServerType.FICS;
				prefs.ServerAddress = "localhost:" + server.FicsPort;
				prefs.Login = "alice";
				// A known name with the wrong password must end in PasswordFail.
				prefs.Password = "wrong";
				game.ReconstructServer();
				game.FramesUntil(() => game.Server.Status == Server.LoginStatus.PasswordFail);
				// The password is still "wrong", but an unknown name ends in LoginFail instead.
				prefs.Login = "nobody";
				game.ReconstructServer();
				game.FramesUntil(() => game.Server.Status == Server.LoginStatus.LoginFail);
			}
			server.Stop();
		}

		[Fact]
		public void PlayBothWaysWithClocksOffersTakebackChatResignAndDraw()
		{
			var server = StandIn.Start(0);
			using (var game = Connect(server))
			using (var seat = new Seat(server.FicsPort, "guest"))
			{
				// A five-minute seek against anyone, with no custom parameters, is meant to meet
				// the Seat's "seek 5 0".
				game.Preferences.PlaySpeed = ChessGameSpeed.FiveMinute;
				game.Preferences.PlayAnyone = true;
				game.Preferences.CustomPlayParams = "";
				game.Transition(Goal.Play);
				// The program's seek must be listed before the Seat seeks, so the Seat's seek
				// meets it and a game starts.
				game.FramesUntil(() => server.Club.Sought().Count == 1);
				seat.Send("seek 5 0");
				game.FramesUntil(() => game.Server.IsPlaying);
				var first = game.Server.ActiveGame;
				Assert.Equal(GameRelationship.PlayingWhite, first.Relationship);
				game.Server.CommandSendMove(Move("e2e4"));
				game.FramesUntil(() => seat.Has("P/e2-e4"));
				seat.Send("e5");
				game.FramesUntil(() => first.CurrentHalfmoveCount == 2);
				// In a five-minute game each side starts with 300 s. White has used some time on
				// e4, so its clock is capped at 299. Black's bound includes 300 because Black may
				// not have spent a whole second.
				Assert.InRange(first.CurrentClock.TimeWhite.TotalSeconds, 240, 299);
				Assert.InRange(first.CurrentClock.TimeBlack.TotalSeconds, 240, 300);

				seat.Send("draw");
				// A draw offer from the Seat sets BlackOffersDraw, and the screen's tap action
				// becomes AcceptDraw.
				game.FramesUntil(() => first.Offers != null && first.Offers.BlackOffersDraw);
				Assert.Equal(TapAction.AcceptDraw, game.GameScreen.TapAction);
				// Taking back 2 half moves after e4 e5 returns the count from 2 to 0 once the Seat
				// accepts.
				game.Server.CommandSendOfferTakeback(2);
				game.FramesUntil(() => seat.Has("would like to take back 2 half move(s)."));
				seat.Send("accept");
				game.FramesUntil(() => first.CurrentHalfmoveCount == 0);

				game.Server.CommandSendSay("hello");
				game.FramesUntil(() => seat.Has("says: hello"));
				seat.Send("say hi there");
				game.FramesUntil(() => first.Events.Any(e => e.Text == "hi there"));

				// The program is White here, so its resignation is recorded as WhiteResigns.
				game.Server.CommandSendResign();
				game.FramesUntil(() => game.Server.IsGoalFinished);
				Assert.Equal(ChessResult.WhiteResigns, first.Result);

				// This time the Seat seeks first and the program's goal is set afterwards. The
				// program joins as Black, and the board is flipped.
				seat.Send("seek 5 0");
				game.FramesUntil(() => server.Club.Sought().Count == 1);
				game.Server.Goal = Goal.Play;
				game.FramesUntil(() => game.Server.IsPlaying);
				var second = game.Server.ActiveGame;
				Assert.Equal(GameRelationship.PlayingBlack, second.Relationship);
				Assert.Equal(FlipState.BlackOnBottom, second.Flip);
				seat.Send("d4");
				game.FramesUntil(() => second.CurrentHalfmoveCount == 1);
				// The Seat, as White, asks to take back its single half move, which shows as
				// WhiteOffersTakeback == 1.
				seat.Send("takeback 1");
				game.FramesUntil(() => second.Offers != null && second.Offers.WhiteOffersTakeback == 1);
				game.Server.CommandSendAcceptTakeback();
				game.FramesUntil(() => second.CurrentHalfmoveCount == 0);
				// The program offers the draw, and the Seat's "draw" reply accepts it.
				game.Server.CommandSendOfferDraw();
				game.FramesUntil(() => seat.Has("offers you a draw."));
				seat.Send("draw");
				game.FramesUntil(() => game.Server.IsGoalFinished);
				Assert.Equal(ChessResult.DrawAgree, second.Result);
			}
			server.Stop();
		}

		[Fact]
		public void WatchFollowsABlitzGameWithItsHistory()
		{
			var server = StandIn.Start(0);
			using (var white = new Seat(server.FicsPort, "alice", "wonderland"))
			using (var black = new Seat(server.FicsPort, "bob", "builder"))
			using (var game = Connect(server))
			{
				// The two member seats play each other so the program, as a guest, has a live game
				// to watch.
				white.Send("seek 5 0");
				game.FramesUntil(() => server.Club.Sought().Count == 1);
				black.Send("seek 5 0");
				// The "<12>" board line reaching White shows that the game has started.
				game.FramesUntil(() => white.Has("<12>"));
				white.Send("e4");
				game.FramesUntil(() => black.Has("P/e2-e4"));
				black.Send("c5");
				game.FramesUntil(() => white.Has("P/c7-c5"));
				game.Preferences.WatchSpeed = ChessGameSpeed.Blitz;
				game.Transition(Goal.Watch);
				// Waiting for HaveReceivedHistory ensures that moves made before watching began
				// are in Events.
				game.FramesUntil(() => game.Server.ActiveGame != null && game.Server.ActiveGame.HaveReceivedHistory);
				var watched = game.Server.ActiveGame;
				Assert.Equal(GameRelationship.WatchingLive, watched.Relationship);
				// 1520 is the rating the StandIn gives the White member, the same value the
				// ratings test reads.
				Assert.Equal(1520, watched.WhitePlayer.Rating);
				Assert.Equal(new[] { "e4", "c5" }, watched.Events.Where(e => e.Move != null).Select(e => e.MoveText));
				white.Send("Nf3");
				game.FramesUntil(() => watched.CurrentHalfmoveCount == 3);
				// Squares[5, 2] is f3 (file f = 5, rank 3 = 2), where Nf3 lands.
				Assert.Equal(ChessPieceType.Knight, watched.CurrentBoard.Squares[5, 2].Piece);
			}
			server.Stop();
		}

		[Fact]
		public void LecturePlaysToItsFinishedText()
		{
			var server = StandIn.Start(0, 20);
			using (var game = Connect(server))
			{
				game.Transition(Goal.Lecture);
				// This wait allows 600 frames instead of the default 300.
				game.FramesUntil(() => game.Server.VisibleGame != null && game.Server.VisibleGame.Events.Any(e => e.Text == Strings.FinishedLectureFics), 600);
				Assert.Equal(GameRelationship.WatchingEdit, game.Server.VisibleGame.Relationship);
			}
			server.Stop();
		}

		[Fact]
		public void PuzzleIsSolvedWithAHintAndRestarted()
		{
			var log = new StringWriter();
			// The StandIn writes its log to this writer. The test reads it under a lock on the
			// writer.
			var server = StandIn.Start(0, 3000, log);
			using (var game = Connect(server))
			{
				game.Preferences.PuzzleDifficulty = PuzzleType.Easy;
				game.Transition(Goal.Puzzle);
				game.FramesUntil(() => game.Server.VisibleGame != null && game.Server.VisibleGame.Relationship == GameRelationship.Editing);
				var puzzle = game.Server.VisibleGame;
				Assert.Equal(TapAction.AskForHint, game.GameScreen.TapAction);
				game.Server.CommandSendAskForHint();
				// The hint names d1. The following move d1d8 (x1=3,y1=0 to x2=3,y2=7) solves the
				// puzzle.
				game.FramesUntil(() => { lock (log) return log.ToString().Contains("try moving the piece on d1."); });
				game.Server.CommandSendMove(Move("d1d8"));
				game.FramesUntil(() => game.Server.IsGoalFinished);
				Assert.Equal(TapAction.RestartPuzzle, game.GameScreen.TapAction);
				// Setting the goal again loads a puzzle with a new GameID and clears
				// IsGoalFinished.
				game.Server.Goal = Goal.Puzzle;
				game.FramesUntil(() => game.Server.VisibleGame != null && game.Server.VisibleGame.GameID != puzzle.GameID);
				Assert.False(game.Server.IsGoalFinished);
			}
			server.Stop();
		}

		[Fact]
		public void EndgameAfterALectureIsPlayedToMateWithATakebackAndRestarted()
		{
			var server = StandIn.Start(0, 20);
			using (var game = Connect(server))
			{
				// A lecture is run to its finishing text before the endgame goal is chosen.
				game.Transition(Goal.Lecture);
				game.FramesUntil(() => game.Server.VisibleGame != null && game.Server.VisibleGame.Events.Any(e => e.Text == Strings.FinishedLectureFics), 600);
				game.Preferences.EndgamePractice = EndgameType.KQk;
				game.Transition(Goal.Endgame);
				game.FramesUntil(() => game.Server.VisibleGame != null && game.Server.VisibleGame.Relationship == GameRelationship.Editing);
				var ending = game.Server.VisibleGame;
				// No tap action is offered before the first move.
				Assert.Equal(TapAction.None, game.GameScreen.TapAction);
				game.Server.CommandSendMove(Move("b1b2"));
				// The count reaches 2 because the endgame bot answers b1b2. Only then is
				// TakebackEndgame offered.
				game.FramesUntil(() => ending.CurrentHalfmoveCount == 2);
				Assert.Equal(TapAction.TakebackEndgame, game.GameScreen.TapAction);
				// The takeback removes both the player's move and the bot's reply.
				game.Server.CommandSendTakebackEndgame();
				game.FramesUntil(() => ending.CurrentHalfmoveCount == 0);
				// The sequence b1b7 and then b7g7 leads to FinishedEndgameSuccess. After that the
				// restart action is offered, and setting the goal again loads a new game.
				game.Server.CommandSendMove(Move("b1b7"));
				game.FramesUntil(() => ending.CurrentHalfmoveCount == 2);
				game.Server.CommandSendMove(Move("b7g7"));
				game.FramesUntil(() => game.Server.IsGoalFinished);
				Assert.Contains(ending.Events, e => e.Text == Strings.FinishedEndgameSuccess);
				Assert.Equal(TapAction.RestartEndgame, game.GameScreen.TapAction);
				game.Server.Goal = Goal.Endgame;
				game.FramesUntil(() => game.Server.VisibleGame != null && game.Server.VisibleGame.GameID != ending.GameID);
			}
			server.Stop();
		}

		[Fact]
		public void MembersRatingsListInViewRatingScreen()
		{
			var server = StandIn.Start(0);
			using (var game = Connect(server, "alice", "wonderland"))
			{
				game.ScreenManager.Select(game.MainMenuScreen, new ViewRatingScreen(game.ScreenManager, game, game.MainMenuScreen), null, ScreenManager.SelectAction.AppearFromRight);
				// The member has three rating categories. The wait ends once all of them are
				// parsed.
				game.FramesUntil(() => game.Server.Ratings != null && game.Server.Ratings.Count == 3);
				var blitz = game.Server.Ratings.Single(r => r.Category == "Blitz");
				// The values are in the order current rating, wins, losses, draws and best rating.
				Assert.Equal(new[] { 1520, 12, 8, 3, 1601 }, new[] { blitz.CurrentRating, blitz.GamesWon, blitz.GamesLost, blitz.GamesDrawn, blitz.BestRating });

				// -- asked again, the screen forgets the answer given before and waits; a member with no ratings is told so
				game.ScreenManager.Select(null, game.MainMenuScreen, null, ScreenManager.SelectAction.Jump);
				game.Preferences.Login = "carol";
				game.Preferences.Password = "singer";
				// The same FICS server type is rebuilt with a member that has no ratings.
				game.ReconstructServer();
				game.FramesUntil(() => game.Server.Status == Server.LoginStatus.Ready && game.Server.Identity == "carol");
				var screen = new ViewRatingScreen(game.ScreenManager, game, game.MainMenuScreen);
				game.ScreenManager.Select(game.MainMenuScreen, screen, null, ScreenManager.SelectAction.Jump);
				var style = new CompiledText.Style(game.Resources.SmallFont);
				// The widget holds compiled text rather than a string. Each expected text is
				// therefore compiled with the same small font and 0.96 scaled width, and compared
				// by width.
				Func<string, int> width = text => new CompiledText(text, CompiledText.MarkupType.HtmlMarkup, style, Configuration.ScaleX(0.96)).Width;
				// The fourth TextWidget on the screen is the one that shows the rating status.
				Func<int?> shown = () => screen.Widgets.OfType<TextWidget>().ElementAt(3).Text?.Width;
				// Right after it opens, the fresh screen shows the wait text, not the answer from
				// the earlier screen.
				Assert.Equal(width(Strings.ViewRatingWait), shown());
				game.FramesUntil(() => shown() == width(Strings.ViewRatingNone));
			}
			server.Stop();
		}

		[Fact]
		public void TheFourthTrialGameInAnHourShowsTrialScreen()
		{
			// No StandIn is needed, because the play click is refused before any connection.
			using (var game = Harness.Start())
			{
				// Three recent games stamped now make this click the fourth within the hour.
				// TrialScreen opens and the goal stays None.
				game.Preferences.RecentGame1 = game.Preferences.RecentGame2 = game.Preferences.RecentGame3 = DateTime.Now;
				game.OnMainMenuClickPlay();
				Assert.IsType<TrialScreen>(game.ScreenManager.Primary);
				Assert.Equal(Goal.None, game.Server.Goal);
			}
		}
	}
}

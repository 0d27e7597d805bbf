/*
 * Feeds FICS server text to a FicsServer of a running game through a queue of byte chunks. Its
 * cracker then splits the text into lines and updates games, offers, results, chat and finger
 * ratings. Each test builds the server in the login state it needs and sets the active game where
 * the lines refer to one. It then asserts on what the cracker and the server hold afterwards.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace ChessClub.Tests
{
	/// <summary>
	/// FicsCracker and FicsCommand on FICS lines, fed to a FicsServer of the running program.
	/// </summary>
	public class FicsCrackerTests
	{
		class Feed : NetStream
		{
			public Feed(ChessClub game) : base(game) { }

			/// <summary>
			/// Each Add queues one UTF-8 chunk, so one text can be split across chunks at any
			/// point.
			/// </summary>
			public void Add(string text)
			{
				_inbound.Enqueue(Encoding.UTF8.GetBytes(text));
			}
		}

		static FicsServer Fics(ChessClub game, Server.LoginStatus status)
		{
			game.Preferences.ShowChat = true;
			return new FicsServer(game) { Status = status };
		}

		static void Lines(FicsServer fics, ChessClub game, params string[] lines)
		{
			var feed = new Feed(game);
			foreach (var line in lines)
				feed.Add(line);
			// All chunks of one Lines call are handed to the cracker in a single Update.
			fics.Cracker.Update(feed);
		}

		[Fact]
		public void SplitsLinesAndKeepsPromptsWithoutNewline()
		{
			using (var game = Harness.Start())
			{
				var fics = Fics(game, Server.LoginStatus.LoginPrompt);
				// The CRs and the blank line are dropped. "login: " has no newline but is still
				// passed on as a line of its own.
				Lines(fics, game, "Welcome\r\n\r\nlogin: ");
				Assert.Equal(new[] { "Welcome", "login: " }, fics.Cracker.Received);
				fics.Cracker.Received.Clear();
				// A line cut off before its '\n' is held back and joined with the rest from the
				// next Update.
				Lines(fics, game, "Press return to enter the server as \"Gue");
				Assert.Empty(fics.Cracker.Received);
				Lines(fics, game, "stAB\":\n");
				Assert.Equal("Press return to enter the server as \"GuestAB\":", fics.Cracker.Received.Single());
			}
		}

		[Fact]
		public void PlayedGameFromStyle12MoveListOffersTakebackAndResult()
		{
			using (var game = Harness.Start())
			{
				var fics = Fics(game, Server.LoginStatus.Ready);
				// In the style-12 line, 170 and 175 are White's and Black's remaining seconds, and
				// 3 2 are the minutes and increment.
				Lines(fics, game, "Creating: alice (1520) bob (1380) rated blitz 3 2\n",
					"<12> rnbqkbnr pppp-ppp -------- ----p--- ----P--- -------- PPPP-PPP RNBQKBNR W 4 1 1 1 1 0 7 alice bob -1 3 2 39 39 170 175 2 P/e7-e5 (0:03) e5 0\nfics% ");
				var played = fics.PickGame(7);
				Assert.Equal(GameRelationship.PlayingWhite, played.Relationship);
				Assert.True(played.IsRated);
				Assert.Equal(new[] { 1520, 1380 }, new[] { played.WhitePlayer.Rating, played.BlackPlayer.Rating });
				Assert.Equal("3 2", played.TimeControl.ToString());
				Assert.Equal(170, played.CurrentClock.TimeWhite.TotalSeconds);

				Lines(fics, game, "\nMovelist for game 7:\n\nalice (1520) vs. bob (1380) --- Fri Dec 11, 01:20 2026\nMove  alice   bob\n----  ------  ------\n",
					"  1.  e4      (0:00)     e5      (0:03)\n      {Still in progress} *\n");
				Assert.True(played.HaveReceivedHistory);
				Assert.Equal(new[] { "e4", "e5" }, played.Events.Where(e => e.Move != null).Select(e => e.MoveText));

				// bob is Black in game 7, so his offers go to Black's side.
				Lines(fics, game, "bob offers you a draw.\n");
				Assert.True(played.Offers.BlackOffersDraw);
				Lines(fics, game, "Game 7: bob requests to take back 2 half move(s).\n");
				Assert.Equal(2, played.Offers.BlackOffersTakeback);
				// After the two half moves are taken back, this board is the starting position
				// with no last move, so the halfmove count is 0.
				Lines(fics, game, "<12> rnbqkbnr pppppppp -------- -------- -------- -------- PPPPPPPP RNBQKBNR W -1 1 1 1 1 0 7 alice bob -1 3 2 39 39 170 175 1 none (0:00) none 0\n");
				Assert.Equal(0, played.CurrentHalfmoveCount);
				Lines(fics, game, "{Game 7 (alice vs. bob) bob resigns} 1-0\n");
				Assert.Equal(ChessResult.BlackResigns, played.Result);
			}
		}

		[Theory]
		[InlineData("b checkmated} 1-0", ChessResult.WhiteWins)]
		[InlineData("a forfeits on time} 0-1", ChessResult.WhiteNoTime)]
		[InlineData("a resigns} 0-1", ChessResult.WhiteResigns)]
		[InlineData("b forfeits by disconnection} 1-0", ChessResult.BlackDisconnect)]
		[InlineData("a ran out of time and b has no material to mate} 1/2-1/2", ChessResult.DrawTimeMaterial)]
		[InlineData("Game drawn by mutual agreement} 1/2-1/2", ChessResult.DrawAgree)]
		[InlineData("Game drawn by stalemate} 1/2-1/2", ChessResult.Stalemate)]
		[InlineData("Neither player has mating material} 1/2-1/2", ChessResult.DrawMaterial)]
		[InlineData("Game aborted by mutual agreement} *", ChessResult.Aborted)]
		[InlineData("Game adjourned by mutual agreement} *", ChessResult.Adjourned)]
		[InlineData("a lost connection; game adjourned} *", ChessResult.Adjourned)]
		public void GameEndLinesGiveTheirResults(string end, ChessResult result)
		{
			using (var game = Harness.Start())
			{
				var fics = Fics(game, Server.LoginStatus.Ready);
				fics.ActiveGame = new ChessGame(game) { GameID = 9, Relationship = GameRelationship.WatchingLive };
				// In "a vs. b", a is White: "a forfeits on time} 0-1" becomes WhiteNoTime and "b
				// forfeits by disconnection} 1-0" becomes BlackDisconnect.
				Lines(fics, game, "{Game 9 (a vs. b) " + end + "\n");
				Assert.Equal(result, fics.ActiveGame.Result);
			}
		}

		[Fact]
		public void KibitzTellAndFingerRatings()
		{
			using (var game = Harness.Start())
			{
				var fics = Fics(game, Server.LoginStatus.Ready);
				var watched = fics.ActiveGame = new ChessGame(game) { GameID = 9, Relationship = GameRelationship.WatchingLive };
				// The (M) and (B) tags are stripped from the senders. The kibitz names game 9, the
				// watched game, and the tell also lands in that game's events.
				Lines(fics, game, "bob(M)[9] kibitzes: nice move\n", "puzzlebot(B) tells you: White to move and mate in one.\n");
				Assert.Contains(watched.Events, e => e.Sender == "bob" && e.Text == "nice move");
				Assert.Contains(watched.Events, e => e.Sender == "puzzlebot" && e.Text == "White to move and mate in one.");

				Lines(fics, game, "Finger of alice:\n\n             rating     RD      win    loss    draw   total   best\n",
					"Wild          1200    0.0       1       2       3       6   1250 01-Jan-2011\n",
					"Blitz         1520    0.0      12       8       3      23   1601 12-Mar-2011\n");
				// A purge while the finger is still being read keeps the ratings being collected.
				// The table ends at the "fics% " prompt.
				fics.PurgeRatings();
				Assert.True(fics.Cracker.IsReadingFinger);
				Lines(fics, game, "\nfics% ");
				Assert.False(fics.Cracker.IsReadingFinger);
				// Blitz comes first in Ratings although the Wild row arrived first.
				Assert.Equal(new[] { "Blitz", "Wild" }, fics.Ratings.Select(r => r.Category));
				Assert.Equal("12-Mar-2011", fics.Ratings[0].BestDate);
				fics.PurgeRatings();
				Assert.Null(fics.Ratings);
			}
		}
	}
}

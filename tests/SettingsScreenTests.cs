/*
 * Tests that drive the settings screens through touches passed to the screen manager, then check
 * the settings read back through a new Preferences instance. The constructor copies the
 * preferences file's bytes, starts a loopback listener on a free port and points the server
 * address at it. Dispose stops the listener and then either rewrites those bytes or deletes the
 * file. The three cycle tests share cycleAndStart, which taps a screen's top button once per
 * expected value, taps the second button and reads the socket until the start command arrives.
 * tap, settle and acceptClient advance frames so each assertion sees a finished screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using TaldaZa.Animation;
using TaldaZa.Input;
using Xunit;

namespace ChessClub.Tests
{
	/// <summary>
	/// The watch, puzzle, endgame and board settings screens, driven by touches as the program hands them over.
	/// </summary>
	public class SettingsScreenTests : IDisposable
	{
		const string PreferencesFile = "Chess Club Preferences";
		/// <summary>
		/// Null when the file did not exist before the test, which makes Dispose delete it rather
		/// than write it back.
		/// </summary>
		readonly byte[] _savedPreferences;
		/// <summary>
		/// Port 0 lets the system pick a free port; the constructor reads the chosen one only after
		/// Start.
		/// </summary>
		readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

		public SettingsScreenTests()
		{
			// Each test leaves the preferences file as it found it; the program is pointed at a loopback listener.
			var store = IsolatedStorageFile.GetUserStoreForApplication();
			if (store.FileExists(PreferencesFile))
				using (var stream = store.OpenFile(PreferencesFile, FileMode.Open))
				using (var copy = new MemoryStream())
				{
					stream.CopyTo(copy);
					_savedPreferences = copy.ToArray();
				}
			_listener.Start();
			// This must follow Start, since LocalEndpoint carries the real port only once the
			// listener is bound.
			new Preferences().ServerAddress = "localhost:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
		}

		/// <summary>
		/// xUnit creates this class for each test, so the file is restored after every single test.
		/// </summary>
		public void Dispose()
		{
			_listener.Stop();
			var store = IsolatedStorageFile.GetUserStoreForApplication();
			if (_savedPreferences == null)
				store.DeleteFile(PreferencesFile);
			else
				using (var stream = store.OpenFile(PreferencesFile, FileMode.Create))
					stream.Write(_savedPreferences, 0, _savedPreferences.Length);
		}

		[Fact]
		public void WatchCyclesTheSpeedsAndStartFollowsTheChosenOne()
		{
			// Starting on the last value in the list makes the first tap wrap to the first one, so
			// the taps visit every speed and end where they began.
			new Preferences().WatchSpeed = ChessGameSpeed.Standard;
			var expected = new object[] { ChessGameSpeed.OneMinute, ChessGameSpeed.ThreeMinute, ChessGameSpeed.Bullet, ChessGameSpeed.FiveMinute,
				ChessGameSpeed.Blitz, ChessGameSpeed.FifteenMinute, ChessGameSpeed.Standard };
			cycleAndStart(game => game.OnMainMenuHoldWatch(), p => p.WatchSpeed, expected, "follow /s");
		}

		[Fact]
		public void PuzzleCyclesTheDifficultiesAndStartAsksThePuzzleBot()
		{
			new Preferences().PuzzleDifficulty = PuzzleType.Hard;
			var expected = new object[] { PuzzleType.Easy, PuzzleType.Medium, PuzzleType.Hard };
			cycleAndStart(game => game.OnMainMenuHoldPuzzle(), p => p.PuzzleDifficulty, expected, "tell puzzlebot gt");
		}

		[Fact]
		public void EndgameCyclesTheEndingsAndStartAsksTheEndgameBot()
		{
			new Preferences().EndgamePractice = EndgameType.KQk;
			var expected = new object[] { EndgameType.KRk, EndgameType.KQkn, EndgameType.KRkn, EndgameType.KBNk,
				EndgameType.KQkr, EndgameType.KBBk, EndgameType.KQk };
			cycleAndStart(game => game.OnMainMenuHoldEndgame(), p => p.EndgamePractice, expected, "tell endgamebot play KQk");
		}

		[Fact]
		public void BoardSettingsBesideTheGameScreenChangeWhatItShows()
		{
			// Texture 3 is the highest the cycle reaches, so the first tap wraps to 0, meaning no
			// texture.
			new Preferences().BoardTexture = 3;
			using (var game = Harness.Start())
			{
				game.OnMainMenuClickLecture();
				settle(game);
				Assert.Same(game.GameScreen, game.ScreenManager.Primary);

				// A swipe to the left brings the board settings in from the right.
				var swipe = new Touch(0, TouchLocationState.Pressed, new Vector2(400, 300), game.ScreenManager.Now);
				game.ScreenManager.ProcessTouch(swipe);
				swipe.State = TouchLocationState.Moved;
				swipe.Current = new Point(100, 300);
				swipe.Motion = new Point(-100, 0);
				game.ScreenManager.ProcessTouch(swipe);
				swipe.State = TouchLocationState.Released;
				settle(game);
				var screen = Assert.IsType<BoardSettingsScreen>(game.ScreenManager.Primary);
				// Sorted from top to bottom, the indexes used below are 2 for the colour reset, 3
				// for texture, 4 for last-move highlight, 5 for chat and 6 for theme.
				var buttons = screen.Widgets.OfType<ButtonWidget>().OrderBy(b => b.Position.Top).ToList();
				var pickers = screen.Widgets.OfType<ColorPickerWidget>().ToList();
				var board = game.GameScreen.Widgets.OfType<GameBoardBackgroundWidget>().Single();

				// Texture: none, 1, 2, 3 and round again; the board beside shows each.
				var textures = new List<int>();
				for (int i = 0; i < 4; i++)
				{
					tap(game, buttons[3].Position.Center);
					textures.Add(new Preferences().BoardTexture);
					// Texture n shows BoardTextures[n - 1] and 0 shows null; for example 2 picks
					// index 1.
					Assert.Same(textures[i] == 0 ? null : game.Resources.BoardTextures[textures[i] - 1], board.Texture);
				}
				Assert.Equal(new[] { 0, 1, 2, 3 }, textures);

				bool highlight = game.Preferences.HighlightLastMove;
				tap(game, buttons[4].Position.Center);
				Assert.Equal(!highlight, new Preferences().HighlightLastMove);

				bool light = game.Preferences.IsLightTheme;
				tap(game, buttons[6].Position.Center);
				Assert.Equal(!light, new Preferences().IsLightTheme);
				Assert.Equal(!light, Configuration.IsLightTheme);
				// Switching the theme must also recolour the line rectangles drawn at the game
				// screen's line depth.
				Assert.Equal(game.Preferences.BoardLineColor, game.GameScreen.Widgets.OfType<RectangleWidget>().First(w => w.Depth == game.GameScreen.DepthLines).Color);

				// Board colour: press the swatch, drag into the picker that opens to its left, let go.
				var swatch = pickers[0].Position;
				var drag = new Touch(0, TouchLocationState.Pressed, new Vector2(swatch.Center.X, swatch.Center.Y), game.ScreenManager.Now);
				game.ScreenManager.ProcessTouch(drag);
				Assert.Same(pickers[0], drag.Handler);
				drag.State = TouchLocationState.Moved;
				// The point lies three swatch widths to the left of the swatch and one height
				// below its top, inside the picker that opens to its left.
				drag.Current = new Point(swatch.Left - swatch.Width * 3, swatch.Top + swatch.Height);
				// Once the press has been taken, the remaining states go straight to its handler,
				// as tap does.
				drag.Handler.ProcessTouch(drag);
				drag.State = TouchLocationState.Released;
				drag.Handler.ProcessTouch(drag);
				Assert.NotEqual(game.Preferences.DefaultBoardColor, new Preferences().BoardColor);
				Assert.Equal(pickers[0].Color, game.Preferences.BoardColor);
				Assert.Equal(game.Preferences.LightSquareColor, board.LightSquareColor);

				tap(game, buttons[2].Position.Center);
				Assert.Equal(game.Preferences.DefaultBoardColor, game.Preferences.BoardColor);
				Assert.Equal(game.Preferences.DefaultBoardColor, pickers[0].Color);
			}
		}

		[Fact]
		public void ChatTurnsOnOnlyAfterTheAgeQuestionIsAnsweredYes()
		{
			var preferences = new Preferences();
			preferences.VerifiedAge = false;
			preferences.ShowChat = false;
			preferences.ShowShout = false;
			using (var game = Harness.Start())
			{
				// Jump puts the board settings beside the game screen directly, without the swipe.
				game.ScreenManager.Select(game.GameScreen, game.BoardSettingsScreen, null, ScreenManager.SelectAction.Jump);
				var chat = game.BoardSettingsScreen.Widgets.OfType<ButtonWidget>().OrderBy(b => b.Position.Top).ToList()[5].Position.Center;

				// Tapping the question away answers no.
				tap(game, chat);
				settle(game);
				Assert.IsType<AgePopupScreen>(game.ScreenManager.Primary);
				// The centre of the 480 by 800 screen; a tap with no hold counts as the answer no.
				tap(game, new Point(240, 400));
				settle(game);
				Assert.Same(game.BoardSettingsScreen, game.ScreenManager.Primary);
				Assert.False(new Preferences().VerifiedAge);
				Assert.False(game.Preferences.ShowChat);

				// Holding it answers yes, which shows chat; after that the button toggles it directly.
				tap(game, chat);
				settle(game);
				// A two-second hold counts as the answer yes.
				tap(game, new Point(240, 400), 2);
				settle(game);
				Assert.Same(game.BoardSettingsScreen, game.ScreenManager.Primary);
				Assert.True(new Preferences().VerifiedAge);
				Assert.True(game.Preferences.ShowChat && game.Preferences.ShowShout);
				tap(game, chat);
				Assert.Same(game.BoardSettingsScreen, game.ScreenManager.Primary);
				// Once the age is verified, one tap turns both chat and shout off without the
				// popup.
				Assert.False(new Preferences().ShowChat || game.Preferences.ShowShout);
			}
		}

		[Fact]
		public void PlayAndAccountButtonsAnswerOnScreensLoadedAgain()
		{
			var preferences = new Preferences();
			preferences.ServerType = ServerType.FICS;
			preferences.IsGuest = false;
			preferences.PlayRated = false;
			using (var game = Harness.Start())
			{
				// -- the content of a screen is unloaded and loaded again, as the phone does: its buttons are made anew
				var play = new PlaySettingsScreen(game.ScreenManager, game);
				game.ScreenManager.Select(game.MainMenuScreen, play, null, ScreenManager.SelectAction.Jump);
				// Reloading before the tap checks that the new buttons still change the
				// preference.
				reload(play);
				tap(game, buttons(play)[2].Position.Center);
				Assert.True(new Preferences().PlayRated);

				game.OnMainMenuClickAccount();
				settle(game);
				var account = game.ScreenManager.Primary;
				reload(account);
				tap(game, buttons(account)[2].Position.Center);
				Assert.True(new Preferences().IsGuest);
			}
		}

		static void reload(Screen screen)
		{
			// Layout comes last so that the buttons made anew have positions before the test reads
			// them.
			screen.UnloadContent();
			screen.LoadContent();
			screen.Layout();
		}

		static List<ButtonWidget> buttons(Screen screen)
		{
			return screen.Widgets.OfType<ButtonWidget>().OrderBy(b => b.Position.Top).ToList();
		}

		/// <summary>
		/// Opens a screen, checks that its top button steps through the expected values in order,
		/// then checks that its second button sends the command and leaves the game screen in
		/// front.
		/// </summary>
		void cycleAndStart(Action<ChessClub> open, Func<Preferences, object> choice, object[] expected, string command)
		{
			using (var game = Harness.Start())
			using (var client = acceptClient(game))
			{
				// The login belongs to the server's own code; here the connection is taken as logged in.
				game.Server.Status = Server.LoginStatus.Ready;
				open(game);
				settle(game);
				var buttons = game.ScreenManager.Primary.Widgets.OfType<ButtonWidget>().OrderBy(b => b.Position.Top).ToList();
				var seen = new List<object>();
				// One tap per expected value; the loop variable itself is not read.
				foreach (var unused in expected)
				{
					tap(game, buttons[0].Position.Center);
					seen.Add(choice(new Preferences()));
				}
				Assert.Equal(expected, seen);

				tap(game, buttons[1].Position.Center);
				var received = new StringBuilder();
				var stream = client.GetStream();
				// Each byte is read as one character, and polling happens between frames so the
				// game keeps running until the command and its newline have arrived.
				game.FramesUntil(() =>
				{
					while (stream.DataAvailable)
						received.Append((char)stream.ReadByte());
					return received.ToString().Contains(command + "\n");
				});
				settle(game);
				Assert.Same(game.GameScreen, game.ScreenManager.Primary);
			}
		}

		/// <summary>
		/// Waits for the game to dial in, accepts it, then waits until the game's own side reports
		/// Connected.
		/// </summary>
		TcpClient acceptClient(ChessClub game)
		{
			game.FramesUntil(() => _listener.Pending());
			var client = _listener.AcceptTcpClient();
			game.FramesUntil(() => game.Server.State == NetStreamState.Connected);
			return client;
		}

		static void settle(ChessClub game)
		{
			// One frame lets a transition started by the last input begin; then frames run until
			// it is over.
			game.Frames(1);
			game.FramesUntil(() => !game.ScreenManager.IsInTransition);
		}

		/// <summary>
		/// A finger put down, held for the given time, and lifted, handed over as the input manager does.
		/// </summary>
		static void tap(ChessClub game, Point at, double holdSeconds = 0)
		{
			// The press goes through the screen manager, which sets the handler; Moved and
			// Released go to that handler with the hold time as Duration, and nothing more happens
			// if no widget took the press.
			var touch = new Touch(0, TouchLocationState.Pressed, new Vector2(at.X, at.Y), game.ScreenManager.Now);
			game.ScreenManager.ProcessTouch(touch);
			foreach (var state in new[] { TouchLocationState.Moved, TouchLocationState.Released })
			{
				touch.State = state;
				touch.Duration = TimeSpan.FromSeconds(holdSeconds);
				if (touch.Handler != null)
					touch.Handler.ProcessTouch(touch);
			}
			// One frame lets the effects of the release be applied before the caller checks them.
			game.Frames(1);
		}
	}
}

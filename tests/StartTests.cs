/*
 * Start-up tests on the harnessed game. They check that the main menu comes up in a 480 by 800
 * portrait buffer with one button per title string, each with its text drawn. They check that
 * widening the buffer to 800 by 480 while a button is held moves the menu into landscape with a
 * second column. They also check that the idle lock stays off on the game screen and over its
 * popups, and comes back on at the menu.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using TaldaZa.Animation;
using TaldaZa.Input;
using Xunit;

namespace ChessClub.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartShowsTheMainMenuWithItsTexts()
		{
			using (var game = Harness.Start())
			{
				game.Frames(5);
				Assert.Same(game.MainMenuScreen, game.ScreenManager.Primary);
				// A portrait back buffer is expected to be 480 wide and 800 high.
				Assert.Equal(new Point(480, 800), new Point(game.GraphicsDevice.PresentationParameters.BackBufferWidth, game.GraphicsDevice.PresentationParameters.BackBufferHeight));
				Assert.Equal(DisplayOrientation.Portrait, Configuration.Orientation);

				var buttons = game.MainMenuScreen.Widgets.OfType<ButtonWidget>().ToList();
				var expected = new[] { Strings.MainMenuTitle, Strings.MainMenuButtonPlay1, Strings.MainMenuButtonWatch1, Strings.MainMenuButtonLecture1,
					Strings.MainMenuButtonPuzzle1, Strings.MainMenuButtonEndgame1, Strings.MainMenuButtonAccount1 };
				Assert.Equal(expected.Length, buttons.Count);

				// -- what is on screen: each button's first line is its string, and its text is drawn inside it
				var pixels = new Color[480 * 800];
				game.GraphicsDevice.GetBackBufferData(pixels);
				for (int i = 0; i < buttons.Count; i++)
				{
					// The first button is the title and is measured with the title font; the
					// others use the major font.
					var font = i == 0 ? game.Resources.TitleFont : game.Resources.MajorFont;
					int width = (int)font.MeasureString(expected[i]).X;
					// A slack of two pixels either way is allowed between the line's width and the
					// measured string.
					Assert.InRange(buttons[i].Line1.Width, width - 2, width + 2);
					var box = buttons[i].Position;
					int bright = 0;
					// The pixels are row-major, so (x, y) sits at y * 480 + x in the portrait
					// buffer.
					for (int y = box.Top; y < box.Bottom; y++)
						for (int x = box.Left; x < box.Right; x++)
							if (pixels[y * 480 + x].R > 200)
								bright++;
					// More than 50 pixels with red above 200 inside the box count as its text
					// being drawn.
					Assert.True(bright > 50, expected[i] + " is not drawn");
				}
			}
		}

		[Fact]
		public void AWindowWiderThanTallIsThePhoneTurned()
		{
			using (var game = Harness.Start())
			{
				// -- Puzzle is held down while the phone turns
				var puzzle = game.MainMenuScreen.Widgets.OfType<ButtonWidget>().ToList()[4];
				game.ScreenManager.ProcessTouch(new Touch(0, TouchLocationState.Pressed, new Vector2(puzzle.Position.Center.X, puzzle.Position.Center.Y), game.ScreenManager.Now));
				game.Frames(1);
				// A back buffer wider than tall should be read as the phone turned to landscape.
				game.GraphicsDeviceManager.PreferredBackBufferWidth = 800;
				game.GraphicsDeviceManager.PreferredBackBufferHeight = 480;
				game.GraphicsDeviceManager.ApplyChanges();
				game.Frames(3);
				Assert.Equal(DisplayOrientation.LandscapeLeft, Configuration.Orientation);
				Assert.Equal(800, Configuration.ScreenWidth);
				var buttons = game.MainMenuScreen.Widgets.OfType<ButtonWidget>().ToList();
				// Five pixels of slack allow Puzzle's column to start slightly before Play's right
				// edge.
				Assert.True(buttons[4].Position.X > buttons[1].Position.Right - 5, "Puzzle stands in a second column beside Play");

				// -- its pressed look is drawn at its new place
				var pixels = new Color[800 * 480];
				game.GraphicsDevice.GetBackBufferData(pixels);
				var box = puzzle.Position;
				// The buffer is now 800 wide, so rows are indexed by y * 800.
				Assert.True(Enumerable.Range(box.Top, box.Height).Sum(y => Enumerable.Range(box.Left, box.Width).Count(x => pixels[y * 800 + x].R > 200)) > 50);
			}
		}

		[Fact]
		public void TheGameScreenKeepsThePhoneUnlockedWhenAsked()
		{
			using (var game = Harness.Start())
			{
				game.Preferences.PreventLockScreen = true;
				game.OnMainMenuClickLecture();
				game.FramesUntil(() => game.ScreenManager.Primary == game.GameScreen && !game.ScreenManager.IsInTransition);
				// With PreventLockScreen set, reaching the game screen turns idle detection off.
				Assert.Equal(IdleDetectionMode.Disabled, PhoneApplicationService.Current.UserIdleDetectionMode);
				// -- a popup over the game screen does not leave it
				game.GameScreen.ShowOfferScreen();
				game.FramesUntil(() => game.ScreenManager.Primary is OfferScreen && !game.ScreenManager.IsInTransition);
				game.ScreenManager.FadeOutPopup();
				game.FramesUntil(() => game.ScreenManager.Primary == game.GameScreen && !game.ScreenManager.IsInTransition);
				Assert.Equal(IdleDetectionMode.Disabled, PhoneApplicationService.Current.UserIdleDetectionMode);
				game.OnGameScreenClickBack();
				game.FramesUntil(() => game.ScreenManager.Primary == game.MainMenuScreen && !game.ScreenManager.IsInTransition);
				// Going back to the main menu turns idle detection on again.
				Assert.Equal(IdleDetectionMode.Enabled, PhoneApplicationService.Current.UserIdleDetectionMode);
			}
		}
	}
}

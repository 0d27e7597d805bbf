/*
 * Checks several widgets and helpers: markup text layout, a menu piece's animation, colour
 * clamping, a saved preference, and how taps and holds become clicks, holds and page openings. The
 * Harness tests run frames of a started game. The colour and preference tests use the classes
 * directly, and the tap test builds a bare button and feeds it touches through the shared touch
 * helper.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using TaldaZa.Animation;
using TaldaZa.Input;
using TaldaZa.Util;
using Xunit;

namespace ChessClub.Tests
{
	public class AnimationTests
	{
		[Fact]
		public void CompiledTextWrapsToItsWidthAndRejectsBadMarkup()
		{
			using (var game = Harness.Start())
			{
				// A wrap width of 0 keeps the whole text on one line, so the single copy must come
				// out wider than the 200 the wrapped copy fits in.
				var style = new CompiledText.Style(game.Resources.MinorFont);
				int line = game.Resources.MinorFont.LineSpacing;
				const string text = "Play, watch and <b>learn chess</b> on the <i>internet chess servers</i> FICS, ICC and WCL.";

				var wrapped = new CompiledText(text, CompiledText.MarkupType.HtmlMarkup, style, 200);
				var single = new CompiledText(text, CompiledText.MarkupType.HtmlMarkup, style, 0);
				Assert.InRange(wrapped.Width, 1, 200);
				Assert.True(wrapped.Height >= 3 * line);
				Assert.Equal(line, single.Height);
				Assert.True(single.Width > 200);

				// Four line heights for "a<p>b\n\nc": the paragraph tag and the blank line each
				// add to the height.
				Assert.Equal(4 * line, new CompiledText("a<p>b\n\nc", CompiledText.MarkupType.HtmlMarkup, style, 200).Height);
				// A limit of 2 * line + 1 holds two whole lines but not three, so the height drops
				// to exactly two lines.
				wrapped.ForceVerticalFit(2 * line + 1);
				Assert.Equal(2 * line, wrapped.Height);

				// Each case breaks a different markup rule: an unclosed tag, an unopened close, an
				// unknown tag, and a bare '<'.
				foreach (var bad in new[] { "<b>never closed", "closed</b> never opened", "<u>unknown</u>", "a < b" })
					Assert.Throws<TextFormatException>(() => new CompiledText(bad, CompiledText.MarkupType.HtmlMarkup, style, 200));
			}
		}

		[Fact]
		public void MenuPiecesMoveAlongTheirWay()
		{
			using (var game = Harness.Start())
			{
				MenuPieceWidget pawn = null;
				game.FramesUntil(() => (pawn = game.MainMenuScreen.Widgets.OfType<MenuPieceWidget>()
					.FirstOrDefault(p => p.Position == p.Parent.GetSquareRectangle(4, 1))) != null);
				Rectangle from = pawn.Position, to = pawn.Parent.GetSquareRectangle(4, 3);
				bool between = false;
				game.FramesUntil(() =>
				{
					// The check is strict on both sides, so a piece that jumped straight from (4,
					// 1) to (4, 3) would leave between false.
					between |= pawn.Position.Y < from.Y && pawn.Position.Y > to.Y;
					return pawn.Position == to;
				}, 150);
				Assert.True(between);
			}
		}

		[Fact]
		public void HslAdjustClamps()
		{
			var board = new HslColor(new Color(211, 182, 129));
			// Adjust clamps: ±300 in lightness saturates to white or black, and -300 saturation
			// leaves equal channels.
			Assert.Equal(Color.White, board.Adjust(0, 0, 300));
			Assert.Equal(Color.Black, board.Adjust(0, 0, -300));
			Color gray = board.Adjust(0, -300, 0);
			Assert.True(gray.R == gray.G && gray.G == gray.B);
			Color red = board.Adjust(-300, 300, 0);
			Assert.True(red.R > 250 && red.G == red.B);
		}

		[Fact]
		public void ColorSavedByPreferencesComesBackAfterRestart()
		{
			var preferences = new Preferences();
			// The key's presence and old value are kept so that the finally block can put the
			// stored preferences back as they were.
			bool had = new SettingsFile("Chess Club Preferences").Values.ContainsKey("BoardColor");
			Color old = preferences.BoardColor;
			var color = new Color(12, 200, 56, 255);
			try
			{
				preferences.BoardColor = color;
				Assert.Equal(color, new SettingsFile("Chess Club Preferences").Get<Color>("BoardColor", Color.Black));
				Assert.Equal(color, new Preferences().BoardColor);
			}
			finally
			{
				var file = new SettingsFile("Chess Club Preferences");
				if (had)
					file.Set<Color>("BoardColor", old);
				else if (file.Values.Remove("BoardColor"))
					file.Save();
			}
		}

		/// <summary>
		/// A finger held still on the panel: Pressed, then Moved on every frame (as XNA and MonoGame report it), then Released;
		/// handed to its handler, or to the handler given, as InputManager does.
		/// </summary>
		static void touch(InputHandler handler, TimeSpan held)
		{
			// 333333 ticks is 33.3333 ms, so frames run about 30 a second. A 200 ms hold is
			// Pressed at 0, Moved for frames 1 to 6 (the sixth at 199.9998 ms) and Released at
			// 233.3 ms.
			var frame = TimeSpan.FromTicks(333333);
			var finger = new Touch(0, TouchLocationState.Pressed, new Vector2(50, 50), TimeSpan.Zero);
			for (var now = TimeSpan.Zero; ; now += frame)
			{
				finger.Duration = now;
				finger.State = now == TimeSpan.Zero ? TouchLocationState.Pressed : now < held ? TouchLocationState.Moved : TouchLocationState.Released;
				(finger.Handler ?? handler).ProcessTouch(finger);
				if (finger.State == TouchLocationState.Released)
					break;
			}
		}

		[Fact]
		public void ATapClicksOnceAndAHoldFiresOnHoldInstead()
		{
			var button = new ButtonWidget(null, 0, null);
			button.Position = new Rectangle(0, 0, 100, 100);
			int clicks = 0, holds = 0;
			button.OnClick += () => clicks++;
			button.OnHold += () => holds++;

			touch(button, TimeSpan.FromMilliseconds(200));
			Assert.Equal(1, clicks);
			Assert.Equal(0, holds);

			// The long hold fires OnHold and does not count a second click.
			touch(button, TimeSpan.FromSeconds(1.5));
			Assert.Equal(1, clicks);
			Assert.Equal(1, holds);
		}

		[Fact]
		public void AboutPopupClosesOnTapAndOpensHelpOnHold()
		{
			using (var game = Harness.Start())
			{
				var output = new StringWriter();
				var console = Console.Out;
				try
				{
					// The WebBrowserTask stub prints "[browser] " and its address to Console.Out,
					// so capturing it shows whether the help page would have opened.
					Console.SetOut(output);
					// The captured text builds up across both passes, so 0.2 must come before 1.5.
					// Otherwise the short hold would see the long hold's help address.
					foreach (var held in new[] { 0.2, 1.5 })
					{
						game.OnMainMenuClickTitle();
						game.FramesUntil(() => game.ScreenManager.Primary is AboutScreen && !game.ScreenManager.IsInTransition);
						touch(game.ScreenManager, TimeSpan.FromSeconds(held));
						game.FramesUntil(() => game.ScreenManager.Primary == game.MainMenuScreen && !game.ScreenManager.IsInTransition);
						Assert.Equal(held > 1, output.ToString().Contains("[browser] " + Strings.UrlHelp));
					}
				}
				finally
				{
					Console.SetOut(console);
				}
			}
		}
	}
}

/*
 * Shows a centred about popup: trial or full about text, laid out in a square box over a textured
 * background. Layout sizes the box, compiles the text to its width, and centres the text
 * vertically when it comes out shorter than the box. It also clears the cached background
 * rectangle, so the next Draw rebuilds it at the new position. A tap, a release or the back button
 * fades the popup out, and a tap-and-hold also opens the help page in the phone's web browser.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Phone.Tasks;
using TaldaZa.Animation;
using TaldaZa.Input;

namespace ChessClub
{
	public class AboutScreen : Screen
	{
		public AboutScreen(ScreenManager screenManager, ChessClub app)
			: base(screenManager)
		{
			App = app;
		}

		public override void LoadContent()
		{
		}

		public override void UnloadContent()
		{
			Widgets.Clear();
		}

		public override void Layout()
		{
			var textStyle = new CompiledText.Style(App.Resources.MinorFont);
			textStyle.TextAttributes |= CompiledText.Attributes.Center;
			var text = Configuration.IsTrial ? Strings.AboutPopupTrial : Strings.AboutPopup;
			var width = Configuration.ScaleX(Configuration.NormalizeForX(0.9));

			_text = new CompiledText(text, CompiledText.MarkupType.HtmlMarkup, textStyle, width);
			_position.Width = width;
			// The box is square, so its height tracks whatever width the scaling produced, in both
			// orientations.
			_position.Height = width; // better to be too big than to small

			_position.X = Configuration.ScreenWidth / 2 - _position.Width / 2;

			if (Orientation == DisplayOrientation.Portrait)
			{
				// In portrait the box is centred on the upper third of the screen instead of the
				// middle, clamped at 0. With a screen height of 800 and a box of 432 this gives
				// 266 - 216 = 50; a box of 600 would give -34 and becomes 0.
				_position.Y = Math.Max(0, Configuration.ScreenHeight / 3 - _position.Height / 2);
			}
			else
			{
				_position.Y = Configuration.ScreenHeight / 2 - _position.Height / 2;
			}

			// The text is fitted to the box height before its height is read, so the centring
			// below works on the fitted size.
			_text.ForceVerticalFit(_position.Height);
			_textPosition = new Rectangle(_position.X, _position.Y, _position.Width, _position.Height);

			if (_text.Height < _position.Height)
			{
				// Half of the leftover height goes above the text: a box of 432 with text of 300
				// moves the text down by 66.
				_textPosition.Y += (_position.Height - _text.Height) / 2;
			}

			// Dropping the cached rectangle makes Draw rebuild it from the new _position.
			_primitive = null;
		}

		public override void ProcessTouch(Touch touch)
		{
			// The popup claims the touch on press, so the later hold and release states of that
			// same touch are handled here.
			if (touch.State == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Pressed)
			{
				touch.Handler = this;
			}

			if (touch.Handler == this)
			{
				if (touch.IsTapAndHold)
				{
					ScreenManager.FadeOutPopup();

					var task = new WebBrowserTask();
					task.Uri = new Uri(Strings.UrlHelp);
					task.Show();

					// The handler is cleared after the browser opens, so the release of the same
					// touch does not trigger a second fade-out.
					touch.Handler = null;
				}
				else if (touch.State == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Released)
				{
					ScreenManager.FadeOutPopup();
					touch.Handler = null;
				}
			}

			base.ProcessTouch(touch);
		}

		public override void Update(GraphicsDevice device, GameTime gameTime)
		{
			// The back button is polled on every frame and only acts when the manager is not in a
			// transition.
			if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed && !ScreenManager.IsInTransition)
			{
				ScreenManager.FadeOutPopup();
			}

			base.Update(device, gameTime);
		}

		public override void Draw(GraphicsDevice device)
		{
			if (SpriteBatch == null)
			{
				SpriteBatch = new SpriteBatch(device);
			}

			SpriteBatch.Begin();

			// The background rectangle is built on the first Draw after Layout reset it, because
			// it needs the graphics device.
			if (_primitive == null)
			{
				_primitive = new PrimitiveRect(device, _position);
			}

			_primitive.Fill(device, App.Resources.AboutScreenBackground, Color.White);

			_text.Draw(SpriteBatch, _textPosition, Color.Black, Configuration.AccentColor);

			SpriteBatch.End();
		}

		public override Rectangle Position
		{
			get
			{
				return _position;
			}
		}

		public ChessClub App;

		private PrimitiveRect _primitive;

		private Rectangle _position;
		private Rectangle _textPosition;

		private CompiledText _text;
	}
}

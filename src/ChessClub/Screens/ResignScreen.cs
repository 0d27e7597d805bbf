/*
 * A popup confirming resignation, with a title, an explanatory text widget and two buttons. Resume
 * fades the popup out and calls App.OnStartPlayingGame. Resign fades it out, sets the server goal
 * to Goal.None and invokes the delegate given to the constructor. Layout fixes the width first,
 * because the body text wraps to it, and then derives the height and vertical position from the
 * wrapped text height. Draw lazily builds the title, body and frame rectangles, which
 * onChangedLayout clears. A press outside the popup or the back button closes it.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using TaldaZa.Animation;
using TaldaZa.Input;

namespace ChessClub
{
	public class ResignScreen : Screen
	{
		public const int DepthWidgets = 20;

		public ResignScreen(ScreenManager screenManager, ChessClub app, OnResignDelegate onResign)
			: base(screenManager)
		{
			App = app;
			// OnResign is invoked in onClickResign without a null check, so callers must pass a
			// delegate.
			OnResign = onResign;
		}

		public override void ProcessTouch(Touch touch)
		{
			//-- our touch handler is null until the touch is outside our own bounds

			if (touch.Handler == null && touch.State == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Pressed)
			{
				// An unclaimed press outside the popup closes it. Presses inside are left for
				// base.ProcessTouch.
				if (!Position.Contains(touch.Current))
				{
					touch.Handler = this;
					ScreenManager.FadeOutPopup();  // make sure screen disappears
				}
			}

			//-- now let Screen do its normal handling

			base.ProcessTouch(touch);
		}

		public override void LoadContent()
		{
			// The subscription lets onChangedLayout drop the cached rectangles; UnloadContent
			// removes it with an equal delegate.
			ScreenManager.OnChangedLayout += new ChangedLayout(onChangedLayout);
			//-- initialize widgets

			Widgets.AddLast(_textWidget = new TextWidget(this, DepthWidgets));
			Widgets.AddLast(_resumeWidget = new ButtonWidget(this, DepthWidgets, null));
			_resumeWidget.OnClick += new ButtonWidgetOnClick(onClickResume);
			Widgets.AddLast(_resignWidget = new ButtonWidget(this, DepthWidgets, null));
			_resignWidget.OnClick += new ButtonWidgetOnClick(onClickResign);

			base.LoadContent();
		}

		public override void UnloadContent()
		{
			ScreenManager.OnChangedLayout -= new ChangedLayout(onChangedLayout);
			Widgets.Clear();
			base.UnloadContent();
		}

		public override void Layout()
		{
			//-- text resources

			CompiledText.Style titleTextStyle = new CompiledText.Style(App.Resources.GameTextFont);
			CompiledText.Style widgetTextStyle = new CompiledText.Style(App.Resources.MediumFont);
			CompiledText.Style detailTextStyle = new CompiledText.Style(App.Resources.SmallFont);

			//-- compose title text and use it to establish layout

			_titleText = new CompiledText(Strings.ResignPopupTitle, CompiledText.MarkupType.HtmlMarkup, titleTextStyle, 0);

			// Buttons and spacers are taller in landscape (0.15 and 0.04) than in portrait (0.1
			// and 0.02), while the margin stays the same.
			int widgetHeight = Configuration.ScaleY(Orientation == DisplayOrientation.Portrait ? 0.1 : 0.15);
			int spacerSmallHeight = Configuration.ScaleY(Orientation == DisplayOrientation.Portrait ? 0.02 : 0.04);
			int marginX = Configuration.ScaleY(0.01);

			_titleHeight = Math.Max(Configuration.ScaleY(0.04), _titleText.Height);
			// Unlike the height, the width uses the same base scale in both orientations, widened
			// only when the title is longer.
			_screenPosition.Width = Math.Max(Configuration.ScaleX(0.8), _titleText.Width);
			// The width and X are settled here, before the body text is compiled, because the text
			// wraps to the width minus both margins.
			_screenPosition.X = Configuration.ScreenWidth / 2 - _screenPosition.Width / 2;

			//-- compose text now

			_textWidget.Text = new CompiledText(Strings.ResignPopupText, CompiledText.MarkupType.HtmlMarkup, detailTextStyle, _screenPosition.Width - marginX * 2);

			//-- create widgets now

			_resumeWidget.SetText(widgetTextStyle, detailTextStyle, Strings.ResignPopupButtonResume1, new string[] { Strings.ResignPopupButtonResume2 });
			_resignWidget.SetText(widgetTextStyle, detailTextStyle, Strings.ResignPopupButtonResign1, new string[] { Strings.ResignPopupButtonResign2 });

			//-- now define positions

			_screenPosition.Height = _titleHeight + spacerSmallHeight + _textWidget.Text.Height + spacerSmallHeight + widgetHeight + spacerSmallHeight + widgetHeight + spacerSmallHeight;
			_screenPosition.Y = Configuration.ScreenHeight / 2 - _screenPosition.Height / 2;

			// The title rectangle uses the text's own height rather than _titleHeight, so a short
			// title sits at the top of its strip.
			_titlePosition = new Rectangle(_screenPosition.Center.X - _titleText.Width / 2, _screenPosition.Y, _titleText.Width, _titleText.Height);
			// The text widget starts below the full title strip, not below the title text, so it
			// lines up with the strip drawn by Draw.
			_textWidget.Position = new Rectangle(_screenPosition.X + marginX, _screenPosition.Y + _titleHeight + spacerSmallHeight, _screenPosition.Width - marginX * 2, _textWidget.Text.Height);
			_resumeWidget.Position = new Rectangle(_screenPosition.X + marginX, _textWidget.Position.Bottom + spacerSmallHeight, _screenPosition.Width - marginX * 2, widgetHeight);
			_resignWidget.Position = new Rectangle(_screenPosition.X + marginX, _resumeWidget.Position.Bottom + spacerSmallHeight, _screenPosition.Width - marginX * 2, widgetHeight);
		}

		public override void Update(GraphicsDevice device, GameTime gameTime)
		{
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

			if (_titlePrimitive == null)
			{
				// The three rectangles are built together the first time Draw runs after a layout
				// change, since they need the device.
				_titlePrimitive = new PrimitiveRect(device, new Rectangle(Position.X, Position.Y, Position.Width, _titleHeight));
				_bodyPrimitive = new PrimitiveRect(device, new Rectangle(Position.X, _titlePrimitive.Position.Bottom, Position.Width, Position.Bottom - _titlePrimitive.Position.Bottom));
				_framePrimitive = new PrimitiveRect(device, Position);
			}

			_titlePrimitive.Fill(SpriteBatch, null, App.Preferences.PlayerBackgroundColor);
			_bodyPrimitive.Fill(SpriteBatch, null, App.Preferences.ChatBackgroundColor);
			_framePrimitive.Frame(SpriteBatch, Configuration.DefaultTextColor);

			_titleText.Draw(SpriteBatch, _titlePosition, Configuration.DefaultTextColor, Configuration.AccentColor);

			SpriteBatch.End();
			// base.Draw is called after this batch ends, so anything it draws goes over the
			// background.
			base.Draw(device);
		}

		public override Rectangle Position
		{
			get
			{
				return _screenPosition;
			}
		}

		// response mechanism

		public void onClickResume()
		{
			ScreenManager.FadeOutPopup();
			App.OnStartPlayingGame();
		}

		public void onClickResign()
		{
			ScreenManager.FadeOutPopup();
			// The goal is reset before OnResign runs, so the callback already sees Goal.None.
			App.Server.Goal = Goal.None;
			OnResign();
		}

		public void onChangedLayout()
		{
			// Clearing the rectangles makes Draw rebuild them to match the new Position.
			_titlePrimitive = null;
			_bodyPrimitive = null;
			_framePrimitive = null;
		}

		public ChessClub App;
		public OnResignDelegate OnResign;

		protected Rectangle _screenPosition;
		protected Rectangle _titlePosition;

		protected int _titleHeight;

		protected PrimitiveRect _titlePrimitive;
		protected PrimitiveRect _bodyPrimitive;
		protected PrimitiveRect _framePrimitive;

		protected CompiledText _titleText;
		protected TextWidget _textWidget;
		protected ButtonWidget _resumeWidget;
		protected ButtonWidget _resignWidget;
	}
}

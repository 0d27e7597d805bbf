/*
 * Shows a centred modal popup with a title band and a wrapped description, and closes it on any
 * unclaimed press or on the Back button. Layout sizes the popup from the measured title and
 * description and places the text widget, while Draw paints the title band, body and frame before
 * the base class draws the widgets. The background rectangles are built lazily on the first Draw
 * and dropped when the screen manager reports a layout change, so they are rebuilt at the new
 * size. LoadContent must run before Layout, because Layout writes into the text widget that
 * LoadContent creates.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using TaldaZa;
using TaldaZa.Animation;
using TaldaZa.Input;

namespace ChessClub
{
	/// <summary>
	/// Popup screen whose Position is the computed popup rectangle rather than the full screen.
	/// </summary>
	public class TextPopupScreen : Screen
	{
		public const int DepthWidgets = 20;
		public ChessClub App;
		public string Title;
		public string Description;
		protected Rectangle _screenPosition;
		protected Rectangle _titlePosition;
		protected int _titleHeight;
		protected PrimitiveRect _titlePrimitive;
		protected PrimitiveRect _bodyPrimitive;
		protected PrimitiveRect _framePrimitive;
		protected CompiledText _titleText;
		protected TextWidget _textWidget;
		public override Rectangle Position { get { return _screenPosition; } }

		public TextPopupScreen(ScreenManager screenManager, ChessClub app, string title, string description)
			: base(screenManager)
		{
			App = app;
			Title = title;
			Description = description;
		}

		/// <summary>
		/// Any press that no other handler has claimed closes the popup, wherever it lands. Because
		/// the touch is claimed before the base call, the base loop skips the widgets for that
		/// press.
		/// </summary>
		public override void ProcessTouch(TaldaZa.Input.Touch touch)
		{
			if (touch.Handler == null)
				if (touch.State == TouchLocationState.Pressed)
				{
					touch.Handler = this;
					ScreenManager.FadeOutPopup();
				}
			base.ProcessTouch(touch);
		}

		public override void LoadContent()
		{
			// The handler registered here is removed in UnloadContent, so each load is paired with
			// one unload.
			ScreenManager.OnChangedLayout += onChangedLayout;
			Widgets.AddLast(_textWidget = new TextWidget(this, DepthWidgets));
			base.LoadContent();
		}

		public override void UnloadContent()
		{
			ScreenManager.OnChangedLayout -= onChangedLayout;
			Widgets.Clear();

			base.UnloadContent();
		}

		/// <summary>
		/// The popup is at least the configured minimum width, and wider if the title needs it. The
		/// description wraps to that width minus a margin on each side. For example, with a width
		/// of 400, horizontal spacing of 5, a title height of 30, vertical spacing of 10 and a
		/// description 100 high, the text wraps to 390 and the popup is 150 high, centred on both
		/// axes.
		/// </summary>
		public override void Layout()
		{
			var titleStyle = new CompiledText.Style(App.Resources.GameTextFont);
			var textStyle = new CompiledText.Style(App.Resources.SmallFont);
			_titleText = new CompiledText(Title, CompiledText.MarkupType.HtmlMarkup, titleStyle, 0);
			// Portrait orientation uses half the vertical gap that landscape uses.
			int verticalSpacing = Configuration.ScaleY(Orientation == DisplayOrientation.Portrait ? 0.02 : 0.04);
			int horizontalSpacing = Configuration.ScaleY(0.01);
			// The title band keeps a minimum height even when the title text is shorter.
			_titleHeight = Math.Max(Configuration.ScaleY(0.04), _titleText.Height);
			_screenPosition.Width = Math.Max(Configuration.ScaleX(0.8), _titleText.Width);
			_screenPosition.X = Configuration.ScreenWidth / 2 - _screenPosition.Width / 2;
			_textWidget.Text = new CompiledText(Description, CompiledText.MarkupType.HtmlMarkup, textStyle, _screenPosition.Width - horizontalSpacing * 2);
			_screenPosition.Height = _titleHeight + verticalSpacing + _textWidget.Text.Height + verticalSpacing;
			_screenPosition.Y = Configuration.ScreenHeight / 2 - _screenPosition.Height / 2;
			
			// The title is centred horizontally within the popup and sits at its top edge.
			_titlePosition = new Rectangle(_screenPosition.Center.X - _titleText.Width / 2, _screenPosition.Y, _titleText.Width, _titleText.Height);
			_textWidget.Position = new Rectangle(_screenPosition.X + horizontalSpacing, _screenPosition.Y + _titleHeight + verticalSpacing, _screenPosition.Width - horizontalSpacing * 2, _textWidget.Text.Height);
		}

		public override void Update(GraphicsDevice device, GameTime gameTime)
		{
			// IsInTransition stops a held Back button from starting another fade on every frame
			// while the popup is already fading out.
			if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
				if (!ScreenManager.IsInTransition)
				{
					ScreenManager.FadeOutPopup();
				}
			base.Update(device, gameTime);
		}

		public override void Draw(GraphicsDevice device)
		{
			if (SpriteBatch == null)
				SpriteBatch = new SpriteBatch(device);
			SpriteBatch.Begin();
			// The title primitive stands for all three: they are created together here and cleared
			// together in onChangedLayout.
			if (_titlePrimitive == null)
			{
				_titlePrimitive = new PrimitiveRect(device, new Rectangle(Position.X, Position.Y, Position.Width, _titleHeight));
				_bodyPrimitive = new PrimitiveRect(device, new Rectangle(Position.X, _titlePrimitive.Position.Bottom, Position.Width, Position.Bottom - _titlePrimitive.Position.Bottom));
				_framePrimitive = new PrimitiveRect(device, Position);
			}
			_titlePrimitive.Fill(SpriteBatch, null, App.Preferences.PlayerBackgroundColor);
			_bodyPrimitive.Fill(SpriteBatch, null, App.Preferences.ChatBackgroundColor);
			_framePrimitive.Frame(SpriteBatch, Configuration.DefaultTextColor);
			_titleText.Draw(SpriteBatch, _titlePosition, Configuration.DefaultTextColor, Configuration.AccentColor);
			SpriteBatch.End();
			// The popup background is finished and its batch ended before the widgets draw, so the
			// description appears on top of it.
			base.Draw(device);
		}

		/// <summary>
		/// Clearing the primitives makes the next Draw rebuild them from the current Position.
		/// </summary>
		public void onChangedLayout()
		{
			_titlePrimitive = null;
			_bodyPrimitive = null;
			_framePrimitive = null;
		}
	}

	/// <summary>
	/// Popup that shows the trial title and text from the string resources.
	/// </summary>
	public class TrialScreen : TextPopupScreen
	{
		public TrialScreen(ScreenManager screenManager, ChessClub app)
			: base(screenManager, app, Strings.TrialPopupTitle, Strings.TrialPopupText)
		{
			App = app;

			screenManager.OnChangedLayout += onChangedLayout;
		}
	}
}

/*
 * A popup of five game actions, each of which fades the popup out and sends the matching command
 * through App.Server: draw offer, resignation, takeback, adjournment and abort. LoadContent
 * creates the buttons and subscribes to layout changes, and UnloadContent undoes both. Layout
 * sizes the popup from the title and stacks the buttons beneath it. Draw lazily builds the title,
 * body and frame rectangles from Position, and onChangedLayout discards them so that they are
 * rebuilt. A press outside the popup or the back button dismisses it without sending anything.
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
	public class OfferScreen : Screen
	{
		public const int DepthWidgets = 20;

		public OfferScreen(ScreenManager screenManager, ChessClub app)
			: base(screenManager)
		{
			App = app;
		}

		public override void LoadContent()
		{
			// The handler is removed in UnloadContent using a new delegate for the same method. C#
			// delegate equality matches it, so the subscription does not pile up across
			// load/unload cycles.
			ScreenManager.OnChangedLayout += new ChangedLayout(onChangedLayout);
			//-- initialize widgets

			Widgets.AddLast(_drawWidget = new ButtonWidget(this, DepthWidgets, null));
			_drawWidget.OnClick += new ButtonWidgetOnClick(onClickDraw);
			Widgets.AddLast(_resignWidget = new ButtonWidget(this, DepthWidgets, null));
			_resignWidget.OnClick += new ButtonWidgetOnClick(onClickResign);
			Widgets.AddLast(_takebackWidget = new ButtonWidget(this, DepthWidgets, null));
			_takebackWidget.OnClick += new ButtonWidgetOnClick(onClickTakeback);
			Widgets.AddLast(_adjournWidget = new ButtonWidget(this, DepthWidgets, null));
			_adjournWidget.OnClick += new ButtonWidgetOnClick(onClickAdjourn);
			Widgets.AddLast(_abortWidget = new ButtonWidget(this, DepthWidgets, null));
			_abortWidget.OnClick += new ButtonWidgetOnClick(onClickAbort);

			base.LoadContent();
		}

		public override void UnloadContent()
		{
			// This removes the delegate added in LoadContent; it matches because it wraps the same
			// method on the same instance.
			ScreenManager.OnChangedLayout -= new ChangedLayout(onChangedLayout);
			_drawWidget = null;
			_resignWidget = null;
			_takebackWidget = null;
			_adjournWidget = null;
			_abortWidget = null;

			Widgets.Clear();
			base.UnloadContent();
		}

		public override void ProcessTouch(Touch touch)
		{
			//-- our touch handler is null until the touch is outside our own bounds

			if (touch.Handler == null && touch.State == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Pressed)
			{
				// Only an unclaimed press that lands outside the popup bounds is claimed here and
				// closes the popup. A press inside stays unclaimed and goes on to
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

		public override void Layout()
		{
			//-- text resources

			CompiledText.Style titleTextStyle = new CompiledText.Style(App.Resources.GameTextFont);
			CompiledText.Style widgetTextStyle = new CompiledText.Style(App.Resources.MinorFont);
			CompiledText.Style detailTextStyle = new CompiledText.Style(App.Resources.SmallFont);

			// The compiled title is measured before any sizing, because its width and height feed
			// the popup width and the title strip height.
			_titleText = new CompiledText(Strings.OfferPopupTitle, CompiledText.MarkupType.HtmlMarkup, titleTextStyle, 0);

			//-- create widgets

			_drawWidget.SetText(widgetTextStyle, detailTextStyle, Strings.OfferPopupButtonDraw1, new string[] { Strings.OfferPopupButtonDraw2 });
			_resignWidget.SetText(widgetTextStyle, detailTextStyle, Strings.OfferPopupButtonResign1, new string[] { Strings.OfferPopupButtonResign2 });
			_takebackWidget.SetText(widgetTextStyle, detailTextStyle, Strings.OfferPopupButtonTakeback1, new string[] { Strings.OfferPopupButtonTakeback2, Strings.OfferPopupButtonTakeback3 });
			_adjournWidget.SetText(widgetTextStyle, detailTextStyle, Strings.OfferPopupButtonAdjourn1, new string[] { Strings.OfferPopupButtonAdjourn2 });
			_abortWidget.SetText(widgetTextStyle, detailTextStyle, Strings.OfferPopupButtonAbort1, new string[] { Strings.OfferPopupButtonAbort2 });

			//-- aspect specific settings

			int widgetHeight, spacerSmallHeight, marginX;

			if (Configuration.Orientation == DisplayOrientation.Portrait)
			{
				widgetHeight = Configuration.ScaleY(0.09);
				spacerSmallHeight = Configuration.ScaleY(0.02);
				// The horizontal margin is scaled with ScaleY, the same as in landscape.
				marginX = Configuration.ScaleY(0.01);
						
				// The popup is at least the scaled base width, and is widened to the title's width
				// when the title is longer.
				_screenPosition.Width = Math.Max(Configuration.ScaleX(0.8), _titleText.Width);
			}
			else
			{
				widgetHeight = Configuration.ScaleY(0.14);
				spacerSmallHeight = Configuration.ScaleY(0.03);
				marginX = Configuration.ScaleY(0.01);

				_screenPosition.Width = Math.Max(Configuration.ScaleX(0.6), _titleText.Width);
			}

			//-- now define positions

			_titleHeight = Math.Max(Configuration.ScaleY(0.04), _titleText.Height);
			// The height is the title, one spacer, and five button-plus-spacer rows. With a title
			// of 32, spacers of 16 and buttons of 72 that gives 32 + 16 + 5 * 88 = 488. The 5 must
			// match the number of buttons stacked below.
			_screenPosition.Height = _titleHeight + spacerSmallHeight + (widgetHeight + spacerSmallHeight) * 5;
			_screenPosition.X = Configuration.ScreenWidth / 2 - _screenPosition.Width / 2;
			_screenPosition.Y = Configuration.ScreenHeight / 2 - _screenPosition.Height / 2;

			// The title is centred horizontally at the popup's top. It uses _titleHeight, so a
			// title shorter than the minimum still gets the full strip.
			_titlePosition = new Rectangle(_screenPosition.Center.X - _titleText.Width / 2, _screenPosition.Y, _titleText.Width, _titleHeight);
			// Each button sits one spacer below the previous element and is inset by marginX on
			// both sides. Reordering these lines would break the chain of Bottom references.
			_drawWidget.Position = new Rectangle(_screenPosition.X + marginX, _titlePosition.Bottom + spacerSmallHeight, _screenPosition.Width - marginX * 2, widgetHeight);
			_resignWidget.Position = new Rectangle(_screenPosition.X + marginX, _drawWidget.Position.Bottom + spacerSmallHeight, _screenPosition.Width - marginX * 2, widgetHeight);
			_takebackWidget.Position = new Rectangle(_screenPosition.X + marginX, _resignWidget.Position.Bottom + spacerSmallHeight, _screenPosition.Width - marginX * 2, widgetHeight);
			_adjournWidget.Position = new Rectangle(_screenPosition.X + marginX, _takebackWidget.Position.Bottom + spacerSmallHeight, _screenPosition.Width - marginX * 2, widgetHeight);
			_abortWidget.Position = new Rectangle(_screenPosition.X + marginX, _adjournWidget.Position.Bottom + spacerSmallHeight, _screenPosition.Width - marginX * 2, widgetHeight);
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
				// The three rectangles are created together and only _titlePrimitive is tested.
				// The title strip spans _titleHeight, the body fills from its bottom to the
				// popup's bottom, and the frame outlines the whole popup.
				_titlePrimitive = new PrimitiveRect(device, new Rectangle(Position.X, Position.Y, Position.Width, _titleHeight));
				_bodyPrimitive = new PrimitiveRect(device, new Rectangle(Position.X, _titlePrimitive.Position.Bottom, Position.Width, Position.Bottom - _titlePrimitive.Position.Bottom));
				_framePrimitive = new PrimitiveRect(device, Position);
			}

			_titlePrimitive.Fill(SpriteBatch, null, App.Preferences.PlayerBackgroundColor);
			_bodyPrimitive.Fill(SpriteBatch, null, App.Preferences.ChatBackgroundColor);
			_framePrimitive.Frame(SpriteBatch, Configuration.DefaultTextColor);

			_titleText.Draw(SpriteBatch, _titlePosition, Configuration.DefaultTextColor, Configuration.AccentColor);

			SpriteBatch.End();
			// base.Draw runs after this batch has ended, so anything it draws lands over the
			// filled background and title.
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

		public void onClickDraw()
		{
			ScreenManager.FadeOutPopup();
			App.Server.CommandSendOfferDraw();
		}

		public void onClickResign()
		{
			ScreenManager.FadeOutPopup();
			App.Server.CommandSendResign();
		}

		public void onClickTakeback()
		{
			ScreenManager.FadeOutPopup();

			// The takeback count depends on whose turn it is. When the side to move is the side
			// the user plays, 2 is sent; otherwise 1 is sent. For example, a user playing white
			// with white to move sends 2.
			var player = App.Server.ActiveGame.CurrentPlayer;

			if ((player == ChessPlayer.White && App.Server.ActiveGame.Relationship == GameRelationship.PlayingWhite) ||
				(player == ChessPlayer.Black && App.Server.ActiveGame.Relationship == GameRelationship.PlayingBlack))
			{
				App.Server.CommandSendOfferTakeback(2);
			}
			else
			{
				App.Server.CommandSendOfferTakeback(1);
			}
		}

		public void onClickAdjourn()
		{
			ScreenManager.FadeOutPopup();
			App.Server.CommandSendAdjourn();
		}

		public void onClickAbort()
		{
			ScreenManager.FadeOutPopup();
			App.Server.CommandSendAbort();
		}

		/// <summary>
		/// Discarding the rectangles makes the next Draw rebuild them from the current Position
		/// after a layout change.
		/// </summary>
		public void onChangedLayout()
		{
			_titlePrimitive = null;
			_bodyPrimitive = null;
			_framePrimitive = null;
		}

		public ChessClub App;

		/// <summary>
		/// _screenPosition is the popup's bounds as returned by Position. It is used for hit
		/// testing in ProcessTouch and for the drawn rectangles.
		/// </summary>
		protected Rectangle _screenPosition;
		protected Rectangle _titlePosition;

		protected int _titleHeight;

		protected PrimitiveRect _titlePrimitive;
		protected PrimitiveRect _bodyPrimitive;
		protected PrimitiveRect _framePrimitive;

		protected CompiledText _titleText;
		protected ButtonWidget _drawWidget;
		protected ButtonWidget _resignWidget;
		protected ButtonWidget _takebackWidget;
		protected ButtonWidget _adjournWidget;
		protected ButtonWidget _abortWidget;
	}
}

/*
 * Lets the player change the board's look and whether chat is shown. Each picker or button writes
 * straight into App.Preferences, and Layout rebuilds every label from those preferences. Board
 * changes also make the game screen lay out again so it uses them. LoadContent creates the widgets
 * and hooks their handlers, and UnloadContent drops them, so Layout may only run between the two.
 * Chat stays locked until an AgePopupScreen confirms the age; that popup writes the preferences
 * itself and then calls back into this screen's Layout.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using TaldaZa.Animation;
using TaldaZa.Input;

namespace ChessClub
{
	public class BoardSettingsScreen : Screen
	{
		public int DepthBackground = 200;
		public int DepthButtons = 100;
		public ChessClub App;
		protected MenuBackgroundWidget _backgroundWidget;
		protected TextWidget _titleWidget;
		protected ButtonWidget _boardColorWidget;
		protected ColorPickerWidget _boardColorPicker;
		protected ButtonWidget _accentColorWidget;
		protected ColorPickerWidget _accentColorPicker;
		protected ButtonWidget _colorResetWidget;
		protected ButtonWidget _textureWidget;
		protected ButtonWidget _highlightWidget;
		protected ButtonWidget _chatWidget;
		protected ButtonWidget _themeWidget;
		protected TextWidget _trialWidget;

		public BoardSettingsScreen (ScreenManager screenManager, ChessClub app) : base(screenManager)
		{
			App = app;
		}
		/// <summary>
		/// Only the pickers, through OnChange, and five of the buttons, through OnClick, have
		/// handlers; the two colour buttons act as frames that layoutColorPicker places their
		/// pickers over.
		/// </summary>
		public override void LoadContent ()
		{
			Widgets.AddLast (_backgroundWidget = new MenuBackgroundWidget (App, this, DepthBackground, App.Resources, App.Preferences));
			Widgets.AddLast (_titleWidget = new TextWidget (this, DepthButtons));
			Widgets.AddLast (_boardColorWidget = new ButtonWidget (this, DepthButtons, null));
			Widgets.AddLast (_boardColorPicker = new ColorPickerWidget (this, DepthButtons));
			_boardColorPicker.OnChange += onChangeBoardColor;
			Widgets.AddLast (_accentColorWidget = new ButtonWidget (this, DepthButtons, null));
			Widgets.AddLast (_accentColorPicker = new ColorPickerWidget (this, DepthButtons));
			_accentColorPicker.OnChange += onChangeAccentColor;
			Widgets.AddLast (_colorResetWidget = new ButtonWidget (this, DepthButtons, null));
			_colorResetWidget.OnClick += onClickColorReset;
			Widgets.AddLast (_textureWidget = new ButtonWidget (this, DepthButtons, null));
			_textureWidget.OnClick += onClickTexture;
			Widgets.AddLast (_highlightWidget = new ButtonWidget (this, DepthButtons, null));
			_highlightWidget.OnClick += onClickHighlight;
			Widgets.AddLast (_chatWidget = new ButtonWidget (this, DepthButtons, null));
			_chatWidget.OnClick += onClickChat;
			Widgets.AddLast (_themeWidget = new ButtonWidget (this, DepthButtons, null));
			_themeWidget.OnClick += onClickTheme;
			Widgets.AddLast (_trialWidget = new TextWidget (this, DepthButtons));
			base.LoadContent ();
		}
		/// <summary>
		/// After this every widget field is null, so LoadContent must run again before Layout is
		/// called.
		/// </summary>
		public override void UnloadContent ()
		{
			_backgroundWidget = null;
			_titleWidget = null;
			_boardColorWidget = null;
			_boardColorPicker = null;
			_accentColorWidget = null;
			_accentColorPicker = null;
			_colorResetWidget = null;
			_textureWidget = null;
			_highlightWidget = null;
			_chatWidget = null;
			_themeWidget = null;
			_trialWidget = null;
			Widgets.Clear ();
			base.UnloadContent ();
		}
		/// <summary>
		/// Runs again after each change made on this screen, so it both places the widgets for the
		/// current orientation and rewrites every label from the current preferences.
		/// </summary>
		public override void Layout ()
		{
			CompiledText.Style styleMajor = new CompiledText.Style (App.Resources.MajorFont);
			CompiledText.Style styleMedium = new CompiledText.Style (App.Resources.MediumFont);
			CompiledText.Style styleSmall = new CompiledText.Style (App.Resources.SmallFont);
			// Portrait uses one column of full-width buttons, each .085 high and .1 apart, with a
			// taller .15 slot at the bottom for the trial note.
			if (Orientation == DisplayOrientation.Portrait) {
				_titleWidget.Layout (.02, .02, 1, .08);
				_boardColorWidget.Layout (.02, .12, .96, .085);
				_accentColorWidget.Layout (.02, .22, .96, .085);
				_colorResetWidget.Layout (.02, .32, .96, .085);
				_textureWidget.Layout (.02, .42, .96, .085);
				_highlightWidget.Layout (.02, .52, .96, .085);
				_chatWidget.Layout (.02, .62, .96, .085);
				_themeWidget.Layout (.02, .72, .96, .085);
				_trialWidget.Layout (.02, .83, .96, .15);
				// The pickers are placed from their buttons' positions, so these calls must follow
				// the button Layout calls above.
				layoutColorPicker (_boardColorPicker, _boardColorWidget, .14, .04);
				layoutColorPicker (_accentColorPicker, _accentColorWidget, .14, .04);
			} else {
				// Landscape uses two columns .47 wide, starting at .02 and .51, with four rows
				// each; the trial note takes the last slot of the right column.
				_titleWidget.Layout (.02, .02, 1, .12);
				_boardColorWidget.Layout (.02, .16, .47, .18);
				_accentColorWidget.Layout (.02, .37, .47, .18);
				_colorResetWidget.Layout (.02, .58, .47, .18);
				_textureWidget.Layout (.02, .79, .47, .18);
				_highlightWidget.Layout (.51, .16, .47, .18);
				_chatWidget.Layout (.51, .37, .47, .18);
				_themeWidget.Layout (.51, .58, .47, .18);
				_trialWidget.Layout (.51, .79, .47, .18);
				layoutColorPicker (_boardColorPicker, _boardColorWidget, .06, .06);
				layoutColorPicker (_accentColorPicker, _accentColorWidget, .06, .06);
			}
			_titleWidget.Text = new CompiledText (Strings.BoardSettingsTitle, CompiledText.MarkupType.HtmlMarkup, styleMajor, 0);
			_boardColorWidget.SetText (styleMedium, styleSmall, Strings.BoardSettingsButtonBoardHue1, Strings.BoardSettingsButtonBoardHue2, Strings.TapColorToChange);
			// The pickers take their colour from the preferences on every Layout, which is how
			// onClickColorReset makes them show the defaults.
			_boardColorPicker.Color = App.Preferences.BoardColor;
			_accentColorWidget.SetText (styleMedium, styleSmall, Strings.BoardSettingsButtonAccentColor1, Strings.BoardSettingsButtonAccentColor2, Strings.TapColorToChange);
			_accentColorPicker.Color = App.Preferences.AccentColor;
			_colorResetWidget.SetText (styleMedium, styleSmall, Strings.BoardSettingsButtonColorReset);
			// Textures 1 to 3 have their own label; 0 and any other value show as no texture.
			switch (App.Preferences.BoardTexture) {
			case 1:
				_textureWidget.SetText (styleMedium, styleSmall, Strings.BoardSettingsButtonBoardTexture1, Strings.TapToChange);
				break;
			case 2:
				_textureWidget.SetText (styleMedium, styleSmall, Strings.BoardSettingsButtonBoardTexture2, Strings.TapToChange);
				break;
			case 3:
				_textureWidget.SetText (styleMedium, styleSmall, Strings.BoardSettingsButtonBoardTexture3, Strings.TapToChange);
				break;
			default:
				_textureWidget.SetText (styleMedium, styleSmall, Strings.BoardSettingsButtonBoardTextureNone, Strings.TapToChange);
				break;
			}
			if (App.Preferences.HighlightLastMove)
				_highlightWidget.SetText (styleMedium, styleSmall, Strings.BoardSettingsButtonHighlightLastYes, Strings.TapToChange);
			else
				_highlightWidget.SetText (styleMedium, styleSmall, Strings.BoardSettingsButtonHighlightLastNo, Strings.TapToChange);
			// Until the age is verified, the button shows the age prompt whatever ShowChat holds.
			if (!App.Preferences.VerifiedAge)
				_chatWidget.SetText (styleMedium, styleSmall, Strings.BoardSettingsButtonShowChatAge, Strings.BoardSettingsVerifyAge1, Strings.BoardSettingsVerifyAge2);
			else if (App.Preferences.ShowChat)
				_chatWidget.SetText (styleMedium, styleSmall, Strings.BoardSettingsButtonShowChatYes, Strings.TapToChange);
			else
				_chatWidget.SetText (styleMedium, styleSmall, Strings.BoardSettingsButtonShowChatNo, Strings.TapToChange);
			if (App.Preferences.IsLightTheme)
				_themeWidget.SetText (styleMedium, styleSmall, Strings.BoardSettingsButtonThemeLight1, Strings.BoardSettingsButtonThemeLight2, Strings.TapToChange);
			else
				_themeWidget.SetText (styleMedium, styleSmall, Strings.BoardSettingsButtonThemeDark1, Strings.BoardSettingsButtonThemeDark2, Strings.TapToChange);
			// The trial note wraps at the trial widget's width, which it reads from Position, so
			// the widget layouts above must come first; outside trial mode the text is cleared.
			if (Configuration.IsTrial)
				_trialWidget.Text = new CompiledText (Strings.BoardSettingsTrialMode, CompiledText.MarkupType.HtmlMarkup, styleSmall, _trialWidget.Position.Width);
			else
				_trialWidget.Text = null;
		}
		/// <summary>
		/// GamePad.GetState reports a held Back as pressed on every frame, so the IsInTransition
		/// check keeps one press from starting another selection while the transition runs.
		/// </summary>
		public override void Update (GraphicsDevice device, GameTime gameTime)
		{
			if (GamePad.GetState (PlayerIndex.One).Buttons.Back == ButtonState.Pressed && !ScreenManager.IsInTransition)
				ScreenManager.Select (null, App.GameScreen, this, ScreenManager.SelectAction.AppearFromLeft);
			base.Update (device, gameTime);
		}

		/// <summary>
		/// No Layout is needed here, because the picker already shows the colour it reports.
		/// </summary>
		protected void onChangeBoardColor ()
		{
			App.Preferences.BoardColor = _boardColorPicker.Color;
			refreshGameScreen ();
		}
		protected void onChangeAccentColor ()
		{
			App.Preferences.AccentColor = _accentColorPicker.Color;
			refreshGameScreen ();
		}
		/// <summary>
		/// Layout must follow the reset so that the pickers, which read their Color from the
		/// preferences there, show the default colours.
		/// </summary>
		protected void onClickColorReset ()
		{
			App.Preferences.BoardColor = App.Preferences.DefaultBoardColor;
			App.Preferences.AccentColor = App.Preferences.DefaultAccentColor;
			Layout ();
			refreshGameScreen ();
		}
		/// <summary>
		/// Example: 2 becomes 3, and 3, or any value above it, becomes 0.
		/// </summary>
		protected void onClickTexture ()
		{
			// Go to the next texture, or loop back to the plain board.
			App.Preferences.BoardTexture = App.Preferences.BoardTexture >= 3 ? 0 : App.Preferences.BoardTexture + 1;
			Layout ();
			refreshGameScreen ();
		}
		protected void onClickHighlight ()
		{
			App.Preferences.HighlightLastMove = !App.Preferences.HighlightLastMove;
			Layout ();
			refreshGameScreen ();
		}
		/// <summary>
		/// Toggling here always sets ShowShout to the new ShowChat value, so the two change
		/// together.
		/// </summary>
		protected void onClickChat ()
		{
			// Chat is not moderated: it is offered only to those who said they are old enough.
			if (!App.Preferences.VerifiedAge) {
				ScreenManager.FadeInPopup (new AgePopupScreen (ScreenManager, App, this));
			} else {
				App.Preferences.ShowChat = !App.Preferences.ShowChat;
				App.Preferences.ShowShout = App.Preferences.ShowChat;
				Layout ();
			}
		}
		protected void onClickTheme ()
		{
			App.Preferences.IsLightTheme = !App.Preferences.IsLightTheme;
			Layout ();
			refreshGameScreen ();
		}
		/// <summary>
		/// Example: a button from x=20 to x=460, centred at y=100, with ScaleX(width)=60 and
		/// ScaleY(height)=30, gives the picker (400, 85, 60, 30), flush with the button's right
		/// edge and centred on its middle.
		/// </summary>
		protected void layoutColorPicker (ColorPickerWidget picker, ButtonWidget button, double width, double height)
		{
			// The picker opens to the left of its swatch, so the swatch sits at the right end of its button.
			picker.Position = new Rectangle (button.Position.Right - Configuration.ScaleX (width), button.Position.Center.Y - Configuration.ScaleY (height) / 2, Configuration.ScaleX (width), Configuration.ScaleY (height));
		}
		protected void refreshGameScreen ()
		{
			// The game screen beside this one reads the board preferences when it lays out.
			if (ScreenManager.IsUsing (App.GameScreen))
				App.GameScreen.Layout ();
		}
	}


	/// <summary>
	/// The age question: holding it answers yes and shows chat, a tap or Back answers no.
	/// </summary>
	public class AgePopupScreen : TextPopupScreen
	{
		/// <summary>
		/// This screen is laid out again once the age is confirmed, so that the chat button loses
		/// its age prompt.
		/// </summary>
		protected BoardSettingsScreen _settings;

		public AgePopupScreen (ScreenManager screenManager, ChessClub app, BoardSettingsScreen settings)
			: base(screenManager, app, Strings.AgePopupTitle, Strings.AgePopupText)
		{
			_settings = settings;
		}
		public override void ProcessTouch (Touch touch)
		{
			// A touch is claimed only on its press and only if no other handler holds it; only
			// claimed touches are acted on below.
			if (touch.Handler == null && touch.State == TouchLocationState.Pressed)
				touch.Handler = this;
			if (touch.Handler == this) {
				// A hold confirms the age and turns chat and shout on. Setting the handler to
				// InputManager.DeadInputHandler keeps the rest of this touch, including its
				// release, away from this popup, so it is not faded out a second time.
				if (touch.IsTapAndHold) {
					touch.Handler = InputManager.DeadInputHandler;
					App.Preferences.VerifiedAge = true;
					App.Preferences.ShowChat = true;
					App.Preferences.ShowShout = true;
					_settings.Layout ();
					ScreenManager.FadeOutPopup ();
				} else if (touch.State == TouchLocationState.Released) {
					touch.Handler = null;
					ScreenManager.FadeOutPopup ();
				}
			}
		}
	}
}

/*
 * Lets the user set up a game before playing it: time control, opponent, rated or unrated, and
 * extra parameters, then start. Each button edits a field of App.Preferences, either by a tap that
 * cycles or toggles it or by a hold that opens an on-screen keyboard. Every change clears
 * App.Server.Goal and reruns Layout, which rebuilds all button text from those preferences.
 * LoadContent must come before Layout, and UnloadContent resets the widgets and the rated-button
 * hook flag. Start sets the server goal to play and moves to the game screen.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using TaldaZa.Animation;

namespace ChessClub
{
	public class PlaySettingsScreen : Screen
	{
		public int DepthBackground = 200;
		public int DepthButtons = 100;
		public ChessClub App;
		protected MenuBackgroundWidget _backgroundWidget;
		protected TextWidget _titleWidget;
		protected ButtonWidget _timeControlWidget;
		protected ButtonWidget _opponentWidget;
		protected ButtonWidget _ratedWidget;
		protected ButtonWidget _otherParamsWidget;
		protected ButtonWidget _startWidget;
		/// <summary>
		/// Tracks whether onClickRated is subscribed to the rated button, so Layout, which runs
		/// after every change, adds or removes it at most once.
		/// </summary>
		protected bool _isRatedHooked;

		public PlaySettingsScreen (ScreenManager screenManager, ChessClub app) : base(screenManager)
		{
			App = app;
		}
		public override void LoadContent ()
		{
			Widgets.AddLast (_backgroundWidget = new MenuBackgroundWidget (App, this, DepthBackground, App.Resources, App.Preferences));
			Widgets.AddLast (_titleWidget = new TextWidget (this, DepthButtons));
			Widgets.AddLast (_timeControlWidget = new ButtonWidget (this, DepthButtons, null));
			_timeControlWidget.OnClick += onClickTimeControl;
			_timeControlWidget.OnHold += onHoldTimeControl;
			Widgets.AddLast (_opponentWidget = new ButtonWidget (this, DepthButtons, null));
			_opponentWidget.OnClick += onClickOpponent;
			_opponentWidget.OnHold += onHoldOpponent;
			// The rated button gets its click handler from hookRatedButton in Layout, and the
			// other-params button has only a hold handler.
			Widgets.AddLast (_ratedWidget = new ButtonWidget (this, DepthButtons, null));
			Widgets.AddLast (_otherParamsWidget = new ButtonWidget (this, DepthButtons, null));
			_otherParamsWidget.OnHold += onHoldOtherParams;
			Widgets.AddLast (_startWidget = new ButtonWidget (this, DepthButtons, null));
			_startWidget.OnClick += onClickStart;
			base.LoadContent ();
		}

		public override void UnloadContent ()
		{
			_backgroundWidget = null;
			_titleWidget = null;
			_timeControlWidget = null;
			_opponentWidget = null;
			_ratedWidget = null;
			_otherParamsWidget = null;
			_startWidget = null;
			// The hook flag is reset along with the widgets because the next LoadContent creates a
			// rated button with no handler.
			_isRatedHooked = false;
			Widgets.Clear ();
			base.UnloadContent ();
		}
		public override void Layout ()
		{
			CompiledText.Style styleMajor = new CompiledText.Style (App.Resources.MajorFont);
			CompiledText.Style styleMedium = new CompiledText.Style (App.Resources.MediumFont);
			CompiledText.Style styleSmall = new CompiledText.Style (App.Resources.SmallFont);
			_titleWidget.Text = new CompiledText (Strings.PlaySettingsTitle, CompiledText.MarkupType.HtmlMarkup, styleMajor, 0);
			// The four fixed speeds have their own labels; any other value, such as Blitz set by a
			// custom entry, formats the custom minutes and increment into the custom label, so 10
			// and 5 appear as "10,5".
			switch (App.Preferences.PlaySpeed) {
			case ChessGameSpeed.OneMinute:
				_timeControlWidget.SetText (styleMedium, styleSmall, Strings.PlaySettingsButtonPlayOneMinute1, Strings.PlaySettingsButtonPlayOneMinute2, Strings.TapToChange, Strings.HoldToSetCustomTime);
				break;
			case ChessGameSpeed.ThreeMinute:
				_timeControlWidget.SetText (styleMedium, styleSmall, Strings.PlaySettingsButtonPlayThreeMinute1, Strings.PlaySettingsButtonPlayThreeMinute2, Strings.TapToChange, Strings.HoldToSetCustomTime);
				break;
			case ChessGameSpeed.FiveMinute:
				_timeControlWidget.SetText (styleMedium, styleSmall, Strings.PlaySettingsButtonPlayFiveMinute1, Strings.PlaySettingsButtonPlayFiveMinute2, Strings.TapToChange, Strings.HoldToSetCustomTime);
				break;
			case ChessGameSpeed.FifteenMinute:
				_timeControlWidget.SetText (styleMedium, styleSmall, Strings.PlaySettingsButtonPlayFifteenMinute1, Strings.PlaySettingsButtonPlayFifteenMinute2, Strings.TapToChange, Strings.HoldToSetCustomTime);
				break;
			default:
				_timeControlWidget.SetText (styleMedium, styleSmall, string.Format (Strings.PlaySettingsButtonPlayCustom1, App.Preferences.CustomSpeedMinutes + "," + App.Preferences.CustomSpeedIncrement), Strings.PlaySettingsButtonPlayCustom2, Strings.TapToChange, Strings.HoldToSetCustomTime);
				break;
			}
			// An empty params string gets a placeholder label instead of a formatted one.
			if (App.Preferences.CustomPlayParams.Length == 0)
				_otherParamsWidget.SetText (styleMedium, styleSmall, Strings.PlaySettingsOtherParamsEmpty, Strings.HoldToSetCustomParams, Strings.PlaySettingsCustomParams1, Strings.PlaySettingsCustomParams2, Strings.PlaySettingsCustomParams3);
			else
				_otherParamsWidget.SetText (styleMedium, styleSmall, string.Format (Strings.PlaySettingsOtherParams, App.Preferences.CustomPlayParams), Strings.HoldToSetCustomParams, Strings.PlaySettingsCustomParams1, Strings.PlaySettingsCustomParams2, Strings.PlaySettingsCustomParams3);
			if (App.Preferences.PlayAnyone)
				_opponentWidget.SetText (styleMedium, styleSmall, Strings.PlaySettingsButtonPlayAnyone1, Strings.PlaySettingsButtonPlayAnyone2, Strings.TapToChange, Strings.HoldToPickOpponent);
			else
				_opponentWidget.SetText (styleMedium, styleSmall, string.Format (Strings.PlaySettingsButtonPlaySpecific1, App.Preferences.PlayOpponent), Strings.PlaySettingsButtonPlaySpecific2, Strings.TapToChange, Strings.HoldToPickOpponent);
			// A guest on FICS sees the unrated label with a guest note and no tap hint even when
			// PlayRated is true, and the hookRatedButton call below removes the click handler in
			// that case.
			if (App.Preferences.PlayRated) {
				if (!App.Preferences.IsGuest || App.Preferences.ServerType != ServerType.FICS)
					_ratedWidget.SetText (styleMedium, styleSmall, Strings.PlaySettingsButtonRated1, Strings.PlaySettingsButtonRated2, Strings.TapToChange);
				else
					_ratedWidget.SetText (styleMedium, styleSmall, Strings.PlaySettingsButtonUnrated1, Strings.PlaySettingsButtonRatedGuest2);
			} else
				_ratedWidget.SetText (styleMedium, styleSmall, Strings.PlaySettingsButtonUnrated1, Strings.PlaySettingsButtonUnrated2, Strings.TapToChange);
			hookRatedButton (!App.Preferences.IsGuest || App.Preferences.ServerType != ServerType.FICS);
			_startWidget.SetText (styleMedium, styleSmall, Strings.PlaySettingsButtonStart, Strings.MainMenuButtonPlay2);
			if (Orientation == DisplayOrientation.Portrait) {
				_titleWidget.Layout (.02, .04, 1, .1);
				_timeControlWidget.Layout (.02, .26, .96, .1);
				_opponentWidget.Layout (.02, .41, .96, .1);
				_ratedWidget.Layout (.02, .56, .96, .1);
				_otherParamsWidget.Layout (.02, .71, .96, .1);
				_startWidget.Layout (.02, .86, .96, .1);
			} else {
				_titleWidget.Layout (.02, .04, 1, .15);
				_timeControlWidget.Layout (.02, .19, .96, .15);
				_opponentWidget.Layout (.02, .35, .96, .15);
				_ratedWidget.Layout (.02, .51, .96, .15);
				_otherParamsWidget.Layout (.02, .67, .96, .15);
				_startWidget.Layout (.02, .83, .96, .15);
			}
		}
		public override void Update (GraphicsDevice device, GameTime gameTime)
		{
			// Back returns to the main menu, sliding in from the left, unless a transition is
			// under way.
			if (GamePad.GetState (PlayerIndex.One).Buttons.Back == ButtonState.Pressed && !ScreenManager.IsInTransition)
				ScreenManager.Select (null, App.MainMenuScreen, this, ScreenManager.SelectAction.AppearFromLeft);
			base.Update (device, gameTime);
		}

		protected void onClickTimeControl ()
		{
			// Go to the next choice, or loop back to the beginning.
			switch (App.Preferences.PlaySpeed) {
			// The cycle runs through one, three, five and fifteen minutes, then Blitz, which
			// Layout shows as the custom time; Blitz or any other value wraps back to one minute.
			case ChessGameSpeed.OneMinute:
				App.Preferences.PlaySpeed = ChessGameSpeed.ThreeMinute;
				break;
			case ChessGameSpeed.ThreeMinute:
				App.Preferences.PlaySpeed = ChessGameSpeed.FiveMinute;
				break;
			case ChessGameSpeed.FiveMinute:
				App.Preferences.PlaySpeed = ChessGameSpeed.FifteenMinute;
				break;
			case ChessGameSpeed.FifteenMinute:
				App.Preferences.PlaySpeed = ChessGameSpeed.Blitz;
				break;
			default:
				App.Preferences.PlaySpeed = ChessGameSpeed.OneMinute;
				break;
			}
			// We might have been waiting for a game to start, because we wanted it to pass
			// the getParams test. Now that our settings have changed, quitting that game can
			// help the server be ready to start another one.
			App.Server.Goal = Goal.None;
			Layout ();
		}
		protected void onHoldTimeControl ()
		{
			// Prefills the keyboard with the current custom time as minutes,increment; the result
			// arrives in onHoldTimeControlDone.
			Guide.BeginShowKeyboardInput (PlayerIndex.One, Strings.PlaySettingsCustomLine1, Strings.PlaySettingsCustomLine2, App.Preferences.CustomSpeedMinutes + "," + App.Preferences.CustomSpeedIncrement, onHoldTimeControlDone, null);
		}
		protected void onHoldTimeControlDone (IAsyncResult iar)
		{
			string text = Guide.EndShowKeyboardInput (iar);
			// Null or empty text leaves the preferences unchanged.
			if (text != null && text != "") {
				int minutes = 0, increment = 0;
				int j = 0;
				// Reads the first run of digits as minutes, skips any non-digits, then reads the
				// next run as the increment, and the loop body runs only once. For "5,3" this
				// gives 5 and 3, for "10" it gives 10 and 0, and for "x5" it gives 0 and 5 because
				// the first run is empty.
				while (true) {
					while (j < text.Length && Char.IsDigit (text [j]))
						minutes = minutes * 10 + (text [j++] - '0');
					while (j < text.Length && !Char.IsDigit (text [j]))
						++j;
					while (j < text.Length && Char.IsDigit (text [j]))
						increment = increment * 10 + (text [j++] - '0');
					break;
				}
				// Input with no digits or only zeros yields 0 and 0 and is ignored; otherwise the
				// custom time is stored and PlaySpeed is set to Blitz so that Layout shows it.
				if (minutes != 0 || increment != 0) {
					App.Preferences.CustomSpeedMinutes = minutes;
					App.Preferences.CustomSpeedIncrement = increment;
					App.Preferences.PlaySpeed = ChessGameSpeed.Blitz;
					App.Server.Goal = Goal.None;
					Layout ();
				}
			}
		}
		protected void onClickOpponent ()
		{
			// A tap flips between anyone and the stored named opponent; Goal is cleared for the
			// reason given in onClickTimeControl.
			App.Preferences.PlayAnyone = !App.Preferences.PlayAnyone;
			App.Server.Goal = Goal.None;
			Layout ();
		}
		protected void onHoldOpponent ()
		{
			Guide.BeginShowKeyboardInput (PlayerIndex.One, Strings.PlaySettingsOpponentLine1, Strings.PlaySettingsOpponentLine2, App.Preferences.PlayOpponent, onHoldOpponentDone, null);
		}
		protected void onHoldOpponentDone (IAsyncResult iar)
		{
			string text = Guide.EndShowKeyboardInput (iar);
			if (text != null && text != "") {
				// Naming an opponent also switches away from play-anyone, so the name takes
				// effect.
				App.Preferences.PlayOpponent = text;
				App.Server.Goal = Goal.None;
				App.Preferences.PlayAnyone = false;
				Layout ();
			}
		}
		protected void onHoldOtherParams ()
		{
			Guide.BeginShowKeyboardInput (PlayerIndex.One, Strings.PlaySettingsCustomParamsLine1, Strings.PlaySettingsCustomParamsLine2, App.Preferences.CustomPlayParams, onHoldOtherParamsDone, null);
		}
		protected void onHoldOtherParamsDone (IAsyncResult iar)
		{
			string text = Guide.EndShowKeyboardInput (iar);
			if (text != null && text != "") {
				// Empty input cannot clear the params, since null or empty text is ignored.
				App.Preferences.CustomPlayParams = text;
				App.Server.Goal = Goal.None;
				Layout ();
			}
		}
		protected void onClickRated ()
		{
			// This runs only while hookRatedButton has subscribed it, which is when the user is
			// not a guest on FICS.
			App.Preferences.PlayRated = !App.Preferences.PlayRated;
			App.Server.Goal = Goal.None;
			Layout ();
		}
		protected void onClickStart ()
		{
			// Goal is set only when it differs, so an existing Play goal is left as it is before
			// switching to the game screen.
			if (App.Server.Goal != Goal.Play) {
				App.Server.Goal = Goal.Play;
			}
			ScreenManager.Select (this, App.GameScreen, null, ScreenManager.SelectAction.AppearFromRight);
		}
		protected void hookRatedButton (bool want)
		{
			// Subscribes or unsubscribes only when want differs from the current state, so
			// repeated Layout calls never add a duplicate handler.
			if (want && !_isRatedHooked)
				_ratedWidget.OnClick += onClickRated;
			else if (_isRatedHooked && !want)
				_ratedWidget.OnClick -= onClickRated;
			_isRatedHooked = want;
		}
	}
}

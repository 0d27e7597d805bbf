using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TaldaZa.Animation;

namespace ChessClub
{
	public class WatchSettingsScreen : Screen
	{
		public int DepthBackground = 200;
		public int DepthButtons = 100;
		public ChessClub App;
		protected MenuBackgroundWidget _backgroundWidget;
		protected TextWidget _titleWidget;
		protected ButtonWidget _speedWidget;
		protected ButtonWidget _startWidget;

		public WatchSettingsScreen (ScreenManager screenManager, ChessClub app) : base(screenManager)
		{
			App = app;
		}
		public override void LoadContent ()
		{
			Widgets.AddLast (_backgroundWidget = new MenuBackgroundWidget (App, this, DepthBackground, App.Resources, App.Preferences));
			Widgets.AddLast (_titleWidget = new TextWidget (this, DepthButtons));
			Widgets.AddLast (_speedWidget = new ButtonWidget (this, DepthButtons, null));
			_speedWidget.OnClick += onClickSpeed;
			Widgets.AddLast (_startWidget = new ButtonWidget (this, DepthButtons, null));
			_startWidget.OnClick += onClickStart;
			base.LoadContent ();
		}
		public override void UnloadContent ()
		{
			_backgroundWidget = null;
			_titleWidget = null;
			_speedWidget = null;
			_startWidget = null;
			Widgets.Clear ();
			base.UnloadContent ();
		}
		public override void Layout ()
		{
			CompiledText.Style styleMajor = new CompiledText.Style (App.Resources.MajorFont);
			CompiledText.Style styleMedium = new CompiledText.Style (App.Resources.MediumFont);
			CompiledText.Style styleSmall = new CompiledText.Style (App.Resources.SmallFont);
			_titleWidget.Text = new CompiledText (Strings.WatchSettingsTitle, CompiledText.MarkupType.HtmlMarkup, styleMajor, 0);
			switch (App.Preferences.WatchSpeed) {
			case ChessGameSpeed.OneMinute:
				_speedWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonWatchOneMinute1, Strings.WatchSettingsButtonWatchOneMinute2, Strings.TapToChange);
				break;
			case ChessGameSpeed.ThreeMinute:
				_speedWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonWatchThreeMinute1, Strings.WatchSettingsButtonWatchThreeMinute2, Strings.TapToChange);
				break;
			case ChessGameSpeed.Bullet:
				_speedWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonWatchBullet1, Strings.WatchSettingsButtonWatchBullet2, Strings.TapToChange);
				break;
			case ChessGameSpeed.FiveMinute:
				_speedWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonWatchFiveMinute1, Strings.WatchSettingsButtonWatchFiveMinute2, Strings.TapToChange);
				break;
			case ChessGameSpeed.Blitz:
				_speedWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonWatchBlitz1, Strings.WatchSettingsButtonWatchBlitz2, Strings.TapToChange);
				break;
			case ChessGameSpeed.FifteenMinute:
				_speedWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonWatchFifteenMinute1, Strings.WatchSettingsButtonWatchFifteenMinute2, Strings.TapToChange);
				break;
			default:
				_speedWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonWatchStandard1, Strings.WatchSettingsButtonWatchStandard2, Strings.TapToChange);
				break;
			}
			_startWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonStart, Strings.MainMenuButtonWatch2);
			if (Orientation == DisplayOrientation.Portrait) {
				_titleWidget.Layout (.02, .04, 1, .1);
				_speedWidget.Layout (.02, .26, .96, .1);
				_startWidget.Layout (.02, .41, .96, .1);
			} else {
				_titleWidget.Layout (.02, .04, 1, .15);
				_speedWidget.Layout (.02, .19, .96, .15);
				_startWidget.Layout (.02, .35, .96, .15);
			}
		}
		public override void Update (GraphicsDevice device, GameTime gameTime)
		{
			if (GamePad.GetState (PlayerIndex.One).Buttons.Back == ButtonState.Pressed && !ScreenManager.IsInTransition)
				ScreenManager.Select (null, App.MainMenuScreen, this, ScreenManager.SelectAction.AppearFromLeft);
			base.Update (device, gameTime);
		}

		protected void onClickSpeed ()
		{
			// Go to the next speed, or loop back to the first.
			if (App.Preferences.WatchSpeed == ChessGameSpeed.Last)
				App.Preferences.WatchSpeed = ChessGameSpeed.First;
			else
				App.Preferences.WatchSpeed = App.Preferences.WatchSpeed + 1;
			Layout ();
		}
		protected void onClickStart ()
		{
			// Setting the goal again restarts it, so that the chosen speed is followed.
			App.Server.Goal = Goal.Watch;
			ScreenManager.Select (this, App.GameScreen, null, ScreenManager.SelectAction.AppearFromRight);
		}
	}
}

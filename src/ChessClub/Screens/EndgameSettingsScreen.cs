using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TaldaZa.Animation;

namespace ChessClub
{
	public class EndgameSettingsScreen : Screen
	{
		public int DepthBackground = 200;
		public int DepthButtons = 100;
		public ChessClub App;
		protected MenuBackgroundWidget _backgroundWidget;
		protected TextWidget _titleWidget;
		protected ButtonWidget _endgameWidget;
		protected ButtonWidget _startWidget;

		public EndgameSettingsScreen (ScreenManager screenManager, ChessClub app) : base(screenManager)
		{
			App = app;
		}
		public override void LoadContent ()
		{
			Widgets.AddLast (_backgroundWidget = new MenuBackgroundWidget (App, this, DepthBackground, App.Resources, App.Preferences));
			Widgets.AddLast (_titleWidget = new TextWidget (this, DepthButtons));
			Widgets.AddLast (_endgameWidget = new ButtonWidget (this, DepthButtons, null));
			_endgameWidget.OnClick += onClickEndgame;
			Widgets.AddLast (_startWidget = new ButtonWidget (this, DepthButtons, null));
			_startWidget.OnClick += onClickStart;
			base.LoadContent ();
		}
		public override void UnloadContent ()
		{
			_backgroundWidget = null;
			_titleWidget = null;
			_endgameWidget = null;
			_startWidget = null;
			Widgets.Clear ();
			base.UnloadContent ();
		}
		public override void Layout ()
		{
			CompiledText.Style styleMajor = new CompiledText.Style (App.Resources.MajorFont);
			CompiledText.Style styleMedium = new CompiledText.Style (App.Resources.MediumFont);
			CompiledText.Style styleSmall = new CompiledText.Style (App.Resources.SmallFont);
			_titleWidget.Text = new CompiledText (Strings.EndgameSettingsTitle, CompiledText.MarkupType.HtmlMarkup, styleMajor, 0);
			switch (App.Preferences.EndgamePractice) {
			case EndgameType.KBNk:
				_endgameWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonEndgameKBNk1, Strings.EndgameSettingsButtonEndgameKBNk2, Strings.TapToChange);
				break;
			case EndgameType.KQkr:
				_endgameWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonEndgameKQkr1, Strings.EndgameSettingsButtonEndgameKQkr2, Strings.TapToChange);
				break;
			case EndgameType.KBBk:
				_endgameWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonEndgameKBBk1, Strings.EndgameSettingsButtonEndgameKBBk2, Strings.TapToChange);
				break;
			case EndgameType.KQk:
				_endgameWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonEndgameKQk1, Strings.EndgameSettingsButtonEndgameKQk2, Strings.TapToChange);
				break;
			case EndgameType.KRk:
				_endgameWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonEndgameKRk1, Strings.EndgameSettingsButtonEndgameKRk2, Strings.TapToChange);
				break;
			case EndgameType.KQkn:
				_endgameWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonEndgameKQkn1, Strings.EndgameSettingsButtonEndgameKQkn2, Strings.TapToChange);
				break;
			default:
				_endgameWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonEndgameKRkn1, Strings.EndgameSettingsButtonEndgameKRkn2, Strings.TapToChange);
				break;
			}
			_startWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonStart, Strings.MainMenuButtonEndgame2);
			if (Orientation == DisplayOrientation.Portrait) {
				_titleWidget.Layout (.02, .04, 1, .1);
				_endgameWidget.Layout (.02, .26, .96, .1);
				_startWidget.Layout (.02, .41, .96, .1);
			} else {
				_titleWidget.Layout (.02, .04, 1, .15);
				_endgameWidget.Layout (.02, .19, .96, .15);
				_startWidget.Layout (.02, .35, .96, .15);
			}
		}
		public override void Update (GraphicsDevice device, GameTime gameTime)
		{
			if (GamePad.GetState (PlayerIndex.One).Buttons.Back == ButtonState.Pressed && !ScreenManager.IsInTransition)
				ScreenManager.Select (null, App.MainMenuScreen, this, ScreenManager.SelectAction.AppearFromLeft);
			base.Update (device, gameTime);
		}

		protected void onClickEndgame ()
		{
			// Go to the next ending, or loop back to the first.
			if (App.Preferences.EndgamePractice == EndgameType.Last)
				App.Preferences.EndgamePractice = EndgameType.First;
			else
				App.Preferences.EndgamePractice = App.Preferences.EndgamePractice + 1;
			Layout ();
		}
		protected void onClickStart ()
		{
			// Setting the goal again restarts it, so that the chosen ending is set up.
			App.Server.Goal = Goal.Endgame;
			ScreenManager.Select (this, App.GameScreen, null, ScreenManager.SelectAction.AppearFromRight);
		}
	}
}

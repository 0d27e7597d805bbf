using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TaldaZa.Animation;

namespace ChessClub
{
	public class PuzzleSettingsScreen : Screen
	{
		public int DepthBackground = 200;
		public int DepthButtons = 100;
		public ChessClub App;
		protected MenuBackgroundWidget _backgroundWidget;
		protected TextWidget _titleWidget;
		protected ButtonWidget _difficultyWidget;
		protected ButtonWidget _startWidget;

		public PuzzleSettingsScreen (ScreenManager screenManager, ChessClub app) : base(screenManager)
		{
			App = app;
		}
		public override void LoadContent ()
		{
			Widgets.AddLast (_backgroundWidget = new MenuBackgroundWidget (App, this, DepthBackground, App.Resources, App.Preferences));
			Widgets.AddLast (_titleWidget = new TextWidget (this, DepthButtons));
			Widgets.AddLast (_difficultyWidget = new ButtonWidget (this, DepthButtons, null));
			_difficultyWidget.OnClick += onClickDifficulty;
			Widgets.AddLast (_startWidget = new ButtonWidget (this, DepthButtons, null));
			_startWidget.OnClick += onClickStart;
			base.LoadContent ();
		}
		public override void UnloadContent ()
		{
			_backgroundWidget = null;
			_titleWidget = null;
			_difficultyWidget = null;
			_startWidget = null;
			Widgets.Clear ();
			base.UnloadContent ();
		}
		public override void Layout ()
		{
			CompiledText.Style styleMajor = new CompiledText.Style (App.Resources.MajorFont);
			CompiledText.Style styleMedium = new CompiledText.Style (App.Resources.MediumFont);
			CompiledText.Style styleSmall = new CompiledText.Style (App.Resources.SmallFont);
			_titleWidget.Text = new CompiledText (Strings.PuzzleSettingsTitle, CompiledText.MarkupType.HtmlMarkup, styleMajor, 0);
			switch (App.Preferences.PuzzleDifficulty) {
			case PuzzleType.Easy:
				_difficultyWidget.SetText (styleMedium, styleSmall, Strings.PuzzleSettingsButtonPuzzleEasy1, Strings.PuzzleSettingsButtonPuzzleEasy2, Strings.TapToChange);
				break;
			case PuzzleType.Medium:
				_difficultyWidget.SetText (styleMedium, styleSmall, Strings.PuzzleSettingsButtonPuzzleMedium1, Strings.PuzzleSettingsButtonPuzzleMedium2, Strings.TapToChange);
				break;
			default:
				_difficultyWidget.SetText (styleMedium, styleSmall, Strings.PuzzleSettingsButtonPuzzleHard1, Strings.PuzzleSettingsButtonPuzzleHard2, Strings.TapToChange);
				break;
			}
			_startWidget.SetText (styleMedium, styleSmall, Strings.PuzzleSettingsButtonStart, Strings.MainMenuButtonPuzzle2);
			if (Orientation == DisplayOrientation.Portrait) {
				_titleWidget.Layout (.02, .04, 1, .1);
				_difficultyWidget.Layout (.02, .26, .96, .1);
				_startWidget.Layout (.02, .41, .96, .1);
			} else {
				_titleWidget.Layout (.02, .04, 1, .15);
				_difficultyWidget.Layout (.02, .19, .96, .15);
				_startWidget.Layout (.02, .35, .96, .15);
			}
		}
		public override void Update (GraphicsDevice device, GameTime gameTime)
		{
			if (GamePad.GetState (PlayerIndex.One).Buttons.Back == ButtonState.Pressed && !ScreenManager.IsInTransition)
				ScreenManager.Select (null, App.MainMenuScreen, this, ScreenManager.SelectAction.AppearFromLeft);
			base.Update (device, gameTime);
		}

		protected void onClickDifficulty ()
		{
			// Go to the next difficulty, or loop back to the easiest.
			switch (App.Preferences.PuzzleDifficulty) {
			case PuzzleType.Easy:
				App.Preferences.PuzzleDifficulty = PuzzleType.Medium;
				break;
			case PuzzleType.Medium:
				App.Preferences.PuzzleDifficulty = PuzzleType.Hard;
				break;
			default:
				App.Preferences.PuzzleDifficulty = PuzzleType.Easy;
				break;
			}
			Layout ();
		}
		protected void onClickStart ()
		{
			// Setting the goal again restarts it, so that a puzzle of the chosen difficulty is asked for.
			App.Server.Goal = Goal.Puzzle;
			ScreenManager.Select (this, App.GameScreen, null, ScreenManager.SelectAction.AppearFromRight);
		}
	}
}

/*
 * Builds the app's main menu, made of a background, a title and six buttons whose click and hold
 * events go straight to handlers on the app object. LoadContent creates and subscribes the
 * widgets, Layout sets their text and places them for the current orientation, and UnloadContent
 * drops them. Layout therefore needs a LoadContent before it and no UnloadContent in between.
 * Update polls the gamepad Back button and hands it to the app.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TaldaZa.Animation;

namespace ChessClub
{
	public class MainMenuScreen : Screen
	{
		/// <summary>
		/// The depth values are read only in LoadContent, so changing them later affects only
		/// widgets built by a later load.
		/// </summary>
		public int DepthBackground = 100;
		public int DepthTitle = 50;
		public int DepthButtons = 50;
		Resources Resources;
		ChessClub App;
		protected MenuBackgroundWidget _backgroundWidget;
		protected ButtonWidget _titleWidget;
		protected ButtonWidget _playButtonWidget;
		protected ButtonWidget _watchButtonWidget;
		protected ButtonWidget _lectureButtonWidget;
		protected ButtonWidget _puzzleButtonWidget;
		protected ButtonWidget _endgameButtonWidget;
		protected ButtonWidget _accountButtonWidget;

		public MainMenuScreen (ScreenManager screenManager, Resources resources, ChessClub app) : base(screenManager)
		{
			Resources = resources;
			App = app;
		}
		public override void LoadContent ()
		{
			// Widgets are added before base.LoadContent runs, so the base sees the full list;
			// title, lecture and account get only a click handler, while the other three also get
			// a hold handler.
			Widgets.AddLast (_backgroundWidget = new MenuBackgroundWidget (App, this, DepthBackground, Resources, App.Preferences));
			Widgets.AddLast (_titleWidget = new ButtonWidget (this, DepthTitle, null));
			_titleWidget.OnClick += App.OnMainMenuClickTitle;
			Widgets.AddLast (_playButtonWidget = new ButtonWidget (this, DepthButtons, null));
			_playButtonWidget.OnClick += App.OnMainMenuClickPlay;
			_playButtonWidget.OnHold += App.OnMainMenuHoldPlay;
			Widgets.AddLast (_watchButtonWidget = new ButtonWidget (this, DepthButtons, null));
			_watchButtonWidget.OnClick += App.OnMainMenuClickWatch;
			_watchButtonWidget.OnHold += App.OnMainMenuHoldWatch;
			Widgets.AddLast (_lectureButtonWidget = new ButtonWidget (this, DepthButtons, null));
			_lectureButtonWidget.OnClick += App.OnMainMenuClickLecture;
			Widgets.AddLast (_puzzleButtonWidget = new ButtonWidget (this, DepthButtons, null));
			_puzzleButtonWidget.OnClick += App.OnMainMenuClickPuzzle;
			_puzzleButtonWidget.OnHold += App.OnMainMenuHoldPuzzle;
			Widgets.AddLast (_endgameButtonWidget = new ButtonWidget (this, DepthButtons, null));
			_endgameButtonWidget.OnClick += App.OnMainMenuClickEndgame;
			_endgameButtonWidget.OnHold += App.OnMainMenuHoldEndgame;
			Widgets.AddLast (_accountButtonWidget = new ButtonWidget (this, DepthButtons, null));
			_accountButtonWidget.OnClick += App.OnMainMenuClickAccount;
			base.LoadContent ();
		}
		public override void UnloadContent ()
		{
			// Clearing the list and nulling each field lets the next LoadContent build and
			// subscribe a fresh set rather than adding a second one.
			Widgets.Clear ();
			_backgroundWidget = null;
			_titleWidget = null;
			_playButtonWidget = null;
			_watchButtonWidget = null;
			_lectureButtonWidget = null;
			_puzzleButtonWidget = null;
			_endgameButtonWidget = null;
			_accountButtonWidget = null;
			base.UnloadContent ();
		}
		public override void Layout ()
		{
			CompiledText.Style titleStyle = new CompiledText.Style (Resources.TitleFont);
			CompiledText.Style styleMajor = new CompiledText.Style (Resources.MajorFont);
			CompiledText.Style styleMinor = new CompiledText.Style (Resources.MinorFont);
			// This negative margin, larger in landscape, goes on every button but not on the
			// title.
			double textVerticalMargin = (Orientation == DisplayOrientation.Portrait) ? -0.015 : -0.025;
			_titleWidget.SetText (titleStyle, titleStyle, Strings.MainMenuTitle);
			_playButtonWidget.SetText (styleMajor, styleMinor, Strings.MainMenuButtonPlay1, Strings.MainMenuButtonPlay2, Strings.MainMenuButtonPlay3);
			_playButtonWidget.TextVerticalMargin = textVerticalMargin;
			_watchButtonWidget.SetText (styleMajor, styleMinor, Strings.MainMenuButtonWatch1, Strings.MainMenuButtonWatch2, Strings.MainMenuButtonWatch3);
			_watchButtonWidget.TextVerticalMargin = textVerticalMargin;
			// The lecture button's second line depends on whether the connected server reports
			// continuous lectures, so its text reflects the server at the time Layout runs.
			string lectureInstructions = App.Server.HasContinuousLectures ? Strings.MainMenuButtonLecture2fics : Strings.MainMenuButtonLecture2icc;
			_lectureButtonWidget.SetText (styleMajor, styleMinor, Strings.MainMenuButtonLecture1, lectureInstructions);
			_lectureButtonWidget.TextVerticalMargin = textVerticalMargin;
			_puzzleButtonWidget.SetText (styleMajor, styleMinor, Strings.MainMenuButtonPuzzle1, Strings.MainMenuButtonPuzzle2, Strings.MainMenuButtonPuzzle3);
			_puzzleButtonWidget.TextVerticalMargin = textVerticalMargin;
			_endgameButtonWidget.SetText (styleMajor, styleMinor, Strings.MainMenuButtonEndgame1, Strings.MainMenuButtonEndgame2, Strings.MainMenuButtonEndgame3);
			_endgameButtonWidget.TextVerticalMargin = textVerticalMargin;
			_accountButtonWidget.SetText (styleMajor, styleMinor, Strings.MainMenuButtonAccount1, Strings.MainMenuButtonAccount2);
			_accountButtonWidget.TextVerticalMargin = textVerticalMargin;
			// Portrait stacks all seven widgets full-width in one column, with tops stepping by
			// .13 from .21 and height .1, so the account button ends at .96.
			if (Orientation == DisplayOrientation.Portrait) {
				_titleWidget.Layout (0, .04, 1, .1);
				_playButtonWidget.Layout (0, .21, 1, .1);
				_watchButtonWidget.Layout (0, .34, 1, .1);
				_lectureButtonWidget.Layout (0, .47, 1, .1);
				_puzzleButtonWidget.Layout (0, .6, 1, .1);
				_endgameButtonWidget.Layout (0, .73, 1, .1);
				_accountButtonWidget.Layout (0, .86, 1, .1);
			} else {
				// Landscape splits into two .49-wide columns, with title, play, watch and lecture
				// on the left and puzzle, endgame and account on the right, sharing tops .3, .52
				// and .74 at height .15.
				_titleWidget.Layout (0, .04, .49, .15);
				_playButtonWidget.Layout (0, .3, .49, .15);
				_watchButtonWidget.Layout (0, .52, .49, .15);
				_lectureButtonWidget.Layout (0, .74, .49, .15);
				_puzzleButtonWidget.Layout (.49, .3, .49, .15);
				_endgameButtonWidget.Layout (.49, .52, .49, .15);
				_accountButtonWidget.Layout (.49, .74, .49, .15);
			}
		}
		public override void Update (GraphicsDevice device, GameTime gameTime)
		{
			// Back is polled on every frame and ignored while the screen manager is in a
			// transition.
			if (GamePad.GetState (PlayerIndex.One).Buttons.Back == ButtonState.Pressed && !ScreenManager.IsInTransition)
				App.OnMainMenuClickBack ();
			base.Update (device, gameTime);
		}
	}
}

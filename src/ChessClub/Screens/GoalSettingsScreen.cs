/*
 * Shared base for the goal settings screens: a title, one choice button and a Start button. A
 * subclass supplies only the label for the current choice and the way to step it. A tap on the
 * choice calls nextChoice and then Layout, which calls layoutChoice to show the new value. Start
 * sets App.Server.Goal to this screen's goal and selects the game screen, and Back selects the
 * main menu.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TaldaZa.Animation;

namespace ChessClub
{
	/// <summary>
	/// The settings of one goal (watch, puzzle, endgame): a choice that a tap cycles, and Start.
	/// </summary>
	public abstract class GoalSettingsScreen : Screen
	{
		public int DepthBackground = 200;
		public int DepthButtons = 100;
		public ChessClub App;
		protected MenuBackgroundWidget _backgroundWidget;
		protected TextWidget _titleWidget;
		protected ButtonWidget _choiceWidget;
		protected ButtonWidget _startWidget;
		protected Goal _goal;
		protected string _title;
		protected string _start;
		protected string _startDetail;

		/// <summary>
		/// The title and start strings label the title and the Start button, and startDetail is
		/// Start's second line; each subclass passes the main menu's text for its goal here.
		/// </summary>
		protected GoalSettingsScreen (ScreenManager screenManager, ChessClub app, Goal goal, string title, string start, string startDetail) : base(screenManager)
		{
			App = app;
			_goal = goal;
			_title = title;
			_start = start;
			_startDetail = startDetail;
		}
		public override void LoadContent ()
		{
			Widgets.AddLast (_backgroundWidget = new MenuBackgroundWidget (App, this, DepthBackground, App.Resources, App.Preferences));
			Widgets.AddLast (_titleWidget = new TextWidget (this, DepthButtons));
			Widgets.AddLast (_choiceWidget = new ButtonWidget (this, DepthButtons, null));
			_choiceWidget.OnClick += onClickChoice;
			Widgets.AddLast (_startWidget = new ButtonWidget (this, DepthButtons, null));
			_startWidget.OnClick += onClickStart;
			base.LoadContent ();
		}
		public override void UnloadContent ()
		{
			_backgroundWidget = null;
			_titleWidget = null;
			_choiceWidget = null;
			_startWidget = null;
			Widgets.Clear ();
			base.UnloadContent ();
		}
		/// <summary>
		/// Every call rebuilds the choice and Start texts from the preferences before the widgets
		/// are placed, which is how a tap shows the new value.
		/// </summary>
		public override void Layout ()
		{
			CompiledText.Style styleMajor = new CompiledText.Style (App.Resources.MajorFont);
			CompiledText.Style styleMedium = new CompiledText.Style (App.Resources.MediumFont);
			CompiledText.Style styleSmall = new CompiledText.Style (App.Resources.SmallFont);
			_titleWidget.Text = new CompiledText (_title, CompiledText.MarkupType.HtmlMarkup, styleMajor, 0);
			layoutChoice (styleMedium, styleSmall);
			_startWidget.SetText (styleMedium, styleSmall, _start, _startDetail);
			if (Orientation == DisplayOrientation.Portrait) {
				_titleWidget.Layout (.02, .04, 1, .1);
				_choiceWidget.Layout (.02, .26, .96, .1);
				_startWidget.Layout (.02, .41, .96, .1);
			} else {
				_titleWidget.Layout (.02, .04, 1, .15);
				_choiceWidget.Layout (.02, .19, .96, .15);
				_startWidget.Layout (.02, .35, .96, .15);
			}
		}
		/// <summary>
		/// GamePad.GetState reports a held Back on every frame, so the IsInTransition check keeps
		/// it from selecting the main menu again while a transition runs.
		/// </summary>
		public override void Update (GraphicsDevice device, GameTime gameTime)
		{
			if (GamePad.GetState (PlayerIndex.One).Buttons.Back == ButtonState.Pressed && !ScreenManager.IsInTransition)
				ScreenManager.Select (null, App.MainMenuScreen, this, ScreenManager.SelectAction.AppearFromLeft);
			base.Update (device, gameTime);
		}

		/// <summary>
		/// Shows the chosen value on the choice button.
		/// </summary>
		protected abstract void layoutChoice (CompiledText.Style styleMedium, CompiledText.Style styleSmall);

		/// <summary>
		/// Goes to the next value, or loops back to the first.
		/// </summary>
		protected abstract void nextChoice ();

		/// <summary>
		/// nextChoice must run before Layout so that layoutChoice reads the new preference.
		/// </summary>
		protected void onClickChoice ()
		{
			nextChoice ();
			Layout ();
		}
		protected void onClickStart ()
		{
			// Setting the goal again restarts it, so that the chosen value is used.
			App.Server.Goal = _goal;
			ScreenManager.Select (this, App.GameScreen, null, ScreenManager.SelectAction.AppearFromRight);
		}
	}
}

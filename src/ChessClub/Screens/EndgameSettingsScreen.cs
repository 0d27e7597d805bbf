/*
 * Fills in the endgame choice for GoalSettingsScreen. The label shows
 * App.Preferences.EndgamePractice, and a tap moves it to the next practice type, so Start runs
 * Goal.Endgame with that type.
 */
using TaldaZa.Animation;

namespace ChessClub
{
	public class EndgameSettingsScreen : GoalSettingsScreen
	{
		public EndgameSettingsScreen (ScreenManager screenManager, ChessClub app)
			: base(screenManager, app, Goal.Endgame, Strings.EndgameSettingsTitle, Strings.EndgameSettingsButtonStart, Strings.MainMenuButtonEndgame2)
		{
		}
		/// <summary>
		/// Any value without its own case gets the KRkn strings.
		/// </summary>
		protected override void layoutChoice (CompiledText.Style styleMedium, CompiledText.Style styleSmall)
		{
			switch (App.Preferences.EndgamePractice) {
			case EndgameType.KBNk:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonEndgameKBNk1, Strings.EndgameSettingsButtonEndgameKBNk2, Strings.TapToChange);
				break;
			case EndgameType.KQkr:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonEndgameKQkr1, Strings.EndgameSettingsButtonEndgameKQkr2, Strings.TapToChange);
				break;
			case EndgameType.KBBk:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonEndgameKBBk1, Strings.EndgameSettingsButtonEndgameKBBk2, Strings.TapToChange);
				break;
			case EndgameType.KQk:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonEndgameKQk1, Strings.EndgameSettingsButtonEndgameKQk2, Strings.TapToChange);
				break;
			case EndgameType.KRk:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonEndgameKRk1, Strings.EndgameSettingsButtonEndgameKRk2, Strings.TapToChange);
				break;
			case EndgameType.KQkn:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonEndgameKQkn1, Strings.EndgameSettingsButtonEndgameKQkn2, Strings.TapToChange);
				break;
			default:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.EndgameSettingsButtonEndgameKRkn1, Strings.EndgameSettingsButtonEndgameKRkn2, Strings.TapToChange);
				break;
			}
		}
		/// <summary>
		/// Stepping with + 1 assumes that the EndgameType members from First to Last are
		/// consecutive integers. At Last the value wraps back to First, so tapping past the end
		/// starts the list again.
		/// </summary>
		protected override void nextChoice ()
		{
			if (App.Preferences.EndgamePractice == EndgameType.Last)
				App.Preferences.EndgamePractice = EndgameType.First;
			else
				App.Preferences.EndgamePractice = App.Preferences.EndgamePractice + 1;
		}
	}
}

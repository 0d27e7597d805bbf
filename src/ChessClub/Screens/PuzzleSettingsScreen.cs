/*
 * Supplies the puzzle difficulty choice to GoalSettingsScreen, reading
 * App.Preferences.PuzzleDifficulty and stepping it through Easy, Medium and Hard.
 */
using TaldaZa.Animation;

namespace ChessClub
{
	public class PuzzleSettingsScreen : GoalSettingsScreen
	{
		public PuzzleSettingsScreen (ScreenManager screenManager, ChessClub app)
			: base(screenManager, app, Goal.Puzzle, Strings.PuzzleSettingsTitle, Strings.PuzzleSettingsButtonStart, Strings.MainMenuButtonPuzzle2)
		{
		}
		/// <summary>
		/// Any value other than Easy or Medium is labelled as Hard.
		/// </summary>
		protected override void layoutChoice (CompiledText.Style styleMedium, CompiledText.Style styleSmall)
		{
			switch (App.Preferences.PuzzleDifficulty) {
			case PuzzleType.Easy:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.PuzzleSettingsButtonPuzzleEasy1, Strings.PuzzleSettingsButtonPuzzleEasy2, Strings.TapToChange);
				break;
			case PuzzleType.Medium:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.PuzzleSettingsButtonPuzzleMedium1, Strings.PuzzleSettingsButtonPuzzleMedium2, Strings.TapToChange);
				break;
			default:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.PuzzleSettingsButtonPuzzleHard1, Strings.PuzzleSettingsButtonPuzzleHard2, Strings.TapToChange);
				break;
			}
		}
		/// <summary>
		/// Easy goes to Medium and Medium to Hard; Hard or any other value goes back to Easy, so an
		/// unexpected value lands on Easy after one tap.
		/// </summary>
		protected override void nextChoice ()
		{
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
		}
	}
}

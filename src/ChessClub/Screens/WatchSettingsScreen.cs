/*
 * Supplies the watched game speed to GoalSettingsScreen: the label comes from
 * App.Preferences.WatchSpeed and a tap steps it, so Start watches games at the chosen speed.
 */
using TaldaZa.Animation;

namespace ChessClub
{
	public class WatchSettingsScreen : GoalSettingsScreen
	{
		public WatchSettingsScreen (ScreenManager screenManager, ChessClub app)
			: base(screenManager, app, Goal.Watch, Strings.WatchSettingsTitle, Strings.WatchSettingsButtonStart, Strings.MainMenuButtonWatch2)
		{
		}
		/// <summary>
		/// Any value without its own case gets the Standard strings.
		/// </summary>
		protected override void layoutChoice (CompiledText.Style styleMedium, CompiledText.Style styleSmall)
		{
			switch (App.Preferences.WatchSpeed) {
			case ChessGameSpeed.OneMinute:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonWatchOneMinute1, Strings.WatchSettingsButtonWatchOneMinute2, Strings.TapToChange);
				break;
			case ChessGameSpeed.ThreeMinute:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonWatchThreeMinute1, Strings.WatchSettingsButtonWatchThreeMinute2, Strings.TapToChange);
				break;
			case ChessGameSpeed.Bullet:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonWatchBullet1, Strings.WatchSettingsButtonWatchBullet2, Strings.TapToChange);
				break;
			case ChessGameSpeed.FiveMinute:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonWatchFiveMinute1, Strings.WatchSettingsButtonWatchFiveMinute2, Strings.TapToChange);
				break;
			case ChessGameSpeed.Blitz:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonWatchBlitz1, Strings.WatchSettingsButtonWatchBlitz2, Strings.TapToChange);
				break;
			case ChessGameSpeed.FifteenMinute:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonWatchFifteenMinute1, Strings.WatchSettingsButtonWatchFifteenMinute2, Strings.TapToChange);
				break;
			default:
				_choiceWidget.SetText (styleMedium, styleSmall, Strings.WatchSettingsButtonWatchStandard1, Strings.WatchSettingsButtonWatchStandard2, Strings.TapToChange);
				break;
			}
		}
		/// <summary>
		/// Stepping with + 1 follows the order of the ChessGameSpeed values, not the order of the
		/// cases in layoutChoice, and it assumes the members from First to Last are consecutive
		/// integers; at Last the value wraps back to First.
		/// </summary>
		protected override void nextChoice ()
		{
			if (App.Preferences.WatchSpeed == ChessGameSpeed.Last)
				App.Preferences.WatchSpeed = ChessGameSpeed.First;
			else
				App.Preferences.WatchSpeed = App.Preferences.WatchSpeed + 1;
		}
	}
}

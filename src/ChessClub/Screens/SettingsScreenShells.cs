using TaldaZa.Animation;

namespace ChessClub
{
	// SHELLS (issue 5): replaced by the real settings screens.
	public class BoardSettingsScreen : Screen { public BoardSettingsScreen(ScreenManager screenManager, ChessClub app) : base(screenManager) { } }
	public class WatchSettingsScreen : Screen { public WatchSettingsScreen(ScreenManager screenManager, ChessClub app) : base(screenManager) { } }
	public class PuzzleSettingsScreen : Screen { public PuzzleSettingsScreen(ScreenManager screenManager, ChessClub app) : base(screenManager) { } }
	public class EndgameSettingsScreen : Screen { public EndgameSettingsScreen(ScreenManager screenManager, ChessClub app) : base(screenManager) { } }
}

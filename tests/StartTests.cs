using TaldaZa.Animation;
using Xunit;

namespace ChessClub.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartShowsTheMainMenu()
		{
			using (var game = Harness.Start())
			{
				game.Frames(5);
				Assert.Same(game.MainMenuScreen, game.ScreenManager.Primary);
			}
		}
	}
}

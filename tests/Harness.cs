using System;
using Microsoft.Xna.Framework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChessClub.Tests
{
	/// <summary>
	/// Starts the real program as the desktop start does and steps it frame by frame.
	/// </summary>
	public static class Harness
	{
		public static ChessClub Start()
		{
			var game = new ChessClub();
			Program.Start(game);
			game.RunOneFrame();
			return game;
		}

		public static void Frames(this ChessClub game, int count)
		{
			for (int i = 0; i < count; i++)
				game.RunOneFrame();
		}

		/// <summary>
		/// Steps the program until the condition holds; fails after the given number of frames.
		/// </summary>
		public static void FramesUntil(this ChessClub game, Func<bool> condition, int maxFrames = 300)
		{
			for (int i = 0; i < maxFrames; i++)
			{
				if (condition())
					return;
				game.RunOneFrame();
			}
			Assert.True(condition(), "condition not reached in " + maxFrames + " frames");
		}
	}
}

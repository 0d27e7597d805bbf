using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace ChessClub
{
	/// <summary>
	/// The desktop start. The phone created ChessClub and ran it; here a window stands in for the phone's screen:
	/// 480x800 and portrait, the mouse is the finger, and a window resized wider than tall is the phone turned on its side.
	/// </summary>
	public static class Program
	{
		[STAThread]
		static void Main()
		{
			using (var game = new ChessClub())
			{
				Start(game);
				game.Run();
			}
		}

		public static void Start(ChessClub game)
		{
			var graphics = game.GraphicsDeviceManager;
			graphics.PreparingDeviceSettings += (sender, e) =>
			{
				var parameters = e.GraphicsDeviceInformation.PresentationParameters;
				parameters.DisplayOrientation = parameters.BackBufferWidth > parameters.BackBufferHeight ? DisplayOrientation.LandscapeLeft : DisplayOrientation.Portrait;
			};
			graphics.IsFullScreen = false;
			graphics.ApplyChanges();
			TouchPanel.EnableMouseTouchPoint = true;
			game.Window.AllowUserResizing = true;
			game.Window.ClientSizeChanged += (sender, e) =>
			{
				var size = game.Window.ClientBounds;
				if (size.Width > 0 && size.Height > 0 && (size.Width != graphics.PreferredBackBufferWidth || size.Height != graphics.PreferredBackBufferHeight))
				{
					graphics.PreferredBackBufferWidth = size.Width;
					graphics.PreferredBackBufferHeight = size.Height;
					graphics.ApplyChanges();
				}
			};
		}
	}
}

using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TaldaZa.Animation
{
	// SHELL (issue 3): replaced by the real Configuration.
	public static class Configuration
	{
		public static int ScreenWidth { get; set; }
		public static int ScreenHeight { get; set; }
		public static DisplayOrientation Orientation { get; set; }
		public static bool IsLightTheme { get; set; }
		public static Color AccentColor { get; set; }
		public static Color DefaultTextColor { get { return Color.White; } }
		public static Color DefaultGrayColor { get { return Color.Gray; } }
		public static bool IsTrial { get { return true; } }
		public static int MinDragDistance { get { return 20; } }
		public static int MinFlickDistance { get { return 20; } }
		public static TimeSpan TapAndHoldTime { get { return TimeSpan.FromSeconds(1); } }

		public static void Init(GraphicsDevice device)
		{
			ScreenWidth = device.PresentationParameters.BackBufferWidth;
			ScreenHeight = device.PresentationParameters.BackBufferHeight;
		}

		public static int ScaleX(double fraction) { return (int)(fraction * ScreenWidth); }
		public static int ScaleY(double fraction) { return (int)(fraction * ScreenHeight); }
		public static double NormalizeForX(double fraction) { return fraction; }
	}
}

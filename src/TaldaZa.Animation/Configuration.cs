using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace TaldaZa.Animation
{
	/// <summary>
	/// Global screen, theme and touch settings shared by every screen and widget.
	/// </summary>
	public static class Configuration
	{
		// -- the current screen, set by Init and again by the ScreenManager when the phone turns
		public static int ScreenWidth { get; set; }
		public static int ScreenHeight { get; set; }
		public static DisplayOrientation Orientation { get; set; }

		// -- the theme, set by the preferences
		public static bool IsLightTheme { get; set; }
		public static Color AccentColor { get; set; }

		public static Color DefaultTextColor
		{
			get { return IsLightTheme ? Color.Black : Color.White; }
		}

		public static Color DefaultGrayColor
		{
			get { return IsLightTheme ? new Color(102, 102, 102) : new Color(153, 153, 153); }
		}

		/// <summary>
		/// The marketplace trial flag of the phone.
		/// </summary>
		public static bool IsTrial
		{
			get { return Guide.IsTrialMode; }
		}

		// -- touch thresholds: pixels a finger moves before it drags, pixels per frame of a flick, time of a tap-and-hold
		public static int MinDragDistance { get { return 24; } }
		public static int MinFlickDistance { get { return 20; } }
		public static TimeSpan TapAndHoldTime { get { return TimeSpan.FromMilliseconds(800); } }

		public static void Init(GraphicsDevice device)
		{
			ScreenWidth = device.PresentationParameters.BackBufferWidth;
			ScreenHeight = device.PresentationParameters.BackBufferHeight;
			Orientation = device.PresentationParameters.DisplayOrientation;
		}

		/// <summary>
		/// A fraction of the screen's width, in pixels.
		/// </summary>
		public static int ScaleX(double fraction)
		{
			return (int)(fraction * ScreenWidth);
		}

		/// <summary>
		/// A fraction of the screen's height, in pixels.
		/// </summary>
		public static int ScaleY(double fraction)
		{
			return (int)(fraction * ScreenHeight);
		}

		/// <summary>
		/// Turns a fraction of the portrait width into the fraction of the current width that is as many pixels,
		/// so that a popup keeps its size when the phone turns.
		/// </summary>
		public static double NormalizeForX(double fraction)
		{
			return fraction * Math.Min(ScreenWidth, ScreenHeight) / ScreenWidth;
		}
	}
}

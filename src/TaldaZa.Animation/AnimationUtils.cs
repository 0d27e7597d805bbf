using System;
using Microsoft.Xna.Framework;

namespace TaldaZa.Animation
{
	// SHELL (issue 3): replaced by the real AnimationUtils.
	public static class AnimationUtils
	{
		public static Color StringToColor(string text) { return Color.Black; }
		public static TimeSpan QueueParabolicMoveAction(Widget widget, Rectangle target, TimeSpan start, TimeSpan duration) { widget.Position = target; return start + duration; }
	}
}

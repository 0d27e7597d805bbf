using System;
using Microsoft.Xna.Framework;

namespace TaldaZa.Animation
{
	public static class AnimationUtils
	{
		/// <summary>
		/// Reads back a colour written by Color.ToString(): "{R:211 G:182 B:129 A:255}".
		/// </summary>
		public static Color StringToColor(string text)
		{
			Color color = new Color();
			foreach (string part in text.Trim('{', '}', ' ').Split(' '))
			{
				int colon = part.IndexOf(':');
				byte value = byte.Parse(part.Substring(colon + 1));
				switch (part.Substring(0, colon))
				{
					case "R": color.R = value; break;
					case "G": color.G = value; break;
					case "B": color.B = value; break;
					case "A": color.A = value; break;
				}
			}
			return color;
		}

		/// <summary>
		/// Moves a widget from where it is to the target along an arc, as one queued action per frame from start
		/// until start + duration.
		/// </summary>
		/// <returns>The time the widget arrives.</returns>
		public static TimeSpan QueueParabolicMoveAction(Widget widget, Rectangle target, TimeSpan start, TimeSpan duration)
		{
			Rectangle from = widget.Position;
			long frameTicks = Math.Max(1, (widget.FrameTime(1) - widget.FrameTime(0)).Ticks);
			int steps = (int)Math.Max(1, duration.Ticks / frameTicks);
			double dx = target.X - from.X, dy = target.Y - from.Y;
			double lift = Math.Sqrt(dx * dx + dy * dy) / 4;

			for (int i = 1; i <= steps; i++)
			{
				double t = (double)i / steps;
				double along = t * t * (3 - 2 * t);
				double height = lift * 4 * t * (1 - t);
				Rectangle position = new Rectangle(
					(int)Math.Round(from.X + dx * along), (int)Math.Round(from.Y + dy * along - height),
					(int)Math.Round(from.Width + (target.Width - from.Width) * along), (int)Math.Round(from.Height + (target.Height - from.Height) * along));
				widget.QueueAction(new MoveWidgetAction(TimeSpan.FromTicks(start.Ticks + duration.Ticks * i / steps), widget, position, i == 1));
			}

			return start + duration;
		}
	}
}

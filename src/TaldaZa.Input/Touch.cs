/*
 * One tracked touch point: its id, start and current position and last motion in whole pixels, its
 * state, and the time held since it was first seen. It also has fields for the handler that owns
 * it and for pairing. Tap-and-hold means the touch was never marked as a drag and was held longer
 * than a threshold.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;

namespace TaldaZa.Input
{
	public class Touch
	{
		public int Id;
		public Point Start;
		public Point Current;
		public Point Motion;
		public TouchLocationState State;
		public InputHandler Handler;
		public TimeSpan Duration;
		public long TickStart;
		public object HandlerState;
		public bool IsDrag;
		public Touch Partner;
		public bool IsPartner;
		public TouchLocationState CollectiveState;
		public bool CanSimulateMultitouch;

		public int MoveDistance
		{
			get
			{
				// Straight-line distance from start, truncated; a move from (0,0) to (3,4) gives
				// 5.
				return (int)Math.Sqrt((Current.X - Start.X) * (Current.X - Start.X) + (Current.Y - Start.Y) * (Current.Y - Start.Y));
			}
		}

		public bool IsTapAndHold
		{
			get
			{
				return IsTapAndHoldFor(Animation.Configuration.TapAndHoldTime);
			}
		}

		public bool IsTapAndHoldFor(TimeSpan duration)
		{
			// The duration must be strictly longer than the threshold.
			return IsDrag == false && Duration > duration;
		}

		public Touch(int id, TouchLocationState state, Microsoft.Xna.Framework.Vector2 position, TimeSpan now)
		{
			Id = id;
			State = state;
			CollectiveState = TouchLocationState.Invalid;
			Current.X = (int)position.X;
			Current.Y = (int)position.Y;
			Motion.X = 0;
			Motion.Y = 0;
			Start = Current;
			Handler = null;
			Duration = TimeSpan.Zero;
			TickStart = now.Ticks;
			HandlerState = null;
			IsDrag = false;
			IsPartner = false;
			CanSimulateMultitouch = false;
		}
	}
}

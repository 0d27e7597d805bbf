/*
 * One shared list of Touch objects, brought up to date with TouchPanel state on each Get. New ids
 * are added, known ones get new state, position, motion, duration and drag flag, and ids the panel
 * no longer reports are dropped. With SimulateMultitouch on, a released tap-and-hold single touch
 * spawns a synthetic touch with id 999 at the same spot, which steps through states over later
 * Update calls.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;

namespace TaldaZa.Input
{
	public class Touches : List<Touch>
	{
		public static bool SimulateMultitouch = false;
		protected static Touches _touches = new Touches();
		protected Touch FakeMultitouch;

		public static Touches Get(GameTime gameTime)
		{
			_touches.Update(gameTime);
			return _touches;
		}

		public Touches()
		{
		}

		public void Update(GameTime gameTime)
		{
			TouchCollection panelState = TouchPanel.GetState();

			foreach (TouchLocation location in panelState)
			{
				Touch touch = findById(location.Id);

				if (touch == null)
				{
					Add(new Touch(location.Id, location.State, location.Position, gameTime.TotalGameTime));
				}
				else
				{
					touch.State = location.State;

					// Motion is recomputed only on a Moved state; otherwise it keeps its earlier
					// value.
					if (touch.State == TouchLocationState.Moved)
					{
						touch.Motion.X = (int)location.Position.X - touch.Current.X;
						touch.Motion.Y = (int)location.Position.Y - touch.Current.Y;
					}

					touch.Current.X = (int)location.Position.X;
					touch.Current.Y = (int)location.Position.Y;
					touch.Duration = TimeSpan.FromTicks(gameTime.TotalGameTime.Ticks - touch.TickStart);

					// Once a touch passes the drag distance it stays a drag, even if it returns to
					// its start.
					if (touch.MoveDistance >= Animation.Configuration.MinDragDistance)
					{
						touch.IsDrag = true;
					}
				}
			}

			int i = 0;

			while (i < Count)
			{
				if (collectionHasId(panelState, this[i].Id))
				{
					i++;
				}
				else if (SimulateMultitouch && FakeMultitouch != null && this[i].Id == 999)
				{
					i++;
				}
				else
				{
					RemoveAt(i);
				}
			}

			if (SimulateMultitouch)
			{
				// The synthetic touch is created Invalid and not yet in the list, is added as
				// Pressed on the next Update, turns Moved on the one after, and is marked Released
				// when the panel's first location is released. It is then removed on the following
				// Update.
				if (FakeMultitouch == null && Count == 1 && this[0].State == TouchLocationState.Released && this[0].IsTapAndHold && this[0].CanSimulateMultitouch)
				{
					FakeMultitouch = new Touch(999, TouchLocationState.Invalid, new Vector2(this[0].Current.X, this[0].Current.Y), gameTime.TotalGameTime);
				}
				else if (FakeMultitouch != null && FakeMultitouch.State == TouchLocationState.Invalid)
				{
					FakeMultitouch.State = TouchLocationState.Pressed;
					Add(FakeMultitouch);
				}
				else if (FakeMultitouch != null && FakeMultitouch.State == TouchLocationState.Pressed)
				{
					FakeMultitouch.State = TouchLocationState.Moved;
				}
				else if (FakeMultitouch != null && FakeMultitouch.State == TouchLocationState.Released)
				{
					Remove(FakeMultitouch);
					FakeMultitouch = null;
				}
				else if (FakeMultitouch != null && panelState.Count != 0)
				{
					if (panelState[0].State == TouchLocationState.Released)
					{
						FakeMultitouch.State = TouchLocationState.Released;
					}
				}
			}
		}

		protected Touch findById(int id)
		{
			foreach (Touch touch in this)
			{
				if (touch.Id == id)
				{
					return touch;
				}
			}

			return null;
		}

		protected bool collectionHasId(TouchCollection coll, int id)
		{
			foreach (TouchLocation location in coll)
			{
				if (location.Id == id)
				{
					return true;
				}
			}

			return false;
		}
	}
}

/*
 * A base screen that owns a SpriteBatch and a depth-ordered list of widgets, and passes updates,
 * drawing and touches on to them. The batch exists only between LoadContent and UnloadContent, and
 * CallUpdate skips updates outside that window. After each update the list is re-sorted so that
 * Depth does not increase from front to back. Widgets are drawn in list order, and touches are
 * offered in the same order until one widget claims the touch.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TaldaZa.Input;

namespace TaldaZa.Animation
{
	public abstract class Screen : InputHandler
	{
		public SpriteBatch SpriteBatch;
		public ScreenManager ScreenManager;
		public LinkedList<Widget> Widgets = new LinkedList<Widget>();
		public DisplayOrientation Orientation;
		public virtual Rectangle Position { get { return ScreenManager.FullScreen; } }
		public bool IsDrawing { get { return ScreenManager.IsDrawing; } }

		public Screen(ScreenManager screenManager)
		{
			ScreenManager = screenManager;
		}

		public virtual void LoadContent()
		{
			SpriteBatch = new SpriteBatch(ScreenManager.GraphicsDevice);
		}

		public virtual void Layout()
		{
		}
		
		public virtual void UnloadContent()
		{
			if (SpriteBatch != null)
				SpriteBatch.Dispose();
			SpriteBatch = null;
		}

		public void CallUpdate( GameTime gameTime )
		{
			if (SpriteBatch != null)
				Update(ScreenManager.GraphicsDevice, gameTime);
		}
		public virtual void Update( GraphicsDevice device, GameTime gameTime )
		{
			foreach (Widget widget in Widgets)
				widget.Update(device, gameTime);
			sortWidgets();
		}

		/// <summary>
		/// When the manager supplies a lock, the whole batch is drawn under it.
		/// </summary>
		public virtual void Draw(GraphicsDevice device)
		{
			if (ScreenManager.SpriteBatchLock != null)
				lock (ScreenManager.SpriteBatchLock)
				{
					SpriteBatch.Begin();
					foreach (Widget widget in Widgets)
						widget.Draw(device);
					SpriteBatch.End();
				}
			else
			{
				SpriteBatch.Begin();
				foreach (Widget widget in Widgets)
					widget.Draw(device);
				SpriteBatch.End();
			}

		}

		public virtual void ProcessTouch(TaldaZa.Input.Touch touch)
		{
			if (touch.Handler == null)
				foreach (Widget widget in Widgets)
				{
					widget.ProcessTouch(touch);
					if (touch.Handler != null)
						break;
				}
		}

		/// <summary>
		/// Moves the widget past neighbours that follow it with the same Depth, so it becomes the
		/// last of its depth group and draws above them. It stops at the first neighbour with a
		/// different depth, or at the end of the list.
		/// </summary>
		public void MoveWidgetToFront(Widget move)
		{
			while (true)
			{
				LinkedListNode<Widget> existing = Widgets.Find(move);
				if (existing == null || existing.Next == null)
					break;
				if (existing.Next.Value.Depth != move.Depth)
					return;
				LinkedListNode<Widget> insertAfter = existing.Next;
				Widgets.Remove(move);
				Widgets.AddAfter(insertAfter, move);
			}
		}

		/// <summary>
		/// A widget found deeper than its predecessor is removed and reinserted before the first
		/// node whose depth is equal to or smaller than its own, which puts it at the head of its
		/// depth group. The scan restarts after every move, because the enumeration breaks once the
		/// list changes.
		/// </summary>
		protected void sortWidgets()
		{
			bool foundOutOfOrder;
			do
			{
				foundOutOfOrder = false;
				Widget previous = null;
				foreach (Widget widget in Widgets)
				{
					if (previous != null)
						if (previous.Depth < widget.Depth)
						{
							Widgets.Remove(widget);
							LinkedListNode<Widget> insertAfter = null;
							for (LinkedListNode<Widget> node = Widgets.First; node != null; node = node.Next)
							{
								if (node.Value.Depth <= widget.Depth)
									break;
								insertAfter = node;
							}
							if (insertAfter == null)
								Widgets.AddFirst(widget);
							else
								Widgets.AddAfter(insertAfter, widget);
							foundOutOfOrder = true;
							break;
						}
					previous = widget;
				}
			}
			while (foundOutOfOrder);
		}
	}
}

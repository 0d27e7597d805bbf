/*
 * Base widget with a screen, a pixel rectangle and a Depth that the owning Screen sorts on.
 * Timing, queued actions and moving to the front are passed on to the screen and its manager.
 * RectangleWidget fills or frames its Position, or stretches an image over it, and caches the
 * primitive it draws with.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TaldaZa.Input;

namespace TaldaZa.Animation
{
	public abstract class Widget : InputHandler
	{
		public Screen Screen;
		public Rectangle Position;
		public int Depth;

		public Widget(Screen screen, int depth)
		{
			Screen = screen;
			Depth = depth;
		}

		/// <summary>
		/// Arguments are fractions, converted to pixels with Configuration.ScaleX for horizontal
		/// values and ScaleY for vertical ones.
		/// </summary>
		public virtual void Layout( double xf, double yf, double wf, double hf )
		{
			Position = new Rectangle(Configuration.ScaleX(xf), Configuration.ScaleY(yf), Configuration.ScaleX(wf), Configuration.ScaleY(hf));
		}

		public virtual void Update( GraphicsDevice device, GameTime gameTime )
		{
		}

		public virtual TimeSpan FrameTime( int frameIndex )
		{
			return Screen.ScreenManager.FrameTime(frameIndex);
		}

		public virtual void QueueAction( Action act )
		{
			Screen.ScreenManager.QueueAction(act);
		}

		public abstract void Draw( GraphicsDevice device );

		public void MoveToFront()
		{
			Screen.MoveWidgetToFront(this);
		}

		public virtual void ProcessTouch(Touch touch)
		{
		}
	}

	public class RectangleWidget : Widget
	{
		public enum DrawStyle { Fill, Frame };
		public Color Color;
		public Texture2D Image;
		public DrawStyle Style;
		protected PrimitiveRect _primitive;

		public RectangleWidget(Screen screen, int depth)
			: base( screen, depth )
		{
			Style = DrawStyle.Fill;
		}

		public override void Draw(GraphicsDevice device)
		{
			// An image is used only in fill style. A frame always draws with the primitive.
			if (Style == DrawStyle.Fill && Image != null)
			{
				Screen.SpriteBatch.Draw(Image, Position, Color.White);
			}
			else
			{
				// The primitive is rebuilt whenever Position changes after it was built.
				if (_primitive == null || _primitive.Position != Position)
					_primitive = new PrimitiveRect(device, Position);
				if (Style == DrawStyle.Fill)
					_primitive.Fill(Screen.SpriteBatch, null, Color);
				else
					_primitive.Frame(Screen.SpriteBatch, Color);
			}
		}
	}
}

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TaldaZa.Animation
{
	/// <summary>
	/// The look of a pressed button: what is drawn between Begin and End, at (0,0) to the size of the button, goes into an
	/// image of the button's size, which End draws at the button's place pushed in (its corners drawn in towards its centre).
	/// </summary>
	public class TouchEffect
	{
		// -- how far the corners are pushed in, as a part of the button's width and height
		const float InsetX = 0.04f;
		/// <summary>
		/// A 200 by 50 button has its corners pushed in 8 and 5 pixels.
		/// </summary>
		const float InsetY = 0.1f;

		// -- one image serves every button: one is pressed at a time
		protected static FixedImageBuffer _buffer;
		protected TexturedQuad _quad;
		protected GraphicsDevice _device;
		protected SpriteBatch _spriteBatch;
		protected Rectangle _position;
		protected RenderTargetBinding[] _savedTargets;

		/// <summary>
		/// Called inside the screen's SpriteBatch.Begin/End: from here on, the sprite batch draws into the button's image.
		/// </summary>
		public void Begin(GraphicsDevice device, SpriteBatch spriteBatch, Rectangle position)
		{
			_device = device;
			_spriteBatch = spriteBatch;
			// -- the button moved (a new layout, the screen turned): the pushed-in corners are drawn anew
			if (_quad != null && position != _position)
				_quad = null;
			_position = position;
			// The shared image is rebuilt whenever this button's size differs from the last one
			// drawn.
			if (_buffer == null || _buffer.Width != position.Width || _buffer.Height != position.Height)
			{
				if (_buffer != null)
					_buffer.Dispose();
				_buffer = new FixedImageBuffer(position.Width, position.Height);
			}

			// The screen's batch is ended before the target switch so its queued sprites land on
			// the screen's target. The targets are saved for End.
			_spriteBatch.End();
			_savedTargets = device.GetRenderTargets();
			device.SetRenderTarget(_buffer.Get(device));
			// Cleared so nothing from an earlier button shows through.
			device.Clear(Color.Transparent);
			_spriteBatch.Begin();
		}

		/// <summary>
		/// Draws the button's image pushed in and gives the sprite batch back to the screen, begun as it was.
		/// </summary>
		public void End()
		{
			_spriteBatch.End();
			// Targets are restored before the quad is drawn so it lands on the screen, not in the
			// image it reads.
			_device.SetRenderTargets(_savedTargets);

			if (_quad == null)
			{
				int dx = (int)(_position.Width * InsetX);
				int dy = (int)(_position.Height * InsetY);
				// Corners are in back-buffer pixels, which TexturedQuad turns into clip space.
				_quad = new TexturedQuad(_device,
					_position.Left + dx, _position.Top + dy,
					_position.Right - dx, _position.Top + dy,
					_position.Right - dx, _position.Bottom - dy,
					_position.Left + dx, _position.Bottom - dy);
			}
			_quad.Draw(_device, _buffer.Get(_device));

			_spriteBatch.Begin();
		}
	}
}

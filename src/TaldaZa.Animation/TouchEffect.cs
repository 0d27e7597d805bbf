using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TaldaZa.Animation
{
	// SHELL (issue 3): replaced by the real TouchEffect.
	public class TouchEffect
	{
		public void Begin(GraphicsDevice device, SpriteBatch spriteBatch, Rectangle position) { }
		public void End() { }
	}
}

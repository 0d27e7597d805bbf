/*
 * Contract for objects that take XNA touch input through ProcessTouch.
 */
using Microsoft.Xna.Framework.Input.Touch;

namespace TaldaZa.Input
{
	public interface InputHandler
	{
		void ProcessTouch (Touch touch);
	}
}

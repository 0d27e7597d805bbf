// Stand-in for the phone's hardware Back key, which XNA reported as GamePad Buttons.Back:
// here the Escape key is Back, reported once for each press, as the phone reported it.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace ChessClub
{
	public static class GamePad
	{
		static bool _escapeWasDown;

		public static GamePadState GetState(PlayerIndex player)
		{
			bool down = Keyboard.GetState().IsKeyDown(Keys.Escape);
			bool pressed = down && !_escapeWasDown;
			_escapeWasDown = down;
			return new GamePadState(new GamePadThumbSticks(), new GamePadTriggers(), new GamePadButtons(pressed ? Buttons.Back : 0), new GamePadDPad());
		}
	}
}

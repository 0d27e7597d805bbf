using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace ChessClub
{
	/// <summary>
	/// The desktop start. The phone created ChessClub and ran it; here a window stands in for the phone's screen:
	/// 480x800 and portrait, the mouse is the finger, and a window resized wider than tall is the phone turned on its side.
	/// </summary>
	public static class Program
	{
		[STAThread]
		static void Main()
		{
			using (var game = new ChessClub())
			{
				Start(game);
				game.Run();
			}
		}

		public static void Start(ChessClub game)
		{
			var graphics = game.GraphicsDeviceManager;
			graphics.PreparingDeviceSettings += (sender, e) =>
			{
				var parameters = e.GraphicsDeviceInformation.PresentationParameters;
				// Wider than tall is taken as the phone on its side; anything else is portrait.
				parameters.DisplayOrientation = parameters.BackBufferWidth > parameters.BackBufferHeight ? DisplayOrientation.LandscapeLeft : DisplayOrientation.Portrait;
			};
			graphics.IsFullScreen = false;
			graphics.ApplyChanges();
			TouchPanel.EnableMouseTouchPoint = true;
			game.Components.Add(new MouseFinger(game));
			game.Window.AllowUserResizing = true;
			game.Window.ClientSizeChanged += (sender, e) =>
			{
				var size = game.Window.ClientBounds;
				// A zero width or height is ignored, and an unchanged size is not applied again.
				if (size.Width > 0 && size.Height > 0 && (size.Width != graphics.PreferredBackBufferWidth || size.Height != graphics.PreferredBackBufferHeight))
				{
					graphics.PreferredBackBufferWidth = size.Width;
					graphics.PreferredBackBufferHeight = size.Height;
					graphics.ApplyChanges();
				}
			};
		}
	}

	/// <summary>
	/// The finger. The phone handed each touch to the touch panel; MonoGame's desktop window does not hand it the mouse,
	/// so this does, as a mouse touch point, before the program reads the panel. The position is SDL's mouse state of the window:
	/// Mouse.GetState reads SDL's global state, which on X (seen under Xvfb) stays where the button went down until it is released.
	/// </summary>
	public class MouseFinger : GameComponent
	{
		/// <summary>
		/// Both are looked up once by reflection. GetMethod returns null if AddEvent's signature
		/// differs, and touch then throws.
		/// </summary>
		static readonly MethodInfo addEvent = typeof(TouchPanel).GetMethod("AddEvent", BindingFlags.NonPublic | BindingFlags.Static, null,
			new[] { typeof(int), typeof(TouchLocationState), typeof(Vector2), typeof(bool) }, null);
		static readonly Delegate windowMouseState = (Delegate)typeof(Game).Assembly.GetType("Sdl+Mouse").GetField("GetState", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		bool _down;
		Point _last;

		public MouseFinger(Game game) : base(game)
		{
			// Runs before components with the default order 0, so the touch reaches the panel
			// before they read it.
			UpdateOrder = -1;
		}

		public override void Update(GameTime gameTime)
		{
			var mouse = Mouse.GetState();
			bool down = mouse.LeftButton == ButtonState.Pressed;
			// DynamicInvoke writes the delegate's two int out parameters back into this array.
			var xy = new object[] { 0, 0 };
			windowMouseState.DynamicInvoke(xy);
			var position = new Point((int)xy[0], (int)xy[1]);
			// Pressed and Released follow the button's edges. Moved is sent only while held, and
			// only when the position changed since the last frame.
			if (down && !_down)
				touch(TouchLocationState.Pressed, position);
			else if (down && position != _last)
				touch(TouchLocationState.Moved, position);
			else if (!down && _down)
				touch(TouchLocationState.Released, position);
			_down = down;
			_last = position;
		}

		static void touch(TouchLocationState state, Point position)
		{
			// Every event uses id 0, so one press, its moves and its release form a single touch.
			addEvent.Invoke(null, new object[] { 0, state, position.ToVector2(), true });
		}
	}
}

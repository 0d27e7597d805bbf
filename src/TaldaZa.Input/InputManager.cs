using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace TaldaZa.Input
{
	public class InputManager : DrawableGameComponent
	{
		public InputManager(Game game)
			: base(game)
		{
			game.Components.Add(this);
		}

		public override void Update(GameTime gameTime)
		{
			//-- access touches
	
			Touches touches = Touches.Get(gameTime);
			// The first touch not marked IsPartner becomes the finger. A touch marked IsPartner
			// always becomes the thumb, and any touches past two are ignored.
			Touch touchFinger = null;
			Touch touchThumb = null;

			//-- identify the touch and the possibly-existant his partner (this is how we find the thumb & finger)

			foreach (Touch touch in touches)
			{
				if (touch.IsPartner)
				{
					touchThumb = touch;
				}
				else if (touchFinger == null)
				{
					touchFinger = touch;
				}
				else if (touchThumb == null)
				{
					touchThumb = touch;
				}
			}

			//-- do some processing if we have a touch

			if (touchFinger != null)
			{
				//-- determine if we need to continually establish partner relationship

				if (touchFinger.Partner != null && (touchFinger.State == TouchLocationState.Moved || touchFinger.Partner.State == TouchLocationState.Moved))
				{
					// While either touch of an existing pair is moving, the pair stays Moved and
					// its partner is not chosen again.
					touchFinger.CollectiveState = TouchLocationState.Moved;
				}
				else
				{
					//-- determine the proper partner and collective state

					if (touchThumb == null)
					{
						touchFinger.Partner = null;
					}
					else
					{
						// A newly paired thumb starts the pair as Pressed. The same thumb seen
						// again without movement marks the pair as Released.
						if (touchFinger.Partner != touchThumb)
						{
							touchFinger.CollectiveState = TouchLocationState.Pressed;
						}
						else
						{
							touchFinger.CollectiveState = TouchLocationState.Released;
						}

						touchFinger.Partner = touchThumb;
						touchThumb.IsPartner = true;
					}
				}

				//-- handle the finger only

				if (touchFinger.Handler != null)
				{
					touchFinger.Handler.ProcessTouch(touchFinger);
				}
				else
				{
					// Registry order sets priority. The first handler that sets Handler claims the
					// finger, and in later frames the finger goes only to that handler.
					foreach (InputHandler input in Registry)
					{
						input.ProcessTouch(touchFinger);

						if (touchFinger.Handler != null)
						{
							break;
						}
					}
				}
			}

			//-- make sure game component still gets the update signal

			base.Update(gameTime);
		}

		public static List<InputHandler> Registry = new List<InputHandler>();
		public static DeadInputHandlerClass DeadInputHandler = new DeadInputHandlerClass();

		public class DeadInputHandlerClass : InputHandler
		{
			public virtual void ProcessTouch(Touch touch)
			{
				// This is the dead input handler, do nothing.
			}
		}
	}
}

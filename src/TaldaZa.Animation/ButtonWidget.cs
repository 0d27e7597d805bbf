/*
 * A touchable widget that shows a primary text line with optional secondary lines underneath, and
 * raises press, click and hold events. When there is more than one secondary line, Update fades
 * the visible one out and back in after a random delay, rotating to the next line at the darkest
 * point. Draw either paints directly at the widget's position or, while a touch is active, paints
 * at the origin inside a TouchEffect. drawAt lays out the lines, and drawText turns any
 * translucent colour into premultiplied form before drawing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using System.Linq;
using TaldaZa.Input;

namespace TaldaZa.Animation
{
	public class ButtonWidget : Widget
	{
		public event ButtonWidgetOnPress OnPress;
		public event ButtonWidgetOnClick OnClick;
		public event ButtonWidgetOnHold OnHold;
		public CompiledText Line1;
		public List<CompiledText> Line2 = new List<CompiledText>();
		public bool IsLine2Visible = true;
		public bool CenterVertically = true;
		public bool UseTouchEffect = true;
		public bool DebugSize;
		public Texture2D Background;
		public double TextVerticalMargin;
		public const double TextLeftEdge = 0.02;
		public const int AlphaFadeSpeed = 20;
		/// <summary>
		/// These limits are TimeSpan ticks of 100 ns each, so the next fade starts between 5 and 10
		/// seconds after it is scheduled.
		/// </summary>
		public const int MinTextFlipTime = 50000000;
		public const int MaxTextFlipTime = 100000000;
		/// <summary>
		/// Line2Alpha runs from 255 down to -255. Its absolute value is the drawn alpha, so the
		/// visible line fades out and then back in.
		/// </summary>
		public int Line2Alpha = 255;
		public TimeSpan TimeStartAlphaFade = TimeSpan.Zero;
		static int LastRandom;
		/// <summary>
		/// Each new seed mixes the previous seed with the current millisecond, so buttons created
		/// in the same millisecond do not share one clock value.
		/// </summary>
		protected Random random = new Random(LastRandom = (LastRandom << 1) ^ DateTime.Now.Millisecond);
		protected TouchEffect touchEffect;

		public ButtonWidget(Screen screen, int depth, CompiledText line1, params CompiledText[] line2)
			: base( screen, depth )
		{
			Line1 = line1;
			foreach (var line in line2) Line2.Add (line);
		}

		/// <summary>
		/// Both lines wrap to the current Position width, so Position must be set before this call.
		/// </summary>
		public void SetText( CompiledText.Style style1, CompiledText.Style style2, string line1, params string[] line2 )
		{
			Line1 = new CompiledText(line1, CompiledText.MarkupType.HtmlMarkup, style1, Position.Width);
			Line2.Clear();
			foreach (var line in line2)
				Line2.Add(new CompiledText(line, CompiledText.MarkupType.HtmlMarkup, style2, Position.Width));
		}

		/// <summary>
		/// The button claims a touch only if the touch is unclaimed, inside the button, newly
		/// pressed, not yet dragged, and the button has a click or hold listener. An OnPress
		/// listener on its own does not claim.
		/// </summary>
		public override void ProcessTouch(TaldaZa.Input.Touch touch)
		{
			bool movedFinger = touch.MoveDistance > Configuration.MinDragDistance;
			if (touch.Handler == null)
				if (Position.Contains(touch.Current))
					if (touch.State == TouchLocationState.Pressed)
						if (!movedFinger)
							if (OnClick != null || OnHold != null)
							{
								touch.Handler = this;
							}
			if (touch.Handler == this)
			{
				// A drag beyond MinDragDistance gives up the touch, so any handler checked after
				// this one can take it as a drag, and no click fires.
				if (movedFinger)
				{
					touch.Handler = null;
					touchEffect = null;
					return;
				}
				if (touch.State == TouchLocationState.Pressed)
				{
					touchEffect = new TouchEffect();
					if (OnPress != null)
						OnPress();
				}
				else if (touch.State == TouchLocationState.Released)
				{
					touchEffect = null;
					if (OnClick != null)
						OnClick();
				}
				else
					if (OnHold != null)
						if (touch.IsTapAndHold)
						{
							touchEffect = null;
							// The touch is handed to the dead handler so that the later release
							// does not also raise OnClick.
							touch.Handler = InputManager.DeadInputHandler;
							OnHold();
						}
			}
		}

		public override void Update(GraphicsDevice device, GameTime gameTime)
		{
			// For example, the alpha steps 255, 235 … 15, -5. At -5 the lines rotate, and the fade
			// continues -25 … -245 to -265, where it resets to 255 and a new random delay is
			// scheduled on the next update.
			if (Line2.Count > 1)
			{
				if (TimeStartAlphaFade == TimeSpan.Zero)
					TimeStartAlphaFade = TimeSpan.FromTicks(gameTime.TotalGameTime.Ticks + random.Next(MinTextFlipTime, MaxTextFlipTime));
				// Once a fade has started (alpha below 255), it keeps running on every update
				// whatever the clock says.
				if (Line2Alpha < 255 || gameTime.TotalGameTime > TimeStartAlphaFade)
					Line2Alpha -= AlphaFadeSpeed;
				// The window [-20, -1] is hit exactly once per cycle, because each step is 20.
				if (Line2Alpha < 0 && Line2Alpha >= -AlphaFadeSpeed)
				{
					Line2.Add(Line2[0]);
					Line2.RemoveAt(0);
				}
				else
				if (Line2Alpha <= -255)
				{
					Line2Alpha = 255;
					TimeStartAlphaFade = TimeSpan.Zero;
				}
			}
			base.Update(device, gameTime);
		}

		public override void Draw(GraphicsDevice device)
		{
			if (DebugSize)
			{
				new PrimitiveRect(device, Position).Fill(Screen.SpriteBatch, null, Color.Blue);
			}
			if (touchEffect == null || !UseTouchEffect)
			{
				if (Background != null)
					Screen.SpriteBatch.Draw(Background, Position, Color.White);
				drawAt(device, Position.Left, Position.Top);
			}
			else
			{
				// Inside the effect the button draws relative to 0,0, and the effect itself
				// receives the on-screen Position.
				touchEffect.Begin(device, Screen.SpriteBatch, Position);
				if (Background != null)
					Screen.SpriteBatch.Draw(Background, new Rectangle(0, 0, Position.Width, Position.Height), Color.White);
				drawAt(device, 0, 0);
				touchEffect.End();
			}
		}

		protected void drawAt(GraphicsDevice device, int xTarget, int yTarget)
		{
			if (Line1 != null)
			{
				int margin = Configuration.ScaleX(TextLeftEdge);
				int verticalSpacing = Configuration.ScaleY(TextVerticalMargin);
				int totalHeight = Line1.Height;
				CompiledText text2 = null;
				if (Line2.Count > 0)
				{
					text2 = Line2[0];
					totalHeight += verticalSpacing + text2.Height;
				}
				int yTop = CenterVertically ? (Position.Height / 2 - totalHeight / 2) : 0;
				drawText(Line1, xTarget + margin, yTarget + yTop, Configuration.DefaultTextColor);
				yTop += Line1.Height + verticalSpacing;
				if (text2 != null)
					if (IsLine2Visible)
					{
						Color dim = Configuration.DefaultGrayColor;
						dim.A = (byte)Math.Abs(Line2Alpha);
						drawText(text2, xTarget + margin, yTarget + yTop, dim);
					}
			}
		}

		protected void drawText( CompiledText text, int xx, int yy, Color defaultColor )
		{
			// The colour is converted to premultiplied alpha, the form SpriteBatch's default
			// blending expects. Opaque colours need no conversion.
			if (defaultColor.A != 255)
				defaultColor = Color.FromNonPremultiplied(new Vector4(defaultColor.R / 255f, defaultColor.G / 255f, defaultColor.B / 255f, defaultColor.A / 255f));
			// The draw rectangle runs from the text origin to the button's right and bottom edges.
			text.Draw(Screen.SpriteBatch, new Rectangle(xx, yy, Position.Right - xx, Position.Bottom - yy ), defaultColor, Configuration.AccentColor);
		}
	}
}

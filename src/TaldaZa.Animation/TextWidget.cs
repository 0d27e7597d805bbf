using TaldaZa.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using TaldaZa.Input;

namespace TaldaZa.Animation
{
	/// <summary>
	/// A simple Widget for displaying a 'compiled text' that wraps to fit the alloted width.
	/// </summary>
	public class TextWidget : Widget
	{
		// -- the text this object is displaying
		public CompiledText Text;
		public bool CenterVertically = true;
		public int Margin;
		public bool DefaultColors = true;
		public Color TextColor = Color.White;
		public Color AccentColor = Color.White;

		// -- internal
		protected Rectangle _drawRect;
		protected CompiledText _textWhenDrawRectCalculated;
		protected int _marginWhenDrawRectCalculated;

		/************************************************ public : constructor */

		public TextWidget (Screen screen, int depth) : base (screen, depth) { }
		
		public TextWidget (Screen screen, int depth, CompiledText text) : base (screen, depth)
		{
			Text = text;
		}

		/********************************************************** public : api */

		/// <summary>
		/// Draw this widget. 
		/// Unlike other widgets, this one can spontaneously generate new vertices when new text was set on a previous frame.
		/// </summary>
		public override void Draw (GraphicsDevice device) 
		{ 
			// Runs first so that _drawRect matches any Text set since the last frame.
			refreshCompiledText ();

			if (Text != null)
			{
				if (DefaultColors)
				{
					Text.Draw (Screen.SpriteBatch, _drawRect, Configuration.DefaultTextColor, Configuration.AccentColor);
				}
				else
				{
					Text.Draw (Screen.SpriteBatch, _drawRect, TextColor, AccentColor);
				}
			}
		}

		/// <summary>
		/// The actual pixel rectangle that the text currently takes up.
		/// This property is used by widgets that listen to tap events, but need to know where what area of the screen is a 
		/// ... legitimate touch target.
		/// </summary>
		public Rectangle TextPosition
		{
			get
			{
				if (Text == null)
				{
					return Rectangle.Empty;
				}

				// Built from Text.Dimensions on every call rather than from _drawRect, so it
				// follows Position even before the next Draw.
				Rectangle result = Text.Dimensions;
				result.X += (Position.X + Margin);
				result.Y += getDrawPosition ();
				return result;
			}
		}

		/********************************************************* protected : api */
		
		/// <summary>
		/// If the 'Text' or the 'Margin' was changed since the last time the control calculated a rect to fit the compiled text into,
		/// we need to recalculate that rect.
		/// </summary>
		protected void refreshCompiledText ()
		{
			if (Text != null)
			{
				// Only a different CompiledText instance or a new Margin gives a new rect.
				// Changing the same instance in place, or moving Position, keeps the old rect.
				if (!object.ReferenceEquals (Text, _textWhenDrawRectCalculated) || Margin != _marginWhenDrawRectCalculated)
				{
					// -- record the text object and margin that the rect was calculated with
					// this trick lets us know when to recalculate the rect
					_textWhenDrawRectCalculated = Text;
					_marginWhenDrawRectCalculated = Margin;

					// -- calculate a new rect
					_drawRect = new Rectangle(
						Position.X + Margin, getDrawPosition (), 
						Position.Width - Margin * 2, Position.Bottom - getDrawPosition () - Margin);
				}
			}
		}

		/// <summary>
		/// Decide where to draw the startpoint, taking into account centering and margins.
		/// </summary>
		protected int getDrawPosition ()
		{
			if (Text == null || !CenterVertically)
			{
				return Position.Y + Margin;
			}
			else
			{
				// Text taller than the space inside the margins is pinned to the top margin, so
				// its first lines stay visible instead of starting above Position.Y.
				if (Text.Height >= Position.Height - Margin * 2)
				{
					return Position.Y + Margin;
				}
				else
				{
					// Centres on the full height, without Margin. Y 100, height 200 and text
					// height 60 give 100 + 100 - 30 = 170.
					return Position.Y + Position.Height / 2 - Text.Height / 2;
				}
			}
		}
	}
}

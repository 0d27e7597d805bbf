using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TaldaZa.Animation
{
    /// <summary>
    /// TextureCell represents a texture and a rectangle that locates a particular
    /// cell inside this texture.
    /// </summary>
    public class TextureCell
    {
        /// <summary>
        /// All cells of one TextureArray share a single texture. Rectangle is the source area
        /// within it, in pixels.
        /// </summary>
        public Texture2D Texture;
        public Rectangle Rectangle;

        /// <summary>
        /// Constructs a TextureCell.
        /// </summary>
        /// <param name="texture">Texture where this cell resides.</param>
        /// <param name="rectangle">Cell position within the source texture.</param>
        public TextureCell(Texture2D texture, Rectangle rectangle)
        {
            Texture = texture;
            Rectangle = rectangle;
        }

        /// <summary>
        /// Draws a TextureCell to a sprite batch.
        /// </summary>
        /// <param name="target">Target sprite batch.</param>
        /// <param name="destinationRectangle">Drawing rectangle.</param>
        public void Draw(SpriteBatch target, Rectangle destinationRectangle)
        {
            // Color.White draws the texture's own colors without tint. The source rectangle is
            // stretched to fill destinationRectangle.
            target.Draw(Texture, destinationRectangle, Rectangle, Color.White);
        }

        /// <summary>
        /// Draws a TextureCell to a sprite batch.
        /// </summary>
        /// <param name="target">Target sprite batch.</param>
        /// <param name="destinationRectangle">Drawing rectangle.</param>
        /// <param name="color">Color to shade the image with.</param>
        public void Draw(SpriteBatch target, Rectangle destinationRectangle, Color color)
        {
            target.Draw(Texture, destinationRectangle, Rectangle, color);
        }

        /// <summary>
        /// Draws a TextureCell to a sprite batch.
        /// </summary>
        /// <param name="target">Target sprite batch.</param>
        /// <param name="destinationRectangle">Drawing rectangle.</param>
        /// <param name="color">Color to shade the image with.</param>
        /// <param name="effects">Special effects to apply to the cell.</param>
        public void Draw(SpriteBatch target, Rectangle destinationRectangle, Color color, SpriteEffects effects)
        {
            // Rotation 0, origin zero and layer depth 0 match the simpler overloads. Only the
            // effects, such as flipping, differ.
            target.Draw(Texture, destinationRectangle, Rectangle, color, 0, Vector2.Zero, effects, 0);
        }
    }

}

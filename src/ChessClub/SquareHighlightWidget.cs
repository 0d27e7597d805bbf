/*
 * Draws one marker at the widget's Position each frame, chosen by Type: one texture for LastMove,
 * two layered textures for Touch, or a filled oval in the accent colour for Circle; a Type outside
 * these three draws nothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TaldaZa.Animation;

namespace ChessClub
{
    /// <summary>
    /// Marks a square: the last move's squares, the square a piece was picked up from, or a circle round the square under the finger.
    /// </summary>
    public class SquareHighlightWidget : Widget
    {
        public Resources Resources;
        public SquareHighlightType Type;

        public SquareHighlightWidget(Screen screen, int depth, Resources resources, SquareHighlightType type)
            : base(screen, depth)
        {
            Resources = resources;
            Type = type;
        }

        public override void Draw(GraphicsDevice device)
        {
            switch (Type)
            {
            case SquareHighlightType.LastMove:
                Screen.SpriteBatch.Draw(Resources.LastMoveSquare, Position, Color.White);
                break;
            case SquareHighlightType.Touch:
                Screen.SpriteBatch.Draw(Resources.TouchSquare1, Position, Color.White);
                // This texture is drawn second, so it lies over TouchSquare1.
                Screen.SpriteBatch.Draw(Resources.TouchSquare2, Position, Color.White);
                break;
            case SquareHighlightType.Circle:
                // The oval is built again only when none exists yet or the widget has moved, so a
                // circle that stays put reuses the oval from earlier frames.
                if (_oval == null || _oval.Position != Position)
                {
                    _oval = new PrimitiveOval(device, Position);
                }
                _oval.Fill(Screen.SpriteBatch, null, Configuration.AccentColor * 0.5f);
                break;
            }
        }

        protected PrimitiveOval _oval;
    }
}

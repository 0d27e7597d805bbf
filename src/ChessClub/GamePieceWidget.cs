/*
 * Draws one piece as the image for its side and type, looked up in the game screen's resources at
 * each draw, so changing Piece or Player changes what is drawn.
 */
using Microsoft.Xna.Framework.Graphics;
using TaldaZa.Animation;

namespace ChessClub
{
    /// <summary>
    /// One piece on the game board, drawn from the board piece images.
    /// </summary>
    public class GamePieceWidget : Widget
    {
        public ChessPieceType Piece;
        public ChessPlayer Player;

        public GamePieceWidget(Screen screen, int depth, ChessPiece piece)
            : base(screen, depth)
        {
            Piece = piece.Piece;
            Player = piece.Player;
        }

        /// <summary>
        /// True only when both the piece type and the side equal the given piece's.
        /// </summary>
        public bool Matches(ChessPiece piece)
        {
            return piece.Piece == Piece && piece.Player == Player;
        }

        public override void Draw(GraphicsDevice device)
        {
            var image = ((GameScreen)Screen).Resources.GetPieceImage(Player, Piece);
            if (image != null)
            {
                image.Draw(Screen.SpriteBatch, Position);
            }
        }
    }
}

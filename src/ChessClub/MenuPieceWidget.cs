/*
 * Draws one mascot chess piece as the background of a menu page, choosing the light- or dark-theme
 * texture set from the parent's resources and tinting it with the board colour from the app
 * preferences.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TaldaZa.Animation;

namespace ChessClub
{
    /// <summary>
    /// A chess piece mascot that is drawn on one of the ChessClub menu pages as a background.
    /// </summary>
    public class MenuPieceWidget : Widget
    {
        public MenuBackgroundWidget Parent;
        public ChessPieceType Piece;
        public ChessPlayer Player;
        public ChessClub App;

        public MenuPieceWidget(ChessClub app, MenuBackgroundWidget parent, int depth, ChessPieceType piece, ChessPlayer player)
            : base(parent.Screen, depth)
        {
            App = app;
            Parent = parent;
            Piece = piece;
            Player = player;
        }

        public override void Draw(GraphicsDevice device)
        {
            var texarray = Configuration.IsLightTheme ? Parent.Resources.LightMenuPieces : Parent.Resources.DarkMenuPieces;
            Resources.PieceImage id = Player == ChessPlayer.White ? Resources.PieceImage.WhitePawn : Resources.PieceImage.BlackPawn;
            // Offsets from that side's pawn image by Piece minus one, so the two enums must line
            // up; a Piece value of 3 picks the image two slots past the pawn.
            id = (Resources.PieceImage)((int)id + ((int)Piece - 1));
            texarray[(int)id].Draw(Screen.SpriteBatch, Position, App.Preferences.BoardColor);
        }
    }
}

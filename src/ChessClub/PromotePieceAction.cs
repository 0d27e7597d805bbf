using System;
using TaldaZa.Animation;

namespace ChessClub
{
    /// <summary>
    /// At its time, turns a piece on the board into the piece it was promoted to.
    /// </summary>
    public class PromotePieceAction : WidgetAction
    {
        public ChessPieceType Promotion;

        public PromotePieceAction(TimeSpan time, GamePieceWidget widget, ChessPieceType promotion)
        {
            Time = time;
            Widget = widget;
            Promotion = promotion;
        }

        /// <summary>
        /// Widget is set from a GamePieceWidget in the constructor, so this cast holds unless
        /// Widget is reassigned later.
        /// </summary>
        public override void Apply()
        {
            ((GamePieceWidget)Widget).Piece = Promotion;
        }
    }
}

namespace ChessClub
{
    /// <summary>
    /// Describes an event that happens to a chessboard in a game, including the resulting
    /// board position and the resulting clock.
    /// </summary>
    public class ChessGameEvent
    {
        /// <summary>
        /// Plain public fields with no initializers, so references start null, counts start at zero
        /// and flags start false until the creator sets them.
        /// </summary>
        public ChessMove Move;
        public ChessBoard BoardAfter;
        public ChessClock ClockAfter;
        public string Sender;
        public string Text;
        public string MoveText;
        public int TextImportance;
        public int HalfmoveCountAfter;
        public int TakebackCount;
        public bool IsRadicalChange;
        public bool IsPremove;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ChessGameEvent()
        {
        }
    }
}

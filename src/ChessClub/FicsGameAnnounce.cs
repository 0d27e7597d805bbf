/*
 * Plain data describing an announced game: its ID, both players, and whether it is rated.
 */
namespace ChessClub
{
    public class FicsGameAnnounce
    {
        public int GameID;

        public GamePlayer WhitePlayer;

        public GamePlayer BlackPlayer;

        public bool IsRated;
    }
}

namespace ChessClub
{
    /// <summary>
    /// Different ratings held simultaneously by each server (for each category).
    /// </summary>
    public struct ServerRating
    {
        /// <summary>
        /// Opaque serverside category string.
        /// </summary>
        public string Category;

        /// <summary>
        /// Current rating of player for this category.
        /// </summary>
        public int CurrentRating;

        /// <summary>
        /// Best rating ever of player for this category.
        /// </summary>
        public int BestRating;

        /// <summary>
        /// Opaque serverside string representing date of best rating.
        /// </summary>
        public string BestDate;

        /// <summary>
        /// Total games won for this rating category.
        /// </summary>
        public int GamesWon;

        /// <summary>
        /// Total games lost for this rating category.
        /// </summary>
        public int GamesLost;

        /// <summary>
        /// Total games drawn for this rating category.
        /// </summary>
        public int GamesDrawn;

        /// <summary>
        /// Total number of games played in this rating category.
        /// </summary>
        public int GamesPlayed { get { return GamesWon + GamesLost + GamesDrawn; } }
    }
}

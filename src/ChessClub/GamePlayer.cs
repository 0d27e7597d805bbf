/*
 * Holds a player's identity, titles and rating as plain public fields.
 */
namespace ChessClub
{
	public class GamePlayer
	{
		public string Identity;
		public string Titles;
		public int Rating;

		public GamePlayer ()
		{
		}
	}
}

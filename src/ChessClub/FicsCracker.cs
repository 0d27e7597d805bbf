using System.Collections.Generic;

namespace ChessClub
{
	// SHELL (issue 6): replaced by the real FicsCracker.
	public class FicsCracker
	{
		public Queue<string> Received = new Queue<string>();
		public FicsCracker(FicsServer server) { }
		public void Clear() { }
		public void Update(NetStream stream) { }
		public void PurgeRatings() { }
		public void ExpectMoveList(int gameID) { }
	}
}

namespace ChessClub
{
	// SHELL (issue 7): replaced by the real IccServer.
	public class IccServer : Server
	{
		public IccEncryptor Encryptor;
		public IccServer(ChessClub app, ServerType serverType) : base(app) { ServerType = serverType; }
		public void Send(string text) { }
		public void Send(byte[] data) { }
		public override void CommandStartPlay() { }
		public override void CommandEndPlay() { }
		public override void CommandStartWatch() { }
		public override void CommandEndWatch() { }
		public override void CommandStartLecture() { }
		public override void CommandEndLecture() { }
		public override void CommandStartPuzzle() { }
		public override void CommandEndPuzzle() { }
		public override void CommandStartEndgame() { }
		public override void CommandEndEndgame() { }
		public override void CommandSendMove(ChessMove move) { }
		public override void CommandSendAcceptDraw() { }
		public override void CommandSendAcceptAdjourn() { }
		public override void CommandSendAcceptAbort() { }
		public override void CommandSendAcceptTakeback() { }
		public override void CommandSendTakebackEndgame() { }
		public override void CommandSendAskForHint() { }
		public override void CommandSendResign() { }
		public override void CommandSendOfferDraw() { }
		public override void CommandSendOfferTakeback(int count) { }
		public override void CommandSendKibitz(string text) { }
		public override void CommandSendWhisper(string text) { }
		public override void CommandSendSay(string text) { }
		public override void CommandSendAdjourn() { }
		public override void CommandSendAbort() { }
		public override void CommandSendFinger() { }
		public override void PurgeRatings() { }
	}
}

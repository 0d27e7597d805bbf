/*
 * Runs a session with the chess server over the inherited stream. Update passes received data
 * through IccCracker and hands each queued line to OnReceive. OnReceive moves LoginStatus through
 * an identity exchange via IccTimestamp, then login and password, and OnEventWhoAmI completes it
 * by sending configuration and setting Ready. Outgoing text is split into lines, each prefixed by
 * Timestamp.Stamp and optionally encoded by Encryptor. The Command* overrides turn app actions
 * into server commands, and filterGameText classifies messages from the bots.
 */
using System;
namespace ChessClub
{
	public class IccServer : Server
	{
		public IccTimestamp Timestamp;
		public IccCracker Cracker;
		public IccEncryptor Encryptor;
		public IccServer(ChessClub app, ServerType serverType) : base(app)
		{
			Timestamp = new IccTimestamp(this);
			Cracker = new IccCracker(this, Timestamp);
			ServerType = serverType;
			// Encryptor starts null, so sends go out unencoded until something assigns one.
			Encryptor = null;
		}
		public void Send(string text)
		{
			int start = 0;
			// Each newline-terminated piece is sent separately with its own stamp. A trailing
			// piece without a newline gets one added, so "a\nb" sends stamp+"a\n" and then
			// stamp+"b\n"; an empty string sends nothing.
			for(int i = text.IndexOf('\n'); i != -1; i = text.IndexOf('\n', start)) {
				Send(_encoding.GetBytes(Timestamp.Stamp() + text.Substring(start, i + 1 - start)));
				start = i + 1;
			}
			if(start < text.Length) {
				Send(_encoding.GetBytes(Timestamp.Stamp() + text.Substring(start) + "\n"));
			}
		}
		public void Send(byte[] data)
		{
			// Data is logged before Encode runs.
			_stream.debug(">> ", data);
			if(Encryptor != null) {
				Encryptor.Encode(data);
			}
			_stream.Send(data);
		}
		public override void Update(Microsoft.Xna.Framework.GameTime gameTime)
		{
			base.Update(gameTime);
			// While the stream is not connected, cracker and timestamp state are reset each update
			// so a new connection starts from scratch.
			if(State != NetStreamState.Connected) {
				Cracker.Clear();
				Timestamp.Reset();
			}
			else {
				Cracker.Update(_stream);
				// Queued lines are handled in arrival order.
				while(Cracker.Received.Count > 0) {
					OnReceive(Cracker.Received.Dequeue());
				}
			}
		}
		public void OnReceive(string inbound)
		{
			try {
				// At the first login prompt the local identity is sent instead of the login name;
				// the server's answer decides whether verification follows.
				if(Status == Server.LoginStatus.LoginPrompt && Misc.IsLine(inbound, "login: ")) {
					Timestamp.SendLocalIdentity();
					Status = Server.LoginStatus.ServerIdentity;
				}
				else if(Status == Server.LoginStatus.ServerIdentity && Misc.LineBegins(inbound, "Timestamp-Server ")) {
					// 17 is the length of "Timestamp-Server ", so only the text after it is read.
					// If that text is not accepted, the login goes out without verification.
					if(Timestamp.ReadServerIdentity(inbound.Substring(17))) {
						Timestamp.SendVerify();
						Status = Server.LoginStatus.ServerVerify;
					}
					else {
						sendLogin();
					}
				}
				else if(Status == Server.LoginStatus.ServerVerify) {
					// The next line is taken as the answer to the verify request. The login is
					// sent either way, but the timestamp is activated only when the answer checks
					// out.
					if(Timestamp.ReadVerify(inbound)) {
						Timestamp.Activate();
					}
					sendLogin();
				}
				else if(Status == Server.LoginStatus.PasswordPrompt && Misc.LineContains(inbound, "is not a registered")) {
					Status = Server.LoginStatus.LoginFail;
				}
				else if(Status == Server.LoginStatus.PasswordPrompt && Misc.IsLine(inbound, "password: ")) {
					// Status changes before the password is sent, so a login prompt arriving in
					// CommandPrompt means the password was refused.
					Status = Server.LoginStatus.CommandPrompt;
					Send(Password + "\n");
				}
				else if(Status == Server.LoginStatus.CommandPrompt && Misc.IsLine(inbound, "login: ")) {
					Status = Server.LoginStatus.PasswordFail;
				}
				else if(Misc.LineContains(inbound, "rating [need]")) {
					// After the ratings header, later lines go to the cracker's finger reader for
					// as long as it reports reading.
					Cracker.StartFinger();
				}
				else if(Cracker.IsReadingFinger) {
					Cracker.PullFinger(inbound);
				}
			}
			catch(Exception) {
				_stream.debug("< faulted trying to crack that line; whoops");
			}
		}
		protected void sendLogin()
		{
			// The datagram list request and the login name go out in one call. Identity holds the
			// login name until OnEventWhoAmI replaces it.
			Send("level2settings=" + IccDatagram.DatagramList + "\n" + Login + "\n");
			Status = Server.LoginStatus.PasswordPrompt;
			Identity = Login;
		}
		public void OnEventWhoAmI(string identity)
		{
			// This acts only in CommandPrompt, so a later whoami does not resend the
			// configuration.
			if(Status == Server.LoginStatus.CommandPrompt) {
				Identity = identity;
				Send(ConfigCommands + FingerNoteCommands);
				Status = Server.LoginStatus.Ready;
				_stream.debug("< login complete, icc ready for use");
			}
		}
		public override void CommandStartPlay()
		{
			Send(getStartPlayCommand());
		}
		public override void CommandEndPlay()
		{
			Send("unseek\nresign\n");
		}
		public override void CommandStartWatch()
		{
			// Each speed preference maps to one follow category; any other value sends nothing.
			switch(App.Preferences.WatchSpeed) {
			case ChessGameSpeed.OneMinute:
			case ChessGameSpeed.ThreeMinute:
			case ChessGameSpeed.Bullet:
				Send("follow *bullet\n");
				break;
			case ChessGameSpeed.FiveMinute:
			case ChessGameSpeed.Blitz:
				Send("follow *blitz\n");
				break;
			case ChessGameSpeed.FifteenMinute:
			case ChessGameSpeed.Standard:
				Send("follow *standard\n");
				break;
			}
		}
		public override void CommandEndWatch()
		{
			Send("unfollow\nunobserve\nunexamine\n");
		}
		public override void CommandStartLecture()
		{
			Send("observe lecturebot\n");
		}
		public override void CommandEndLecture()
		{
			Send("unobserve\nunexamine\n");
		}
		public override void CommandStartPuzzle()
		{
			// Any difficulty other than Easy or Medium sends the last form.
			if(App.Preferences.PuzzleDifficulty == PuzzleType.Easy) {
				Send("tell puzzlebot gm1\n");
			}
			else if(App.Preferences.PuzzleDifficulty == PuzzleType.Medium) {
				Send("tell puzzlebot gt3\n");
			}
			else {
				Send("tell puzzlebot gt\n");
			}
		}
		public override void CommandEndPuzzle()
		{
			Send("unobserve\nunexamine\n");
		}
		public override void CommandStartEndgame()
		{
			Send("tell endgamebot play " + App.Preferences.EndgamePractice + "\n");
		}
		public override void CommandEndEndgame()
		{
			Send("unobserve\nunexamine\n");
		}
		public override void CommandSendMove(ChessMove move)
		{
			Send(move.ToString() + "\n");
		}
		public override void CommandSendAcceptDraw()
		{
			Send("draw\n");
		}
		public override void CommandSendAcceptAdjourn()
		{
			Send("adjourn\n");
		}
		public override void CommandSendAcceptAbort()
		{
			Send("abort\n");
		}
		public override void CommandSendAcceptTakeback()
		{
			Send("accept\n");
		}
		public override void CommandSendTakebackEndgame()
		{
			Send("tell endgamebot back\n");
		}
		public override void CommandSendAskForHint()
		{
			Send("tell puzzlebot hint\n");
		}
		public override void CommandSendResign()
		{
			Send("resign\n");
		}
		public override void CommandSendOfferDraw()
		{
			Send("draw\n");
		}
		public override void CommandSendOfferTakeback(int count)
		{
			Send("takeback " + count + "\n");
		}
		public override void CommandSendKibitz(string text)
		{
			// Both kibitz and whisper use ActiveGame.GameID, so they need an active game.
			Send("xkibitz " + ActiveGame.GameID + " " + text + "\n");
		}
		public override void CommandSendWhisper(string text)
		{
			Send("xwhisper " + ActiveGame.GameID + " " + text + "\n");
		}
		public override void CommandSendSay(string text)
		{
			Send("say " + text + "\n");
		}
		public override void CommandSendAdjourn()
		{
			Send("adjourn\n");
		}
		public override void CommandSendAbort()
		{
			Send("abort\n");
		}
		public override void CommandSendFinger()
		{
			Send("finger\n");
		}
		protected override int filterGameText(Server.GameTextType type, string from, ref string text)
		{
			// Only kibitzes and personal tells from the three bots, with the name compared in
			// lower case, are handled here; everything else goes to the base filter. The result is
			// a ChessGame importance level, and the text may be rewritten through the ref
			// parameter.
			if(type == Server.GameTextType.Kibitz || type == Server.GameTextType.PersonalTell) {
				string lower = from.ToLower();
				if(lower == "lecturebot") {
					if(Misc.LineBegins(text, "That concludes this lecture.")) {
						text = Strings.FinishedLectureIcc;
					}
					return ChessGame.LectureImportance;
				}
				else if(lower == "puzzlebot") {
					// Puzzle text is checked in order: routine notices are squelched, a solve also
					// reports the finished puzzle, hints get a prefix and are announced, and
					// anything unmatched returns RetitleImportance.
					if(Misc.LineBegins(text, "To solve the next problem type ")) {
						return ChessGame.Squelch;
					}
					else if(text == "There is a better move.") {
						return ChessGame.Announce;
					}
					else if(Misc.LineContains(text, "wrong moves and needed")) {
						return ChessGame.Squelch;
					}
					else if(Misc.LineBegins(text, "You solved ")) {
						OnEventFinishedPuzzle();
						return ChessGame.Squelch;
					}
					else if(Misc.LineBegins(text, "This is ")) {
						return ChessGame.Squelch;
					}
					else if(Misc.LineBegins(text, "try ")) {
						text = "Hint: " + text;
						return ChessGame.Announce;
					}
					else if(Misc.LineContains(text, "no hint available")) {
						return ChessGame.Announce;
					}
					else {
						return ChessGame.RetitleImportance;
					}
				}
				else if(lower == "endgamebot") {
					// Stalemate and drawn positions report the endgame finished with false, and
					// the replay prompt reports it with true. The mate and draw notices are only
					// squelched.
					if(Misc.LineBegins(text, "Hello from endgamebot.")) {
						return ChessGame.Squelch;
					}
					else if(Misc.LineBegins(text, "You mated in ")) {
						return ChessGame.Squelch;
					}
					else if(Misc.LineBegins(text, "You drew in ")) {
						return ChessGame.Squelch;
					}
					else if(Misc.LineBegins(text, "Stalemate")) {
						OnEventFinishedEndgame(false);
						return ChessGame.Squelch;
					}
					else if(Misc.LineBegins(text, "To play again type")) {
						OnEventFinishedEndgame(true);
						return ChessGame.Squelch;
					}
					else if(Misc.LineContains(text, "this position is drawn")) {
						OnEventFinishedEndgame(false);
						return ChessGame.Squelch;
					}
					else {
						return ChessGame.RetitleImportance;
					}
				}
			}
			return base.filterGameText(type, from, ref text);
		}
		public override void PurgeRatings()
		{
			// Whether the ratings are cleared is left to the cracker.
			Cracker.PurgeRatings();
		}
	}
}

/*
 * Connects the shared Server logic to a text-based chess server. Update passes the network stream
 * to the Cracker and hands each finished line to OnReceive, a small state machine that answers the
 * login and password prompts, sends configuration, and marks the session Ready. Once the session
 * is Ready, the base class calls the Command* overrides, and each writes plain command lines
 * through Send. Send splits text at newlines and writes one line at a time, passing it through
 * Encryptor when one is set. filterGameText ranks text from the lecture, puzzle and endgame bots,
 * and some bot lines end the puzzle or endgame goal.
 */
using System;
namespace ChessClub
{
	public class FicsServer : Server
	{
		public FicsTimeseal Timeseal;
		public FicsCracker Cracker;
		/// <summary>
		/// Encryptor is null after construction, so Send appends a bare newline to each line until
		/// something assigns it.
		/// </summary>
		public FicsEncryptor Encryptor;
		/// <summary>
		/// Sent during login after the shared configuration and the guest finger notes, just before
		/// the readiness marker.
		/// </summary>
		public string FicsConfigCommands = "set style 12\nset gin 0\nset prompt\nset autoflag 1\n-ch 53\n";
		public FicsServer(ChessClub game) : base(game)
		{
			Timeseal = new FicsTimeseal(this);
			Cracker = new FicsCracker(this);
			ServerType = ServerType.FICS;
			HasContinuousLectures = true;
			Encryptor = null;
		}
		/// <summary>
		/// Each newline-separated piece goes out as its own write with its own terminator. For
		/// example, "a\nb" sends "a" and then "b", while "x\n" sends only "x" because nothing
		/// follows the last newline. Two newlines in a row send an empty line.
		/// </summary>
		public void Send(string text)
		{
			byte[] data = _encoding.GetBytes(text.ToCharArray());
			_stream.debug(">> ", data);
			int start = 0;
			for(int i = 0; i < data.Length; i++) {
				if(data[i] == 0x0A) {
					Send(data, start, i - start);
					start = i + 1;
				}
			}
			if(start < data.Length) {
				Send(data, start, data.Length - start);
			}
		}
		/// <summary>
		/// start and count select the line without its newline. With no Encryptor the slice is
		/// copied and a single 0x0A is appended; with one, the encoded result is sent instead.
		/// </summary>
		public void Send(byte[] data, int start, int count)
		{
			if(Encryptor != null) {
				data = Encryptor.Encode(data, start, count);
			}
			else {
				data = Misc.AppendByteArray(Misc.AppendByteArray(new byte[0], data, start, count), new byte[] { 0x0A }, 0, 1);
			}
			_stream.Send(data);
		}
		/// <summary>
		/// base.Update runs first, so connection and Status handling happen before any parsing.
		/// While not connected, the parser and timeseal are reset so a reconnect starts without
		/// leftovers. Otherwise, every line the Cracker has finished is handed to OnReceive in
		/// arrival order.
		/// </summary>
		public override void Update(Microsoft.Xna.Framework.GameTime gameTime)
		{
			base.Update(gameTime);
			if(State != NetStreamState.Connected) {
				Cracker.Clear();
				Timeseal.Reset();
			}
			else {
				Cracker.Update(_stream);
				while(Cracker.Received.Count > 0) {
					OnReceive(Cracker.Received.Dequeue());
				}
			}
		}
		/// <summary>
		/// Each branch pairs the current Status with a prompt line, so the same text means
		/// different things at different stages. Lines that match no branch are ignored. Any
		/// exception, such as a guest line without quotes, is logged and dropped.
		/// </summary>
		public void OnReceive(string inbound)
		{
			try {
				// Timeseal is switched on at the first login prompt of a connection, before the
				// login name is sent.
				if(Status == Server.LoginStatus.LoginPrompt && Misc.IsLine(inbound, "login: ")) {
					if(!Timeseal.IsActive) {
						Timeseal.Activate();
					}
					Send(Login + "\n");
					Status = Server.LoginStatus.PasswordPrompt;
					Identity = Login;
				}
				else if(Status == Server.LoginStatus.PasswordPrompt && Misc.LineContains(inbound, "is not a registered")) {
					Status = Server.LoginStatus.LoginFail;
				}
				else if(Status == Server.LoginStatus.PasswordPrompt && Misc.IsLine(inbound, "password: ")) {
					Status = Server.LoginStatus.CommandPrompt;
					// The newline is appended and then left out of count, so the byte overload
					// supplies the only terminator. Going through that overload also skips the
					// debug echo that Send(string) writes.
					byte[] passwordData = _encoding.GetBytes((Password + "\n").ToCharArray());
					Send(passwordData, 0, passwordData.Length - 1);
				}
				else if(Status == Server.LoginStatus.CommandPrompt && Misc.IsLine(inbound, "login: ")) {
					Status = Server.LoginStatus.PasswordFail;
				}
				else if(Status == Server.LoginStatus.PasswordPrompt && Misc.LineBegins(inbound, "Press return to enter the server as ")) {
					// The identity is the second element when the line is split on double quotes.
					// For a line ending in "Guest1234": this is Guest1234. A line with no quote
					// throws and is caught below.
					Identity = inbound.Split('"')[1];
					Status = Server.LoginStatus.CommandPrompt;
					Send("\n");
					_stream.debug("< logged in as " + Identity);
				}
				else if(Status == Server.LoginStatus.CommandPrompt && Misc.LineBegins(inbound, "**** Starting FICS session as")) {
					Status = Server.LoginStatus.Configure;
					// Sends the shared settings, the guest finger notes and the server settings in
					// one write. The next branch waits for a line starting with the trailing
					// marker to declare the session Ready.
					Send(ConfigCommands + FingerNoteCommands +FicsConfigCommands + "readyreadyready\n");
				}
				else if(Status == Server.LoginStatus.Configure && Misc.LineBegins(inbound, "readyreadyready")) {
					Status = Server.LoginStatus.Ready;
					_stream.debug("< login complete, fics ready for use");
				}
			}
			catch(Exception) {
				_stream.debug("< faulted trying to crack that line; whoops");
			}
		}
		public override void CommandStartPlay()
		{
			Send(getStartPlayCommand());
		}
		public override void CommandEndPlay()
		{
			Send("unseek\nmatch\nresign\n");
		}
		public override void CommandStartWatch()
		{
			// Each speed maps to one of three follow lists. A speed not listed sends nothing,
			// which leaves the watch goal idle.
			switch(App.Preferences.WatchSpeed) {
			case ChessGameSpeed.OneMinute:
			case ChessGameSpeed.ThreeMinute:
			case ChessGameSpeed.Bullet:
				Send("follow /l\n");
				break;
			case ChessGameSpeed.FiveMinute:
			case ChessGameSpeed.Blitz:
				Send("follow /b\n");
				break;
			case ChessGameSpeed.FifteenMinute:
			case ChessGameSpeed.Standard:
				Send("follow /s\n");
				break;
			}
		}
		public override void CommandEndWatch()
		{
			// Stops following, observing and examining in one write of three lines, whichever of
			// them is active. The lecture, puzzle and endgame end commands send the same text.
			Send("unfollow\nunobserve\nunexamine\n");
		}
		public override void CommandStartLecture()
		{
			Send("follow lecturebot\n");
		}
		public override void CommandEndLecture()
		{
			Send("unfollow\nunobserve\nunexamine\n");
		}
		public override void CommandStartPuzzle()
		{
			// Any difficulty other than Easy or Medium uses the last command.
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
			Send("unfollow\nunobserve\nunexamine\n");
		}
		public override void CommandStartEndgame()
		{
			Send("tell endgamebot play " + App.Preferences.EndgamePractice + "\n");
		}
		public override void CommandEndEndgame()
		{
			Send("unfollow\nunobserve\nunexamine\n");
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
			// Kibitz and whisper name the active game's number explicitly, so ActiveGame must be
			// set.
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
		/// <summary>
		/// Only kibitzes and personal tells from the named bots get special handling. The sender is
		/// compared in lower case, and everything else falls through to the base rules.
		/// </summary>
		protected override int filterGameText(Server.GameTextType type, string from, ref string text)
		{
			if(type == Server.GameTextType.Kibitz || type == Server.GameTextType.PersonalTell) {
				string lower = from.ToLower();
				if(lower == "lecturebot") {
					if(Misc.LineBegins(text, "That concludes this lecture.")) {
						text = Strings.FinishedLectureFics;
					}
					return ChessGame.LectureImportance;
				}
				else if(lower == "puzzlebot") {
					// Puzzle bot lines are checked in order and the first match wins; unmatched
					// lines are shown at retitle importance. A line starting "You solved " also
					// ends the puzzle goal.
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
						// Lines starting "try " are hints and get a prefix before being announced.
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
					// Only Stalemate, a drawn position and the play-again prompt end the endgame
					// goal, and only the prompt counts as a success. Mate and draw reports are
					// just hidden.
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
				else if(lower == "roboadmin") {
					return ChessGame.Squelch;
				}
			}
			return base.filterGameText(type, from, ref text);
		}
		public override void PurgeRatings()
		{
			Cracker.PurgeRatings();
		}
	}
}
namespace ChessClub
{
	/// <summary>
	/// Carries no message or data beyond the base Exception.
	/// </summary>
	public class DatagramFormatException : Exception
	{
		public DatagramFormatException()
		{
		}
	}
}

/*
 * Holds the connection, login progress and current goal shared by every server type, and turns
 * parsed server events into changes to ActiveGame, VisibleGame and the game screen. Update runs
 * each frame: it enforces a login timeout, reconnects when Login or Password change, maps the
 * stream state onto Status, and starts the current Goal through the abstract Command* methods once
 * a subclass has moved Status to Ready. Subclasses call the OnEvent* methods as they parse
 * incoming data. PickGame routes each event to the active or visible game and drops events for any
 * other game number. Changing goals sends the old goal's end commands before the new goal's start
 * commands.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
namespace ChessClub
{
	public abstract class Server : GameComponent
	{
		/// <summary>
		/// Seconds a non-Ready Status may stay unchanged before Update forces a reconnect.
		/// </summary>
		public const int LoginTimeoutInSeconds = 20;
		public enum GameTextType { Whisper, Kibitz, KibitzTourney, PersonalTell, Shout, System }
		public enum LoginStatus { Disconnected, Connecting, LoginPrompt, ServerIdentity, ServerVerify, PasswordPrompt, CommandPrompt, Configure, Ready, LoginFail, PasswordFail }
		public readonly Guid Client = Guid.NewGuid();
		public LoginStatus Status;
		public ServerType ServerType { get; protected set; }
		public bool HasContinuousLectures { get; protected set; }
		public NetStreamState State { get { return _stream.State; } }
		public TimeSpan LagTime { get { return calculateLagTime(); } }
		public string Address { get { return _stream.Server; } set { _stream.Server = value; } }
		public string Identity;
		/// <summary>
		/// Changing Login or Password flags a reconnect, which Update carries out; setting the same
		/// value does nothing.
		/// </summary>
		public string Login { get { return _login; } set { if(_login != value) { _login = value; _needReconnect = true; } } }
		public string Password { get { return _password; } set { if(_password != value) { _password = value; _needReconnect = true; } } }
		public ChessClub App;
		/// <summary>
		/// Assigning Goal goes through changeGoals, which may send end and start commands at once.
		/// </summary>
		public Goal Goal { get { return _goal; } set { changeGoals(value); } }
		/// <summary>
		/// Set by finishGoal and cleared by startGoal and endGoal. The finished handlers check it
		/// so that a goal ends only once.
		/// </summary>
		public bool IsGoalFinished;
		public ChessGame ActiveGame;
		public ChessGame VisibleGame;
		/// <summary>
		/// The time the visible game ended, or zero if none has. showActiveGame holds back a new
		/// game the user is not playing until VisibleGameEndDelay (five seconds) after this time.
		/// </summary>
		public TimeSpan VisibleGameEnded = TimeSpan.Zero;
		public TimeSpan VisibleGameEndDelay = TimeSpan.FromTicks(5L * TimeSpan.TicksPerSecond);
		public List<ServerRating> Ratings;
		protected string lastStatus;
		protected NetStream _stream;
		protected string _login;
		protected string _password;
		protected bool _needReconnect;
		protected UTF8Encoding _encoding;
		protected Goal _goal;
		/// <summary>
		/// True once the goal's start commands have gone out on this connection. A disconnect
		/// clears it, so Update sends them again after the next login.
		/// </summary>
		protected bool _haveSentGoal;
		protected bool _goalFinished;
		/// <summary>
		/// The login deadline and the Status it was set for; any change of Status restarts the
		/// deadline.
		/// </summary>
		protected TimeSpan _timeLoginTimeout;
		protected Server.LoginStatus _loginTimeoutState;
		protected Server.LoginStatus _lastReportedStatus;
		/// <summary>
		/// Finger note commands are produced only for the guest login; every other login gets an
		/// empty string.
		/// </summary>
		public string FingerNoteCommands { get { return Login == "guest" ? "set 1 " + Strings.GuestFinger1 + "\nset 2 " + Strings.GuestFinger2 + "\nset 3 " + Strings.GuestFinger3 + "\n" : ""; } }
		public string ConfigCommands = "set seek 0\nset bell 0\nset tolerance 0\nset tell 1\nset kibitz 1\nset interface " + Strings.InterfaceName + "\n";
		public bool IsPlaying { get { return ActiveGame != null && ActiveGame.IsPlaying; } }
		public Server(ChessClub app) : base(app)
		{
			App = app;
			App.Components.Add(this);
			_stream = new NetStream(app);
			_encoding = new UTF8Encoding();
			_goal = Goal.None;
			_haveSentGoal = false;
			_timeLoginTimeout = TimeSpan.Zero;
			_loginTimeoutState = LoginStatus.Disconnected;
		}
		/// <summary>
		/// Ready, and any state without a case, yields null.
		/// </summary>
		public string StatusText
		{
			get
			{
				switch(App.Server.Status) {
				case Server.LoginStatus.Disconnected: return Strings.LoginStatusDisconnected;
				case Server.LoginStatus.Connecting: return Strings.LoginStatusConnecting;
				case Server.LoginStatus.LoginPrompt: return Strings.LoginStatusLoginPrompt;
				case Server.LoginStatus.ServerIdentity: return Strings.LoginStatusServerIdentity;
				case Server.LoginStatus.ServerVerify: return Strings.LoginStatusServerVerify;
				case Server.LoginStatus.PasswordPrompt: return Strings.LoginStatusPasswordPrompt;
				case Server.LoginStatus.CommandPrompt: return Strings.LoginStatusCommandPrompt;
				case Server.LoginStatus.Configure: return Strings.LoginStatusConfigure;
				case Server.LoginStatus.LoginFail: return Strings.LoginStatusLoginFail;
				case Server.LoginStatus.PasswordFail: return Strings.LoginStatusPasswordFail;
				}
				return null;
			}
		}
		public override void Update(GameTime gameTime)
		{
			// While login is in progress, a Status that stays the same past its deadline triggers
			// a reconnect. For example, a status reached at 100 s gets a deadline of 120 s, and if
			// it is still unchanged at 121 s the connection restarts. This also covers LoginFail
			// and PasswordFail, which otherwise stay put.
			if(Status != LoginStatus.Ready && !_needReconnect) {
				if(Status == _loginTimeoutState && _timeLoginTimeout != TimeSpan.Zero && gameTime.TotalGameTime > _timeLoginTimeout) {
					_stream.debug("> giving up on this login, going to try again");
					_needReconnect = true;
				}
				else if(Status != _loginTimeoutState || _timeLoginTimeout == TimeSpan.Zero) {
					_loginTimeoutState = Status;
					_timeLoginTimeout = gameTime.TotalGameTime + TimeSpan.FromTicks(LoginTimeoutInSeconds * TimeSpan.TicksPerSecond);
				}
			}
			// A reconnect takes at least two passes: Connect stays false until the stream reports
			// Disconnected, and then the flag clears and Connect is raised again.
			if(_needReconnect && _stream.State != NetStreamState.Disconnected) {
				_stream.Connect = false;
			}
			else if(_needReconnect) {
				_needReconnect = false;
				_stream.Connect = true;
			}
			// A disconnect resets Status, allows the goal to be sent again and clears the
			// deadline. A connected stream still marked Disconnected or Connecting moves to
			// LoginPrompt, where the subclass takes over parsing prompts.
			if(_stream.State == NetStreamState.Disconnected) {
				Status = LoginStatus.Disconnected;
				_haveSentGoal = false;
				_timeLoginTimeout = TimeSpan.Zero;
			}
			else if(_stream.State == NetStreamState.Connecting) {
				Status = LoginStatus.Connecting;
			}
			else if(Status == LoginStatus.Disconnected || Status == LoginStatus.Connecting) {
				Status = LoginStatus.LoginPrompt;
			}
			// The goal's start commands are sent once per connection, and only after Ready.
			if(Status == LoginStatus.Ready && Goal != Goal.None && !_haveSentGoal) {
				startGoal();
			}
			// The text panel is refreshed only when Status differs from the last reported value;
			// GameScreen may be null.
			if(Status != _lastReportedStatus) {
				_lastReportedStatus = Status;
				App.GameScreen?.RefreshTextPanel();
			}
			debugStatus();
			base.Update(gameTime);
		}
		/// <summary>
		/// Clears Connect and runs one stream update directly. It then takes the stream out of the
		/// component list, so the game loop no longer updates it.
		/// </summary>
		public void Stop()
		{
			_stream.Connect = false;
			_stream.Update(new GameTime());
			App.Components.Remove(_stream);
		}
		/// <summary>
		/// Builds a match against PlayOpponent when PlayAnyone is off and a name is set, and a seek
		/// otherwise, followed by minutes, increment, a rated flag and any extra parameters. For
		/// example, PlayAnyone on, ThreeMinute and the guest login give "seek 3 0 u\n". Unlisted
		/// speeds use CustomSpeedMinutes and CustomSpeedIncrement, so 10 and 5 give " 10 5". Guests
		/// are always unrated.
		/// </summary>
		protected string getStartPlayCommand()
		{
			var cmd = new StringBuilder();
			if(!App.Preferences.PlayAnyone && App.Preferences.PlayOpponent != "") {
				cmd.Append("match ");
				cmd.Append(App.Preferences.PlayOpponent);
			}
			else {
				cmd.Append("seek");
			}
			switch(App.Preferences.PlaySpeed) {
			case ChessGameSpeed.OneMinute:
				cmd.Append(" 1 0");
				break;
			case ChessGameSpeed.ThreeMinute:
				cmd.Append(" 3 0");
				break;
			case ChessGameSpeed.FiveMinute:
				cmd.Append(" 5 0");
				break;
			case ChessGameSpeed.FifteenMinute:
				cmd.Append(" 15 0");
				break;
			default:
				cmd.Append(" ");
				cmd.Append(App.Preferences.CustomSpeedMinutes);
				cmd.Append(" ");
				cmd.Append(App.Preferences.CustomSpeedIncrement);
				break;
			}
			if(App.Preferences.PlayRated && Login != "guest") {
				cmd.Append(" r");
			}
			else {
				cmd.Append(" u");
			}
			if(App.Preferences.CustomPlayParams.Length > 0) {
				cmd.Append(" ");
				cmd.Append(App.Preferences.CustomPlayParams);
			}
			cmd.Append("\n");
			return cmd.ToString();
		}
		public void OnEventGameStart(int gameID, GameRelationship relationship, bool isRated, GamePlayer whitePlayer, GamePlayer blackPlayer, ChessTimeControl timeControl, bool isWild, bool isLive)
		{
			// A start event is ignored while ActiveGame is still in play. Otherwise a new
			// ChessGame is built from the event and handed to showActiveGame.
			if(ActiveGame == null || !ActiveGame.IsPlaying) {
				ActiveGame = new ChessGame(App);
				ActiveGame.GameID = gameID;
				ActiveGame.IsWild = isWild;
				ActiveGame.IsRated = isRated;
				ActiveGame.WhitePlayer = whitePlayer;
				ActiveGame.BlackPlayer = blackPlayer;
				ActiveGame.Relationship = relationship;
				ActiveGame.TimeControl = timeControl;
				ActiveGame.InitialClock = new ChessClock(timeControl);
				ActiveGame.InitialBoard = new ChessBoard();
				ActiveGame.IsLive = isLive;
				ActiveGame.Speed = timeControl.Speed;
				// The start sound and the record are only made when the new game reports
				// IsPlaying.
				if(ActiveGame.IsPlaying) {
					App.PlaySound(SoundEffectType.Start);
					App.Preferences.RecordGameStart();
				}
				showActiveGame();
			}
		}
		public void OnEventFlipGame(int gameID, FlipState flip)
		{
			ChessGame game = PickGame(gameID);
			// The screen is redrawn only when the flip actually changes and the game is visible.
			if(game != null && game.Flip != flip) {
				game.Flip = flip;
				if(game == VisibleGame) {
					App.GameScreen.Refresh();
				}
			}
		}
		public void OnEventMoveList(int gameID, ChessBoard initialPosition, List<ChessGameEvent> events)
		{
			ChessGame game = PickGame(gameID);
			if(game != null) {
				game.SetHistory(initialPosition, events);
				if(game == VisibleGame) {
					App.GameScreen.Refresh();
				}
			}
		}
		public void OnEventClockMsec(int gameID, ChessPlayer whoseClock, TimeSpan newClock)
		{
			ChessGame game = PickGame(gameID);
			if(game != null) {
				// The current screen time is passed along with the clock value, and only the
				// clocks are redrawn.
				game.SetClock(whoseClock, newClock, App.ScreenManager.Now);
				if(game == VisibleGame) {
					App.GameScreen.RefreshClocks();
				}
			}
		}
		public void OnEventMove(int gameID, ChessMove move, string moveText)
		{
			ChessGame game = PickGame(gameID);
			if(game != null) {
				ChessGame.AddMoveResult moveResult = game.AddMove(move, moveText);
				if(game == VisibleGame) {
					// A cancelled premove needs a full rebuild of the move list. Otherwise the
					// view advances incrementally, and the move sound is skipped for a confirmed
					// premove.
					if(moveResult == ChessGame.AddMoveResult.CancelledPremove) {
						App.GameScreen.FullRefreshMoveList();
						App.GameScreen.Refresh();
					}
					else {
						App.GameScreen.IncrementalMove(IncrementalMoveAction.AdvanceToCurrent);
						if(moveResult != ChessGame.AddMoveResult.ConfirmedPremove) {
							App.GameScreen.PlayMoveSound();
						}
					}
				}
				else {
					// A game that is not visible is marked fully played, so it opens at its latest
					// position when shown.
					game.EventsPlayed = game.Events.Count;
				}
			}
		}
		public void OnEventRadicalMove(int gameID, ChessMove move, string moveText, ChessBoard boardAfter, int halfmovesAfter)
		{
			ChessGame game = PickGame(gameID);
			if(game != null) {
				// Same flow as OnEventMove, with the board supplied by the event and no move
				// sound.
				ChessGame.AddMoveResult moveResult = game.AddRadicalMove(move, moveText, boardAfter, halfmovesAfter);
				if(game == VisibleGame) {
					if(moveResult == ChessGame.AddMoveResult.CancelledPremove) {
						App.GameScreen.FullRefreshMoveList();
						App.GameScreen.Refresh();
					}
					else {
						App.GameScreen.IncrementalMove(IncrementalMoveAction.AdvanceToCurrent);
					}
				}
				else {
					game.EventsPlayed = game.Events.Count;
				}
			}
		}
		public void OnEventGameResult(int gameID, bool examined, ChessResult result)
		{
			ChessGame game = PickGame(gameID);
			if(game != null) {
				// Playing state and relationship are read before End is called, so the sound
				// matches the side the user played.
				bool wasPlaying = game.IsPlaying;
				GameRelationship relationship = game.Relationship;
				game.End(result);
				if(game == VisibleGame) {
					VisibleGameEnded = App.ScreenManager.Now;
					App.GameScreen.IncrementalMove(IncrementalMoveAction.AdvanceToCurrent);
					if(wasPlaying) {
						var score = Chess.ChessResultToScore(result);
						// A win for the user's colour plays the win sound, a win for the other
						// colour plays the lose sound, and every other score plays the draw sound.
						if(score == ChessScore.WhiteWin && relationship == GameRelationship.PlayingWhite || score == ChessScore.BlackWin && relationship == GameRelationship.PlayingBlack) {
							App.PlaySound(SoundEffectType.Win);
						}
						else if(score == ChessScore.WhiteWin && relationship == GameRelationship.PlayingBlack || score == ChessScore.BlackWin && relationship == GameRelationship.PlayingWhite) {
							App.PlaySound(SoundEffectType.Lose);
						}
						else {
							App.PlaySound(SoundEffectType.Draw);
						}
					}
					// Goal follow-up happens only for the visible game. In an endgame, decisive
					// results end it as a success, a material draw or stalemate ends it as a
					// failure, and other results leave it open. In the play goal, any result ends
					// it.
					if(Goal == Goal.Endgame && (result == ChessResult.WhiteWins || result == ChessResult.BlackWins)) {
						OnEventFinishedEndgame(true);
					}
					else if(Goal == Goal.Endgame && (result == ChessResult.DrawMaterial || result == ChessResult.Stalemate)) {
						OnEventFinishedEndgame(false);
					}
					else if(Goal == Goal.Play) {
						OnEventFinishedPlay();
					}
				}
			}
		}
		public void OnEventTakeback(int gameID, int halfmoveCount)
		{
			ChessGame game = PickGame(gameID);
			// Takebacks are ignored on a game with no halfmoves yet.
			if(game != null && game.CurrentHalfmoveCount != 0) {
				game.AddTakeback(halfmoveCount);
				if(game == VisibleGame) {
					// A viewer exactly one event short of the end is moved to the end; one further
					// back in history stays where it is.
					if(game.EventsPlayed == game.Events.Count - 1) {
						game.EventsPlayed += 1;
					}
					App.GameScreen.Refresh();
				}
			}
		}
		public void OnEventGameHistory(int eventsPlayed)
		{
			// Ignored if unchanged or beyond the recorded events. A step of one, such as 4 to 5,
			// animates; any other jump, such as 4 to 2, is set directly with a full refresh.
			if(VisibleGame != null && VisibleGame.EventsPlayed != eventsPlayed && eventsPlayed <= VisibleGame.Events.Count) {
				if(eventsPlayed == VisibleGame.EventsPlayed + 1) {
					App.GameScreen.IncrementalMove(IncrementalMoveAction.AdvanceAlways);
				}
				else {
					VisibleGame.EventsPlayed = eventsPlayed;
					App.GameScreen.Refresh();
				}
			}
		}
		public void OnEventGameText(int gameID, GameTextType type, string from, string text)
		{
			// filterGameText may rewrite text, and priority 0 drops the line. A game that is not
			// visible stores the text. On the visible game, -1 shows the text as an announcement
			// without storing it, and any other priority stores and shows it.
			int priority = filterGameText(type, from, ref text);
			if(priority != 0) {
				ChessGame game = PickGame(gameID);
				if(game != null) {
					if(game != VisibleGame) {
						game.AddText(from, text, priority);
					}
					else if(priority == -1) {
						App.GameScreen.Announce(text);
					}
					else {
						game.AddText(from, text, priority);
						App.GameScreen.IncrementalMove(IncrementalMoveAction.AdvanceToCurrent);
					}
				}
			}
		}
		public void OnEventIllegalMove()
		{
			App.GameScreen.Announce(Strings.IllegalMove);
		}
		public void OnEventFinishedPuzzle()
		{
			// The goal and IsGoalFinished checks make repeated finish signals, such as a bot line
			// and a draw offer, take effect once.
			if(Goal == Goal.Puzzle && !IsGoalFinished) {
				if(VisibleGame != null) {
					VisibleGame.Relationship = GameRelationship.Unrelated;
					VisibleGame.AddText(null, Strings.FinishedPuzzle, ChessGame.BotImportance);
					App.GameScreen.TapAction = TapAction.RestartPuzzle;
					App.GameScreen.IncrementalMove(IncrementalMoveAction.AdvanceToCurrent);
				}
				finishGoal();
			}
		}
		public void OnEventFinishedEndgame(bool success)
		{
			if(Goal == Goal.Endgame && !IsGoalFinished) {
				if(VisibleGame != null) {
					VisibleGame.Relationship = GameRelationship.Unrelated;
					if(success) {
						VisibleGame.AddText(null, Strings.FinishedEndgameSuccess, ChessGame.BotImportance);
					}
					else {
						VisibleGame.AddText(null, Strings.FinishedEndgameFail, ChessGame.BotImportance);
					}
					App.GameScreen.IncrementalMove(IncrementalMoveAction.AdvanceToCurrent);
					App.GameScreen.TapAction = TapAction.RestartEndgame;
				}
				finishGoal();
			}
		}
		public void OnEventFinishedPlay()
		{
			if(Goal == Goal.Play && !IsGoalFinished) {
				if(VisibleGame != null) {
					VisibleGame.Relationship = GameRelationship.Unrelated;
					// In a trial configuration no restart tap is offered.
					if (TaldaZa.Animation.Configuration.IsTrial)
					{
						App.GameScreen.TapAction = TapAction.None;
					}
					else
					{
						App.GameScreen.TapAction = TapAction.RestartPlay;
					}
					App.GameScreen.Refresh();
				}
				PurgeRatings();
				finishGoal();
			}
		}
		public void OnEventGameOffers(int gameID, ChessOffers offers)
		{
			ChessGame game = PickGame(gameID);
			// Empty offer sets are ignored, leaving Offers unchanged. In the puzzle and endgame
			// goals, any draw offer is accepted at once and ends the goal; otherwise offers are
			// stored and shown.
			if(game != null && !offers.IsEmpty) {
				if(Goal == Goal.Puzzle && (offers.BlackOffersDraw || offers.WhiteOffersDraw)) {
					CommandSendAcceptDraw();
					OnEventFinishedPuzzle();
				}
				else if(Goal == Goal.Endgame && (offers.BlackOffersDraw || offers.WhiteOffersDraw)) {
					CommandSendAcceptDraw();
					OnEventFinishedEndgame(false);
				}
				else {
					game.Offers = offers;
					if(game == VisibleGame) {
						App.GameScreen.IncrementalMove(IncrementalMoveAction.AdvanceToCurrent);
					}
				}
			}
		}
		public void OnEventRatingsAvailable()
		{
			// Only a rating screen that is currently primary is laid out again.
			switch(App.ScreenManager.Primary) {
			case ViewRatingScreen viewRatingScreen:
				viewRatingScreen.Layout();
				break;
			default:
				break;
			}
		}
		public ChessGame PickGame(int gameID)
		{
			// ActiveGame wins when both games share the number; null means the event belongs to
			// neither.
			if(ActiveGame != null && ActiveGame.GameID == gameID) {
				return ActiveGame;
			}
			else if(VisibleGame != null && VisibleGame.GameID == gameID) {
				return VisibleGame;
			}
			return null;
		}
		protected virtual int filterGameText(Server.GameTextType type, string from, ref string text)
		{
			// System text gets bot importance. Shouts and all other chat are hidden or shown
			// according to their own preference.
			if(type == Server.GameTextType.System) {
				return ChessGame.BotImportance;
			}
			else if(type == Server.GameTextType.Shout) {
				return !App.Preferences.ShowShout ? ChessGame.Squelch : ChessGame.ChatImportance;
			}
			else {
				return !App.Preferences.ShowChat ? ChessGame.Squelch : ChessGame.ChatImportance;
			}
		}
		protected void showActiveGame()
		{
			// Games the user plays are shown at once and start play on the app. Other games wait
			// until VisibleGameEndDelay after the last visible game ended, by queuing this method
			// to run again at that moment. For example, an end at 30 s and a new watched game at
			// 32 s shows it at 35 s.
			if(ActiveGame != null && (ActiveGame.Relationship == GameRelationship.PlayingBlack || ActiveGame.Relationship == GameRelationship.PlayingWhite)) {
				VisibleGame = ActiveGame;
				App.GameScreen.ShowGame(ActiveGame);
				App.OnStartPlayingGame();
			}
			else if(VisibleGameEnded == TimeSpan.Zero || App.ScreenManager.Now >= VisibleGameEnded + VisibleGameEndDelay) {
				VisibleGame = ActiveGame;
				App.GameScreen.ShowGame(ActiveGame);
			}
			else {
				App.ScreenManager.QueueAction(new TaldaZa.Animation.DelegateAction(VisibleGameEnded + VisibleGameEndDelay, showActiveGame));
			}
		}
		protected void changeGoals(Goal newGoal)
		{
			// Only a Ready session sends end commands for the old goal and drops its games;
			// endGoal runs before _goal changes, so it ends the old goal. When not Ready, Update
			// starts the new goal once Ready is reached.
			if(Status == LoginStatus.Ready) {
				endGoal();
				VisibleGame = null;
				ActiveGame = null;
			}
			_goal = newGoal;
			if(App.GameScreen != null) {
				App.GameScreen.TapAction = TapAction.None;
				App.GameScreen.ShowGame(null);
			}
			if(Status == LoginStatus.Ready) {
				startGoal();
			}
		}
		protected void startGoal()
		{
			if(App.GameScreen != null) {
				App.GameScreen.TapAction = TapAction.None;
				App.GameScreen.Refresh();
			}
			// Goal.None sends nothing but still counts as sent.
			switch(_goal) {
			case Goal.Play:
				CommandStartPlay();
				break;
			case Goal.Watch:
				CommandStartWatch();
				break;
			case Goal.Lecture:
				CommandStartLecture();
				break;
			case Goal.Puzzle:
				CommandStartPuzzle();
				break;
			case Goal.Endgame:
				CommandStartEndgame();
				break;
			}
			_haveSentGoal = true;
			IsGoalFinished = false;
		}
		protected void endGoal()
		{
			switch(Goal) {
			case Goal.Play:
				CommandEndPlay();
				break;
			case Goal.Watch:
				CommandEndWatch();
				break;
			case Goal.Lecture:
				CommandEndLecture();
				break;
			case Goal.Puzzle:
				CommandEndPuzzle();
				break;
			case Goal.Endgame:
				CommandEndEndgame();
				break;
			}
			_haveSentGoal = false;
			IsGoalFinished = false;
		}
		protected void finishGoal()
		{
			IsGoalFinished = true;
		}
		protected TimeSpan calculateLagTime()
		{
			// A zero LagSince means no lag; otherwise lag is the time elapsed since LagSince.
			if(_stream.LagSince == TimeSpan.Zero) {
				return TimeSpan.Zero;
			}
			return App.ScreenManager.Now - _stream.LagSince;
		}
		protected void debugStatus()
		{
			// Lag is cut to whole seconds by integer division, so 2.7 s logs as 00:00:02. A line
			// is logged only when the text changes.
			string newStatus = Status.ToString() + ", lag " + TimeSpan.FromSeconds(LagTime.Ticks / TimeSpan.TicksPerSecond);
			if(newStatus != lastStatus) {
				lastStatus = newStatus;
				_stream.debug("< status " + newStatus);
			}
		}
		/// <summary>
		/// Each server type turns these into its own commands; startGoal and endGoal call the Start
		/// and End pair that matches the goal.
		/// </summary>
		public abstract void CommandStartPlay();
		public abstract void CommandEndPlay();
		public abstract void CommandStartWatch();
		public abstract void CommandEndWatch();
		public abstract void CommandStartLecture();
		public abstract void CommandEndLecture();
		public abstract void CommandStartPuzzle();
		public abstract void CommandEndPuzzle();
		public abstract void CommandStartEndgame();
		public abstract void CommandEndEndgame();
		public abstract void CommandSendMove(ChessMove move);
		public abstract void CommandSendAcceptDraw();
		public abstract void CommandSendAcceptAdjourn();
		public abstract void CommandSendAcceptAbort();
		public abstract void CommandSendAcceptTakeback();
		public abstract void CommandSendTakebackEndgame();
		public abstract void CommandSendAskForHint();
		public abstract void CommandSendResign();
		public abstract void CommandSendOfferDraw();
		public abstract void CommandSendOfferTakeback(int count);
		public abstract void CommandSendKibitz(string text);
		public abstract void CommandSendWhisper(string text);
		public abstract void CommandSendSay(string text);
		public abstract void CommandSendAdjourn();
		public abstract void CommandSendAbort();
		public abstract void CommandSendFinger();
		public abstract void PurgeRatings();
	}
}

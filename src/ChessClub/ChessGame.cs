/*
 * Keeps one chess game as an event list (moves, premoves, radical board changes, takebacks, chat
 * text and the result) plus an initial board and clock. Every board, clock, halfmove count and
 * side to move is derived by scanning that list backwards from an index. The "Current" properties
 * read at the end of the list and the "Viewing" ones read at EventsPlayed, so the display can lag
 * behind new events until IsCaughtUp holds. The Add methods build each new event from the current
 * state, and a pending premove found by findPremove is either confirmed or removed when the real
 * move arrives. SetHistory merges a history that arrives after live events by putting the older
 * events first.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

using Animation = TaldaZa.Animation;

namespace ChessClub
{
	public class ChessGame
	{
		public enum AddMoveResult
		{
			AddedNewMove,
			CancelledPremove,
			ConfirmedPremove,
		}

		/// <summary>
		/// Text importances for AddText; GetTextAtEvent keeps a text visible while its importance
		/// is at least the number of events passed walking back, so larger values stay on screen
		/// longer.
		/// </summary>
		public const int Announce = -1;
		public const int Squelch = 0;
		public const int BotImportance = 1;
		public const int ChatImportance = 5;
		public const int LectureImportance = 20;
		public const int RetitleImportance = 1000;

		public int GameID;
		public bool IsWild;
		public bool IsRated;
		public GamePlayer WhitePlayer;
		public GamePlayer BlackPlayer;
		public GameRelationship Relationship;
		public ChessTimeControl TimeControl;
		public ChessClock InitialClock;
		public ChessBoard InitialBoard;
		public FlipState Flip;
		/// <summary>
		/// Index n in the Get*AtEvent methods means "the state after the first n events", so 0
		/// gives the initial state.
		/// </summary>
		public List<ChessGameEvent> Events = new List<ChessGameEvent>();
		/// <summary>
		/// The Add methods do not advance this; only SetHistory raises it, and premove removal
		/// clamps it to Events.Count.
		/// </summary>
		public int EventsPlayed;
		public bool IsLive;
		public bool HaveReceivedHistory;
		public ChessResult Result;
		public ChessGameSpeed Speed;
		public ChessOffers Offers;
		public TimeSpan ClockSetTime;
		protected ChessClub _app;
		protected Animation.CompiledText.Style _textStyle;
		/// <summary>
		/// Summaries are built on first request and cached; the first RetitleImportance text from
		/// AddText overwrites _longSummary.
		/// </summary>
		protected string _longSummary;
		protected string _shortSummary;
		protected bool _retitled;

		public ChessGame(ChessClub app)
		{
			_app = app;
			ClockSetTime = app.ScreenManager.Now;
		}

		public int EstimatedChatWidth
		{
			get
			{
				return Animation.Configuration.ScreenWidth;
			}
		}

		public int EstimatedChatHeight
		{
			get
			{
				// Screen height minus a square the width of the screen minus 12% of the height; on
				// an 800x480 screen this is 800 - 480 - 96 = 224.
				return Animation.Configuration.ScreenHeight - Animation.Configuration.ScreenWidth - (int)(Animation.Configuration.ScreenHeight * 0.12);
			}
		}

		public bool IsPlaying
		{
			get
			{
				return Relationship == GameRelationship.PlayingBlack || Relationship == GameRelationship.PlayingWhite;
			}
		}

		public bool CanMoveWhite
		{
			get
			{
				// True only when this side may move here, it is this side's turn at the end of the
				// list, and the view has reached that end.
				if (Relationship == GameRelationship.PlayingWhite || Relationship == GameRelationship.Editing)
				{
					if (CurrentPlayer == ChessPlayer.White)
					{
						return IsCaughtUp;
					}
				}

				return false;
			}
		}

		public bool CanMoveBlack
		{
			get
			{
				if (Relationship == GameRelationship.PlayingBlack || Relationship == GameRelationship.Editing)
				{
					if (CurrentPlayer == ChessPlayer.Black)
					{
						return IsCaughtUp;
					}
				}

				return false;
			}
		}

		public bool IsBullet
		{
			get
			{
				// Three-minute games count as bullet here.
				return Speed == ChessGameSpeed.Bullet || Speed == ChessGameSpeed.ThreeMinute;
			}
		}

		public bool IsCaughtUp
		{
			get
			{
				return EventsPlayed == Events.Count;
			}
		}

		public ChessBoard CurrentBoard
		{
			get
			{
				return GetBoardAtEvent(Events.Count);
			}
		}

		public ChessClock CurrentClock
		{
			get
			{
				return GetClockAtEvent(Events.Count);
			}
		}

		public int CurrentHalfmoveCount
		{
			get
			{
				return GetHalfmoveCountAtEvent(Events.Count);
			}
		}

		public ChessPlayer CurrentPlayer
		{
			get
			{
				return GetPlayerAtEvent(Events.Count);
			}
		}

		public ChessBoard ViewingBoard
		{
			get
			{
				return GetBoardAtEvent(EventsPlayed);
			}
		}

		public ChessClock ViewingClock
		{
			get
			{
				return GetClockAtEvent(EventsPlayed);
			}
		}

		public int ViewingHalfmoveCount
		{
			get
			{
				return GetHalfmoveCountAtEvent(EventsPlayed);
			}
		}

		public ChessPlayer ViewingPlayer
		{
			get
			{
				return GetPlayerAtEvent(EventsPlayed);
			}
		}

		public int HalfmoveCountAfterFirstMoveEvent
		{
			get
			{
				// Returns the count after the first event that sets one (a move or a radical
				// change), or 0 when there is none.
				foreach (ChessGameEvent evt in Events)
				{
					if (evt.Move != null)
					{
						return evt.HalfmoveCountAfter;
					}
					if (evt.IsRadicalChange)
					{
						return evt.HalfmoveCountAfter;
					}
				}

				return 0;
			}
		}

		/// <summary>
		/// Text-only events carry no board, so the scan skips back to the newest event that has one
		/// and falls back to InitialBoard.
		/// </summary>
		public ChessBoard GetBoardAtEvent(int index)
		{
			for (index = index - 1; index >= 0; index--)
			{
				if (Events[index].BoardAfter != null)
				{
					return Events[index].BoardAfter;
				}
			}

			return InitialBoard;
		}

		public ChessMove GetMostRecentMoveAtEvent(int index)
		{
			for (index = index - 1; index >= 0; index--)
			{
				if (Events[index].Move != null)
				{
					return Events[index].Move;
				}
				// A radical change with no move ends the search, so no move from before a takeback
				// or a board reset is reported.
				if (Events[index].IsRadicalChange)
				{
					return null;
				}
			}

			return null;
		}

		public ChessBoard GetBoardAtHalfmoveCount(int completedHalfmoves)
		{
			// Scans from the end so that, after takebacks, the newest board reached at that count
			// is returned.
			for (int i = Events.Count - 1; i >= 0; i--)
			{
				if (Events[i].HalfmoveCountAfter == completedHalfmoves && Events[i].BoardAfter != null)
				{
					return Events[i].BoardAfter;
				}
			}

			return InitialBoard;
		}

		public ChessClock GetClockAtEvent(int index)
		{
			for (index = index - 1; index >= 0; index--)
			{
				if (Events[index].ClockAfter != null)
				{
					return Events[index].ClockAfter;
				}
			}

			// With no clock event and no InitialClock, a fresh clock is built from TimeControl on
			// each call.
			return InitialClock ?? new ChessClock(TimeControl);
		}

		public int GetHalfmoveCountAtEvent(int index)
		{
			for (index = index - 1; index >= 0; index--)
			{
				// Only move and radical events carry a halfmove count; text and clock-only events
				// are passed over.
				if (Events[index].Move != null || Events[index].IsRadicalChange)
				{
					return Events[index].HalfmoveCountAfter;
				}
			}

			return 0;
		}

		public ChessPlayer GetPlayerAtEvent(int index)
		{
			// An odd count means Black is to move; after 1.e4 the count is 1, which gives Black.
			if (GetHalfmoveCountAtEvent(index) % 2 != 0)
			{
				return ChessPlayer.Black;
			}

			return ChessPlayer.White;
		}

		/// <summary>
		/// The threshold starts at 0 and rises by one for each event passed, whether or not it has
		/// text. A ChatImportance (5) text is therefore found when it is any of the last six events
		/// before index, a BotImportance text only when it is one of the last two, and an
		/// importance 0 text only when it is the event just before index.
		/// </summary>
		public string GetTextAtEvent(int index)
		{
			int importance = 0;

			for (index = index - 1; index >= 0; index--)
			{
				ChessGameEvent evt = Events[index];

				if (evt.Text != null && evt.TextImportance >= importance)
				{
					// These kinds of text are shown bare; any other text with a sender gets the
					// sender's name in bold as a prefix.
					if (evt.TextImportance == LectureImportance || evt.TextImportance == RetitleImportance || evt.TextImportance == BotImportance || evt.Sender == null)
					{
						return evt.Text;
					}

					return "<b>" + evt.Sender + "</b>:  " + evt.Text;
				}

				importance += 1;
			}

			return null;
		}

		public string GetShortGameSummary(Server server)
		{
			if (_shortSummary == null)
			{
				// In lecture mode the cached summary is a fixed string chosen by whether the
				// server has continuous lectures.
				if (server.Goal == Goal.Lecture)
				{
					if (server.HasContinuousLectures)
					{
						_shortSummary = Strings.LectureSummaryFics;
					}
					else
					{
						_shortSummary = Strings.LectureSummaryIcc;
					}

					return _shortSummary;
				}

				_shortSummary = Misc.AssemblePlayerName(WhitePlayer.Identity, WhitePlayer.Titles, WhitePlayer.Rating) + " " + Strings.Versus + " " + Misc.AssemblePlayerName(BlackPlayer.Identity, BlackPlayer.Titles, BlackPlayer.Rating);
			}

			return _shortSummary;
		}

		public string GetLongGameSummary(Server server)
		{
			if (_longSummary == null)
			{
				if (server.Goal == Goal.Lecture)
				{
					if (server.HasContinuousLectures)
					{
						_longSummary = Strings.LectureSummaryFics;
					}
					else
					{
						_longSummary = Strings.LectureSummaryIcc;
					}

					return _longSummary;
				}

				_longSummary = "<b>" + Misc.AssemblePlayerName(WhitePlayer.Identity, WhitePlayer.Titles, WhitePlayer.Rating) + "</b>\n" + Strings.Versus + "\n<b>" + Misc.AssemblePlayerName(BlackPlayer.Identity, BlackPlayer.Titles, BlackPlayer.Rating) + "</b>\n\n";

				// This check reads _app.Server, not the server argument, to choose between the
				// lecture label and the rated or unrated label with the time control.
				if (IsLive == false && _app.Server.Goal == Goal.Lecture)
				{
					_longSummary += Strings.Lecture;
				}
				else
				{
					_longSummary += (IsRated ? Strings.Rated : Strings.Unrated) + " " + TimeControl.ToString();
				}
			}

			return _longSummary;
		}

		public void SetHistory(ChessBoard initialBoard, List<ChessGameEvent> events)
		{
			// On the first call, history from the server goes in front of any live events already
			// received; later calls only append.
			if (!HaveReceivedHistory)
			{
				HaveReceivedHistory = true;
				InitialBoard = initialBoard;

				// A lone history event at count 0 whose board is == InitialBoard adds nothing and
				// is dropped.
				if (Events.Count == 0 && events.Count == 1 && events[0].HalfmoveCountAfter == 0 && events[0].BoardAfter == InitialBoard)
				{
					events.Clear();
				}

				if (Events.Count > 0)
				{
					int halfmoveStart = Events[0].HalfmoveCountAfter;

					// Drops history events from the end that overlap the live events; with history
					// counts 18, 19, 20, 21 and a first live count of 21, only 21 is removed.
					while (events.Count > 0 && events[events.Count - 1].HalfmoveCountAfter >= halfmoveStart)
					{
						events.RemoveAt(events.Count - 1);
					}
				}

				if (events.Count > 0)
				{
					// Shifts the view position by the number of prepended events so it still
					// points at the same live event.
					EventsPlayed += events.Count;

					// The caller's list receives the live events and then becomes Events itself.
					foreach (ChessGameEvent evt in Events)
					{
						events.Add(evt);
					}

					Events = events;
				}
			}
			else
			{
				foreach (ChessGameEvent evt in events)
				{
					Events.Add(evt);
				}

				EventsPlayed += events.Count;
			}
		}

		public void SetClock(ChessPlayer whoseClock, TimeSpan time, TimeSpan timeNow)
		{
			// Builds a new clock from the current times instead of changing the shared object, so
			// clocks stored on earlier events stay as they were.
			ChessClock clock = CurrentClock;
			ClockSetTime = timeNow;
			ChessClock newClock = new ChessClock();
			newClock.TimeWhite = clock.TimeWhite;
			newClock.TimeBlack = clock.TimeBlack;

			if (whoseClock == ChessPlayer.White)
			{
				newClock.TimeWhite = time;
			}
			else
			{
				newClock.TimeBlack = time;
			}

			// With no events yet, the clock becomes InitialClock; otherwise it is attached to the
			// newest event.
			if (Events.Count == 0)
			{
				InitialClock = newClock;
			}
			else
			{
				Events[Events.Count - 1].ClockAfter = newClock;
			}
		}

		/// <summary>
		/// When the premove pending after the last move matches by ==, it is only unflagged and no
		/// event is added. A different premove is removed before the new move is added. Offers are
		/// cleared in both cases.
		/// </summary>
		public AddMoveResult AddMove(ChessMove move, string moveText)
		{
			AddMoveResult ret = AddMoveResult.AddedNewMove;
			ChessGameEvent evt = findPremove();

			if (evt != null)
			{
				if (evt.Move == move)
				{
					ret = AddMoveResult.ConfirmedPremove;
					evt.IsPremove = false;
					Offers = null;
					return ret;
				}

				Events.Remove(evt);
				// Keeps EventsPlayed within the shortened list, so the Viewing properties and
				// IsCaughtUp stay in range.
				EventsPlayed = Math.Min(EventsPlayed, Events.Count);
				ret = AddMoveResult.CancelledPremove;
			}

			evt = new ChessGameEvent();
			evt.Move = new ChessMove(move);
			evt.MoveText = moveText;
			// The board, player and count are read before Events.Add, because afterwards they
			// would reflect this new event.
			evt.BoardAfter = new ChessBoard(CurrentBoard);
			evt.BoardAfter.ApplyMove(move, CurrentPlayer);
			evt.HalfmoveCountAfter = CurrentHalfmoveCount + 1;
			Events.Add(evt);
			Offers = null;
			return ret;
		}

		/// <summary>
		/// Appends a tentative move, flagged IsPremove, whose clock copy charges timeUsed to the
		/// side that made it.
		/// </summary>
		public void AddPremove(ChessMove move, string moveText, TimeSpan timeUsed)
		{
			ChessGameEvent evt = new ChessGameEvent();
			evt.Move = new ChessMove(move);
			evt.MoveText = moveText;
			evt.BoardAfter = new ChessBoard(CurrentBoard);
			evt.BoardAfter.ApplyMove(move, CurrentPlayer);
			evt.HalfmoveCountAfter = CurrentHalfmoveCount + 1;
			evt.IsPremove = true;
			evt.ClockAfter = new ChessClock(CurrentClock);
			Events.Add(evt);

			// CurrentPlayer is read after the Add, so it names the side that moves next. If White
			// premoves at count 0, the count becomes 1, the player is Black, and TimeWhite is
			// reduced.
			if (CurrentPlayer == ChessPlayer.White)
			{
				evt.ClockAfter.TimeBlack -= timeUsed;
			}
			else
			{
				evt.ClockAfter.TimeWhite -= timeUsed;
			}

			Offers = null;
		}

		public AddMoveResult AddRadicalMove(ChessMove move, string moveText, ChessBoard boardAfter, int halfmovesAfter)
		{
			AddMoveResult ret = AddMoveResult.AddedNewMove;
			ChessGameEvent evt = findPremove();

			if (evt != null)
			{
				// A premove is confirmed only when the move, the board and the halfmove count all
				// match.
				if (evt.Move == move && boardAfter == evt.BoardAfter && halfmovesAfter == evt.HalfmoveCountAfter)
				{
					ret = AddMoveResult.ConfirmedPremove;
					evt.IsPremove = false;
					Offers = null;
					return ret;
				}

				Events.Remove(evt);
				EventsPlayed = Math.Min(EventsPlayed, Events.Count);
				ret = AddMoveResult.CancelledPremove;
			}

			// An event is added only if something differs from the current state; a null move and
			// text with an unchanged board and count record nothing.
			if (move != null || moveText != null || boardAfter != CurrentBoard || halfmovesAfter != CurrentHalfmoveCount)
			{
				evt = new ChessGameEvent();
				evt.Move = move == null ? null : new ChessMove(move);
				evt.MoveText = moveText;
				evt.BoardAfter = new ChessBoard(boardAfter);
				evt.HalfmoveCountAfter = halfmovesAfter;
				evt.IsRadicalChange = true;
				Events.Add(evt);
			}

			Offers = null;
			return ret;
		}

		public void AddTakeback(int halfmoveCount)
		{
			ChessGameEvent evt = new ChessGameEvent();
			// The takeback is capped at the moves played: from count 10, a takeback of 3 gives
			// count 7 and a takeback of 15 gives count 0. The board comes from the newest event at
			// that count, or from InitialBoard.
			evt.TakebackCount = Math.Min(halfmoveCount, CurrentHalfmoveCount);
			evt.HalfmoveCountAfter = CurrentHalfmoveCount - evt.TakebackCount;
			evt.BoardAfter = GetBoardAtHalfmoveCount(evt.HalfmoveCountAfter);
			evt.IsRadicalChange = true;
			Events.Add(evt);
			Offers = null;
		}

		public void AddText(string from, string text, int importance)
		{
			if (Events.Count > 0)
			{
				ChessGameEvent lastEvent = Events[Events.Count - 1];

				// A text from the same sender at the same non-lecture importance is merged into
				// the previous non-move text event.
				if (lastEvent.Move == null && lastEvent.Text != null && lastEvent.Sender == from && lastEvent.TextImportance == importance && importance != LectureImportance)
				{
					// The fit test measures the merged text with a "sender: " prefix, even though
					// the stored text keeps no prefix.
					string appended = lastEvent.Sender + ": " + lastEvent.Text + "\n\n" + text;

					// Any exception while compiling the text only skips the merge; the text then
					// goes to a blank event or a new one.
					try
					{
						Animation.CompiledText ct = new Animation.CompiledText(appended, Animation.CompiledText.MarkupType.HtmlMarkup, getTextStyle(), EstimatedChatWidth);

						if (ct.Height < EstimatedChatHeight)
						{
							lastEvent.Text = lastEvent.Text + "\n\n" + text;
							return;
						}
					}
					catch (Exception)
					{
					}
				}

				// A previous event with neither text nor a move, such as a takeback, takes the
				// text instead of a new event being added.
				if (lastEvent.Text == null && lastEvent.Move == null)
				{
					lastEvent.Text = text;
					lastEvent.Sender = from;
					lastEvent.TextImportance = importance;

					if (importance == RetitleImportance && _retitled == false)
					{
						_retitled = true;
						_longSummary = text;
					}

					return;
				}
			}

			ChessGameEvent evt = new ChessGameEvent();
			evt.Sender = from;
			evt.Text = text;
			evt.TextImportance = importance;
			Events.Add(evt);

			if (importance == RetitleImportance && _retitled == false)
			{
				_retitled = true;
				_longSummary = text;
			}
		}

		public void End(ChessResult result)
		{
			Result = result;
			IsLive = false;
			Relationship = GameRelationship.Unrelated;
			ChessGameEvent evt = new ChessGameEvent();
			// The result text has no sender and importance 0, so GetTextAtEvent shows it only when
			// it is the last event before the index.
			evt.Text = Chess.ChessResultToString(result);
			Events.Add(evt);
			Offers = null;
		}

		protected Animation.CompiledText.Style getTextStyle()
		{
			// Built once from the game text font with centering and reused for every merge
			// measurement.
			if (_textStyle == null)
			{
				_textStyle = new Animation.CompiledText.Style(_app.Resources.GameTextFont);
				_textStyle.TextAttributes |= Animation.CompiledText.Attributes.Center;
			}

			return _textStyle;
		}

		protected ChessGameEvent findPremove()
		{
			// Only a premove made after the newest confirmed move or radical change counts; text
			// events in between are passed over.
			for (int i = Events.Count - 1; i >= 0; i--)
			{
				if (Events[i].IsPremove)
				{
					return Events[i];
				}
				if (Events[i].Move != null || Events[i].IsRadicalChange)
				{
					break;
				}
			}

			return null;
		}
	}
}

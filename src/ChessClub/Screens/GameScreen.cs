/*
 * Shows one chess game on screen: the board and its pieces, player names, clocks, a move list and
 * a text panel that also works as a tap target. ShowGame sets Viewing, and Refresh then syncs
 * piece widgets with the viewed board and updates every panel. IncrementalMove moves
 * Viewing.EventsPlayed forward and queues animations for a single move, and falls back to a full
 * SyncPieces when it cannot animate. A non-null _boardWidget shows that content is loaded, so
 * LoadContent must run before Layout, and most refresh methods do nothing until then. The 8x8
 * _pieceWidgets grid, the current TapAction and the temporary announcement text are shared by the
 * touch, refresh and animation paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.GamerServices;
using TaldaZa.Animation;
using TaldaZa.Input;

namespace ChessClub
{
    public class GameScreen
        : TaldaZa.Animation.Screen
    {
        public Resources Resources;
        public ChessClub App;
        /// <summary>
        /// Number of seconds an Announce message replaces the normal panel text.
        /// </summary>
        public const int AnnounceTime = 3;
        /// <summary>
        /// Draw depths for each widget layer. The last-move and touch highlights share 75, which
        /// lies between the board background (80) and the pieces (70). A dragged piece uses
        /// DepthBoardPieces - 1 and a captured piece DepthBoardPieces + 1, which sets both apart
        /// from resting pieces.
        /// </summary>
        public int DepthText = 105;
        public int DepthHitBox = 104;
        public int DepthNames = 100;
        public int DepthClocks = 90;
        public int DepthLines = 85;
        public int DepthBoardBackground = 80;
        public int DepthLastMoveHighlight = 75;
        public int DepthTouchHighlight = 75;
        public int DepthBoardPieces = 70;
        /// <summary>
        /// Set by Layout to min(width, height) / 8 using integer division. For example, 480x800
        /// gives 60, which makes BoardSize 480.
        /// </summary>
        public int SquareSize;
        public int BoardSize;
        /// <summary>
        /// Stays null until ShowGame is called. Each refresh path checks for null before reading
        /// game state.
        /// </summary>
        public ChessGame Viewing { get; private set; }
        public TapAction TapAction
        {
            get { return _tapAction; }
            // The setter always calls onChangedTapAction, so the hitbox around the panel text
            // follows every change of action.
            set { _tapAction = value; onChangedTapAction(); }
        }
        public TimeSpan ElapsedLocalClock
        {
            // Returns zero when no game is viewed or the game is not live. Otherwise it is the
            // time since Viewing.ClockSetTime.
            get { return getElapsedLocalClock(); }
        }

        public GameScreen(TaldaZa.Animation.ScreenManager screenManager, Resources resources, ChessClub app)
            : base(screenManager)
        {
            Resources = resources;
            App = app;
            Viewing = null;
            // Both handlers can fire before LoadContent. onChangedLayout only reaches SyncPieces,
            // which does nothing while _boardWidget is null.
            ScreenManager.OnChangedScreen += onChangedScreen;
            ScreenManager.OnChangedLayout += onChangedLayout;
        }

        public override void LoadContent()
        {
            // The widgets are created here, but their positions and colours are set only in
            // Layout. Piece and last-move highlight widgets are not created here; SyncPieces and
            // RefreshLastMove add them later.
            Widgets.AddLast(_topPlayerWidget = new GamePlayerWidget(this, DepthNames, Resources));
            Widgets.AddLast(_topClockWidget = new GameClockWidget(this, DepthClocks, Resources));
            Widgets.AddLast(_topLineWidget = new RectangleWidget(this, DepthLines));
            Widgets.AddLast(_bottomPlayerWidget = new GamePlayerWidget(this, DepthNames, Resources));
            Widgets.AddLast(_bottomClockWidget = new GameClockWidget(this, DepthClocks, Resources));
            Widgets.AddLast(_bottomLineWidget = new RectangleWidget(this, DepthLines));
            Widgets.AddLast(_boardWidget = new GameBoardBackgroundWidget(this, DepthBoardBackground));
            Widgets.AddLast(_touchWidget = new GameBoardTouchWidget(this, DepthTouchHighlight));
            Widgets.AddLast(_boardLineWidget = new RectangleWidget(this, DepthLines));
            Widgets.AddLast(_moveListWidget = new MoveListWidget(this, DepthNames, Resources, App));
            Widgets.AddLast(_moveListLineWidget = new RectangleWidget(this, DepthLines));
            Widgets.AddLast(_textPanelWidget = new TextWidget(this, DepthText));
            Widgets.AddLast(_hitboxWidget = new RectangleWidget(this, DepthHitBox));
            base.LoadContent();
        }

        public override void UnloadContent()
        {
            // Nulling _boardWidget and the other widget fields turns every refresh method into a
            // no-op until LoadContent runs again.
            _topPlayerWidget = null;
            _topClockWidget = null;
            _topLineWidget = null;
            _bottomPlayerWidget = null;
            _bottomClockWidget = null;
            _bottomLineWidget = null;
            _boardWidget = null;
            _touchWidget = null;
            _boardLineWidget = null;

            _moveListWidget = null;
            _moveListLineWidget = null;

            _lastMoveFrom = null;
            _lastMoveTo = null;

            _textPanelWidget = null;
            _hitboxWidget = null;

            // A fresh grid plus Widgets.Clear also drops the piece widgets, so the next SyncPieces
            // rebuilds them all.
            _pieceWidgets = new GamePieceWidget[8, 8];
            Widgets.Clear();

            base.UnloadContent();
        }

        public override void Layout()
        {
            SquareSize = Math.Min(Configuration.ScreenWidth, Configuration.ScreenHeight) / 8;
            BoardSize = SquareSize * 8;
            // In portrait, everything stacks vertically from the top player bar's rectangle
            // downward. In landscape, the board sits at the left and the other panels fill the
            // column to its right.
            if (Orientation == DisplayOrientation.Portrait)
            {
                _topPlayerWidget.Layout(0, 0, 0.70, 0.04);
                _topClockWidget.Position = new Rectangle(_topPlayerWidget.Position.Right, _topPlayerWidget.Position.Top, Configuration.ScreenWidth - _topPlayerWidget.Position.Right, _topPlayerWidget.Position.Height);
                _topLineWidget.Position = new Rectangle(0, _topPlayerWidget.Position.Bottom, Configuration.ScreenWidth, 1);
                // Centres the board horizontally. With a 480-wide screen and a 480 board, the left
                // edge is (480 - 480) / 2 = 0.
                _boardWidget.Position = new Rectangle((Configuration.ScreenWidth - BoardSize) / 2, _topLineWidget.Position.Bottom, BoardSize, BoardSize);
                // The touch widget covers exactly the same rectangle as the board so that touches
                // map onto squares.
                _touchWidget.Position = new Rectangle((Configuration.ScreenWidth - BoardSize) / 2, _topLineWidget.Position.Bottom, BoardSize, BoardSize);
                _boardLineWidget.Position = new Rectangle(0, _boardWidget.Position.Bottom, Configuration.ScreenWidth, 1);
                _bottomPlayerWidget.Position = new Rectangle(0, _boardWidget.Position.Bottom + 1, _topPlayerWidget.Position.Width, _topPlayerWidget.Position.Height);
                _bottomClockWidget.Position = new Rectangle(_bottomPlayerWidget.Position.Right, _bottomPlayerWidget.Position.Top, Configuration.ScreenWidth - _bottomPlayerWidget.Position.Right, _bottomPlayerWidget.Position.Height);
                _bottomLineWidget.Position = new Rectangle(0, _bottomPlayerWidget.Position.Bottom, Configuration.ScreenWidth, 1);
                // The move list is anchored to the bottom of the screen with the same height as
                // the top player bar.
                _moveListWidget.Position = new Rectangle(0, Configuration.ScreenHeight - _topPlayerWidget.Position.Height, Configuration.ScreenWidth, _topPlayerWidget.Position.Height);
                _moveListLineWidget.Position = new Rectangle(0, _moveListWidget.Position.Top - 1, Configuration.ScreenWidth, 1);
                // The text panel takes whatever vertical space is left between the bottom clock
                // and the move list.
                _textPanelWidget.Position = new Rectangle(0, _bottomClockWidget.Position.Bottom, Configuration.ScreenWidth, _moveListWidget.Position.Top - _bottomClockWidget.Position.Bottom);
            }
            else
            {
                // The side column width is what the square board leaves over. For example, 800x480
                // gives SquareSize 60, BoardSize 480 and sideWidth 320.
                var sideWidth = Configuration.ScreenWidth - BoardSize;
                var clockWidth = Configuration.ScaleX(0.11);
                var barHeight = Configuration.ScaleX(0.04);

                _boardWidget.Position = new Rectangle(0, 0, BoardSize, BoardSize);
                _topPlayerWidget.Position = new Rectangle(BoardSize, 0, sideWidth - clockWidth, barHeight);
                _topClockWidget.Position = new Rectangle(_topPlayerWidget.Position.Right, _topPlayerWidget.Position.Top, clockWidth, barHeight);
                _topLineWidget.Position = new Rectangle(_topPlayerWidget.Position.Left, _topPlayerWidget.Position.Bottom, sideWidth, 1);
                _touchWidget.Position = new Rectangle(0, 0, BoardSize, BoardSize);
                // A 2-pixel vertical line that straddles the board's right edge, running the full
                // screen height.
                _boardLineWidget.Position = new Rectangle(BoardSize - 1, 0, 2, Configuration.ScreenHeight);
                _moveListWidget.Position = new Rectangle(_topPlayerWidget.Position.Left, Configuration.ScreenHeight - barHeight, sideWidth, barHeight);
                _moveListLineWidget.Position = new Rectangle(_moveListWidget.Position.Left, _moveListWidget.Position.Top - 1, sideWidth, 1);
                // The lower side bars are placed bottom-up: move list at the screen bottom, its
                // line above, then the bottom player bar above that.
                _bottomPlayerWidget.Position = new Rectangle(_topPlayerWidget.Position.Left, _moveListLineWidget.Position.Top - barHeight, _topPlayerWidget.Position.Width, barHeight);
                _bottomClockWidget.Position = new Rectangle(_bottomPlayerWidget.Position.Right, _bottomPlayerWidget.Position.Top, _topClockWidget.Position.Width, barHeight);
                _bottomLineWidget.Position = new Rectangle(_topPlayerWidget.Position.Left, _bottomPlayerWidget.Position.Top - 1, sideWidth, 1);
                // The text panel fills the side column between the top and bottom divider lines,
                // one pixel narrower than the column.
                _textPanelWidget.Position = new Rectangle(_topPlayerWidget.Position.Left, _topLineWidget.Position.Bottom, sideWidth - 1, _bottomLineWidget.Position.Top - _topLineWidget.Position.Bottom);
            }
            // Colours are re-read from Preferences on every Layout, so preference changes take
            // effect on the next layout.
            _clearColor = App.Preferences.ChatBackgroundColor;
            _topPlayerWidget.BackgroundColor = App.Preferences.PlayerBackgroundColor;
            _topClockWidget.StoppedColor = App.Preferences.PlayerBackgroundColor;
            _topClockWidget.RunningColor = Configuration.AccentColor;
            _topLineWidget.Color = App.Preferences.BoardLineColor;
            // BoardTexture 0 means plain coloured squares with no texture. Any other value is a
            // 1-based index, so 1 selects BoardTextures[0].
            _boardWidget.Texture = App.Preferences.BoardTexture > 0 ? Resources.BoardTextures[App.Preferences.BoardTexture - 1] : null;
            _boardWidget.LightSquareColor = App.Preferences.LightSquareColor;
            _boardWidget.DarkSquareColor = App.Preferences.DarkSquareColor;
            _boardWidget.SquareSize = SquareSize;
            _boardWidget.Refresh();
            _boardLineWidget.Color = App.Preferences.BoardLineColor;
            _bottomPlayerWidget.BackgroundColor = App.Preferences.PlayerBackgroundColor;
            _bottomClockWidget.StoppedColor = App.Preferences.PlayerBackgroundColor;
            _bottomClockWidget.RunningColor = Configuration.AccentColor;
            _bottomLineWidget.Color = App.Preferences.BoardLineColor;
            _moveListWidget.BackgroundColor = App.Preferences.PlayerBackgroundColor;
            _moveListWidget.DividerColor = App.Preferences.BoardLineColor;
            // Lines up the move list divider with the left edge of the clock column.
            _moveListWidget.DividerPosition = _topClockWidget.Position.Left;
            _moveListLineWidget.Color = App.Preferences.BoardLineColor;
            _hitboxWidget.Color = Configuration.DefaultTextColor;
            _hitboxWidget.Style = RectangleWidget.DrawStyle.Frame;
            _textPanelWidget.CenterVertically = true;
            // Runs after all positions are set, because the text panel wraps and fits its text to
            // its current rectangle, and the hitbox is sized from that text.
            Refresh();
        }

        public override void Update(GraphicsDevice device, GameTime gameTime)
        {
            // The flag is false only while onChangedScreen runs. The IsInTransition check keeps a
            // press during a screen change from triggering a back action.
            if (_processBackButton)
            {
                if ((GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
                && !ScreenManager.IsInTransition)
                {
                    App.OnGameScreenClickBack();
                }
            }
            base.Update(device, gameTime);
        }

        public override void Draw(GraphicsDevice device)
        {
            // The whole screen is cleared with the chat background colour, which is the colour
            // that shows through the text panel area.
            device.Clear(_clearColor);
            base.Draw(device);
        }

        /// <summary>
        /// Claims a fresh, unclaimed, non-drag press when it lands in the hitbox (if the current
        /// action shows one) or else in the text panel. Once claimed, a drag gives the touch up.
        /// Offer and None actions fire on tap-and-hold, and any claimed touch fires on release. The
        /// touch is always passed on to the base screen afterwards.
        /// </summary>
        public override void ProcessTouch(Touch touch)
        {
            if (_boardWidget != null)
            {
                if ((touch.Handler == null) && (touch.State == TouchLocationState.Pressed) && !touch.IsDrag)
                {
                    var OkayToHandle = false;
                    if (doesTapActionNeedBox())
                    {
                        // While the action needs a box but the hitbox is Rectangle.Empty, Contains
                        // is always false, so no tap is claimed.
                        OkayToHandle = _hitboxWidget.Position.Contains(touch.Current);
                    }
                    else
                    {
                        OkayToHandle = _textPanelWidget.Position.Contains(touch.Current);
                    }
                    if (OkayToHandle)
                    {
                        touch.Handler = this;
                    }
                }
                if (touch.Handler == this)
                {
                    if (touch.IsDrag)
                    {
                        // Turning into a drag cancels the tap and frees the touch for other
                        // handlers.
                        touch.Handler = null;
                    }
                    else if (isTapActionTapAndHold(TapAction) && touch.IsTapAndHold)
                    {
                        // Accept-offer actions send their server command only on this hold path,
                        // because performTapAction checks the isTapAndHold flag.
                        performTapAction(touch.IsTapAndHold);
                        touch.Handler = null;
                    }
                    else if (touch.State == TouchLocationState.Released)
                    {
                        // A short release on an accept-offer prompt sends nothing.
                        // performTapAction still resets TapAction to None, which clears the prompt
                        // until RefreshTapAction sets it again.
                        performTapAction(touch.IsTapAndHold);
                        touch.Handler = null;
                    }
                }
            }
            base.ProcessTouch(touch);
        }

        /// <summary>
        /// File 0-7 runs left to right and rank 0 is the bottom row. BlackOnBottom mirrors both
        /// axes. Example: SquareSize 60 and board bottom 520, with file 4 and rank 1
        /// white-on-bottom, gives x = Left + 240 and y = 520 - 60 - 60 = 400. With black on bottom
        /// the same square becomes file 3, rank 6, so x = Left + 180 and y = 100.
        /// </summary>
        public Rectangle GetSquareRectangle(int File, int Rank, FlipState flip)
        {
            if (flip == FlipState.BlackOnBottom)
            {
                File = 7 - File;
                Rank = 7 - Rank;
            }

            return new Rectangle(
                    _boardWidget.Position.Left + File * SquareSize,
                    _boardWidget.Position.Bottom - Rank * SquareSize - SquareSize,
                    SquareSize, SquareSize);
        }

        /// <summary>
        /// The inverse of GetSquareRectangle: it maps a screen point to board file and rank,
        /// undoing the flip. Example: board left 0, bottom 520, square 60, and point (250, 410)
        /// gives ix = 4 and iy = 110 / 60 = 1. Points off the board give (-1, -1).
        /// </summary>
        public ChessSquare FindSquare(Point pt)
        {
            ChessSquare square;
            square.ix = (pt.X - _boardWidget.Position.Left) / SquareSize;
            square.iy = (_boardWidget.Position.Bottom - pt.Y) / SquareSize;
            if (square.ix < 0 || square.ix >= 8 || square.iy < 0 || square.iy >= 8)
            {
                square.ix = square.iy = -1;
            }
            else if (Viewing.Flip == FlipState.BlackOnBottom)
            {
                square.ix = 7 - square.ix;
                square.iy = 7 - square.iy;
            }
            return square;
        }

        /// <summary>
        /// The message overrides the panel until the clear time. A later Announce moves the clear
        /// time forward, and the earlier queued clear re-queues itself instead of clearing early.
        /// </summary>
        public void Announce(string text)
        {
            _temporaryText = text;
            _temporaryTextClearTime = ScreenManager.Now + TimeSpan.FromSeconds(AnnounceTime);
            RefreshTextPanel();
            ScreenManager.QueueAction(new DelegateAction(_temporaryTextClearTime, clearTemporaryText));
        }

        /// <summary>
        /// Takes the widget out of the grid so SyncPieces and IncrementalMove leave it alone while
        /// it is dragged. The widget stays in Widgets so it is still drawn. An empty square returns
        /// null and changes nothing.
        /// </summary>
        public GamePieceWidget StartDragging(ChessSquare square)
        {
            var WidgetToDrag = _pieceWidgets[square.ix, square.iy];
            if (WidgetToDrag != null)
            {
                _pieceWidgets[square.ix, square.iy] = null;
                _isDraggingPiece = true;
                WidgetToDrag.Depth = DepthBoardPieces - 1;
            }
            return WidgetToDrag;
        }

        /// <summary>
        /// Any widget already on the target square, such as a captured piece, is removed from
        /// Widgets first. The dragged widget then takes its place in the grid and snaps to that
        /// square's rectangle. Viewing must be non-null here.
        /// </summary>
        public void StopDragging(ChessSquare square, GamePieceWidget widget)
        {
            _isDraggingPiece = false;
            if (_pieceWidgets[square.ix, square.iy] != null)
            {
                Widgets.Remove(_pieceWidgets[square.ix, square.iy]);
            }
            _pieceWidgets[square.ix, square.iy] = widget;
            widget.Depth = DepthBoardPieces;
            widget.Position = GetSquareRectangle(square.ix, square.iy, Viewing.Flip);
        }

        public void ShowGame(ChessGame newGame)
        {
            Viewing = newGame;
            Refresh();
        }

        public void ShowOfferScreen()
        {
            ScreenManager.FadeInPopup(new OfferScreen(ScreenManager, App));
        }

        /// <summary>
        /// SyncPieces runs first so the board matches the game. RefreshTapAction runs before
        /// RefreshTextPanel because the panel text and hitbox depend on the action it picks.
        /// </summary>
        public void Refresh()
        {
            if (_boardWidget != null)
            {
                SyncPieces();
                RefreshTapAction();
                RefreshPlayerNames();
                RefreshMoveList();
                RefreshClocks();
                RefreshLastMove();
                RefreshTextPanel();
            }
        }

        public void RefreshPlayerNames()
        {
            if (_boardWidget != null)
            {
                // The top widget always shows the side that sits at the top of the flipped board.
                if (Viewing == null)
                {
                    _topPlayerWidget.Set(ChessPlayer.None, null);
                    _bottomPlayerWidget.Set(ChessPlayer.None, null);
                }
                else if (Viewing.Flip == FlipState.WhiteOnBottom)
                {
                    _topPlayerWidget.Set(ChessPlayer.Black, Viewing.BlackPlayer);
                    _bottomPlayerWidget.Set(ChessPlayer.White, Viewing.WhitePlayer);
                }
                else
                {
                    _topPlayerWidget.Set(ChessPlayer.White, Viewing.WhitePlayer);
                    _bottomPlayerWidget.Set(ChessPlayer.Black, Viewing.BlackPlayer);
                }
            }
        }

        /// <summary>
        /// Only clears the move list widget. Refilling it is left to RefreshMoveList.
        /// </summary>
        public void FullRefreshMoveList()
        {
            if (_boardWidget != null)
            {
                _moveListWidget.Clear();
            }
        }

        public void RefreshMoveList()
        {
            if (_boardWidget != null)
            {
                _moveListWidget.Update(Viewing);
            }
        }

        /// <summary>
        /// At most one clock runs, and only in a live game whose events have all been played (the
        /// live point). While the viewer steps back through history, both clocks show stopped times
        /// from ViewingClock.
        /// </summary>
        public void RefreshClocks()
        {
            if (_boardWidget != null)
            {
                if (Viewing == null)
                {
                    _topClockWidget.Clear();
                    _bottomClockWidget.Clear();
                }
                else if (!Viewing.IsLive)
                {
                    _topClockWidget.Clear();
                    _bottomClockWidget.Clear();
                }
                else
                {
                    var atLivePoint = Viewing.EventsPlayed == Viewing.Events.Count;
                    // Maps colours to the top or bottom clock according to the flip, in the same
                    // way RefreshPlayerNames maps names.
                    var whiteWidget = Viewing.Flip == FlipState.WhiteOnBottom ? _bottomClockWidget : _topClockWidget;
                    var blackWidget = Viewing.Flip == FlipState.WhiteOnBottom ? _topClockWidget : _bottomClockWidget;
                    if (atLivePoint && Viewing.ViewingPlayer == ChessPlayer.Black)
                    {
                        // The running clock starts from the stored time minus what has elapsed
                        // since ClockSetTime.
                        blackWidget.SetRunning(Viewing.ViewingClock.TimeBlack, ScreenManager.Now - Viewing.ClockSetTime);
                    }
                    else
                    {
                        blackWidget.SetNotRunning(Viewing.ViewingClock.TimeBlack);
                    }
                    if (atLivePoint && Viewing.ViewingPlayer == ChessPlayer.White)
                    {
                        whiteWidget.SetRunning(Viewing.ViewingClock.TimeWhite, ScreenManager.Now - Viewing.ClockSetTime);
                    }
                    else
                    {
                        whiteWidget.SetNotRunning(Viewing.ViewingClock.TimeWhite);
                    }
                }
            }
        }

        /// <summary>
        /// Old highlights are removed and new ones added through zero-time queued actions rather
        /// than by direct list edits. The highlights follow the move that led to the position at
        /// EventsPlayed, so they track history browsing.
        /// </summary>
        public void RefreshLastMove()
        {
            if (_boardWidget != null)
            {
                if (_lastMoveFrom != null)
                {
                    ScreenManager.QueueAction(new RemoveWidgetAction(TimeSpan.Zero, _lastMoveFrom));
                    _lastMoveFrom = null;
                }
                if (_lastMoveTo != null)
                {
                    ScreenManager.QueueAction(new RemoveWidgetAction(TimeSpan.Zero, _lastMoveTo));
                    _lastMoveTo = null;
                }
                if (App.Preferences.HighlightLastMove && Viewing != null)
                {
                    var mostRecentMove = Viewing.GetMostRecentMoveAtEvent(Viewing.EventsPlayed);
                    if (mostRecentMove != null)
                    {
                        _lastMoveTo = new SquareHighlightWidget(this, DepthLastMoveHighlight, Resources, SquareHighlightType.LastMove);
                        _lastMoveTo.Position = GetSquareRectangle(mostRecentMove.x2, mostRecentMove.y2, Viewing.Flip);
                        ScreenManager.QueueAction(new AddWidgetAction(TimeSpan.Zero, _lastMoveTo));
                    }
                    // A move with a non-empty Drop has no origin square on the board, so only its
                    // destination is highlighted.
                    if (mostRecentMove != null && mostRecentMove.Drop.IsEmpty)
                    {
                        _lastMoveFrom = new SquareHighlightWidget(this, DepthLastMoveHighlight, Resources, SquareHighlightType.LastMove);
                        _lastMoveFrom.Position = GetSquareRectangle(mostRecentMove.x1, mostRecentMove.y1, Viewing.Flip);
                        ScreenManager.QueueAction(new AddWidgetAction(TimeSpan.Zero, _lastMoveFrom));
                    }
                }
            }
        }

        /// <summary>
        /// Offer-based actions are cleared and rebuilt from the current offers on every call, while
        /// other actions carry over. Only the opponent's offers count, in the order abort, adjourn,
        /// draw, takeback, and only when the viewer is playing. If nothing else applies, Endgame
        /// mode offers a takeback once a halfmove exists, and Puzzle mode offers a hint.
        /// </summary>
        public void RefreshTapAction()
        {
            if (isTapActionFromOffer(TapAction))
            {
                TapAction = TapAction.None;
            }
            if (Viewing != null)
            {
                if (Viewing.Relationship == GameRelationship.PlayingWhite || Viewing.Relationship == GameRelationship.PlayingBlack)
                {
                    var gameOffers = Viewing.Offers;
                    if (TapAction == TapAction.None && gameOffers != null && !gameOffers.IsEmpty)
                    {
                        if ((Viewing.Relationship == GameRelationship.PlayingWhite && gameOffers.BlackOffersAbort)
                        || (Viewing.Relationship == GameRelationship.PlayingBlack && gameOffers.WhiteOffersAbort))
                        {
                            TapAction = TapAction.AcceptAbort;
                        }
                        else if ((Viewing.Relationship == GameRelationship.PlayingWhite && gameOffers.BlackOffersAdjourn)
                        || (Viewing.Relationship == GameRelationship.PlayingBlack && gameOffers.WhiteOffersAdjourn))
                        {
                            TapAction = TapAction.AcceptAdjourn;
                        }
                        else if ((Viewing.Relationship == GameRelationship.PlayingWhite && gameOffers.BlackOffersDraw)
                        || (Viewing.Relationship == GameRelationship.PlayingBlack && gameOffers.WhiteOffersDraw))
                        {
                            TapAction = TapAction.AcceptDraw;
                        }
                        else if ((Viewing.Relationship == GameRelationship.PlayingWhite && gameOffers.BlackOffersTakeback > 0)
                        || (Viewing.Relationship == GameRelationship.PlayingBlack && gameOffers.WhiteOffersTakeback > 0))
                        {
                            TapAction = TapAction.AcceptTakeback;
                        }
                    }
                }
            }
            if (Viewing != null && TapAction == TapAction.None)
            {
                // CurrentHalfmoveCount > 0 means no takeback is offered at the endgame's starting
                // position.
                if (App.Server.Goal == Goal.Endgame && Viewing.CurrentHalfmoveCount > 0)
                {
                    TapAction = TapAction.TakebackEndgame;
                }
                else if (App.Server.Goal == Goal.Puzzle)
                {
                    TapAction = TapAction.AskForHint;
                }
            }
        }

        /// <summary>
        /// Picks one message by priority: announcement, server status while not Ready, accept-offer
        /// prompt, any pending offer at the live point, event text or game summary, then a waiting
        /// message for the goal. The RestartPlay prompt is appended when that action is set. The
        /// result is compiled to fit the panel, and the hitbox is then refreshed.
        /// </summary>
        public void RefreshTextPanel()
        {
            var gameOffers = Viewing != null ? Viewing.Offers : null;
            if (_boardWidget != null)
            {
                var text = _temporaryText;
                if (text == null && App.Server.Status != Server.LoginStatus.Ready)
                {
                    text = App.Server.StatusText;
                }
                if (text == null && TapAction == TapAction.AcceptAbort)
                {
                    text = Strings.GameScreenTapAcceptAbort;
                }
                else if (text == null && TapAction == TapAction.AcceptAdjourn)
                {
                    text = Strings.GameScreenTapAcceptAdjourn;
                }
                else if (text == null && TapAction == TapAction.AcceptDraw)
                {
                    text = Strings.GameScreenTapAcceptDraw;
                }
                else if (text == null && TapAction == TapAction.AcceptTakeback)
                {
                    // The count adds both sides' takeback offers. A total of 1 uses the singular
                    // string, and 2 is shown through the "many" format.
                    var tb = gameOffers.WhiteOffersTakeback + gameOffers.BlackOffersTakeback;
                    if (tb == 1)
                    {
                        text = Strings.GameScreenTapAcceptTakeback1;
                    }
                    else
                    {
                        text = string.Format(Strings.GameScreenTapAcceptTakebackMany, tb);
                    }
                }
                // Offers are described only at the live point, not while browsing history. In each
                // category Black's offer is checked before White's.
                if (text == null && Viewing != null && Viewing.Offers != null && Viewing.EventsPlayed == Viewing.Events.Count)
                {
                    if (Viewing.Offers.BlackOffersAbort)
                    {
                        text = Strings.BlackOffersAbort;
                    }
                    else if (Viewing.Offers.WhiteOffersAbort)
                    {
                        text = Strings.WhiteOffersAbort;
                    }
                    else if (Viewing.Offers.BlackOffersAdjourn)
                    {
                        text = Strings.BlackOffersAdjourn;
                    }
                    else if (Viewing.Offers.WhiteOffersAdjourn)
                    {
                        text = Strings.WhiteOffersAdjourn;
                    }
                    else if (Viewing.Offers.BlackOffersDraw)
                    {
                        text = Strings.BlackOffersDraw;
                    }
                    else if (Viewing.Offers.WhiteOffersDraw)
                    {
                        text = Strings.WhiteOffersDraw;
                    }
                    else if (Viewing.Offers.BlackOffersTakeback == 1)
                    {
                        text = Strings.BlackOffersTakeback1;
                    }
                    else if (Viewing.Offers.WhiteOffersTakeback == 1)
                    {
                        text = Strings.WhiteOffersTakeback1;
                    }
                    else if (Viewing.Offers.BlackOffersTakeback > 1)
                    {
                        text = string.Format(Strings.BlackOffersTakebackMany, Viewing.Offers.BlackOffersTakeback);
                    }
                    else if (Viewing.Offers.WhiteOffersTakeback > 1)
                    {
                        text = string.Format(Strings.WhiteOffersTakebackMany, Viewing.Offers.WhiteOffersTakeback);
                    }
                }
                if (text == null && Viewing != null)
                {
                    text = Viewing.GetTextAtEvent(Viewing.EventsPlayed);
                    if (text == null)
                    {
                        // The short summary is used when a hitbox frame is shown around the text,
                        // and the long one otherwise.
                        if (doesTapActionNeedBox())
                        {
                            text = Viewing.GetShortGameSummary(App.Server);
                        }
                        else
                        {
                            text = Viewing.GetLongGameSummary(App.Server);
                        }
                    }
                    if (text != null)
                    {
                        // Action hints are appended only at the live point. The endgame takeback
                        // hint also needs Viewing.CanMoveWhite.
                        if (TapAction == TapAction.TakebackEndgame && Viewing.EventsPlayed == Viewing.Events.Count && Viewing.CanMoveWhite)
                        {
                            text = text + "\n\n" + Strings.GameScreenTapTakebackEndgame;
                        }
                        else if (TapAction == TapAction.AskForHint && Viewing.EventsPlayed == Viewing.Events.Count)
                        {
                            text = text + "\n\n" + Strings.GameScreenTapAskForHint;
                        }
                    }
                }
                if (TapAction == TapAction.RestartPlay)
                {
                    if (text == null)
                    {
                        text = Strings.GameScreenTapRestartPlay;
                    }
                    else
                    {
                        text = text + "\n\n" + Strings.GameScreenTapRestartPlay;
                    }
                }
                // Goals not listed in the switch leave text null, which empties the panel.
                if (text == null)
                {
                    switch (App.Server.Goal)
                    {
                    case Goal.Play:
                        text = Strings.WaitForGoalPlay;
                        break;
                    case Goal.Watch:
                        text = Strings.WaitForGoalWatch;
                        break;
                    case Goal.Lecture:
                        text = Strings.WaitForGoalLecture;
                        break;
                    case Goal.Puzzle:
                        text = Strings.WaitForGoalPuzzle;
                        break;
                    case Goal.Endgame:
                        text = Strings.WaitForGoalEndgame;
                        break;
                    }
                }
                if (text == null)
                {
                    _textPanelWidget.Text = null;
                }
                else
                {
                    try
                    {
                        // A 20-pixel margin on each side leaves room for the hitbox frame, so the
                        // wrap width is the panel width minus 40.
                        _textPanelWidget.Margin = doesTapActionNeedBox() ? 20 : 0;
                        _textPanelWidget.Text = new CompiledText(text, CompiledText.MarkupType.HtmlMarkup, getTextPanelStyle(), _textPanelWidget.Position.Width - (_textPanelWidget.Margin * 2));
                        // Shrinks or fits the compiled text to the panel height. Any failure while
                        // compiling or fitting leaves the panel blank instead of throwing.
                        _textPanelWidget.Text.ForceVerticalFit(_textPanelWidget.Position.Height);
                    }
                    catch
                    {
                        _textPanelWidget.Text = null;
                    }
                }
                // Must come after the text is rebuilt, because the hitbox is sized from the new
                // TextPosition.
                onChangedTapAction();
            }
        }

        /// <summary>
        /// AdvanceAlways steps one event forward, capped at Events.Count. AdvanceToCurrent moves
        /// only when exactly one event is left unplayed. Before content is loaded, only the counter
        /// changes. Afterwards, a single ordinary move is animated, and anything else falls back to
        /// SyncPieces.
        /// </summary>
        public void IncrementalMove(IncrementalMoveAction action)
        {
            if (_boardWidget == null)
            {
                if (Viewing != null)
                {
                    if (action == IncrementalMoveAction.AdvanceAlways)
                    {
                        Viewing.EventsPlayed = Math.Min(Viewing.EventsPlayed + 1, Viewing.Events.Count);
                    }
                    else if (Viewing.EventsPlayed == Viewing.Events.Count - 1)
                    {
                        Viewing.EventsPlayed = Viewing.Events.Count;
                    }
                }
            }
            else
            {
                // While the user is dragging the move list, AdvanceToCurrent is ignored
                // completely, including the panel refreshes.
                if (action == IncrementalMoveAction.AdvanceToCurrent && _moveListWidget.IsDragging)
                {
                    return;
                }
                // No animation happens when there is no game, nothing to advance, an event that is
                // not a move, a radical change, or a piece being dragged. In those cases the
                // counter is advanced and the board rebuilt through SyncPieces.
                if (Viewing == null
                || (action == IncrementalMoveAction.AdvanceToCurrent && Viewing.EventsPlayed != Viewing.Events.Count - 1)
                || Viewing.EventsPlayed == Viewing.Events.Count
                || Viewing.Events[Viewing.EventsPlayed].Move == null
                || Viewing.Events[Viewing.EventsPlayed].IsRadicalChange
                || _isDraggingPiece)
                {
                    if (Viewing != null)
                    {
                        if (action == IncrementalMoveAction.AdvanceAlways)
                        {
                            Viewing.EventsPlayed = Math.Min(Viewing.EventsPlayed + 1, Viewing.Events.Count);
                        }
                        else if (Viewing.EventsPlayed == Viewing.Events.Count - 1)
                        {
                            Viewing.EventsPlayed = Viewing.Events.Count;
                        }
                        SyncPieces();
                    }
                }
                else
                {
                    // The animation starts at the later of the previous animation's end and the
                    // next frame time, so quick successive moves play one after another instead of
                    // overlapping.
                    var start = TimeSpan.FromTicks(Math.Max(_animationDone.Ticks, ScreenManager.FrameTime(1).Ticks));
                    var move = Viewing.Events[Viewing.EventsPlayed].Move;
                    var startWidget = _pieceWidgets[move.x1, move.y1];
                    var removeWidget = _pieceWidgets[move.x2, move.y2];
                    GamePieceWidget rookWidget = null;
                    // With no widget on the origin square the grid is out of step with the game,
                    // so the board is rebuilt instead of animated.
                    if (startWidget == null)
                    {
                        if (action == IncrementalMoveAction.AdvanceAlways)
                        {
                            Viewing.EventsPlayed = Math.Min(Viewing.EventsPlayed + 1, Viewing.Events.Count);
                        }
                        else if (Viewing.EventsPlayed == Viewing.Events.Count - 1)
                        {
                            Viewing.EventsPlayed = Viewing.Events.Count;
                        }
                        SyncPieces();
                    }
                    else
                    {
                        // A pawn that changes file onto an empty square is an en-passant capture.
                        // The captured pawn sits on the destination file and the origin rank.
                        if (startWidget.Piece == ChessPieceType.Pawn && move.x1 != move.x2 && removeWidget == null) // en-passant
                        {
                            removeWidget = _pieceWidgets[move.x2, move.y1];
                        }
                        if (startWidget.Piece == ChessPieceType.King && 2 == Math.Abs(move.x2 - move.x1)) // castling
                        {
                            // The king moving two files means castling. Example: king 4 to 6 takes
                            // the rook from file 7 to (4 + 6) / 2 = 5, and king 4 to 2 takes the
                            // rook from file 0 to 3.
                            var rookFile = move.x2 == 2 ? 0 : 7;
                            rookWidget = _pieceWidgets[rookFile, move.y2]; // may be null if we process earlier move
                            _pieceWidgets[rookFile, move.y2] = null;
                            _pieceWidgets[(move.x1 + move.x2) / 2, move.y2] = rookWidget;
                        }
                        // The grid is updated before the animation runs, so the next
                        // IncrementalMove or SyncPieces already sees the final squares.
                        _pieceWidgets[move.x1, move.y1] = null;
                        _pieceWidgets[move.x2, move.y2] = startWidget;
                        // A move takes 1/3 s in bullet games and 1/2 s otherwise. At 1/2 s, the
                        // rook starts 0.25 s later, and the captured piece disappears and any
                        // promotion swaps in 0.125 s before the last animation ends.
                        var animationSpeed = Viewing.IsBullet ? 3 : 2;
                        var moveTime = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / animationSpeed);
                        var captureStart = TimeSpan.FromTicks(moveTime.Ticks / 2);
                        var captureTime = TimeSpan.FromTicks(moveTime.Ticks / 4);
                        // Pending actions on the widget are applied before a new move is queued,
                        // so the new move is built on its settled state.
                        ScreenManager.ApplyAllActions(startWidget);
                        _animationDone = AnimationUtils.QueueParabolicMoveAction(startWidget, GetSquareRectangle(move.x2, move.y2, Viewing.Flip), start, moveTime);
                        if (rookWidget != null)
                        {
                            ScreenManager.ApplyAllActions(rookWidget);
                            // _animationDone is overwritten with the rook's later end time, so
                            // capture and promotion timing follow the rook when castling.
                            _animationDone = AnimationUtils.QueueParabolicMoveAction(rookWidget, GetSquareRectangle((move.x1 + move.x2) / 2, move.y2, Viewing.Flip), start + captureStart, moveTime);
                        }
                        if (removeWidget != null)
                        {
                            ScreenManager.ApplyAllActions(removeWidget);
                            // Raises the captured piece's depth when the move starts and removes
                            // it shortly before the mover lands.
                            removeWidget.QueueAction(new DepthWidgetAction(start, removeWidget, DepthBoardPieces + 1));
                            removeWidget.QueueAction(new RemoveWidgetAction(_animationDone.Subtract(captureTime), removeWidget));
                        }
                        if (move.Promotion != ChessPieceType.None)
                        {
                            startWidget.QueueAction(new PromotePieceAction(_animationDone.Subtract(captureTime), startWidget, move.Promotion));
                        }
                        // The counter is advanced only after animating. AdvanceToCurrent reaches
                        // this branch only with one event left, so both actions end up at the same
                        // count.
                        Viewing.EventsPlayed += 1;
                    }
                }
                // These refreshes run after every branch so the clocks, move list, highlight and
                // panel match the new EventsPlayed.
                RefreshClocks();
                RefreshMoveList();
                RefreshLastMove();
                RefreshTapAction();
                RefreshTextPanel();
            }
        }

        /// <summary>
        /// Compares the piece widget grid with the viewed board (or _defaultBoard when no game is
        /// shown). A flip change discards every widget, widgets that no longer match their square
        /// are replaced, and missing pieces are created. Any in-progress touch move is cancelled
        /// first.
        /// </summary>
        protected void SyncPieces()
        {
            bool wasDirty = false;
            if (_touchWidget != null)
            {
                _touchWidget.CancelMove();
            }
            if (_boardWidget != null) // not initialized yet, otherwise
            {
                var board = Viewing != null ? Viewing.ViewingBoard : _defaultBoard;
                var flip = Viewing != null ? Viewing.Flip : FlipState.WhiteOnBottom;
                for (int iy = 0; iy < 8; iy += 1)
                {
                    for (int ix = 0; ix < 8; ix += 1)
                    {
                        if (flip != _flipState && _pieceWidgets[ix, iy] != null)
                        {
                            if (!wasDirty)
                            {
                                // All pending actions are applied once, before the first change,
                                // so running animations finish before widgets are removed or
                                // recreated.
                                ScreenManager.ApplyAllActions();
                                wasDirty = true;
                            }
                            Widgets.Remove(_pieceWidgets[ix, iy]);
                            _pieceWidgets[ix, iy] = null;
                        }
                        if (_pieceWidgets[ix, iy] != null && !_pieceWidgets[ix, iy].Matches(board.Squares[ix, iy]))
                        {
                            if (!wasDirty)
                            {
                                ScreenManager.ApplyAllActions();
                                wasDirty = true;
                            }
                            Widgets.Remove(_pieceWidgets[ix, iy]);
                            _pieceWidgets[ix, iy] = null;
                        }
                        if (_pieceWidgets[ix, iy] == null && !board.Squares[ix, iy].IsEmpty)
                        {
                            if (!wasDirty)
                            {
                                ScreenManager.ApplyAllActions();
                                wasDirty = true;
                            }
                            _pieceWidgets[ix, iy] = new GamePieceWidget(this, DepthBoardPieces, board.Squares[ix, iy]);
                            _pieceWidgets[ix, iy].Position = GetSquareRectangle(ix, iy, flip);
                            Widgets.AddLast(_pieceWidgets[ix, iy]);
                        }
                    }
                }
                // Records which flip the current widgets were laid out for, so the next call can
                // detect a change.
                _flipState = flip;
            }
        }

        /// <summary>
        /// Always uses the last event, whatever EventsPlayed is, and compares it with the board
        /// before that event. A check sound can play together with a capture sound and a move or
        /// castle sound. The mover is the opposite of CurrentPlayer, and the viewer's side comes
        /// from the relationship.
        /// </summary>
        public void PlayMoveSound()
        {
            if (Viewing != null && Viewing.Events.Count > 0 && Viewing.Events[Viewing.Events.Count - 1].Move != null)
            {
                var move = Viewing.Events[Viewing.Events.Count - 1].Move;
                var prevBoard = Viewing.GetBoardAtEvent(Viewing.Events.Count - 1);
                var movedPlayer = Chess.OtherPlayer(Viewing.CurrentPlayer);
                var playerBySide = Viewing.Relationship == GameRelationship.PlayingWhite ? ChessPlayer.White
                                 : Viewing.Relationship == GameRelationship.PlayingBlack ? ChessPlayer.Black
                                 : ChessPlayer.None;
                var isCastle = prevBoard.Squares[move.x1, move.y1].Piece == ChessPieceType.King && Math.Abs(move.x1 - move.x2) == 2;
                // A pawn changing file counts as a capture even onto an empty square, which covers
                // en passant.
                var isCapture = !prevBoard.Squares[move.x2, move.y2].IsEmpty || (prevBoard.Squares[move.x1, move.y1].Piece == ChessPieceType.Pawn && (move.x1 != move.x2));
                var ev = Viewing.Events[Viewing.Events.Count - 1];
                var isCheck = ChessRules.IsPlayerInCheck(ev.BoardAfter, Viewing.CurrentPlayer);
                if (isCheck)
                {
                    App.PlaySound(SoundEffectType.Check);
                }
                if (isCapture)
                {
                    App.PlaySound(SoundEffectType.Capture, movedPlayer, playerBySide);
                }
                if (isCastle)
                {
                    App.PlaySound(SoundEffectType.Castle, movedPlayer, playerBySide);
                }
                else
                {
                    App.PlaySound(SoundEffectType.Move, movedPlayer, playerBySide);
                }
            }
        }

        /// <summary>
        /// True for the four actions that RefreshTapAction derives from opponent offers and resets
        /// on each call.
        /// </summary>
        protected bool isTapActionFromOffer(TapAction tapAction)
        {
            return tapAction == TapAction.AcceptDraw
                || tapAction == TapAction.AcceptAbort
                || tapAction == TapAction.AcceptAdjourn
                || tapAction == TapAction.AcceptTakeback;
        }

        /// <summary>
        /// True for actions that respond to tap-and-hold in ProcessTouch: the four offer
        /// acceptances and None, whose hold opens chat input.
        /// </summary>
        protected bool isTapActionTapAndHold(TapAction tapAction)
        {
            return tapAction == TapAction.AcceptDraw
                || tapAction == TapAction.AcceptAbort
                || tapAction == TapAction.AcceptAdjourn
                || tapAction == TapAction.AcceptTakeback
                || tapAction == TapAction.None;
        }

        /// <summary>
        /// None, hint and endgame takeback never get a frame. RestartPlay always does. Any other
        /// action gets one only at the live point.
        /// </summary>
        protected bool doesTapActionNeedBox()
        {
            if (TapAction == TapAction.None
            || TapAction == TapAction.AskForHint
            || TapAction == TapAction.TakebackEndgame)
            {
                return false;
            }
            if (TapAction == TapAction.RestartPlay)
            {
                return true;
            }
            return Viewing.EventsPlayed == Viewing.Events.Count;
        }

        /// <summary>
        /// Restart actions switch the server goal. Hint and endgame takeback send their command and
        /// announce it. Offer acceptances send only on hold, and a held None opens chat input for
        /// the current goal. Every path then resets TapAction to None and redraws the panel.
        /// </summary>
        protected void performTapAction(bool isTapAndHold)
        {
            switch (TapAction)
            {
            case TapAction.RestartPlay:
                App.Server.Goal = Goal.Play;
                break;
            case TapAction.RestartPuzzle:
                App.Server.Goal = Goal.Puzzle;
                break;
            case TapAction.RestartEndgame:
                App.Server.Goal = Goal.Endgame;
                break;
            case TapAction.TakebackEndgame:
                // TapAction is cleared before Announce so the panel it redraws no longer appends
                // the takeback prompt.
                TapAction = TapAction.None;
                App.Server.CommandSendTakebackEndgame();
                Announce(Strings.DoingTakebackEndgame);
                break;
            case TapAction.AskForHint:
                TapAction = TapAction.None;
                App.Server.CommandSendAskForHint();
                Announce(Strings.DoingAskForHint);
                break;
            case TapAction.AcceptDraw:
                if (isTapAndHold)
                {
                    App.Server.CommandSendAcceptDraw();
                }
                break;
            case TapAction.AcceptAdjourn:
                if (isTapAndHold)
                {
                    App.Server.CommandSendAcceptAdjourn();
                }
                break;
            case TapAction.AcceptAbort:
                if (isTapAndHold)
                {
                    App.Server.CommandSendAcceptAbort();
                }
                break;
            case TapAction.AcceptTakeback:
                if (isTapAndHold)
                {
                    App.Server.CommandSendAcceptTakeback();
                }
                break;
            case TapAction.None:
                if (isTapAndHold)
                {
                    switch (App.Server.Goal)
                    {
                    case Goal.Play:
                        if (App.Server.ServerType == ServerType.FICS && App.Preferences.IsGuest)
                        {
                            // The keyboard dialog runs asynchronously, and onKibitzDone receives
                            // the typed text.
                            Guide.BeginShowKeyboardInput(PlayerIndex.One, Strings.GameScreenKibitzSay1, Strings.GameScreenKibitzSay2, "", onKibitzDone, null);
                        }
                        else
                        {
                            Guide.BeginShowKeyboardInput(PlayerIndex.One, Strings.GameScreenKibitzPlay1, Strings.GameScreenKibitzPlay2, "", onKibitzDone, null);
                        }
                        break;
                    case Goal.Watch:
                        if (App.Server.ServerType == ServerType.FICS && App.Preferences.IsGuest)
                        {
                            Announce(Strings.GameScreenKibitzNoneGuestFics);
                        }
                        else
                        {
                            Guide.BeginShowKeyboardInput(PlayerIndex.One, Strings.GameScreenKibitzWatch1, Strings.GameScreenKibitzWatch2, "", onKibitzDone, null);
                        }
                        break;
                    case Goal.Lecture:
                        if (App.Server.ServerType == ServerType.FICS && App.Preferences.IsGuest)
                        {
                            Announce(Strings.GameScreenKibitzNoneGuestFics);
                        }
                        else
                        {
                            Guide.BeginShowKeyboardInput(PlayerIndex.One, Strings.GameScreenKibitzLecture1, Strings.GameScreenKibitzLecture2, "", onKibitzDone, null);
                        }
                        break;
                    default:
                        Announce(Strings.GameScreenKibitzNoneComputer);
                        break;
                    }
                }
                break;
            }
            TapAction = TapAction.None;
            RefreshTextPanel();
        }

        /// <summary>
        /// A null or empty result ends the call with nothing sent. On FICS the sent text is also
        /// added locally to the game and shown at once through AdvanceToCurrent.
        /// </summary>
        protected void onKibitzDone(IAsyncResult iar)
        {
            var text = Guide.EndShowKeyboardInput(iar);
            if (text != null && text != "")
            {
                switch (App.Server.Goal)
                {
                case Goal.Play:
                    if (App.Server.ServerType == ServerType.FICS && App.Preferences.IsGuest)
                    {
                        App.Server.CommandSendSay(text);
                    }
                    else
                    {
                        // While playing, a live game gets a kibitz and a game that is not live
                        // gets a say.
                        if (Viewing.IsLive)
                        {
                            App.Server.CommandSendKibitz(text);
                        }
                        else
                        {
                            App.Server.CommandSendSay(text);
                        }
                    }
                    if (App.Server.ServerType == ServerType.FICS)
                    {
                        Viewing.AddText(App.Server.Identity, text, ChessGame.ChatImportance);
                        IncrementalMove(IncrementalMoveAction.AdvanceToCurrent);
                    }
                    break;
                case Goal.Watch:
                    App.Server.CommandSendWhisper(text);
                    if (App.Server.ServerType == ServerType.FICS)
                    {
                        Viewing.AddText(App.Server.Identity, text, ChessGame.ChatImportance);
                        IncrementalMove(IncrementalMoveAction.AdvanceToCurrent);
                    }
                    break;
                case Goal.Lecture:
                    App.Server.CommandSendWhisper(text);
                    if (App.Server.ServerType == ServerType.FICS)
                    {
                        Viewing.AddText(App.Server.Identity, text, ChessGame.ChatImportance);
                        IncrementalMove(IncrementalMoveAction.AdvanceToCurrent);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Created once on first use, then cached and reused for every later panel compile. It is
        /// the game text font with centre alignment added to its attributes.
        /// </summary>
        protected CompiledText.Style getTextPanelStyle()
        {
            if (_textStyle == null)
            {
                _textStyle = new CompiledText.Style(App.Resources.GameTextFont);
                _textStyle.TextAttributes = _textStyle.TextAttributes | CompiledText.Attributes.Center;
            }
            return _textStyle;
        }

        protected void clearTemporaryText()
        {
            // An Announce made after this action was queued has moved the clear time forward, so
            // the clear is re-queued for the new time.
            if (ScreenManager.Now < _temporaryTextClearTime)
            {
                ScreenManager.QueueAction(new DelegateAction(_temporaryTextClearTime, clearTemporaryText));
            }
            else
            {
                _temporaryText = null;
                RefreshTextPanel();
            }
        }

        protected TimeSpan getElapsedLocalClock()
        {
            if (Viewing == null || !Viewing.IsLive)
            {
                return TimeSpan.Zero;
            }
            return ScreenManager.Now - Viewing.ClockSetTime;
        }

        /// <summary>
        /// Back-button polling is off while this handler runs. When this screen becomes primary,
        /// the idle sensor is set active and the menu, this screen and board settings are selected
        /// with a jump. It is set inactive only when this screen stops being primary and is not the
        /// secondary screen.
        /// </summary>
        protected void onChangedScreen(Screen oldPrimary, Screen newPrimary)
        {
            _processBackButton = false;
            if (newPrimary == this)
            {
                App.IdleSensor.SetAppActive(true);
                if (oldPrimary == App.MainMenuScreen)
                {
                    ScreenManager.Select(App.MainMenuScreen, this, App.BoardSettingsScreen, ScreenManager.SelectAction.Jump);
                }
                else
                {
                    ScreenManager.Select(App.MainMenuScreen, this, App.BoardSettingsScreen, ScreenManager.SelectAction.Jump);
                }
            }
            else if (oldPrimary == this && ScreenManager.Secondary != this)
            {
                App.IdleSensor.SetAppActive(false);
            }
            _processBackButton = true;
        }

        protected void onChangedLayout()
        {
            // Pending animations are finished before all piece widgets are dropped. SyncPieces
            // then recreates them at the new square size and positions.
            ScreenManager.ApplyAllActions();
            for (int iy = 0; iy < 8; iy += 1)
            {
                for (int ix = 0; ix < 8; ix += 1)
                {
                    if (_pieceWidgets[ix, iy] != null)
                    {
                        Widgets.Remove(_pieceWidgets[ix, iy]);
                        _pieceWidgets[ix, iy] = null;
                    }
                }
            }
            SyncPieces();
        }

        protected void onChangedTapAction()
        {
            if (_hitboxWidget != null)
            {
                // The hitbox is Rectangle.Empty whenever the current action needs no frame.
                // Otherwise it is taken from the compiled text's position, and stays empty if
                // there is no text.
                if (TapAction == TapAction.None || !doesTapActionNeedBox())
                {
                    _hitboxWidget.Position = Rectangle.Empty;
                }
                else
                {
                    _hitboxWidget.Position = _textPanelWidget.TextPosition;
                    if (_hitboxWidget.Position != Rectangle.Empty)
                    {
                        _hitboxWidget.Position.Inflate(20, 15);
                    }
                }
            }
        }

        /// <summary>
        /// Cleared and restored by onChangedScreen and read by Update.
        /// </summary>
        protected bool _processBackButton = true;

        protected TapAction _tapAction;
        protected ChessBoard _defaultBoard = new ChessBoard();
        /// <summary>
        /// Indexed [file, rank] in board coordinates, whatever the flip. A null entry means no
        /// widget is shown for that square, or its widget is being dragged.
        /// </summary>
        protected GamePieceWidget[,] _pieceWidgets = new GamePieceWidget[8, 8];

        protected CompiledText.Style _textStyle;
        protected Color _clearColor;
        /// <summary>
        /// Set by StartDragging and cleared by StopDragging. While set, IncrementalMove skips
        /// animating and uses SyncPieces instead.
        /// </summary>
        protected bool _isDraggingPiece = false;
        /// <summary>
        /// The flip the current piece widgets were positioned with. SyncPieces compares it with the
        /// viewed game's flip.
        /// </summary>
        protected FlipState _flipState;
        protected string _temporaryText;
        protected TimeSpan _temporaryTextClearTime;

        protected GamePlayerWidget _topPlayerWidget;
        protected GameClockWidget _topClockWidget;
        protected RectangleWidget _topLineWidget;

        protected GamePlayerWidget _bottomPlayerWidget;
        protected GameClockWidget _bottomClockWidget;
        protected RectangleWidget _bottomLineWidget;

        protected GameBoardBackgroundWidget _boardWidget;
        protected GameBoardTouchWidget _touchWidget;
        protected RectangleWidget _boardLineWidget;
        protected RectangleWidget _hitboxWidget;

        protected MoveListWidget _moveListWidget;
        protected RectangleWidget _moveListLineWidget;

        /// <summary>
        /// End time of the last queued move animation. It chains later animations and times capture
        /// removal and promotion.
        /// </summary>
        protected TimeSpan _animationDone = TimeSpan.Zero;
        protected SquareHighlightWidget _lastMoveFrom;
        protected SquareHighlightWidget _lastMoveTo;

        protected TextWidget _textPanelWidget;
    }
}

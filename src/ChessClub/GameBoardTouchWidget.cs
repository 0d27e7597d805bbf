using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using TaldaZa.Animation;
using TaldaZa.Input;

namespace ChessClub
{
    /// <summary>
    /// The player's hand on the board. A piece of a side the player may move is picked up, dragged and dropped: a legal move
    /// goes to the server and into the game as a premove until the server confirms it, a pawn reaching the last rank first
    /// asks for its promotion piece, and anything else returns to its square. The same holds in a game the player examines
    /// (the puzzle and endgame bots set theirs up so). Holding the board (not a piece picked up) during a game opens the offers.
    /// </summary>
    public class GameBoardTouchWidget : Widget
    {
        public GameScreen GameScreen { get { return (GameScreen)Screen; } }

        public GameBoardTouchWidget(Screen screen, int depth)
            : base(screen, depth)
        {
        }

        public override void ProcessTouch(Touch touch)
        {
            var game = GameScreen.Viewing;
            // The board claims any fresh press on it while the viewed game is played or edited,
            // even with no movable piece under the finger, so that a hold can open the offers.
            if (touch.Handler == null && touch.State == TouchLocationState.Pressed && Position.Contains(touch.Current)
            && game != null && (game.IsPlaying || game.Relationship == GameRelationship.Editing))
            {
                touch.Handler = this;
                _touch = touch;
                var square = GameScreen.FindSquare(touch.Current);
                var piece = game.CurrentBoard.Squares[square.ix, square.iy];
                // A piece of a side that may not move now is not picked up, but the touch stays
                // claimed.
                if ((piece.Player == ChessPlayer.White && game.CanMoveWhite) || (piece.Player == ChessPlayer.Black && game.CanMoveBlack))
                {
                    _from = square;
                    _dragging = GameScreen.StartDragging(square);
                    if (_dragging != null)
                    {
                        Screen.ScreenManager.ApplyAllActions(_dragging);
                        GameScreen.App.PlaySound(SoundEffectType.Tap);
                        _fromHighlight = addHighlight(SquareHighlightType.Touch, GameScreen.GetSquareRectangle(square.ix, square.iy, game.Flip));
                    }
                }
            }
            if (touch.Handler == this)
            {
                // Without a piece picked up, a drag gives the touch up rather than treating it as
                // a hold.
                if (_dragging == null && touch.IsDrag)
                {
                    touch.Handler = null;
                    _touch = null;
                }
                else if (_dragging == null && touch.IsTapAndHold && game.IsPlaying)
                {
                    // The dead handler is neither null nor this widget, so nothing that waits for
                    // a null handler acts on the rest of this touch.
                    touch.Handler = InputManager.DeadInputHandler;
                    GameScreen.ShowOfferScreen();
                }
                else if (_dragging != null && touch.State == TouchLocationState.Released)
                {
                    drop(GameScreen.FindSquare(touch.Current));
                    touch.Handler = null;
                }
                else if (_dragging != null)
                {
                    var from = GameScreen.GetSquareRectangle(_from.ix, _from.iy, game.Flip);
                    // The piece keeps its offset from the finger: a square at (100, 200) with the
                    // finger moved by (+30, -10) puts the piece at (130, 190).
                    _dragging.Position = new Rectangle(from.X + touch.Current.X - touch.Start.X, from.Y + touch.Current.Y - touch.Start.Y, from.Width, from.Height);
                    var over = GameScreen.FindSquare(touch.Current);
                    // Moving onto a new square drops the old circle.
                    if (_overHighlight == null || over != _over)
                    {
                        removeHighlight(ref _overHighlight);
                        _over = over;
                    }
                    // A negative ix means the finger is off the board; no circle is shown there or
                    // over the starting square.
                    if (_overHighlight == null && over.ix >= 0 && over != _from)
                    {
                        var rect = GameScreen.GetSquareRectangle(over.ix, over.iy, game.Flip);
                        // Inflating by half the size on every side doubles it: a 50-pixel square
                        // gives a 100-pixel circle centered on that square.
                        rect.Inflate(rect.Width / 2, rect.Height / 2);
                        _overHighlight = addHighlight(SquareHighlightType.Circle, rect);
                    }
                }
                else if (touch.State == TouchLocationState.Released)
                {
                    touch.Handler = null;
                    _touch = null;
                }
            }
        }

        /// <summary>
        /// Puts a piece being dragged back on its square.
        /// </summary>
        public void CancelMove()
        {
            // The touch under a drag goes to the dead handler, so its later release does not also
            // drop the piece.
            if (_dragging != null)
            {
                GameScreen.StopDragging(_from, _dragging);
                _dragging = null;
                if (_touch != null && _touch.Handler == this)
                {
                    _touch.Handler = InputManager.DeadInputHandler;
                }
            }
            _touch = null;
            removeHighlight(ref _fromHighlight);
            removeHighlight(ref _overHighlight);
        }

        public override void Draw(GraphicsDevice device)
        {
        }

        /// <summary>
        /// Ends a drag over the square `to`. All drag state and highlights are cleared before the
        /// move is judged, whatever the outcome.
        /// </summary>
        protected void drop(ChessSquare to)
        {
            var game = GameScreen.Viewing;
            var widget = _dragging;
            var dropped = widget.Position;
            var board = game.CurrentBoard;
            var player = board.Squares[_from.ix, _from.iy].Player;
            var move = new ChessMove();
            move.x1 = _from.ix;
            move.y1 = _from.iy;
            move.x2 = to.ix;
            move.y2 = to.iy;
            // A drop off the board gets no move text and is handled as an illegal move.
            var moveText = to.ix < 0 ? null : ChessRules.GetMoveText(board, move);
            _dragging = null;
            _touch = null;
            removeHighlight(ref _fromHighlight);
            removeHighlight(ref _overHighlight);

            if (moveText == null)
            {
                // -- not a move: the piece goes back to its square, with a complaint unless it was put back where it was
                GameScreen.StopDragging(_from, widget);
                if (to != _from)
                {
                    // StopDragging puts the piece back on its square; moving the widget back to
                    // the drop point makes the quarter-second parabolic return start where the
                    // finger let go.
                    widget.Position = dropped;
                    AnimationUtils.QueueParabolicMoveAction(widget, GameScreen.GetSquareRectangle(_from.ix, _from.iy, game.Flip), Screen.ScreenManager.FrameTime(1), TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 4));
                    GameScreen.App.PlaySound(SoundEffectType.BadInput);
                }
            }
            else if (board.Squares[_from.ix, _from.iy].Piece == ChessPieceType.Pawn && (to.iy == 7 || to.iy == 0))
            {
                // -- the pawn waits on its square for the promotion piece; PromoteScreen sends the move and the piece then moves
                GameScreen.StopDragging(_from, widget);
                Screen.ScreenManager.FadeInPopup(new PromoteScreen(Screen.ScreenManager, GameScreen.App, Position, player, GameScreen, move, moveText));
            }
            else
            {
                GameScreen.StopDragging(to, widget);
                // The premove is recorded before the move is sent, so the game already shows the
                // move while the server has not yet confirmed it.
                game.AddPremove(move, moveText, GameScreen.ElapsedLocalClock);
                GameScreen.App.Server.CommandSendMove(move);
                GameScreen.IncrementalMove(IncrementalMoveAction.AdvanceToCurrent);
                GameScreen.PlayMoveSound();
            }
        }

        protected SquareHighlightWidget addHighlight(SquareHighlightType type, Rectangle position)
        {
            var highlight = new SquareHighlightWidget(Screen, GameScreen.DepthTouchHighlight, GameScreen.Resources, type);
            highlight.Position = position;
            Screen.ScreenManager.QueueAction(new AddWidgetAction(TimeSpan.Zero, highlight));
            return highlight;
        }

        /// <summary>
        /// Takes the field by ref so it is nulled; does nothing on null, so it can be called
        /// repeatedly.
        /// </summary>
        protected void removeHighlight(ref SquareHighlightWidget highlight)
        {
            if (highlight != null)
            {
                Screen.ScreenManager.QueueAction(new RemoveWidgetAction(TimeSpan.Zero, highlight));
                highlight = null;
            }
        }

        protected Touch _touch;
        protected ChessSquare _from;
        protected ChessSquare _over;
        protected GamePieceWidget _dragging;
        protected SquareHighlightWidget _fromHighlight;
        protected SquareHighlightWidget _overHighlight;
    }
}

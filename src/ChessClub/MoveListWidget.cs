/*
 * Holds a one-line view of a game's moves and a viewed/current halfmove count, and turns
 * horizontal drags into steps through the game's history. Update rebuilds the text from the events
 * played so far. ProcessTouch maps the drag distance to an index in the list of viewable positions
 * built by getPositions, and asks the app to show the position at that index. Draw paints the
 * background, the divider, the move text ending at the divider, and the count to its right.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using TaldaZa.Animation;
using TaldaZa.Input;

namespace ChessClub
{
    /// <summary>
    /// The strip under the game that lists its moves up to the position shown, and which the finger drags to step
    /// back (to the right) and forward (to the left) through the game.
    /// </summary>
    public class MoveListWidget : Widget
    {
        public const double TextLeftEdge = 0.02;
        public const double StepWidth = 0.06;
        public Resources Resources;
        public ChessClub App;
        public Color BackgroundColor;
        public Color DividerColor;
        public int DividerPosition;
        public bool IsDragging { get; private set; }

        public MoveListWidget(Screen screen, int depth, Resources resources, ChessClub app)
            : base(screen, depth)
        {
            Resources = resources;
            App = app;
        }

        public void Clear()
        {
            _moveText = null;
            _countText = null;
        }

        public void Update(ChessGame game)
        {
            _game = game;
            var style = new CompiledText.Style(Resources.MinorFont);
            var moves = new List<KeyValuePair<int, string>>();
            if (game != null)
            {
                // Only events up to EventsPlayed count, so the list matches the position being
                // viewed, not the live one.
                for (int i = 0; i < game.EventsPlayed; i++)
                {
                    var evt = game.Events[i];
                    if (evt.Move != null || evt.IsRadicalChange)
                    {
                        // A move is keyed by the halfmove count before it: an event with
                        // HalfmoveCountAfter 1 is stored at key 0. A radical change uses its own
                        // count as the cut point.
                        var halfmove = evt.Move != null ? evt.HalfmoveCountAfter - 1 : evt.HalfmoveCountAfter;
                        // Every move at or after the key is dropped first, so a radical change or
                        // a move replayed at an earlier halfmove replaces the moves it supersedes.
                        moves.RemoveAll(move => move.Key >= halfmove);
                        if (evt.Move != null)
                        {
                            // The stored move text is preferred; the move's own string is the
                            // fallback.
                            moves.Add(new KeyValuePair<int, string>(halfmove, evt.MoveText ?? evt.Move.ToString()));
                        }
                    }
                }
            }

            // -- the newest moves end at the divider; as many of the older ones as fit go before them, the first with its number
            var text = "";
            var shown = "";
            // The room for text runs from the widget's left edge to the divider, less the margin
            // on both sides.
            var width = DividerPosition - Position.Left - Configuration.ScaleX(TextLeftEdge) * 2;
            // The loop walks from the newest move back to the oldest and prepends each one.
            for (int i = moves.Count - 1; i >= 0; i--)
            {
                var halfmove = moves[i].Key;
                // Key 4 gives "3. " and key 5 gives "3... ", so Black's moves carry an ellipsis.
                var numbered = (halfmove / 2 + 1) + (halfmove % 2 == 0 ? ". " : "... ") + moves[i].Value;
                // A Black move directly after its White move loses its number. The move placed
                // first in the trial string always keeps its number, because the trial uses the
                // numbered form.
                var token = halfmove % 2 == 0 || i == 0 || moves[i - 1].Key != halfmove - 1 ? numbered : moves[i].Value;
                var longer = text == "" ? numbered : numbered + " " + text;
                // The newest move is always shown even if it is too wide; older moves stop at the
                // first one that does not fit.
                if (shown != "" && Resources.MinorFont.MeasureString(longer).X > width)
                {
                    break;
                }
                shown = longer;
                text = text == "" ? token : token + " " + text;
            }
            // When there are no moves, Strings.DefaultMoveListText is shown instead.
            _moveText = new CompiledText(shown != "" ? shown : Strings.DefaultMoveListText, CompiledText.MarkupType.HtmlMarkup, style, 0);
            // Viewing over current halfmoves, e.g. 12/20 when looking eight halfmoves back.
            _countText = game == null ? null : new CompiledText(game.ViewingHalfmoveCount + "/" + game.CurrentHalfmoveCount, CompiledText.MarkupType.HtmlMarkup, style, 0);
        }

        public override void ProcessTouch(Touch touch)
        {
            if (touch.Handler == null && touch.State == TouchLocationState.Pressed && Position.Contains(touch.Current))
            {
                touch.Handler = this;
                // The drag counts from the index of the position now viewed; with no game, -1
                // disables dragging.
                _dragStart = _game != null ? findPosition(_game.EventsPlayed) : -1;
            }
            if (touch.Handler == this)
            {
                IsDragging = touch.IsDrag && touch.State != TouchLocationState.Released && _dragStart >= 0;
                if (IsDragging)
                {
                    var positions = getPositions();
                    // Each StepWidth of travel is one position. Dragging right lowers the index
                    // and dragging left raises it, clamped to the list. With a start of 5 and
                    // steps of 60 px, a 150 px drag right gives 5 - 2 = 3.
                    var index = Math.Max(0, Math.Min(positions.Count - 1, _dragStart - (touch.Current.X - touch.Start.X) / Configuration.ScaleX(StepWidth)));
                    // The app is called only when the target differs from the events now played,
                    // so small movements inside one step send nothing.
                    if (positions[index] != _game.EventsPlayed)
                    {
                        App.OnGameScreenGameHistory(positions[index]);
                    }
                }
                if (touch.State == TouchLocationState.Released)
                {
                    touch.Handler = null;
                }
            }
        }

        public override void Draw(GraphicsDevice device)
        {
            // Short-circuiting means _divider is read only once _primitive exists, and both are
            // rebuilt together when the widget or the divider moves.
            if (_primitive == null || _primitive.Position != Position || _divider.Position.X != DividerPosition)
            {
                _primitive = new PrimitiveRect(device, Position);
                _divider = new PrimitiveRect(device, new Rectangle(DividerPosition, Position.Top, 1, Position.Height));
            }
            _primitive.Fill(Screen.SpriteBatch, null, BackgroundColor);
            _divider.Fill(Screen.SpriteBatch, null, DividerColor);
            var margin = Configuration.ScaleX(TextLeftEdge);
            if (_moveText != null)
            {
                // The text ends a margin before the divider, but it never starts left of the left
                // margin; a line wider than the room is cut on the right.
                _moveText.Draw(Screen.SpriteBatch, new Rectangle(Math.Max(Position.Left + margin, DividerPosition - margin - _moveText.Width), Position.Center.Y - _moveText.Height / 2, _moveText.Width, _moveText.Height),
                    Configuration.DefaultTextColor, Configuration.AccentColor);
            }
            if (_countText != null)
            {
                // The count is centered between the divider and the right edge.
                _countText.Draw(Screen.SpriteBatch, new Rectangle((DividerPosition + Position.Right) / 2 - _countText.Width / 2, Position.Center.Y - _countText.Height / 2, _countText.Width, _countText.Height),
                    Configuration.DefaultTextColor, Configuration.AccentColor);
            }
        }

        /// <summary>
        /// The events played at which the board shows a position of the game: its start, after each move or change, and the live point.
        /// </summary>
        protected List<int> getPositions()
        {
            // Index i is added when the event before it is a move or radical change, with 0 and
            // Events.Count closing the list. For example, events [move, comment, move] give 0, 1,
            // 3.
            var positions = new List<int>();
            positions.Add(0);
            for (int i = 1; i < _game.Events.Count; i++)
            {
                if (_game.Events[i - 1].Move != null || _game.Events[i - 1].IsRadicalChange)
                {
                    positions.Add(i);
                }
            }
            if (_game.Events.Count > 0)
            {
                positions.Add(_game.Events.Count);
            }
            return positions;
        }

        /// <summary>
        /// Returns the index of the last position not past eventsPlayed. With positions 0, 1, 3 and
        /// eventsPlayed 2, it returns 1.
        /// </summary>
        protected int findPosition(int eventsPlayed)
        {
            var positions = getPositions();
            var index = 0;
            while (index + 1 < positions.Count && positions[index + 1] <= eventsPlayed)
            {
                index++;
            }
            return index;
        }

        protected ChessGame _game;
        protected CompiledText _moveText;
        protected CompiledText _countText;
        protected int _dragStart;
        protected PrimitiveRect _primitive;
        protected PrimitiveRect _divider;
    }
}

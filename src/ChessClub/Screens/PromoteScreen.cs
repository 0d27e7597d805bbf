/*
 * Shows a popup over the board where the player picks a promotion piece from a row of four. Layout
 * stacks the parts from the bottom up: the pawn, an arrow above it, the row of four piece squares
 * above that, and the title at the top. ProcessTouch stores the square under a held touch in
 * _indexSelected, and Update moves a highlight widget to match. Releasing over a square closes the
 * popup and calls sendMove, which completes the move and hands it to the game screen and the
 * server. onChangedLayout nulls the title and body primitives so that Draw rebuilds them;
 * LoadContent and UnloadContent add and remove that handler as a pair.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.GamerServices;
using TaldaZa.Animation;
using TaldaZa.Input;

namespace ChessClub
{
    /// <summary>
    /// Presents a popup screen for players to choose a promotion piece.
    /// </summary>
    public class PromoteScreen : Screen
    {
        // Public state
        public ChessClub App;
        public ChessPlayer Player;
        public GameScreen GameScreen;
        public ChessMove Move;
        public string MoveText;

        // Private state
        PrimitiveRect _titlePrimitive, _bodyPrimitive;
        /// <summary>
        /// The order matters: an index into this array is also an index into _piecePositions. Draw
        /// colors squares 1 and 3 dark, so the row reads queen, rook, bishop, knight from left to
        /// right.
        /// </summary>
        private ChessPieceType[] _pieces = new ChessPieceType[]
        {
            ChessPieceType.Queen,
            ChessPieceType.Rook,
            ChessPieceType.Bishop,
            ChessPieceType.Knight
        };
        Rectangle _boardPosition;
        Rectangle _titlePosition;
        Rectangle _screenPosition;
        Rectangle _pawnPosition;
        Rectangle _arrowPosition;
        Rectangle[] _piecePositions;
        PrimitiveRect[] _piecePrimitives;
        CompiledText _titleText;
        SquareHighlightWidget _highlightWidget;
        int _titleHeight;
        int _spacing;
        int _squareSize;
        int _arrowHeight;
        /// <summary>
        /// -1 when no piece square is under the touch; otherwise 0 to 3, an index into _pieces and
        /// _piecePositions.
        /// </summary>
        int _indexSelected;

        /// <summary>
        /// Gets the screen position.
        /// </summary>
        public override Rectangle Position { get { return _screenPosition; } }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="screenManager">Manager of this screen.</param>
        /// <param name="app">Chess client application.</param>
        /// <param name="boardPostion">Screen position of the chess board.</param>
        /// <param name="player">Chess player promoting.</param>
        /// <param name="gameScreen">Screen for the game being played.</param>
        /// <param name="move">Move to send.</param>
        /// <param name="moveText">Move algebraic representation.</param>
        public PromoteScreen(ScreenManager screenManager, ChessClub app, Rectangle boardPostion,
            ChessPlayer player, GameScreen gameScreen, ChessMove move, string moveText) : base(screenManager)
        {
            App = app;
            Player = player;
            GameScreen = gameScreen;
            Move = move;
            MoveText = moveText;
            _boardPosition = boardPostion;
            // Starting at -1 keeps Update from adding a highlight before any touch arrives.
            _indexSelected = -1;
            _highlightWidget = null;
        }

        /// <summary>
        /// Loads textures, sets graphical parameters
        /// </summary>
        public override void LoadContent()
        {
            // Delegate equality compares the target and the method, so the new delegate in
            // UnloadContent removes this same subscription.
            ScreenManager.OnChangedLayout += new ChangedLayout(onChangedLayout);
            base.LoadContent();
        }

        /// <summary>
        /// Unloads textures.
        /// </summary>
        public override void UnloadContent()
        {
            ScreenManager.OnChangedLayout -= new ChangedLayout(onChangedLayout);
            Widgets.Clear();
            base.UnloadContent();
        }

        /// <summary>
        /// Responds to a changed layout
        /// </summary>
        public override void Layout()
        {
            // Determine sizes and positions of popup features
            _titleHeight = Configuration.ScaleY(0.04);
            _spacing = Configuration.ScaleY(0.04);
            // Each choice square is the size of one board square, an eighth of the board's height.
            _squareSize = _boardPosition.Height / 8;
            _arrowHeight = App.Resources.PromoteArrows.CellHeight;
            _titleText = new CompiledText(Strings.ChoosePromotion, CompiledText.MarkupType.HtmlMarkup,
                new CompiledText.Style(App.Resources.GameTextFont), 0);
            // The popup is 80% of the board's width, or wider if the title plus spacing needs more
            // room.
            _screenPosition.Width = Math.Max((int)(_boardPosition.Width * 0.8f), _titleText.Width + _spacing);
            // Adds up the stack from top to bottom: title, piece row, arrow and pawn, with spacing
            // after each. For example, title 40, spacing 40, square 100 and arrow 50 give
            // 40+40+100+40+50+40+100+40 = 450.
            _screenPosition.Height = _titleHeight + _spacing + _squareSize + _spacing + _arrowHeight + _spacing + _squareSize + _spacing;
            _screenPosition.X = Configuration.ScreenWidth / 2 - _screenPosition.Width / 2;
            // Centers the popup vertically on the board, but never lets it start above the board's
            // top edge.
            _screenPosition.Y = Math.Max(_boardPosition.Y, _boardPosition.Center.Y - _screenPosition.Height / 2);

            _titlePosition = new Rectangle(_screenPosition.Center.X - _titleText.Width / 2, _screenPosition.Y, _titleText.Width, _screenPosition.Height);
            // The pawn sits in the bottom row, one spacing above the popup's lower edge.
            _pawnPosition = new Rectangle(_screenPosition.Center.X - _squareSize / 2, _screenPosition.Bottom - _spacing - _squareSize, _squareSize, _squareSize);
            // The arrow sits above the pawn and is centered on the arrow image's own cell width.
            _arrowPosition = new Rectangle(_screenPosition.Center.X - App.Resources.PromoteArrows.CellWidth / 2, _pawnPosition.Top - _spacing - _arrowHeight, App.Resources.PromoteArrows.CellWidth, _arrowHeight);

            // The gap between choice squares is an eighth of a square. With 80-pixel squares the
            // gap is 10 and the row is 4*80 + 3*10 = 350 wide, centered on the popup.
            int spacing = _squareSize / 8;
            int width = _squareSize * 4 + spacing * 3;
            int x0 = _screenPosition.Center.X - width / 2;
            _piecePositions = new Rectangle[4];
            for (int i = 0; i < 4; i++)
            {
                // All four squares share one top edge, one spacing above the arrow.
                _piecePositions[i] = new Rectangle(x0, _arrowPosition.Top - _spacing - _squareSize, _squareSize, _squareSize);
                x0 += _squareSize + spacing;
            }
            // A fresh array of nulls makes Draw build the square primitives again at the new
            // positions.
            _piecePrimitives = new PrimitiveRect[4];
        }

        /// <summary>
        /// Registers touch events.
        /// </summary>
        public override void ProcessTouch(Touch touch)
        {
            // Determine the position if any
            if (touch.State == TouchLocationState.Pressed)
            {
                // Claiming the touch on press lets its later moves and its release reach the
                // owned-touch branch below.
                touch.Handler = this;
                // A press outside the popup dismisses it, and no move is sent.
                if (!Position.Contains(touch.Current))
                {
                    ScreenManager.FadeOutPopup();
                    return;
                }
            }

            // Process an owned touch
            if (touch.Handler == this)
            {
                // Determine index that the touch would select
                _indexSelected = -1;
                // The selection is worked out again on every event, so dragging moves it from
                // square to square, and leaving every square clears it.
                for (int i = 0; i < 4; i++)
                    if (_piecePositions[i].Contains(touch.Current))
                        _indexSelected = i;

                // Process a release
                if (touch.State == TouchLocationState.Released)
                {
                    if (_indexSelected != -1)
                    {
                        // The popup starts fading before the move is sent. _indexSelected is still
                        // valid here, and sendMove reads it.
                        ScreenManager.FadeOutPopup();
                        sendMove();
                    }
                    else
                    {
                        // The release missed every square, so no move is made and the selection
                        // stays empty.
                        _indexSelected = -1;
                    }
                }
            }

            base.ProcessTouch(touch);
        }

        /// <summary>
        /// Advances animations.
        /// </summary>
        /// <param name="device">Device being animated onto.</param>
        /// <param name="gameTime">Current game time.</param>
        public override void Update(GraphicsDevice device, GameTime gameTime)
        {
            // Respond to GamePad events
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed &&
                !ScreenManager.IsInTransition)
                ScreenManager.FadeOutPopup();

            // Advance highlight chain
            if (_indexSelected == -1 && _highlightWidget != null)
            {
                // The highlight is dropped as soon as the touch leaves every square or is released
                // off them.
                Widgets.Remove(_highlightWidget);
                _highlightWidget = null;
            }
            // The widget is created once per selection and then only moved, so dragging does not
            // rebuild it.
            if (_indexSelected != -1 && _highlightWidget == null)
                Widgets.AddLast(_highlightWidget = new SquareHighlightWidget(this, 100, GameScreen.Resources, SquareHighlightType.Touch));
            // Once the widget exists, this repositions it every frame on the selected square.
            if (_highlightWidget != null)
                _highlightWidget.Position = _piecePositions[_indexSelected];

            base.Update(device, gameTime);
        }

        /// <summary>
        /// Draws the screen.
        /// </summary>
        /// <param name="device">Device being drawn on.</param>
        public override void Draw(GraphicsDevice device)
        {
            // Request a board square texture
            Texture2D boardTexture = (App.Preferences.BoardTexture > 0) ? App.Resources.BoardTextures[App.Preferences.BoardTexture - 1] : null;

            // Create a SpriteBatch if one doesn't exist
            if (SpriteBatch == null)
                SpriteBatch = new SpriteBatch(device);

            SpriteBatch.Begin();

            // Create primitives if they don't exist
            if (_titlePrimitive == null)
            {
                // The title band covers the top _titleHeight of the popup, and the body covers the
                // rest. Both are built here lazily and again after onChangedLayout clears them.
                _titlePrimitive = new PrimitiveRect(device, new Rectangle(Position.X, Position.Y, Position.Width, _titleHeight));
                _bodyPrimitive = new PrimitiveRect(device, new Rectangle(Position.X, _titlePrimitive.Position.Bottom,
                    Position.Width, Position.Bottom - _titlePrimitive.Position.Bottom));
            }

            // Draw the primitives
            _titlePrimitive.Fill(device, null, App.Preferences.PlayerBackgroundColor);
            _bodyPrimitive.Fill(device, null, App.Preferences.ChatBackgroundColor);

            // Draw box text
            _titleText.Draw(SpriteBatch, _titlePosition, Configuration.DefaultTextColor, Configuration.AccentColor);

            // Draw a pawn
            TextureCell pawn = App.Resources.GetPieceImage(Player, ChessPieceType.Pawn);
            // The pawn image follows the promoting player's color.
            pawn.Draw(SpriteBatch, _pawnPosition);

            // Draw an arrow
            TextureCell arrow = App.Resources.PromoteArrows[(int)(Player == ChessPlayer.White ? Resources.PromoteArrowImage.WhiteArrow : Resources.PromoteArrowImage.BlackArrow)];
            // The arrow cell is chosen by the player's color from the PromoteArrows sheet.
            arrow.Draw(SpriteBatch, _arrowPosition);

            // Draw squares and pieces
            for (int i = 0; i < 4; i++)
            {
                // Draw a square
                if (_piecePrimitives[i] == null)
                {
                    // Square primitives are built once per Layout. They use the board texture,
                    // which is null when the BoardTexture preference is 0 and otherwise texture
                    // number BoardTexture - 1.
                    _piecePrimitives[i] = new PrimitiveRect(device, _piecePositions[i]);
                    GameBoardBackgroundWidget.AdjustSquareTexture(_piecePrimitives[i], boardTexture, i, 0);
                }
                // Light and dark squares alternate like one rank of the board: indices 0 and 2 are
                // light, and 1 and 3 are dark.
                _piecePrimitives[i].Fill(device, boardTexture,
                    i == 1 || i == 3 ? App.Preferences.DarkSquareColor : App.Preferences.LightSquareColor);

                // Draw a piece
                App.Resources.GetPieceImage(Player, _pieces[i]).Draw(SpriteBatch, _piecePositions[i]);
            }

            // Finish drawing
            SpriteBatch.End();
            base.Draw(device);
        }

        /// <summary>
        /// Sends the desired move.
        /// </summary>
        protected void sendMove()
        {
            // Called only after a release over a square, so _indexSelected is between 0 and 3.
            Move.Promotion = _pieces[_indexSelected];
            // The move text gains "=" and the chosen piece's character, in algebraic promotion
            // form.
            MoveText += "=" + Chess.PieceToChar(Move.Promotion);
            // The move is recorded locally as a premove, using the game screen's elapsed local
            // clock, before it is sent to the server.
            GameScreen.Viewing.AddPremove(Move, MoveText, GameScreen.ElapsedLocalClock);
            GameScreen.App.Server.CommandSendMove(Move);
            // This brings the game screen's view up to the newest position, which includes the
            // premove.
            GameScreen.IncrementalMove(IncrementalMoveAction.AdvanceToCurrent);
            GameScreen.PlayMoveSound();
        }

        /// <summary>
        /// Event handler called when the layout changes for any reason.
        /// </summary>
        protected void onChangedLayout()
        {
            // Draw rebuilds these from the current Position on its next call. The piece squares
            // are rebuilt through Layout instead.
            _titlePrimitive = null;
            _bodyPrimitive = null;
        }
    }
}

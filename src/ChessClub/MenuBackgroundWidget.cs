/*
 * Plays a fixed list of moves as an animated board behind the main menu. Each occupied square gets
 * its own MenuPieceWidget, added to the screen through queued actions and tracked in a
 * file-by-rank grid. Update runs a timer: when the timer is zero the board is rebuilt from a new
 * ChessBoard, and after that the next move is parsed from the move text and animated about once a
 * second. When the text runs out, the timer goes back to zero and the game starts over. Layout
 * changes move every piece onto its square for the new screen size.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

using TaldaZa.Animation;

namespace ChessClub
{
	/// <summary>
	/// This widget simulates a game of chess when the user is on the main menu.
	/// </summary>
	public class MenuBackgroundWidget :
		Widget
	{
		#region Member Variables

		public ChessClub App;

		public Resources Resources;
		public Preferences Preferences;

		protected ChessBoard _board;

		/// <summary>
		/// Indexed [file, rank] like ChessBoard.Squares; null marks an empty square.
		/// </summary>
		protected MenuPieceWidget[,] _pieces = new MenuPieceWidget[8,8];

		/// <summary>
		/// Zero means the board must be rebuilt before the next move is made.
		/// </summary>
		protected TimeSpan _timeNextMove = TimeSpan.Zero;
		protected int _ichNextMove;

		/// <summary>
		/// Each move is four characters, source file and rank then target file and rank, separated
		/// by spaces and line breaks; castling is written as the king move followed by the rook
		/// move.
		/// </summary>
		private const string SpasskyFischer =
			"e2e4 g8f6\r\n" +
			           "               e4e5 f6d5\r\n" +
			           "               d2d4 d7d6\r\n" +
			           "               g1f3 g7g6\r\n" +
			           "               f1c4 d5b6\r\n" +
			           "               c4b3 f8g7\r\n" +
			           "               b1d2 e8g8 h8f8\r\n" +
			           "               h2h3 a7a5\r\n" +
			           "               a2a4 d6e5\r\n" +
			           "               d4e5 b8a6\r\n" +
			           "               e1g1 h1f1 a6c5\r\n" +
			           "               d1e2 d8e8\r\n" +
			           "               d2e4 b6a4\r\n" +
			           "               b3a4 c5a4\r\n" +
			           "               f1e1 a4b6\r\n" +
			           "               c1d2 a5a4\r\n" +
			           "               d2g5 h7h6\r\n" +
			           "               g5h4 c8f5\r\n" +
			           "               g2g4 f5e6\r\n" +
			           "               f3d4 e6c4\r\n" +
			           "               e2d2 e8d7\r\n" +
			           "               a1d1 f8d8\r\n" +
			           "               f2f4 c4d5\r\n" +
			           "               e4c5 d7c8\r\n" +
			           "               d2c3 e7e6\r\n" +
			           "               g1h2 b6d7\r\n" +
			           "               c5d3 c7c5\r\n" +
			           "               d4b5 c8c6\r\n" +
			           "               b5d6 c6d6\r\n" +
			           "               e5d6 g7c3\r\n" +
			           "               b2c3 f7f6\r\n" +
			           "               g4g5 h6g5\r\n" +
			           "               f4g5 f6f5\r\n" +
			           "               h4g3 g8f7\r\n" +
			           "               d3e5 d7e5\r\n" +
			           "               g3e5 b7b5\r\n" +
			           "               e1f1 d8h8\r\n" +
			           "               e5f6 a4a3\r\n" +
			           "               f1f4 a3a2\r\n" +
			           "               c3c4 d5c4\r\n" +
			           "               d6d7 c4d5\r\n" +
			           "               h2g3 a8a3\r\n" +
			           "               c2c3 h8a8\r\n" +
			           "               f4h4 e6e5\r\n" +
			           "               h4h7 f7e6\r\n" +
			           "               h7e7 e6d6\r\n" +
			           "               e7e5 a3c3\r\n" +
			           "               g3f2 c3c2\r\n" +
			           "               f2e1 d6d7\r\n" +
			           "               e5d5 d7c6\r\n" +
			           "               d5d6 c6b7\r\n" +
			           "               d6d7 b7a6";

		#endregion

		#region Public Methods

		public MenuBackgroundWidget(ChessClub app, Screen screen, int depth, Resources resources, Preferences preferences)
			: base(screen, depth)
		{
			this.App = app;
			this.Resources = resources;
			this.Preferences = preferences;

			// Keeps the piece positions in step with the screen layout.
			screen.ScreenManager.OnChangedLayout += onChangedLayout;
		}

		public override void Update(GraphicsDevice device, GameTime gameTime)
		{
			if (_timeNextMove == TimeSpan.Zero)
			{
				reset();
				// Clear, called by reset, sets _ichNextMove to 0, so the first move is due at
				// once.
				if (_ichNextMove == 0)
				{
					_timeNextMove = gameTime.TotalGameTime;
				}
				else
				{
					_timeNextMove = pickNextMoveTime();
				}
			}

			// At most one move is made per Update; a null move means the text is finished or
			// unreadable, and zeroing the timer restarts the game on the next Update.
			if (gameTime.TotalGameTime > _timeNextMove)
			{
				ChessMove move = findNextMove();
				if (move == null)
				{
					_timeNextMove = TimeSpan.Zero;
				}
				else
				{
					queueMove(move);
					_timeNextMove = pickNextMoveTime();
				}
			}
		}

		public override void Draw(GraphicsDevice device)
		{
			// Only the background color is drawn here; the pieces are separate widgets on the
			// screen.
			device.Clear(Preferences.MenuBackgroundColor);
		}

		/// <summary>
		/// Removes every piece widget and rewinds the move text and timer, so the next Update
		/// rebuilds the board.
		/// </summary>
		public void Clear()
		{
			_timeNextMove = TimeSpan.Zero;
			_ichNextMove = 0;

			for (int iRank = 0;iRank < 8;iRank++)
			{
				for (int iFile = 0;iFile < 8;iFile++)
				{
					if (_pieces[iFile, iRank] != null)
					{
						QueueAction(new RemoveWidgetAction(Screen.ScreenManager.Now, _pieces[iFile, iRank]));
						_pieces[iFile, iRank] = null;
					}
				}
			}
		}

		public Rectangle GetSquareRectangle(int File, int Rank)
		{
			// Half the smaller screen dimension per square makes the board four times that
			// dimension, centered and mostly off screen; on a 480 by 800 screen the squares are
			// 240, boardLeft is -720, boardBottom is 1360, and file 0, rank 0 lands at (-720,
			// 1120).
			int squareSize = Math.Min(Configuration.ScreenWidth, Configuration.ScreenHeight) / 2;

			int height = squareSize;

			int boardWidth = squareSize * 8;
			int boardHeight = height * 8;

			int boardLeft = Configuration.ScreenWidth / 2 - boardWidth / 2;
			int boardBottom = Configuration.ScreenHeight / 2 + boardHeight / 2;

			// Rank 0 is the bottom row, so higher ranks move up the screen.
			return new Rectangle(boardLeft + File * squareSize, boardBottom - Rank * height - height, squareSize, height);
		}

		#endregion

		#region Implementation: Member Functions

		protected void reset()
		{
			Clear();

			ChessBoard board = new ChessBoard();
			for (int iRank = 0;iRank < 8;iRank++)
			{
				for (int iFile = 0;iFile < 8;iFile++)
				{
					if (board.Squares[iFile, iRank].Piece != ChessPieceType.None)
					{
						_pieces[iFile, iRank] = new MenuPieceWidget(App, this, this.Depth - 1, board.Squares[iFile, iRank].Piece, board.Squares[iFile, iRank].Player);
						_pieces[iFile, iRank].Position = GetSquareRectangle(iFile, iRank);
						QueueAction(new AddWidgetAction(Screen.ScreenManager.Now, _pieces[iFile, iRank]));
					}
				}
			}
		}

		protected ChessMove findNextMove()
		{
			ChessMove move;

			try
			{
				if (_ichNextMove == SpasskyFischer.Length)
				{
					return null;
				}

				// Skips separators before the next move; the text has no trailing separator, so
				// after the last move _ichNextMove equals its Length.
				while (SpasskyFischer[_ichNextMove] == ' ' || SpasskyFischer[_ichNextMove] == '\r' || SpasskyFischer[_ichNextMove] == '\n')
				{
					_ichNextMove++;
				}

				move = new ChessMove();
				move.x1 = Chess.CharToFile(SpasskyFischer[_ichNextMove++]);
				move.y1 = Chess.CharToRank(SpasskyFischer[_ichNextMove++]);
				move.x2 = Chess.CharToFile(SpasskyFischer[_ichNextMove++]);
				move.y2 = Chess.CharToRank(SpasskyFischer[_ichNextMove++]);

				return move;
			}
			catch (Exception)
			{
				// Any parse or index failure is treated like the end of the game.
				return null;
			}
		}

		protected void queueMove(ChessMove move)
		{
			// No legality check is made: whatever widget sits on the source square moves, and any
			// widget on the target square is captured.
			MenuPieceWidget moving = _pieces[move.x1, move.y1];
			MenuPieceWidget captured = _pieces[move.x2, move.y2];

			if (moving != null)
			{
				AnimationUtils.QueueParabolicMoveAction(moving, GetSquareRectangle(move.x2, move.y2), FrameTime(1), TimeSpan.FromTicks(TimeSpan.TicksPerSecond));
			}

			if (captured != null)
			{
				// The captured piece is removed half a second in, midway through the one-second
				// move.
				QueueAction(new RemoveWidgetAction(TimeSpan.FromTicks(Screen.ScreenManager.Now.Ticks + TimeSpan.TicksPerSecond / 2), captured));
			}

			// The grid is updated at once, before the animation plays, so the next parsed move
			// finds the pieces on their new squares.
			_pieces[move.x2, move.y2] = moving;
			_pieces[move.x1, move.y1] = null;
		}

		protected TimeSpan pickNextMoveTime()
		{
			return TimeSpan.FromTicks(Screen.ScreenManager.Now.Ticks + TimeSpan.TicksPerSecond);
		}

		protected void onChangedLayout()
		{
			for (int iFile = 0;iFile < 8;iFile++)
			{
				for (int iRank = 0;iRank < 8;iRank++)
				{
					if (_pieces[iFile, iRank] != null)
					{
						// Pending actions on a piece are applied before it is placed on the square
						// rectangle for the new layout.
						Screen.ScreenManager.ApplyAllActions(_pieces[iFile, iRank]);
						_pieces[iFile, iRank].Position = GetSquareRectangle(iFile, iRank);
					}
				}
			}
		}

		#endregion
	}
}

using System.Text;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ChessClub
{
	/// <summary>
	/// Encapsulate the rules of chess.
	/// </summary>
	public class ChessRules
	{
		// The initial board for computing the moves for a given player.
		public ChessBoard InitialBoard;

		// Who we're computing legal moves for.
		public ChessPlayer PlayerToMove;

		// Are we testing for check?  And if so from what perspective?
		public TestForCheck TestForCheck;

		// Computed legal moves for the given player.
		public List<ChessMove> LegalMoves;

		/// <summary>
		/// Determines if a player is in check on the given board.
		/// </summary>
		/// <returns><c>true</c> if this instance is player in check the specified board player; otherwise, <c>false</c>.</returns>
		/// <param name="board">Board.</param>
		/// <param name="player">Player.</param>
		public static bool IsPlayerInCheck(ChessBoard board, ChessPlayer player)
		{
			// Find the opposing player, and then find all of his moves.
			ChessPlayer otherPlayer = Chess.OtherPlayer(player);

			// Find the player's king piece.  Assume that they don't have a king if
			// it wasn't found (we have lots of error checks to make sure that they
			// are in check before calling this routine).
			ChessSquare? kingSquare = board.FindSinglePiece(ChessPieceType.King, player);
			if (kingSquare.HasValue)
			{
				// Compute all the other player's moves.
				ChessRules otherRules = new ChessRules(board, otherPlayer, TestForCheck.No);
				// The opponent's moves are built with TestForCheck.No; with Yes, each candidate
				// would call back into this method without end. Pawn diagonals are generated only
				// onto occupied squares, so this detects attacks on an occupied king square, not
				// on empty squares.
				foreach (ChessMove move in otherRules.LegalMoves)
				{
					// See if this move will capture the player's king.  If so the player
					// is in check.
					if ((move.x2 == kingSquare.Value.ix) && (move.y2 == kingSquare.Value.iy))
					{
						return true;
					}
				}
			}

			// Not in check.
			return false;
		}

		/// <summary>
		/// Determines if a specified move is legal on the given board.
		/// </summary>
		/// <returns><c>true</c> if this instance is move legal the specified board move; otherwise, <c>false</c>.</returns>
		/// <param name="board">Board.</param>
		/// <param name="move">Move.</param>
		public static bool IsMoveLegal(ChessBoard board, ChessMove move)
		{
			// See what moves we can do for the player that has the piece in this spot.
			if (board.Squares[move.x1, move.y1].IsEmpty) return false;
			// The side comes from the piece on the source square, so whose turn it is is not
			// checked here.
			ChessRules rules = new ChessRules(board,
				board.Squares[move.x1, move.y1].Player, TestForCheck.Yes);

			// See if this exact move is one of the legal moves.
			foreach (ChessMove ruleMove in rules.LegalMoves)
			{
				if (move == ruleMove) return true;
			}

			// Not found.
			return false;
		}

		/// <summary>
		/// Determines if a specified move is legal on the given board and
		/// produces a short SAN text describing that move if it is.
		/// </summary>
		/// <returns>The move text, or <c>null</c> if the move is not legal.</returns>
		/// <param name="board">Board.</param>
		/// <param name="move">Move.</param>
		public static string GetMoveText(ChessBoard board, ChessMove move)
		{
			// See what moves we can do for the player that has the piece in this spot.
			if (board.Squares[move.x1, move.y1].IsEmpty) return null;
			ChessRules rules = new ChessRules(board,
				board.Squares[move.x1, move.y1].Player, TestForCheck.Yes);

			// See if this exact move is one of the legal moves.
			foreach (ChessMove ruleMove in rules.LegalMoves)
			{
				if (move == ruleMove)
				{
					// If this is a drop then the legal move has the drop indication
					// so we can just return the move notation here.
					if (!move.Drop.IsEmpty)
					{
						return move.ToString();
					}

					// Find the piece we're dealing with.	
					ChessPiece fromPiece = board.Squares[move.x1, move.y1];
					// A king that moves two squares castles.
					if (fromPiece.Piece == ChessPieceType.King && System.Math.Abs(move.x2 - move.x1) == 2)
					{
						// A king moving two files is castling: toward file 7 gives O-O, toward
						// file 0 gives O-O-O.
						return move.x2 > move.x1 ? "O-O" : "O-O-O";
					}
					StringBuilder outString = new StringBuilder();

					// Start with piece name.  Pawns are omitted, but we need
					// to add a file name if this is a capture.
					if (fromPiece.Piece == ChessPieceType.Pawn)
					{
						// A pawn that changes file is capturing, so its origin file leads. This
						// also covers en passant, where the target square is empty.
						if (move.x1 != move.x2)
						{
							outString.Append(Chess.FileToChar(move.x1));
						}
					}
					else
					{
						outString.Append(Chess.PieceToChar(fromPiece.Piece));
					}

					// See if we have an ambiguous move.
					ChessMove otherMove;
					// If another legal move takes the same piece type to the same square, the
					// origin file is added, or the rank when both pieces share a file. No check or
					// mate suffix is ever added.
					if (fromPiece.Piece != ChessPieceType.Pawn && (otherMove = rules.FindAmbiguousMove(move,
						fromPiece.Piece, move.x2, move.y2)) != null)
					{
						// Either append the "from" file or rank
						if (otherMove.x1 != move.x1)
						{
							outString.Append(Chess.FileToChar(move.x1));
						}
						else
						{
							outString.Append(Chess.RankToChar(move.y1));
						}
					}

					// Add a capture 'x' if there's a piece there now, or if a pawn takes en passant.
					if (!board.Squares[move.x2, move.y2].IsEmpty || (fromPiece.Piece == ChessPieceType.Pawn && move.x1 != move.x2)) outString.Append("x");

					// Now the target file.
					outString.Append(Chess.FileToChar(move.x2));
					outString.Append(Chess.RankToChar(move.y2));

					// Add in a promotion indication if one is present.
					if (move.Promotion != ChessPieceType.None)
					{
						outString.Append('=');
						outString.Append(Chess.PieceToChar(move.Promotion));
					}

					// Return the produced output.
					return outString.ToString();
				}
			}

			// Not found.
			return null;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ChessClub.ChessRules"/> class.
		/// </summary>
		/// <param name='board'>
		/// Board.
		/// </param>
		/// <param name='playerToMove'>
		/// Player to move.
		/// </param>
		/// <param name='testForCheck'>
		/// Test for check.
		/// </param>
		public ChessRules(ChessBoard board, ChessPlayer playerToMove,
			TestForCheck testForCheck)
		{
			// Remember what we're given.
			InitialBoard = board;
			PlayerToMove = playerToMove;
			TestForCheck = testForCheck;
			// x is the file and y the rank, both 0 to 7; White starts on rank 0 and moves toward
			// higher y. A queen gets bishop plus rook moves, and a distance of 7 lets a slider
			// cross the whole board.
			LegalMoves = new List<ChessMove>();

			// Compute all the possible legal moves.
			for (int y = 0; y < 8; y++)
			{
				for (int x = 0; x < 8; x++)
				{
					if (InitialBoard.Squares[x, y].Player == PlayerToMove)
					{
						switch (InitialBoard.Squares[x, y].Piece)
						{
						case ChessPieceType.Pawn:
						{
							moveLikePawn(x, y);
							break;
						}

						case ChessPieceType.Knight:
						{
							moveLikeKnight(x, y);
							break;
						}

						case ChessPieceType.Bishop:
						{
							moveLikeBishop(x, y, 7);
							break;
						}

						case ChessPieceType.Rook:
						{
							moveLikeRook(x, y, 7);
							break;
						}

						case ChessPieceType.Queen:
						{
							moveLikeBishop(x, y, 7);
							moveLikeRook(x, y, 7);
							break;
						}

						case ChessPieceType.King:
						{
							moveLikeKing(x, y);
							break;
						}
						}
					}
				}
			}
		}

		/// <summary>
		/// Find an ambiguous move in our move list.  This is any move that's NOT the first parameter,
		/// that moves a piece there.
		/// </summary>
		/// <returns>the ambiguous move</returns>
		/// <param name="orig">Orig.</param>
		public ChessMove FindAmbiguousMove(ChessMove orig,
			ChessPieceType piece, int x2, int y2)
		{
			// Matches on the piece type found at each move's source square on InitialBoard.
			foreach (ChessMove move in LegalMoves)
			{
				if ( (move != orig) &&
					 (InitialBoard.Squares[move.x1, move.y1].Piece == piece) &&
					 (move.x2 == x2) &&
					 (move.y2 == y2))
				{
					return move;
				}
			}

			// Not found.
			return null;
		}

		// Look at a possible move that's being added to the legal move list.  Don't add
		// it if we're testing checks and it puts us in check, but otherwise save it.
		protected void addMoveIfNotInCheck(int x1, int y1, int x2, int y2)
		{
			// Off-board targets and squares held by the mover are rejected here, so generators may
			// pass raw offsets, as the knight does.
			if ((x2 >= 0) && (x2 < 8) && (y2 >= 0) && (y2 < 8) &&
				(InitialBoard.Squares[x2, y2].Player != PlayerToMove))
			{
				// Make the move.
				ChessMove move = new ChessMove();
				move.x1 = x1;
				move.y1 = y1;
				move.x2 = x2;
				move.y2 = y2;

				// If we're testing for check, see how the board is left after the move.
				// If it leaves us in check it's not a legal move.
				if (TestForCheck == TestForCheck.Yes)
				{
					// Make a copy of the board and apply the move to it.
					ChessBoard testBoard = new ChessBoard(InitialBoard);
					// A copy is used so InitialBoard stays intact for the moves still to be
					// generated. Each candidate costs a full opponent move list.
					testBoard.ApplyMove(move, PlayerToMove);

					// See if we're still in check.  If so throw this move away.
					if (IsPlayerInCheck(testBoard, PlayerToMove))
					{
						return;
					}
				}

				// Save the move.
				LegalMoves.Add(move);
			}
		}

		// Show all possible moves a pawn can make.
		protected void moveLikePawn(int ix, int iy)
		{
			// Move the pawn if there's no piece in the way, include a two-square
			// move if the pawn hasn't already moved.
			int deltay = (PlayerToMove == ChessPlayer.White) ? 1 : -1;
			// A pawn on the far rank has no moves, and this check keeps the indexes below on the
			// board.
			if ((iy+deltay >= 0) && (iy+deltay <= 7))
			{
				if (InitialBoard.Squares[ix, iy+deltay].IsEmpty)
				{
					addMoveIfNotInCheck(ix, iy, ix, iy+deltay);
					// The double step needs the square in front, tested above, and the target to
					// be empty, and starts only from rank 1 for White or 6 for Black.
					if ((PlayerToMove == ChessPlayer.White) &&
						(iy == 1) && InitialBoard.Squares[ix, 3].IsEmpty)
					{
						addMoveIfNotInCheck(ix, iy, ix, 3);
					}
					if ((PlayerToMove == ChessPlayer.Black) &&
						(iy == 6) && InitialBoard.Squares[ix, 4].IsEmpty)
					{
						addMoveIfNotInCheck(ix, iy, ix, 4);
					}
				}

				// Capture a target.
				ChessPlayer otherPlayer = Chess.OtherPlayer(PlayerToMove);
				if ((ix > 0) && (InitialBoard.Squares[ix-1, iy+deltay].Player == otherPlayer))
				{
					addMoveIfNotInCheck(ix, iy, ix-1, iy+deltay);
				}
				if ((ix < 7) && (InitialBoard.Squares[ix+1, iy+deltay].Player == otherPlayer))
				{
					addMoveIfNotInCheck(ix, iy, ix+1, iy+deltay);
				}

				// Capture en-passant if possible.
				if (InitialBoard.EnPassantFile != -1)
				{
					// EnPassantFile of -1 means none. The pawn must stand on an adjacent file on
					// rank 4 for White or 3 for Black, and lands behind the passed pawn: a White
					// pawn at (4,4) with file 3 goes to (3,5).
					if ((ix+1 == InitialBoard.EnPassantFile) || (ix-1 == InitialBoard.EnPassantFile))
					{
						if (((PlayerToMove == ChessPlayer.White) && (iy == 4)) ||
							((PlayerToMove == ChessPlayer.Black) && (iy == 3)))
						{
							addMoveIfNotInCheck(ix, iy, InitialBoard.EnPassantFile, iy+deltay);
						}
					}
				}
			}
		}

		// Show all possible moves a knight can make.
		protected void moveLikeKnight(int ix, int iy)
		{
			addMoveIfNotInCheck(ix, iy, ix+2, iy-1);
			addMoveIfNotInCheck(ix, iy, ix+2, iy+1);
			addMoveIfNotInCheck(ix, iy, ix-2, iy-1);
			addMoveIfNotInCheck(ix, iy, ix-2, iy+1);
			addMoveIfNotInCheck(ix, iy, ix+1, iy-2);
			addMoveIfNotInCheck(ix, iy, ix+1, iy+2);
			addMoveIfNotInCheck(ix, iy, ix-1, iy-2);
			addMoveIfNotInCheck(ix, iy, ix-1, iy+2);
		}

		// Move along the diagonal as far as we can.
		protected void moveLikeBishop(int ix, int iy, int dist)
		{
			int testx = ix;
			int testy = iy;
			for (int d = 1; d <= dist; d++)
			{
				testx--;
				testy--;
				if (testx < 0) break;
				if (testy < 0) break;
				// A ray stops before its own piece and right after the first occupied square,
				// which is a capture. dist caps the ray length, and the king uses 1.
				if (InitialBoard.Squares[testx, testy].Player == PlayerToMove) break;
				addMoveIfNotInCheck(ix, iy, testx, testy);
				if (!InitialBoard.Squares[testx, testy].IsEmpty) break;
			}

			testx = ix;
			testy = iy;
			for (int d = 1; d <= dist; d++)
			{
				testx++;
				testy--;
				if (testx >= 8) break;
				if (testy < 0) break;
				if (InitialBoard.Squares[testx, testy].Player == PlayerToMove) break;
				addMoveIfNotInCheck(ix, iy, testx, testy);
				if (!InitialBoard.Squares[testx, testy].IsEmpty) break;
			}

			testx = ix;
			testy = iy;
			for (int d = 1; d <= dist; d++)
			{
				testx++;
				testy++;
				if (testx >= 8) break;
				if (testy >= 8) break;
				if (InitialBoard.Squares[testx, testy].Player == PlayerToMove) break;
				addMoveIfNotInCheck(ix, iy, testx, testy);
				if (!InitialBoard.Squares[testx, testy].IsEmpty) break;
			}

			testx = ix;
			testy = iy;
			for (int d = 1; d <= dist; d++)
			{
				testx--;
				testy++;
				if (testx < 0) break;
				if (testy >= 8) break;
				if (InitialBoard.Squares[testx, testy].Player == PlayerToMove) break;
				addMoveIfNotInCheck(ix, iy, testx, testy);
				if (!InitialBoard.Squares[testx, testy].IsEmpty) break;
			}
		}

		// Move like a rook (vert and horiz).
		protected void moveLikeRook(int ix, int iy, int dist)
		{
			int testx = ix;
			int testy = iy;
			for (int d = 1; d <= dist; d++)
			{
				testx--;
				if (testx < 0) break;
				if (InitialBoard.Squares[testx, testy].Player == PlayerToMove) break;
				addMoveIfNotInCheck(ix, iy, testx, testy);
				if (!InitialBoard.Squares[testx, testy].IsEmpty) break;
			}

			testx = ix;
			testy = iy;
			for (int d = 1; d <= dist; d++)
			{
				testx++;
				if (testx >= 8) break;
				if (InitialBoard.Squares[testx, testy].Player == PlayerToMove) break;
				addMoveIfNotInCheck(ix, iy, testx, testy);
				if (!InitialBoard.Squares[testx, testy].IsEmpty) break;
			}

			testx = ix;
			testy = iy;
			for (int d = 1; d <= dist; d++)
			{
				testy--;
				if (testy < 0) break;
				if (InitialBoard.Squares[testx, testy].Player == PlayerToMove) break;
				addMoveIfNotInCheck(ix, iy, testx, testy);
				if (!InitialBoard.Squares[testx, testy].IsEmpty) break;
			}

			testx = ix;
			testy = iy;
			for (int d = 1; d <= dist; d++)
			{
				testy++;
				if (testy >= 8) break;
				if (InitialBoard.Squares[testx, testy].Player == PlayerToMove) break;
				addMoveIfNotInCheck(ix, iy, testx, testy);
				if (!InitialBoard.Squares[testx, testy].IsEmpty) break;
			}
		}

		// King's moves.  Like rook or bishop, but one square.  Plus castling.
		protected void moveLikeKing(int ix, int iy)
		{
			// These one-step moves must be generated before castling, because the castling test
			// looks in LegalMoves for the step next to the king to know the crossed square is not
			// attacked.
			moveLikeRook(ix, iy, 1);
			moveLikeBishop(ix, iy, 1);

			// Can we castle short?  If so we'll consider it a king's move.
			if ((ix == 4) && (iy == ((PlayerToMove == ChessPlayer.White) ? 0 : 7)))
			{
				// Never moved the king, castling short still possible.
				if ( ((PlayerToMove == ChessPlayer.White) && InitialBoard.WhiteCanCastleShort) ||
					 ((PlayerToMove == ChessPlayer.Black) && InitialBoard.BlackCanCastleShort))
				{
					// Squares between the king and the short rook must be empty, and the king may
					// not castle out of check or through an attacked square.
					if ((InitialBoard.Squares[7, iy].Player == PlayerToMove) &&
						(InitialBoard.Squares[7, iy].Piece == ChessPieceType.Rook) &&
						InitialBoard.Squares[5, iy].IsEmpty &&
						InitialBoard.Squares[6, iy].IsEmpty &&
						(TestForCheck == TestForCheck.No || (!IsPlayerInCheck(InitialBoard, PlayerToMove) &&
						LegalMoves.Exists(m => m.x1 == ix && m.y1 == iy && m.x2 == ix+1 && m.y2 == iy))))
					{
						// The landing square is tested by addMoveIfNotInCheck. With
						// TestForCheck.No the check and crossed-square tests are skipped; castling
						// never captures, so attack scans are unaffected.
						addMoveIfNotInCheck(ix, iy, ix+2, iy);
					}
				}

				// Never moved the king, castling long still possible.
				if ( ((PlayerToMove == ChessPlayer.White) && InitialBoard.WhiteCanCastleLong) ||
					 ((PlayerToMove == ChessPlayer.Black) && InitialBoard.BlackCanCastleLong))
				{
					// Squares between the king and the long rook must be empty, and the king may
					// not castle out of check or through an attacked square.
					if ((InitialBoard.Squares[0, iy].Player == PlayerToMove) &&
						(InitialBoard.Squares[0, iy].Piece == ChessPieceType.Rook) &&
						InitialBoard.Squares[3, iy].IsEmpty &&
						InitialBoard.Squares[2, iy].IsEmpty &&
						InitialBoard.Squares[1, iy].IsEmpty &&
						(TestForCheck == TestForCheck.No || (!IsPlayerInCheck(InitialBoard, PlayerToMove) &&
						LegalMoves.Exists(m => m.x1 == ix && m.y1 == iy && m.x2 == ix-1 && m.y2 == iy))))
					{
						// On the long side only file 3 is tested for attack; file 1 must be empty
						// but may be attacked.
						addMoveIfNotInCheck(ix, iy, ix-2, iy);
					}
				}
			}
		}
	}
}

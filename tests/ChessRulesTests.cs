using Xunit;

namespace ChessClub.Tests
{
	/// <summary>
	/// ChessRules on positions where the player drags a king or a pawn: which moves are legal, and their text.
	/// </summary>
	public class ChessRulesTests
	{
		// -- "Ke1 Rh1 ke8": upper case for White's pieces, lower case for Black's; every other square empty
		static ChessBoard position(string pieces)
		{
			// Every square must hold a piece object, an empty one where nothing stands, before the
			// listed pieces go on.
			var board = new ChessBoard();
			for (int x = 0; x < 8; x++)
				for (int y = 0; y < 8; y++)
					board.Squares[x, y] = new ChessPiece();
			// The file letter gives x and the rank digit gives y, both from 0: "Rh1" lands on [7,
			// 0].
			foreach (var piece in pieces.Split(' '))
				board.Squares[piece[1] - 'a', piece[2] - '1'] = new ChessPiece { Piece = Chess.CharToPiece(char.ToUpper(piece[0])),
					Player = char.IsUpper(piece[0]) ? ChessPlayer.White : ChessPlayer.Black };
			return board;
		}

		static string text(string pieces, string move)
		{
			return ChessRules.GetMoveText(position(pieces), new ChessMove { x1 = move[0] - 'a', y1 = move[1] - '1', x2 = move[2] - 'a', y2 = move[3] - '1' });
		}

		[Fact]
		public void CastlingNeedsAKingOutOfCheckAndASafePathAndPawnCapturesNameTheirFileOnce()
		{
			Assert.Equal("O-O", text("Ke1 Rh1 Ra1 ke8 ra8", "e1g1"));
			// The rook on b8 attacks b1, a square the king does not cross, so queenside castling
			// stays legal.
			Assert.Equal("O-O-O", text("Ke1 Rh1 Ra1 ke8 rb8", "e1c1"));
			// e7 gives check, and f7 and d7 attack a square the king passes through.
			Assert.Null(text("Ke1 Rh1 Ra1 ke8 re7", "e1g1"));
			Assert.Null(text("Ke1 Rh1 Ra1 ke8 rf7", "e1g1"));
			Assert.Null(text("Ke1 Rh1 Ra1 ke8 rd7", "e1c1"));

			// Both white pawns can take on d5, so the capturing pawn's file must be named.
			Assert.Equal("cxd5", text("Ke1 Pc4 Pe4 pd5 ke8", "c4d5"));
			Assert.Equal("Nbd2", text("Ke1 Nb1 Nf3 ke8", "b1d2"));
		}
	}
}

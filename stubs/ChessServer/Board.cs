using System;
using System.Collections.Generic;
using System.Text;

namespace ChessServer
{
	// Stand-in: the chess rules of the stand-in chess server (a small move generator; the client's rules need its other files).

	/// <summary>
	/// A move from one square to another (squares are rank * 8 + file, a1 = 0), with the piece a pawn becomes.
	/// </summary>
	public class Move
	{
		public int From;
		public int To;
		public char Promotion;

		public Move(int from, int to, char promotion)
		{
			From = from;
			To = to;
			Promotion = promotion;
		}

		public bool Same(Move other)
		{
			return other != null && From == other.From && To == other.To && Promotion == other.Promotion;
		}

		public static string Square(int sq)
		{
			return "" + (char)('a' + sq % 8) + (char)('1' + sq / 8);
		}

		public override string ToString()
		{
			return Square(From) + Square(To) + (Promotion != '\0' ? "=" + char.ToUpper(Promotion) : "");
		}
	}

	/// <summary>
	/// A position: pieces as letters (white upper case, '.' empty), side to move, castling, en passant file, move number.
	/// </summary>
	public class Board
	{
		public char[] Squares = new char[64];
		public bool WhiteToMove = true;
		public bool WhiteShort, WhiteLong, BlackShort, BlackLong;
		public int EnPassantFile = -1;
		public int MoveNumber = 1;
		public int Reversible;

		public const string StartFen = "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";

		static readonly int[] KnightSteps = { 6, 10, 15, 17, -6, -10, -15, -17 };
		static readonly int[][] Rays = { new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, 1 }, new[] { 0, -1 }, new[] { 1, 1 }, new[] { 1, -1 }, new[] { -1, 1 }, new[] { -1, -1 } };

		public static Board FromFen(string fen)
		{
			Board board = new Board();
			string[] parts = fen.Trim().Split(' ');
			int rank = 7, file = 0;
			for (int i = 0; i < 64; i++)
				board.Squares[i] = '.';
			foreach (char ch in parts[0])
			{
				if (ch == '/') { rank--; file = 0; }
				else if (char.IsDigit(ch)) file += ch - '0';
				else board.Squares[rank * 8 + file++] = ch;
			}
			board.WhiteToMove = parts.Length < 2 || parts[1] == "w";
			string castle = parts.Length > 2 ? parts[2] : "-";
			board.WhiteShort = castle.Contains("K");
			board.WhiteLong = castle.Contains("Q");
			board.BlackShort = castle.Contains("k");
			board.BlackLong = castle.Contains("q");
			board.EnPassantFile = parts.Length > 3 && parts[3] != "-" ? parts[3][0] - 'a' : -1;
			board.MoveNumber = parts.Length > 5 ? int.Parse(parts[5]) : 1;
			return board;
		}

		public Board Clone()
		{
			Board board = (Board)MemberwiseClone();
			board.Squares = (char[])Squares.Clone();
			return board;
		}

		public static bool IsWhite(char piece)
		{
			return char.IsUpper(piece);
		}

		bool own(int sq, bool white)
		{
			return Squares[sq] != '.' && IsWhite(Squares[sq]) == white;
		}

		public bool Attacked(int sq, bool byWhite)
		{
			int f = sq % 8, r = sq / 8;
			int pawnRank = r + (byWhite ? -1 : 1);
			if (pawnRank >= 0 && pawnRank < 8)
				for (int df = -1; df <= 1; df += 2)
					if (f + df >= 0 && f + df < 8 && Squares[pawnRank * 8 + f + df] == (byWhite ? 'P' : 'p'))
						return true;
			foreach (int step in KnightSteps)
			{
				int to = sq + step;
				if (to >= 0 && to < 64 && Math.Abs(to % 8 - f) <= 2 && Squares[to] == (byWhite ? 'N' : 'n'))
					return true;
			}
			for (int d = 0; d < 8; d++)
			{
				for (int x = f + Rays[d][0], y = r + Rays[d][1], n = 1; x >= 0 && x < 8 && y >= 0 && y < 8; x += Rays[d][0], y += Rays[d][1], n++)
				{
					char piece = Squares[y * 8 + x];
					if (piece == '.')
						continue;
					if (IsWhite(piece) == byWhite)
					{
						char p = char.ToUpper(piece);
						if (p == 'Q' || (p == 'R' && d < 4) || (p == 'B' && d >= 4) || (p == 'K' && n == 1))
							return true;
					}
					break;
				}
			}
			return false;
		}

		public bool InCheck(bool white)
		{
			int king = Array.IndexOf(Squares, white ? 'K' : 'k');
			return king >= 0 && Attacked(king, !white);
		}

		public List<Move> LegalMoves()
		{
			List<Move> moves = new List<Move>();
			foreach (Move move in pseudoMoves())
				if (!Apply(move).InCheck(WhiteToMove))
					moves.Add(move);
			return moves;
		}

		List<Move> pseudoMoves()
		{
			List<Move> moves = new List<Move>();
			bool white = WhiteToMove;
			for (int sq = 0; sq < 64; sq++)
			{
				if (!own(sq, white))
					continue;
				char p = char.ToUpper(Squares[sq]);
				int f = sq % 8, r = sq / 8;
				if (p == 'P')
				{
					int dir = white ? 1 : -1, last = white ? 7 : 0;
					int one = sq + dir * 8;
					if (Squares[one] == '.')
					{
						addPawn(moves, sq, one, last);
						if (r == (white ? 1 : 6) && Squares[one + dir * 8] == '.')
							moves.Add(new Move(sq, one + dir * 8, '\0'));
					}
					for (int df = -1; df <= 1; df += 2)
					{
						if (f + df < 0 || f + df > 7)
							continue;
						int to = one + df;
						if ((Squares[to] != '.' && !own(to, white)) || (f + df == EnPassantFile && r == (white ? 4 : 3)))
							addPawn(moves, sq, to, last);
					}
				}
				else if (p == 'N')
				{
					foreach (int step in KnightSteps)
					{
						int to = sq + step;
						if (to >= 0 && to < 64 && Math.Abs(to % 8 - f) <= 2 && !own(to, white))
							moves.Add(new Move(sq, to, '\0'));
					}
				}
				else
				{
					for (int d = (p == 'B' ? 4 : 0); d < (p == 'R' ? 4 : 8); d++)
					{
						for (int x = f + Rays[d][0], y = r + Rays[d][1]; x >= 0 && x < 8 && y >= 0 && y < 8; x += Rays[d][0], y += Rays[d][1])
						{
							if (own(y * 8 + x, white))
								break;
							moves.Add(new Move(sq, y * 8 + x, '\0'));
							if (Squares[y * 8 + x] != '.' || p == 'K')
								break;
						}
					}
					if (p == 'K' && sq == (white ? 4 : 60) && !Attacked(sq, !white))
					{
						if ((white ? WhiteShort : BlackShort) && Squares[sq + 1] == '.' && Squares[sq + 2] == '.' && !Attacked(sq + 1, !white))
							moves.Add(new Move(sq, sq + 2, '\0'));
						if ((white ? WhiteLong : BlackLong) && Squares[sq - 1] == '.' && Squares[sq - 2] == '.' && Squares[sq - 3] == '.' && !Attacked(sq - 1, !white))
							moves.Add(new Move(sq, sq - 2, '\0'));
					}
				}
			}
			return moves;
		}

		static void addPawn(List<Move> moves, int from, int to, int lastRank)
		{
			if (to / 8 != lastRank)
				moves.Add(new Move(from, to, '\0'));
			else
				foreach (char promotion in "qrbn")
					moves.Add(new Move(from, to, promotion));
		}

		public Board Apply(Move move)
		{
			Board b = Clone();
			char piece = Squares[move.From];
			bool white = IsWhite(piece);
			char p = char.ToUpper(piece);
			b.Reversible = (p == 'P' || Squares[move.To] != '.') ? 0 : Reversible + 1;
			if (p == 'P' && move.From % 8 != move.To % 8 && Squares[move.To] == '.')
				b.Squares[move.From / 8 * 8 + move.To % 8] = '.';
			b.Squares[move.To] = move.Promotion != '\0' ? (white ? char.ToUpper(move.Promotion) : move.Promotion) : piece;
			b.Squares[move.From] = '.';
			if (p == 'K' && Math.Abs(move.To - move.From) == 2)
			{
				int rookFrom = move.To > move.From ? move.From + 3 : move.From - 4;
				b.Squares[(move.From + move.To) / 2] = b.Squares[rookFrom];
				b.Squares[rookFrom] = '.';
			}
			foreach (int sq in new[] { move.From, move.To })
			{
				if (sq == 4) b.WhiteShort = b.WhiteLong = false;
				if (sq == 7) b.WhiteShort = false;
				if (sq == 0) b.WhiteLong = false;
				if (sq == 60) b.BlackShort = b.BlackLong = false;
				if (sq == 63) b.BlackShort = false;
				if (sq == 56) b.BlackLong = false;
			}
			b.EnPassantFile = (p == 'P' && Math.Abs(move.To - move.From) == 16) ? move.From % 8 : -1;
			b.WhiteToMove = !WhiteToMove;
			if (!WhiteToMove)
				b.MoveNumber++;
			return b;
		}

		/// <summary>
		/// The move in short algebraic notation ("Nf3", "exd5", "O-O", "e8=Q+").
		/// </summary>
		public string San(Move move)
		{
			char p = char.ToUpper(Squares[move.From]);
			StringBuilder sb = new StringBuilder();
			if (p == 'K' && Math.Abs(move.To - move.From) == 2)
				sb.Append(move.To > move.From ? "O-O" : "O-O-O");
			else
			{
				bool capture = Squares[move.To] != '.' || (p == 'P' && move.From % 8 != move.To % 8);
				if (p == 'P')
				{
					if (capture)
						sb.Append((char)('a' + move.From % 8));
				}
				else
				{
					sb.Append(p);
					bool sameFile = false, sameRank = false, other = false;
					foreach (Move m in LegalMoves())
					{
						if (m.To == move.To && m.From != move.From && Squares[m.From] == Squares[move.From])
						{
							other = true;
							sameFile |= m.From % 8 == move.From % 8;
							sameRank |= m.From / 8 == move.From / 8;
						}
					}
					if (other && (!sameFile || sameRank))
						sb.Append((char)('a' + move.From % 8));
					if (other && sameFile)
						sb.Append((char)('1' + move.From / 8));
				}
				if (capture)
					sb.Append('x');
				sb.Append(Move.Square(move.To));
				if (move.Promotion != '\0')
					sb.Append("=" + char.ToUpper(move.Promotion));
			}
			Board after = Apply(move);
			if (after.InCheck(after.WhiteToMove))
				sb.Append(after.LegalMoves().Count == 0 ? '#' : '+');
			return sb.ToString();
		}

		/// <summary>
		/// Reads a typed move: coordinates ("e2e4", "e2-e4", "e7e8=Q", "e7e8q") or short algebraic ("Nf3", "O-O").
		/// Returns null when no legal move matches.
		/// </summary>
		public Move ParseMove(string text)
		{
			string t = text.Trim().TrimEnd('+', '#', '!', '?').Replace("0", "O").Replace("o", "O");
			foreach (Move move in LegalMoves())
			{
				string coordinates = Move.Square(move.From) + Move.Square(move.To);
				string promotion = move.Promotion == '\0' ? "" : char.ToUpper(move.Promotion).ToString();
				string typed = t.Replace("-", "").Replace("=", "").ToUpper();
				if (typed == (coordinates + promotion).ToUpper() || (move.Promotion == 'q' && typed == coordinates.ToUpper()))
					return move;
				if (San(move).TrimEnd('+', '#') == t)
					return move;
			}
			return null;
		}

		/// <summary>
		/// Whether this side has enough pieces to mate: a pawn, rook or queen, or two minor pieces.
		/// </summary>
		public bool CanMate(bool white)
		{
			int minors = 0;
			foreach (char piece in Squares)
			{
				if (piece == '.' || IsWhite(piece) != white)
					continue;
				char p = char.ToUpper(piece);
				if (p == 'P' || p == 'R' || p == 'Q')
					return true;
				if (p == 'N' || p == 'B')
					minors++;
			}
			return minors >= 2;
		}
	}
}

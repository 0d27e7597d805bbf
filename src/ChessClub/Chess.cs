/*
 * Holds the chess vocabulary used elsewhere: board coordinates, pieces, moves, clocks, time
 * controls, offers and game results, plus static helpers that read and write algebraic notation.
 * Squares are indexed [x, y], with x as file 0–7 for a–h and y as rank 0–7 for ranks 1–8; White
 * starts on y 0 and 1, Black on y 6 and 7. ChessBoard.ApplyMove changes the position, castling
 * rights and en passant file in place. ChessMove.Matches checks a notation string against a
 * concrete move using the board as it was before the move. Parsing helpers throw
 * ChessBoardFormatException on bad characters, and Matches catches that and answers false.
 */
using System;
using System.Text;

namespace ChessClub
{
    public class Chess
    {
        /// <summary>
        /// Whitelist used by StringHasMove: every character of a candidate string must appear here,
        /// so a single other character, even a space, rejects the whole string.
        /// </summary>
        public const string LegalCharsInMove =
            "pnbrqkPNBRQK-#+/=abcdefghABCDEFGH012345678xXoO\r\n";
        /// <summary>
        /// Used by IsPiece; both cases count, so lowercase 'b' is both a piece letter and a file
        /// letter to the helpers below.
        /// </summary>
        public const string LegalPieceChars =
            "pnbrqkPNBRQK";

        /// <summary>
        /// Any value other than White maps to White, so passing None also returns White.
        /// </summary>
        public static ChessPlayer OtherPlayer(ChessPlayer player)
        {
            return player == ChessPlayer.White ? ChessPlayer.Black : ChessPlayer.White;
        }

        /// <summary>
        /// Results not listed in either group, including stalemate, all draw kinds, Adjourned and
        /// Aborted, fall through to Draw.
        /// </summary>
        public static ChessScore ChessResultToScore(ChessResult result)
        {
            switch (result)
            {
                case ChessResult.BlackResigns:
                case ChessResult.BlackNoTime:
                case ChessResult.BlackDisconnect:
                case ChessResult.WhiteWins:
                    return ChessScore.WhiteWin;

                case ChessResult.BlackWins:
                case ChessResult.WhiteResigns:
                case ChessResult.WhiteNoTime:
                case ChessResult.WhiteDisconnect:
                    return ChessScore.BlackWin;
            }

            return ChessScore.Draw;
        }

        /// <summary>
        /// Maps each result to its display text from Strings; any enum value without a case returns
        /// null, so callers must handle a null string.
        /// </summary>
        public static string ChessResultToString(ChessResult result)
        {
            switch (result)
            {
                case ChessResult.BlackResigns:
                    return Strings.ChessResultBlackResigns;

                case ChessResult.BlackNoTime:
                    return Strings.ChessResultBlackNoTime;

                case ChessResult.BlackDisconnect:
                    return Strings.ChessResultBlackDisconnect;

                case ChessResult.BlackWins:
                    return Strings.ChessResultBlackWins;

                case ChessResult.WhiteResigns:
                    return Strings.ChessResultWhiteResigns;

                case ChessResult.WhiteNoTime:
                    return Strings.ChessResultWhiteNoTime;

                case ChessResult.WhiteDisconnect:
                    return Strings.ChessResultWhiteDisconnect;

                case ChessResult.WhiteWins:
                    return Strings.ChessResultWhiteWins;

                case ChessResult.Stalemate:
                    return Strings.ChessResultStalemate;

                case ChessResult.DrawAgree:
                    return Strings.ChessResultDrawAgree;

                case ChessResult.DrawRepeat:
                    return Strings.ChessResultDrawRepeat;

                case ChessResult.Draw50Move:
                    return Strings.ChessResultDraw50Move;

                case ChessResult.DrawMaterial:
                    return Strings.ChessResultDrawMaterial;

                case ChessResult.DrawTimeMaterial:
                    return Strings.ChessResultDrawTimeMaterial;

                case ChessResult.Adjourned:
                    return Strings.ChessResultAdjourned;

                case ChessResult.Aborted:
                    return Strings.ChessResultAborted;
            }

            return null;
        }

        /// <summary>
        /// Two passes: first every character must be in LegalCharsInMove, then some adjacent pair
        /// must look like part of a move. An empty string fails both loops and returns false.
        /// Examples: "e4" passes on the file-rank pair; "Nf3" passes on "f3"; "O-O" passes on 'O'
        /// followed by '-'; "hello" fails the first pass because of 'l'.
        /// </summary>
        public static bool StringHasMove(string ss)
        {
            for (int ii = 0; ii < ss.Length; ii++)
            {
                if (Chess.LegalCharsInMove.IndexOf(ss[ii]) == -1)
                    return false;
            }

            // (very simple heuristics)
            for (int ii = 0; ii < ss.Length - 1; ii++)
            {
                // Castling: 'o' or 'O' followed by another o/O or a hyphen.
                if (ss[ii] == 'o' || ss[ii] == 'O')
                {
                    if (ss[ii+1] == 'o' || ss[ii+1] == 'O' || ss[ii+1] == '-')
                        return true;
                }
                // A square such as e4; uppercase files count too, so "E4" passes.
                if (Chess.IsFile(ss[ii]) && Chess.IsRank(ss[ii+1]))
                    return true;
                // Piece letter then capture, as in "Nxe5".
                if (Chess.IsPiece(ss[ii]))
                {
                    if (ss[ii+1] == 'x' || ss[ii+1] == 'X')
                        return true;
                }
                // Pawn capture from a file, as in "exd5".
                if (Chess.IsFile(ss[ii]))
                {
                    if (ss[ii+1] == 'x' || ss[ii+1] == 'X')
                        return true;
                }
                // Piece, one disambiguating file or rank, then capture, as in "Nbxd2" or "R1xa3";
                // the extra bound keeps ss[ii+2] inside the string.
                if (ii < ss.Length - 2 && Chess.IsPiece(ss[ii]))
                {
                    if (Chess.IsFile(ss[ii+1]) || Chess.IsRank(ss[ii+1]))
                    {
                        if (ss[ii+2] == 'x' || ss[ii+2] == 'X')
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only the coordinate form of exactly square, separator, square is rewritten; "e2-e4" and
        /// "e2xe4" become "e2e4", while "e2Xe4" and "Nb1-c3" are returned unchanged because only
        /// '-' and lowercase 'x' are removed and the string must start with a square. Any trailing
        /// text after the second square is kept, so "e7-e8=Q" becomes "e7e8=Q".
        /// </summary>
        public static string SanitizeMove(string ss)
        {
            // remove hyphen or x, if in between the from and to squares
            if (ss.Length >= 5 &&
                Chess.IsFile(ss[0]) && Chess.IsRank(ss[1]) &&
                (ss[2] == '-' || ss[2] == 'x') &&
                Chess.IsFile(ss[3]) && Chess.IsRank(ss[4]))
            {
                return ss.Substring(0, 2) + ss.Substring(3);
            }

            return ss;
        }

        /// <summary>
        /// Strips a trailing target square together with one separator before it, otherwise strips
        /// a lone trailing separator. Examples: "Nxe4" gives "N", "Nf3" gives "N", "Bx" gives "B".
        /// A two-character input such as "e4" is left as is, because the square branch needs more
        /// than two characters and '4' is not a separator.
        /// </summary>
        public static string EraseTrailingSquare(string ss)
        {
            int len = ss.Length;
            if (len > 2 &&
                Chess.IsFile(ss[len - 2]) && Chess.IsRank(ss[len - 1]))
            {
                // remove last 2 chars, and the character before it
                // if it is x, X, or -
                if (len >= 3 && (ss[len-3] == 'x' || ss[len-3] == 'X' || ss[len-3] == '-'))
                {
                    return ss.Substring(0, len - 3);
                }
                // remove last 2 chars
                return ss.Substring(0, len - 2);
            }

            if (len > 1)
            {
                // remove last char if it is x, X, or -
                if (ss[len-1] == 'x' || ss[len-1] == 'X' || ss[len-1] == '-')
                {
                    return ss.Substring(0, len - 1);
                }
            }

            return ss;
        }

        /// <summary>
        /// No range check: (4, 3) gives "e4", but values outside 0–7 produce characters beyond 'h'
        /// or '8'.
        /// </summary>
        public static string SquareToString(int ix, int iy)
        {
            return
                ((char)('a' + ix)).ToString() +
                ((char)('1' + iy)).ToString();
        }

        /// <summary>
        /// True for both cases of the six piece letters; see LegalPieceChars.
        /// </summary>
        public static bool IsPiece(char ch)
        {
            return Chess.LegalPieceChars.IndexOf(ch) != -1;
        }

        /// <summary>
        /// Accepts uppercase files as well, which is why notation code must guard against 'B' being
        /// read as the b-file.
        /// </summary>
        public static bool IsFile(char ch)
        {
            return
                (ch >= 'a' && ch <= 'h') ||
                (ch >= 'A' && ch <= 'H');
        }

        public static bool IsRank(char ch)
        {
            return
                (ch >= '1' && ch <= '8');
        }

        /// <summary>
        /// Inverse of FileToChar for either case; 'e' and 'E' both give 4. Any other character
        /// throws ChessBoardFormatException, which ChessMove.Matches relies on to reject malformed
        /// text.
        /// </summary>
        public static int CharToFile(char cc)
        {
            if (cc >= 'a' && cc <= 'h')
                return cc - 'a';
            if (cc >= 'A' && cc <= 'H')
                return cc - 'A';
            throw new ChessBoardFormatException();
        }

        /// <summary>
        /// '1' gives 0 and '8' gives 7; anything else throws ChessBoardFormatException.
        /// </summary>
        public static int CharToRank(char cc)
        {
            if (cc >= '1' && cc <= '8')
                return cc - '1';
            throw new ChessBoardFormatException();
        }

        /// <summary>
        /// Case only carries colour, which CharToPlayer reads separately; here 'n' and 'N' both
        /// give Knight.
        /// </summary>
        public static ChessPieceType CharToPiece(char cc)
        {
            switch (cc)
            {
                case 'p':
                case 'P':
                    return ChessPieceType.Pawn;

                case 'n':
                case 'N':
                    return ChessPieceType.Knight;

                case 'b':
                case 'B':
                    return ChessPieceType.Bishop;

                case 'r':
                case 'R':
                    return ChessPieceType.Rook;

                case 'q':
                case 'Q':
                    return ChessPieceType.Queen;

                case 'k':
                case 'K':
                    return ChessPieceType.King;
            }

            throw new ChessBoardFormatException();
        }
    
        /// <summary>
        /// Only uppercase letters mean White; every other character, including digits and symbols,
        /// maps to Black.
        /// </summary>
        public static ChessPlayer CharToPlayer(char cc)
        {
            if (Char.IsUpper(cc))
                return ChessPlayer.White;
            else
                return ChessPlayer.Black;
        }
    
        /// <summary>
        /// Pawn and None have no letter in this notation and both come back as '-'.
        /// </summary>
        public static char PieceToChar(ChessPieceType piece)
        {
            switch (piece)
            {
                case ChessPieceType.Knight:
                    return 'N';

                case ChessPieceType.Bishop:
                    return 'B';

                case ChessPieceType.Rook:
                    return 'R';

                case ChessPieceType.Queen:
                    return 'Q';

                case ChessPieceType.King:
                    return 'K';
            }

            return '-';
        }

        /// <summary>
        /// None, like Black handling aside, is reported as 'W' because only Black is tested.
        /// </summary>
        public static char PlayerToChar(ChessPlayer player)
        {
            return (player == ChessPlayer.Black) ? 'B' : 'W';
        }

        public static char FileToChar(int xx)
        {
            return (char)('a' + xx);
        }

        public static char RankToChar(int yy)
        {
            return (char)('1' + yy);
        }
    }

    /// <summary>
    /// Contents of one board square; a square counts as empty whenever Piece is None, whatever
    /// Player holds.
    /// </summary>
    public struct ChessPiece
    {
        public ChessPieceType Piece;
        public ChessPlayer Player;

        public bool IsEmpty
        {
            get
            {
                return Piece == ChessPieceType.None;
            }
        }
    }

    /// <summary>
    /// Board coordinate using the same x-file, y-rank convention as ChessBoard.Squares.
    /// </summary>
    public struct ChessSquare
    {
        public int ix;
        public int iy;

        public ChessSquare(int ix, int iy)
        {
            this.ix = ix;
            this.iy = iy;
        }

        public static bool operator ==(ChessSquare a, ChessSquare b)
        {
            // handle nulls
            if (Object.ReferenceEquals(a, null) || Object.ReferenceEquals(b, null))
                return Object.ReferenceEquals(a, null) == Object.ReferenceEquals(b, null);

            // Two squares are equal when both coordinates match.
            return a.ix == b.ix && a.iy == b.iy;
        }

        public static bool operator !=(ChessSquare a, ChessSquare b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
 	        return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return (obj is ChessSquare) && this == (ChessSquare)obj;
        }
    }

    public class ChessTimeControl
    {
        public int MinutesStart;
        public int SecondsIncrement;

        /// <summary>
        /// Rough game length in minutes, used by Speed for its bands: start minutes plus two thirds
        /// of the increment in seconds, with integer division. Example: 2 minutes plus 12 seconds
        /// gives 2 + 24 / 3 = 10. A 0 0 setting, often an untimed game, is treated as 60.
        /// </summary>
        public int EstimatedTimeControl
        {
            get
            {
                if (MinutesStart == 0 && SecondsIncrement == 0)
                {
                    return 60;
                }

                return MinutesStart + (SecondsIncrement * 2) / 3;
            }
        }

        /// <summary>
        /// Four exact settings with no increment get their own speeds; everything else is banded by
        /// EstimatedTimeControl. Example: 2 12 estimates to 10, which is at least 3 and under 15,
        /// so Blitz; 0 0 estimates to 60, so Standard; 1 1 estimates to 1, so Bullet.
        /// </summary>
        public ChessGameSpeed Speed
        {
            get
            {
                if (MinutesStart == 1 && SecondsIncrement == 0)
                {
                    return ChessGameSpeed.OneMinute;
                }

                if (MinutesStart == 3 && SecondsIncrement == 0)
                {
                    return ChessGameSpeed.ThreeMinute;
                }

                if (MinutesStart == 5 && SecondsIncrement == 0)
                {
                    return ChessGameSpeed.FiveMinute;
                }

                if (MinutesStart == 15 && SecondsIncrement == 0)
                {
                    return ChessGameSpeed.FifteenMinute;
                }

                if (EstimatedTimeControl < 3)
                {
                    return ChessGameSpeed.Bullet;
                }
                else if (EstimatedTimeControl < 15)
                {
                    return ChessGameSpeed.Blitz;
                }
                else
                {
                    return ChessGameSpeed.Standard;
                }
            }
        }

        public override string  ToString()
        {
            // Two space-separated numbers, minutes then increment, such as "3 0".
            return MinutesStart.ToString() + " " + SecondsIncrement.ToString();
        }
    }

    public class ChessClock
    {
        public TimeSpan TimeWhite;
        public TimeSpan TimeBlack;

        public ChessClock()
        {
            TimeWhite = TimeSpan.Zero;
            TimeBlack = TimeSpan.Zero;
        }

        /// <summary>
        /// Copies both remaining times so the new clock can change without touching the source.
        /// </summary>
        public ChessClock(ChessClock src)
        {
            TimeWhite = src.TimeWhite;
            TimeBlack = src.TimeBlack;
        }
    
        /// <summary>
        /// Both sides start with MinutesStart minutes; the increment is not added here. The
        /// multiplication happens as long because TicksPerMinute is long, so large minute values do
        /// not overflow int.
        /// </summary>
        public ChessClock(ChessTimeControl tc)
        {
            TimeWhite = TimeSpan.FromTicks(tc.MinutesStart * TimeSpan.TicksPerMinute);
            TimeBlack = TimeSpan.FromTicks(tc.MinutesStart * TimeSpan.TicksPerMinute);
        }
    }

    public class ChessBoard
    {
        /// <summary>
        /// Indexed [file, rank], both 0–7; a new array holds default ChessPiece values until the
        /// constructor fills the back ranks and pawn rows.
        /// </summary>
        public ChessPiece[,] Squares =
            new ChessPiece[8, 8];
        public bool WhiteCanCastleShort = true;
        public bool WhiteCanCastleLong = true;
        public bool BlackCanCastleShort = true;
        public bool BlackCanCastleLong = true;
        // for En Passant
        public int EnPassantFile = -1;

        /// <summary>
        /// Builds the standard starting position: pieces are placed first, then a separate loop
        /// assigns owners to ranks 0, 1, 6 and 7. Squares not touched keep their default value.
        /// </summary>
        public ChessBoard()
        {
            // white pieces
            Squares[0,0].Piece = ChessPieceType.Rook;
            Squares[1,0].Piece = ChessPieceType.Knight;
            Squares[2,0].Piece = ChessPieceType.Bishop;
            Squares[3,0].Piece = ChessPieceType.Queen;
            Squares[4,0].Piece = ChessPieceType.King;
            Squares[5,0].Piece = ChessPieceType.Bishop;
            Squares[6,0].Piece = ChessPieceType.Knight;
            Squares[7,0].Piece = ChessPieceType.Rook;

            for (int ii = 0; ii < 8; ii++)
            {
                Squares[ii,1].Piece = ChessPieceType.Pawn;
            }

            // black pieces
            Squares[0,7].Piece = ChessPieceType.Rook;
            Squares[1,7].Piece = ChessPieceType.Knight;
            Squares[2,7].Piece = ChessPieceType.Bishop;
            Squares[3,7].Piece = ChessPieceType.Queen;
            Squares[4,7].Piece = ChessPieceType.King;
            Squares[5,7].Piece = ChessPieceType.Bishop;
            Squares[6,7].Piece = ChessPieceType.Knight;
            Squares[7,7].Piece = ChessPieceType.Rook;

            for (int ii = 0; ii < 8; ii++)
            {
                Squares[ii,6].Piece = ChessPieceType.Pawn;
            }

            for (int ii = 0; ii < 8; ii++)
            {
                // white
                Squares[ii,0].Player = ChessPlayer.White;
                Squares[ii,1].Player = ChessPlayer.White;

                // black
                Squares[ii,6].Player = ChessPlayer.Black;
                Squares[ii,7].Player = ChessPlayer.Black;
            }

            // set other initial properties
            WhiteCanCastleShort = true;
            WhiteCanCastleLong = true;
            BlackCanCastleShort = true;
            BlackCanCastleLong = true;
            EnPassantFile = -1;
        }

        /// <summary>
        /// Copies square by square; ChessPiece is a struct, so the new board does not share square
        /// state with the source, and ApplyMove on one leaves the other untouched.
        /// </summary>
        public ChessBoard(ChessBoard src)
        {
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    this.Squares[x, y] = src.Squares[x, y];
                }
            }
            this.WhiteCanCastleShort = src.WhiteCanCastleShort;
            this.WhiteCanCastleLong = src.WhiteCanCastleLong;
            this.BlackCanCastleShort = src.BlackCanCastleShort;
            this.BlackCanCastleLong = src.BlackCanCastleLong;
            this.EnPassantFile = src.EnPassantFile;
        }

        /// <summary>
        /// Both null are equal and one null is not. Otherwise positions are equal only when every
        /// square has the same piece and owner and all four castling flags and the en passant file
        /// agree, so the same placement with different castling rights compares unequal.
        /// </summary>
        public static bool operator ==(ChessBoard b1, ChessBoard b2)
        {
            if (Object.ReferenceEquals(b1, null) || Object.ReferenceEquals(b2, null))
                return Object.ReferenceEquals(b1, null) && Object.ReferenceEquals(b2, null);

            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    if (b1.Squares[x, y].Piece != b2.Squares[x, y].Piece ||
                        b1.Squares[x, y].Player != b2.Squares[x, y].Player)
                    {
                        return false;
                    }
                }
            }

            if (
                (b1.WhiteCanCastleShort != b2.WhiteCanCastleShort) ||
                (b1.WhiteCanCastleLong != b2.WhiteCanCastleLong) ||
                (b1.BlackCanCastleShort != b2.BlackCanCastleShort) ||
                (b1.BlackCanCastleLong != b2.BlackCanCastleLong) ||
                (b1.EnPassantFile != b2.EnPassantFile))
            {
                return false;
            }

            return true;
        }

        public static bool operator !=(ChessBoard b1, ChessBoard b2)
        {
            return !(b1 == b2);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ChessBoard))
            {
                return false;
            }

            return this == (obj as ChessBoard);
        }

        public override int GetHashCode()
        {
 	        return base.GetHashCode();
        }

        /// <summary>
        /// Whatever stood on the target square is overwritten, which is how captures remove pieces;
        /// the source square is then cleared.
        /// </summary>
        public void MovePiece(int xFrom, int yFrom, int xTo, int yTo)
        {
            Squares[xTo,yTo] = Squares[xFrom, yFrom];
            Squares[xFrom, yFrom].Piece = ChessPieceType.None;
            Squares[xFrom, yFrom].Player = ChessPlayer.None;
        }

        /// <summary>
        /// Applies a move to this board in place, assuming it is legal; nothing is validated. Three
        /// cases: a drop places a piece, a move with equal source and target is a pass and changes
        /// nothing, and anything else moves a piece with its side effects. The en passant check
        /// must run before MovePiece, because it reads the pawn on the source square and the
        /// still-empty target.
        /// </summary>
        public void ApplyMove(ChessMove move, ChessPlayer player)
        {
            if (!move.Drop.IsEmpty)
            {
                // dropping a piece
                Squares[move.x2, move.y2].Piece = move.Drop.Piece;
                Squares[move.x2, move.y2].Player = move.Drop.Player;
                // A drop that names no owner takes the colour of the player making the move.
                if (Squares[move.x2, move.y2].Player == ChessPlayer.None)
                {
                    Squares[move.x2, move.y2].Player = player;
                }
            }
            else if (move.y1 != move.y2 || move.x1 != move.x2)
            {
                // not dropping, and not the pass move, so must be moving

                if (Squares[move.x1, move.y1].Piece == ChessPieceType.Pawn &&
                        move.x1 != move.x2 &&
                        (Squares[move.x2, move.y2].Piece == ChessPieceType.None))
                {
                    // en passant capture
                    Squares[move.x2, move.y1].Piece = ChessPieceType.None;
                    Squares[move.x2, move.y1].Player = ChessPlayer.None;
                }

                // make the move
                MovePiece(move.x1, move.y1, move.x2, move.y2);

                // promote if a promotion
                if (move.Promotion != ChessPieceType.None)
                {
                    // Replaces the piece type while keeping the owner carried over by MovePiece.
                    Squares[move.x2, move.y2].Piece = move.Promotion;
                }

                // check for castling
                if (Squares[move.x2, move.y2].Piece == ChessPieceType.King)
                {
                    // move rook for castling
                    if (move.x1 == 4 && move.y1 == 0 && move.x2 == 6 && move.y2 == 0)
                    {
                        // white short castle (King's side)
                        MovePiece(7, 0, 5, 0);
                    }
                    if (move.x1 == 4 && move.y1 == 0 && move.x2 == 2 && move.y2 == 0)
                    {
                        // white long castle (Queen's side)
                        MovePiece(0, 0, 3, 0);
                    }

                    if (move.x1 == 4 && move.y1 == 7 && move.x2 == 6 && move.y2 == 7)
                    {
                        // black short castle (King's side)
                        MovePiece(7, 7, 5, 7);
                    }
                    if (move.x1 == 4 && move.y1 == 7 && move.x2 == 2 && move.y2 == 7)
                    {
                        // black long castle (Queen's side)
                        MovePiece(0, 7, 3, 7);
                    }
                }

                // see if piece moved prevents future castling
                if (move.x1 == 4 && move.y1 == 0)
                {
                    WhiteCanCastleShort = WhiteCanCastleLong = false;
                }
                if ((move.x1 == 0 && move.y1 == 0) || (move.x2 == 0 && move.y2 == 0))
                {
                    WhiteCanCastleLong = false;
                }
                if ((move.x1 == 7 && move.y1 == 0) || (move.x2 == 7 && move.y2 == 0))
                {
                    WhiteCanCastleShort = false;
                }
                if (move.x1 == 4 && move.y1 == 7)
                {
                    BlackCanCastleShort = BlackCanCastleLong = false;
                }
                if ((move.x1 == 0 && move.y1 == 7) || (move.x2 == 0 && move.y2 == 7))
                {
                    BlackCanCastleLong = false;
                }
                if ((move.x1 == 7 && move.y1 == 7) || (move.x2 == 7 && move.y2 == 7))
                {
                    BlackCanCastleShort = false;
                }

                // prepare for en passant
                EnPassantFile = -1;
                if (move.x1 == move.x2)
                {
                    if (move.y2 == move.y1 + 2 || move.y2 == move.y1 - 2)
                    {
                        if (Squares[move.x2, move.y2].Piece == ChessPieceType.Pawn)
                        {
                            EnPassantFile = move.x2;
                        }
                    }
                }
            }
        }

        #region Search

        /// <summary>
        /// Scans the whole board for the given piece and owner. It returns null both when there is
        /// none and when there are two or more, so callers cannot tell those cases apart; a single
        /// hit returns its square.
        /// </summary>
        public ChessSquare? FindSinglePiece(ChessPieceType piece, ChessPlayer player)
        {
            ChessSquare? foundSquare = null;

            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    if (Squares[x, y].Piece == piece && Squares[x, y].Player == player)
                    {
                        // piece moving is ambiguous, cannot determine source square
                        if (foundSquare != null)
                            return null;

                        foundSquare = new ChessSquare(x, y);
                    }
                }
            }

            return foundSquare;
        }

        /// <summary>
        /// Same rule as FindSinglePiece but only along file ix; ix must be 0–7 or the array access
        /// throws.
        /// </summary>
        public ChessSquare? FindSinglePieceOnFile(ChessPieceType piece, ChessPlayer player, int ix)
        {
            ChessSquare? foundSquare = null;

            for (int y = 0; y < 8; y++)
            {
                if (Squares[ix, y].Piece == piece && Squares[ix, y].Player == player)
                {
                    // piece moving is ambiguous, cannot determine source square
                    if (foundSquare != null)
                        return null;

                    foundSquare = new ChessSquare(ix, y);
                }
            }

            return foundSquare;
        }

        /// <summary>
        /// Same rule as FindSinglePiece but only along rank iy, which must be 0–7.
        /// </summary>
        public ChessSquare? FindSinglePieceOnRank(ChessPieceType piece, ChessPlayer player, int iy)
        {
            ChessSquare? foundSquare = null;

            for (int x = 0; x < 8; x++)
            {
                if (Squares[x, iy].Piece == piece && Squares[x, iy].Player == player)
                {
                    // piece moving is ambiguous, cannot determine source square
                    if (foundSquare != null)
                        return null;

                    foundSquare = new ChessSquare(x, iy);
                }
            }

            return foundSquare;
        }

        #endregion
    }

    /// <summary>
    /// A move as coordinates: (x1, y1) to (x2, y2), an optional promotion type, and a Drop piece
    /// that, when not empty, means a piece placed on (x2, y2) instead of moved.
    /// </summary>
    public class ChessMove
    {
        public int x1;
        public int y1;
        public int x2;
        public int y2;
        public ChessPieceType Promotion;
        public ChessPiece Drop;

        public ChessMove()
        {
        }

        /// <summary>
        /// ChessPiece is a struct, so Drop is copied by value along with the coordinates.
        /// </summary>
        public ChessMove(ChessMove src)
        {
            x1 = src.x1;
            y1 = src.y1;
            x2 = src.x2;
            y2 = src.y2;
            Promotion = src.Promotion;
            Drop = src.Drop;
        }

        /// <summary>
        /// Writes coordinate notation: a drop as owner letter, piece letter, '@' and square, such
        /// as "WN@f3"; a move as from and to squares, such as "e7e8=Q". Both lookup strings are
        /// indexed by the enum's integer value, so their character order must follow the order of
        /// ChessPlayer and ChessPieceType.
        /// </summary>
        public override string  ToString()
        {
            string PromotionChars = "-PNBRQK";
            string DropPlayerChars = "-WB";

            StringBuilder sb = new StringBuilder();
            if (!Drop.IsEmpty)
            {
                // there is a drop piece
                sb.Append(DropPlayerChars[(int)Drop.Player]);
                sb.Append(PromotionChars[(int)Drop.Piece]);
                sb.Append('@');
                sb.Append((char)('a' + x2));
                sb.Append((char)('1' + y2));
            }
            else
            {
                // there is a move
                sb.Append((char)('a' + x1));
                sb.Append((char)('1' + y1));
                sb.Append((char)('a' + x2));
                sb.Append((char)('1' + y2));
                if (Promotion != ChessPieceType.None)
                {
                    sb.Append('=');
                    sb.Append(PromotionChars[(int)Promotion]);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Decides whether a notation string such as "Nf3", "exd5" or "O-O" describes this move.
        /// The board must be the position before the move, since the source square is read to learn
        /// which piece moves and the target square to learn whether it captures. Promotions other
        /// than to queen and all drops never match. Parse errors thrown by the Char helpers are
        /// caught and give false.
        /// </summary>
        public bool Matches(string ss, ChessBoard board)
        {
            // Used in two directions below: a capture mark requires an occupied target, and an
            // occupied target requires a capture mark.
            bool targetSquareNotEmpty = (board.Squares[x2, y2].Piece != ChessPieceType.None);

            // make sure no promotion or drop piece
            if (Promotion != ChessPieceType.None && Promotion != ChessPieceType.Queen)
                return false;
            if (!Drop.IsEmpty)
                return false;

            try
            {
                int len = ss.Length;

                // handle castling

                // so O-O is castle short, O-O-O is castle long, whether the
                // characters are upper or lower case O letters, with or without -

                // see if legal castle move
                bool onlyCastleCharacters = true;
                // Counts the O letters; hyphens are skipped, so "O-O", "oo" and "0-0"-free forms
                // like "O-O-O" and "OOO" all count the same.
                int castleStringLength = 0;
                int ii;
                for (ii = 0; ii < len; ii++)
                {
                    if (ss[ii] == 'o' || ss[ii] == 'O')
                    {
                        castleStringLength++;
                    }
                    else if (ss[ii] != '-')
                    {
                        onlyCastleCharacters = false;
                    }
                }

                // castle if only O and - characters in notation
                if (onlyCastleCharacters)
                {
                    // Two letters mean the king moves two files right, three mean two files left,
                    // on the same rank. A string made only of castling characters with another
                    // count, such as "-" or "O", is not decided here and falls through to the
                    // checks below.
                    if (castleStringLength == 2 || castleStringLength == 3)
                    {
                        // short or long castle
                        if (board.Squares[x1, y1].Piece == ChessPieceType.King)
                        {
                            if (castleStringLength == 2)
                            {
                                if (x2 == x1 + 2 && y1 == y2)
                                {
                                    return true;
                                }
                            }

                            else if (castleStringLength == 3)
                            {
                                if (x2 == x1 - 2 && y1 == y2)
                                {
                                    return true;
                                }
                            }
                        }

                        return false;

                    }
                }

                // see if it is a pawn move

                // if so, the first chars than can be legal are:
                // * a file character, but also a rank character
                // * 'B', which is a FIDE piece character, but not used for pawns

                if (board.Squares[x1, y1].Piece == ChessPieceType.Pawn)
                {
                    // if a pawn move, typically just 2 squares long, e.g., e2-e4

                    // see if legal pawn target square
                    if (len >= 2 && Chess.IsFile(ss[0]) && Chess.IsRank(ss[1]))
                    {
                        int ixTarget = Chess.CharToFile(ss[0]);
                        int iyTarget = Chess.CharToRank(ss[1]);
                        // target square must be on same file, and 1 or 2 squares ahead
                        if (x1 == ixTarget && x2 == ixTarget && y2 == iyTarget
                            && board.Squares[x1, y1].Piece == ChessPieceType.Pawn)
                        {
                            return true;
                        }
                    }

                    // let quick special case pawn capture: ex, cx#, d8x
                    bool pieceMovedIsABishop = ss[0] == 'B';
                    // Pawn capture led by the source file, as in "exd5", "exP", "exd" or "ex5".
                    // The forms after the 'x' are tried in order: full square, piece then file,
                    // piece then rank, file only, rank only, piece only. The target piece letter
                    // is compared by type only, not owner, and its case is ignored.
                    if (len >= 3 && Chess.IsFile(ss[0]) && !pieceMovedIsABishop && x1 == Chess.CharToFile(ss[0]))
                    {
                        // see if second character is 'x'
                        if (ss[1] == 'x' || ss[1] == 'X')
                        {
                            if (x1 != x2)
                            {
                                if (len >= 4 && Chess.IsFile(ss[2]) && Chess.IsRank(ss[3])
                                        && x2 == Chess.CharToFile(ss[2]) && y2 == Chess.CharToRank(ss[3]))
                                {
                                    return true;
                                }
                                else if (len >= 4 && Chess.IsPiece(ss[2]) && Chess.IsFile(ss[3])
                                    && (board.Squares[x2, y2].Piece == Chess.CharToPiece(ss[2])) && x2 == Chess.CharToFile(ss[3]))
                                {
                                    return true;
                                }
                                else if (len >= 4 && Chess.IsPiece(ss[2]) && Chess.IsRank(ss[3])
                                    && (board.Squares[x2, y2].Piece == Chess.CharToPiece(ss[2])) && y2 == Chess.CharToRank(ss[3]))
                                {
                                    return true;
                                }
                                else if (len >= 3 && Chess.IsFile(ss[2]) && x2 == Chess.CharToFile(ss[2]))
                                {
                                    return true;
                                }
                                else if (len >= 3 && Chess.IsRank(ss[2]) && y2 == Chess.CharToRank(ss[2]))
                                {
                                    return true;
                                }
                                else if (len >= 3 && Chess.IsPiece(ss[2]) && (board.Squares[x2, y2].Piece == Chess.CharToPiece(ss[2])))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }

                // figure out what our moving piece has to match

                // reset string position
                int ssii = 0;

                // A leading full square is the explicit source square, as in "e2e4" or "g1-f3"; it
                // must equal (x1, y1) exactly.
                if (len >= 2 && Chess.IsFile(ss[0]) && Chess.IsRank(ss[1]))
                {
                    // if explicit square, must match moving piece square exactly
                    if (x1 != Chess.CharToFile(ss[0]) || y1 != Chess.CharToRank(ss[1]))
                        return false;
                    ssii = 2;
                }
                else if (len >= 1 && Chess.IsPiece(ss[0]))
                {
                    // an actual piece was at the board location
                    // (same type, not player, of piece)
                    if (board.Squares[x1, y1].Piece != Chess.CharToPiece(ss[0]))
                        return false;

                    ssii = 1;

                    // must match rank, file or both
                    if (len >= 2 && Chess.IsRank(ss[1]))
                    {
                        if (y1 != Chess.CharToRank(ss[1]))
                            return false;
                        ssii++;
                    }
                    else if (len >= 3 && Chess.IsFile(ss[1]) && !Chess.IsRank(ss[2]))
                    {
                        // if ss[2] is a rank, ss[1] starts the target square;
                        // in Naxe4, a is the source file, as x is not a rank
                        if (x1 != Chess.CharToFile(ss[1]))
                            return false;
                        ssii++;
                    }
                }
                else
                {
                    return false;
                }

                bool targetSquareMentionsCapture = false;

                // optional - or x or X character
                if (len >= ssii + 1)
                {
                    // handle hyphen
                    if (ss[ssii] == '-')
                    {
                        ssii++;
                    }

                    else if (ss[ssii] == 'x' || ss[ssii] == 'X')
                    {
                        // if capture mentioned, but target empty, fail
                        if (!targetSquareNotEmpty)
                            return false;

                        ssii++;
                        targetSquareMentionsCapture = true;
                    }
                }

                // if not capture mentioned, but target not empty, fail
                if (targetSquareNotEmpty && !targetSquareMentionsCapture)
                    return false;

                // the last 1 or 2 chars must match target square exactly,
                // or it could be a piece name that must match target square piece type

                // see if file and rank match
                if (len >= ssii + 2 && Chess.IsFile(ss[ssii]) && Chess.IsRank(ss[ssii + 1]))
                {
                    if (x2 == Chess.CharToFile(ss[ssii]) && y2 == Chess.CharToRank(ss[ssii + 1]))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (len >= ssii + 1 && Chess.IsFile(ss[ssii]))
                {
                    // see if last char is file only
                    if (targetSquareNotEmpty && x2 == Chess.CharToFile(ss[ssii]))
                    {
                        return true;
                    }
                }
                else if (len >= ssii + 1 && Chess.IsRank(ss[ssii]))
                {
                    // see if last char is rank only
                    if (targetSquareNotEmpty && y2 == Chess.CharToRank(ss[ssii]))
                    {
                        return true;
                    }
                }

                // The target may be named by the captured piece's type, as in "NxB" or "QxR7",
                // again ignoring its colour.
                if (len >= ssii + 1 && Chess.IsPiece(ss[ssii]) &&
                    board.Squares[x2, y2].Piece == Chess.CharToPiece(ss[ssii]))
                {
                    // see if piece, and then rank
                    if (len >= ssii + 2 && Chess.IsRank(ss[ssii + 1]))
                    {
                        if (y2 == Chess.CharToRank(ss[ssii + 1]))
                        {
                            return true;
                        }
                    }
                    // see if piece, and then file only
                    else if (len >= ssii + 2 && Chess.IsFile(ss[ssii + 1]))
                    {
                        if (x2 == Chess.CharToFile(ss[ssii + 1]))
                        {
                            return true;
                        }
                    }
                    // if only piece and then nothing else (not sure about rank and file chars)
                    else if (len < ssii + 2 || !Chess.IsRank(ss[ssii + 1]) || !Chess.IsFile(ss[ssii + 1]))
                        return true;
                }
            }
            catch (ChessBoardFormatException)
            {
            }

            return false;
        }

        /// <summary>
        /// Two null moves are equal and a null never equals a move. Otherwise coordinates,
        /// promotion and both fields of Drop must all agree.
        /// </summary>
        public static bool operator ==(ChessMove a, ChessMove b)
        {
            // handle nulls
            if (Object.ReferenceEquals(a, null) || Object.ReferenceEquals(b, null))
                return Object.ReferenceEquals(a, null) == Object.ReferenceEquals(b, null);

            return
                a.x1 == b.x1 && a.x2 == b.x2 &&
                a.y1 == b.y1 && a.y2 == b.y2 &&
                a.Promotion == b.Promotion &&
                a.Drop.Piece == b.Drop.Piece && a.Drop.Player == b.Drop.Player;
        }

        public static bool operator !=(ChessMove a, ChessMove b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
 	        // Packs the coordinates in base 8 with the promotion value on top; Drop is left out,
 	        // which keeps equal moves on equal hashes. Example: (4, 1) to (4, 3) gives 4 + 8 * 225
 	        // = 1804, plus 4096 times the promotion value.
 	        return x1 + 8 * (y1 + 8 * (x2 + 8 * (y2 + 8 * (int)Promotion)));
        }

        public override bool Equals(object obj)
        {
            // The type test makes any non-ChessMove, including null, unequal before the cast is
            // attempted.
            return (obj is ChessMove) && (this == (ChessMove)obj);
        }
    }

    /// <summary>
    /// Pending offers from each side; draw, adjourn and abort are simple flags, while takeback
    /// offers are stored as counts.
    /// </summary>
    public class ChessOffers
    {
        public bool WhiteOffersDraw = false;
        public bool BlackOffersDraw = false;
        public bool WhiteOffersAdjourn = false;
        public bool BlackOffersAdjourn = false;
        public bool WhiteOffersAbort = false;
        public bool BlackOffersAbort = false;
        public int WhiteOffersTakeback = 0;
        public int BlackOffersTakeback = 0;

        /// <summary>
        /// True only when no flag is set and both takeback counts are zero; a negative count
        /// therefore also makes it false.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return !WhiteOffersDraw &&
                    !BlackOffersDraw &&
                    !WhiteOffersAdjourn &&
                    !BlackOffersAdjourn &&
                    !WhiteOffersAbort &&
                    !BlackOffersAbort &&
                    WhiteOffersTakeback == 0 &&
                    BlackOffersTakeback == 0;
            }
        }
    }
}

/*
 * Declares the shared vocabulary of the chess client: enumerations for game speeds, pieces, sides,
 * results, endgame drills, connection state, sounds and tap actions, plus two encryptor interfaces
 * and two delegates. On ChessGameSpeed and EndgameType, First and Last mark the inclusive bounds
 * of the real values.
 */
namespace ChessClub
{
	public enum ChessGameSpeed
	{
		OneMinute, ThreeMinute, Bullet, FiveMinute, Blitz, FifteenMinute, Standard,
		/// <summary>
		/// First and Last are aliases for existing members, not extra values; the range from First
		/// to Last covers all seven speeds.
		/// </summary>
		First = OneMinute,
		Last = Standard
	}

	public enum ChessPieceType
	{
		None, Pawn, Knight, Bishop, Rook, Queen, King
	}

	public enum ChessPlayer
	{
		None, White, Black
	}

	public enum ChessResult
	{
		/// <summary>
		/// Results are grouped by side: resignation, flag, disconnect and win for each, then the
		/// draw kinds, adjournment and abort. None is the zero default.
		/// </summary>
		None, BlackResigns, BlackNoTime, BlackDisconnect, BlackWins, WhiteResigns, WhiteNoTime, WhiteDisconnect, WhiteWins,
		Stalemate, DrawAgree, DrawRepeat, Draw50Move, DrawMaterial, DrawTimeMaterial, Adjourned, Aborted
	}

	public enum ChessScore
	{
		WhiteWin, BlackWin, Draw
	}

	public enum EndgameType
	{
		None, KBNk, KQkr, KBBk, KQk, KRk, KQkn, KRkn,
		/// <summary>
		/// First skips None, so First through Last spans exactly the seven endgames.
		/// </summary>
		First = KBNk,
		Last = KRkn
	}

	public interface FicsEncryptor
	{
		/// <summary>
		/// Works on the slice of data given by start and length and returns a byte array.
		/// </summary>
		byte[] Encode (byte[] data, int start, int length);
	}

	public enum FlipState
	{
		WhiteOnBottom, BlackOnBottom
	}

	public enum GameRelationship
	{
		Unrelated, WatchingLive, WatchingEdit, PlayingWhite, PlayingBlack, Editing
	}

	public enum Goal
	{
		None, Play, Watch, Lecture, Puzzle, Endgame, Review
	}

	public interface IccEncryptor
	{
		/// <summary>
		/// Both methods return void and act on the passed array in place; IccTimestamp implements
		/// this interface.
		/// </summary>
		void Encode (byte[] data);
		void Decode (byte[] data);
	}

	public enum IncrementalMoveAction
	{
		AdvanceToCurrent, AdvanceAlways
	}

	public enum NetStreamHealth
	{
		Good,
		Tentative,
		Poor
	}

	public enum NetStreamState
	{
		Disconnected, Connecting, Connected
	}

	public delegate void OnResignDelegate ();

	public enum PuzzleType
	{
		None, Easy, Medium, Hard
	}

	public enum ServerType
	{
		None, ICC, FICS, WCL
	}

	public enum SoundEffectType
	{
		Alert, BadInput, Capture, Castle, Check, Draw, Lose, Move, Start, Tap, Win
	}

	public enum SquareHighlightType
	{
		LastMove, Circle, Touch
	}

	public enum StreamPriorityClass
	{
		Rapid, ExpectSend, ExpectReceive
	}

	public delegate StreamPriorityClass StreamPriorityDelegate ();

	public enum TapAction
	{
		None,
		RestartPuzzle,
		RestartEndgame,
		RestartPlay,
		AcceptDraw,
		AcceptAdjourn,
		AcceptAbort,
		AcceptTakeback,
		TakebackEndgame,
		AskForHint
	}

	public enum TestForCheck
	{
		Yes, No
	}
}

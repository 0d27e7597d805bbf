using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TaldaZa.Animation;

namespace ChessClub
{
	// SHELLS (issue 4): replaced by the real game screen widgets.
	public class GamePieceWidget : Widget
	{
		public ChessPieceType Piece;
		public GamePieceWidget(Screen screen, int depth, ChessPiece piece) : base(screen, depth) { Piece = piece.Piece; }
		public bool Matches(ChessPiece piece) { return piece.Piece == Piece; }
		public override void Draw(GraphicsDevice device) { }
	}

	public class GamePlayerWidget : Widget
	{
		public Color BackgroundColor;
		public GamePlayerWidget(Screen screen, int depth, Resources resources) : base(screen, depth) { }
		public void Set(ChessPlayer side, GamePlayer player) { }
		public override void Draw(GraphicsDevice device) { }
	}

	public class GameClockWidget : Widget
	{
		public Color StoppedColor;
		public Color RunningColor;
		public GameClockWidget(Screen screen, int depth, Resources resources) : base(screen, depth) { }
		public void Clear() { }
		public void SetRunning(TimeSpan clockTime, TimeSpan elapsedSinceClockSet) { }
		public void SetNotRunning(TimeSpan clockTime) { }
		public override void Draw(GraphicsDevice device) { }
	}

	public class GameBoardTouchWidget : Widget
	{
		public GameBoardTouchWidget(Screen screen, int depth) : base(screen, depth) { }
		public void CancelMove() { }
		public override void Draw(GraphicsDevice device) { }
	}

	public class MoveListWidget : Widget
	{
		public Color BackgroundColor;
		public Color DividerColor;
		public int DividerPosition;
		public bool IsDragging { get { return false; } }
		public MoveListWidget(Screen screen, int depth, Resources resources, ChessClub app) : base(screen, depth) { }
		public void Clear() { }
		public void Update(ChessGame game) { }
		public override void Draw(GraphicsDevice device) { }
	}

	public class SquareHighlightWidget : Widget
	{
		public SquareHighlightWidget(Screen screen, int depth, Resources resources, SquareHighlightType type) : base(screen, depth) { }
		public override void Draw(GraphicsDevice device) { }
	}

	public class PromotePieceAction : WidgetAction
	{
		ChessPieceType _promotion;
		public PromotePieceAction(TimeSpan time, GamePieceWidget widget, ChessPieceType promotion) { Time = time; Widget = widget; _promotion = promotion; }
		public override void Apply() { ((GamePieceWidget)Widget).Piece = _promotion; }
	}
}

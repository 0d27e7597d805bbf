using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using TaldaZa.Animation;
using TaldaZa.Input;
using Xunit;

namespace ChessClub.Tests
{
	/// <summary>
	/// The game screen's widgets as the player uses them: a game set up through the server's events as the FICS server
	/// sets it up, touches handed to the screen as InputManager hands them, and what the program sends read from a loopback
	/// socket that stands where the chess server would be.
	/// </summary>
	public class GameWidgetTests : IDisposable
	{
		/// <summary>
		/// Port 0 has the system pick a free port. It is read back from LocalEndpoint, so runs
		/// never collide on a fixed port.
		/// </summary>
		readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
		readonly StringBuilder _sent = new StringBuilder();
		readonly ChessClub _game;
		TcpClient _server;

		public GameWidgetTests()
		{
			_listener.Start();
			var preferences = new Preferences();
			preferences.ServerAddress = "localhost:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
			_game = Harness.Start();
			// AcceptTcpClient blocks, and the program only connects while frames are run on this
			// thread. So the connection is accepted only once it is already pending.
			_game.FramesUntil(() => _listener.Pending());
			_server = _listener.AcceptTcpClient();
		}

		public void Dispose()
		{
			_server.Close();
			_listener.Stop();
			_game.Dispose();
		}

		ChessGame Viewing { get { return _game.GameScreen.Viewing; } }

		/// <summary>
		/// Game 7 is the id every later server event in these tests uses. The board comes as a
		/// radical move, and touches only reach the widgets once the game screen is primary and out
		/// of its transition.
		/// </summary>
		void startGame(GameRelationship relationship, ChessBoard board)
		{
			var white = new GamePlayer { Identity = "alice", Rating = 1500 };
			var black = new GamePlayer { Identity = "bob", Rating = 1600 };
			_game.Server.OnEventGameStart(7, relationship, false, white, black, new ChessTimeControl { MinutesStart = 5 }, false, true);
			_game.Server.OnEventRadicalMove(7, null, null, board, 0);
			_game.FramesUntil(() => _game.ScreenManager.Primary == _game.GameScreen && !_game.ScreenManager.IsInTransition);
		}

		static ChessMove move(string text)
		{
			// Files a–h map to 0–7 and ranks 1–8 to 0–7, so "e2e4" gives 4,1 to 4,3. The promotion
			// piece is read at index 5, past the '=' at index 4, as in "b7a8=N".
			var m = new ChessMove { x1 = text[0] - 'a', y1 = text[1] - '1', x2 = text[2] - 'a', y2 = text[3] - '1' };
			if (text.Length > 4)
				m.Promotion = Chess.CharToPiece(text[5]);
			return m;
		}

		Point center(int file, int rank)
		{
			// Squares are found through Viewing.Flip, so a name like "e2" hits the same square
			// whichever side is at the bottom.
			return _game.GameScreen.GetSquareRectangle(file, rank, Viewing.Flip).Center;
		}

		void send(Touch touch)
		{
			// Once a widget has a touch as its Handler, the later states go straight to it. Only a
			// touch no widget holds goes through ScreenManager.
			if (touch.Handler != null)
				touch.Handler.ProcessTouch(touch);
			else
				_game.ScreenManager.ProcessTouch(touch);
			_game.Frames(1);
		}

		void drag(Point from, Point to)
		{
			var touch = new Touch(1, TouchLocationState.Pressed, new Vector2(from.X, from.Y), _game.ScreenManager.Now);
			send(touch);
			touch.State = TouchLocationState.Moved;
			touch.Current = to;
			// Only a move of at least MinDragDistance counts as a drag. A shorter one stays a tap.
			touch.IsDrag = touch.MoveDistance >= Configuration.MinDragDistance;
			send(touch);
			touch.State = TouchLocationState.Released;
			send(touch);
		}

		void drag(string squares)
		{
			drag(center(squares[0] - 'a', squares[1] - '1'), center(squares[2] - 'a', squares[3] - '1'));
		}

		/// <summary>The lines the program has sent to the server.</summary>
		string sent()
		{
			// Ten frames give the program time to write, and only bytes already available are
			// read, so this never blocks. _sent keeps everything, so the result is all lines since
			// the start, joined by spaces.
			_game.Frames(10);
			var stream = _server.GetStream();
			var buffer = new byte[4096];
			while (stream.DataAvailable)
				_sent.Append(Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
			return string.Join(" ", _sent.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
		}

		GamePieceWidget pieceAt(string square)
		{
			var rect = _game.GameScreen.GetSquareRectangle(square[0] - 'a', square[1] - '1', Viewing.Flip);
			// Null when no piece stands on the square. SingleOrDefault throws if two pieces share
			// the rectangle.
			return _game.GameScreen.Widgets.OfType<GamePieceWidget>().SingleOrDefault(w => w.Position == rect);
		}

		[Fact]
		public void DragsOfTheSideToMoveBecomeMovesHeldAsPremovesUntilTheServerConfirms()
		{
			startGame(GameRelationship.PlayingWhite, new ChessBoard());

			// -- the opponent's pieces, an illegal drop and a drop off the board do nothing but return the piece
			drag("e7e5");
			drag("e2e5");
			// A drop two pixels above the screen's bottom edge, off the board.
			drag(center(4, 1), new Point(center(4, 1).X, _game.GameScreen.Position.Bottom - 2));
			// Fifteen frames let the returned pieces settle before their squares are checked.
			_game.Frames(15);
			Assert.Empty(Viewing.Events);
			Assert.Equal(ChessPieceType.Pawn, pieceAt("e2").Piece);
			Assert.Null(pieceAt("e5"));

			// -- a legal drop goes to the server and into the game as a premove
			drag("e2e4");
			Assert.Equal("e2e4", sent());
			Assert.Single(Viewing.Events);
			Assert.True(Viewing.Events[0].IsPremove);
			Assert.Equal("e4", Viewing.Events[0].MoveText);
			Assert.Null(pieceAt("e2"));
			Assert.Equal(ChessPieceType.Pawn, pieceAt("e4").Piece);

			// -- while it waits for the opponent, the player's pieces stay where they are
			drag("d2d4");
			// Still only the first move, since sent() is cumulative.
			Assert.Equal("e2e4", sent());
			Assert.Single(Viewing.Events);

			// -- the server's echo confirms the premove without adding a move; the reply is added and animated
			_game.Server.OnEventRadicalMove(7, move("e2e4"), "e4", Viewing.Events[0].BoardAfter, 1);
			Assert.Single(Viewing.Events);
			Assert.False(Viewing.Events[0].IsPremove);
			_game.Server.OnEventMove(7, move("e7e5"), "e5");
			// The reply animates; the piece is only found on e5 once it lands.
			_game.FramesUntil(() => pieceAt("e5") != null);
			Assert.Equal(2, Viewing.Events.Count);
			Assert.Equal(ChessPlayer.Black, pieceAt("e5").Player);
		}

		[Fact]
		public void DragsInAGameThePlayerExaminesBecomeMoves()
		{
			// -- the puzzle and endgame bots set up their positions as games the player examines
			_game.ScreenManager.Select(_game.MainMenuScreen, _game.GameScreen, null, ScreenManager.SelectAction.Jump);
			startGame(GameRelationship.Editing, new ChessBoard());
			drag("e2e4");
			Assert.Equal("e2e4", sent());
		}

		[Fact]
		public void APawnReachingTheLastRankIsPromotedThroughPromoteScreen()
		{
			var board = new ChessBoard();
			// Clears every square before placing the four pieces.
			for (int x = 0; x < 8; x++)
				for (int y = 0; y < 8; y++)
					board.Squares[x, y] = new ChessPiece();
			// Squares[file, rank]: [4,0] is e1, [7,7] h8, [0,7] a8 and [1,6] b7, so the b7 pawn
			// can take the rook on a8.
			board.Squares[4, 0] = new ChessPiece { Piece = ChessPieceType.King, Player = ChessPlayer.White };
			board.Squares[7, 7] = new ChessPiece { Piece = ChessPieceType.King, Player = ChessPlayer.Black };
			board.Squares[0, 7] = new ChessPiece { Piece = ChessPieceType.Rook, Player = ChessPlayer.Black };
			board.Squares[1, 6] = new ChessPiece { Piece = ChessPieceType.Pawn, Player = ChessPlayer.White };
			startGame(GameRelationship.PlayingWhite, board);

			// -- the drop opens PromoteScreen and sends nothing yet; the pawn waits on its square
			drag("b7a8");
			_game.FramesUntil(() => _game.ScreenManager.Primary is PromoteScreen && !_game.ScreenManager.IsInTransition);
			Assert.Equal("", sent());
			Assert.Equal(ChessPieceType.Pawn, pieceAt("b7").Piece);

			// -- the knight is the fourth choice
			var promote = (PromoteScreen)_game.ScreenManager.Primary;
			// The choice rectangles are private, so they are read by field name. A renamed field
			// makes GetField return null and the test fail here.
			var choices = (Rectangle[])typeof(PromoteScreen).GetField("_piecePositions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(promote);
			var knight = choices[3].Center;
			var tap = new Touch(2, TouchLocationState.Pressed, new Vector2(knight.X, knight.Y), _game.ScreenManager.Now);
			send(tap);
			tap.State = TouchLocationState.Released;
			send(tap);

			_game.FramesUntil(() => _game.ScreenManager.Primary == _game.GameScreen && !_game.ScreenManager.IsInTransition);
			Assert.Equal("b7a8=N", sent());
			Assert.Equal("bxa8=N", Viewing.Events.Last().MoveText);
			_game.FramesUntil(() => pieceAt("a8") != null && pieceAt("a8").Piece == ChessPieceType.Knight);
			Assert.Null(pieceAt("b7"));

			// -- the server's board has lost black's long castling with the rook: the premove is still confirmed
			var after = new ChessBoard(board);
			after.Squares[1, 6] = new ChessPiece();
			after.Squares[0, 7] = new ChessPiece { Piece = ChessPieceType.Knight, Player = ChessPlayer.White };
			after.BlackCanCastleLong = false;
			var count = Viewing.Events.Count;
			_game.Server.OnEventRadicalMove(7, move("b7a8=N"), "bxa8=N", after, 1);
			Assert.Equal(count, Viewing.Events.Count);
			Assert.False(Viewing.Events.Last().IsPremove);
			Assert.True(Viewing.IsCaughtUp);
		}

		[Fact]
		public void DraggingTheMoveListStepsBackAndForwardThroughTheGame()
		{
			startGame(GameRelationship.PlayingBlack, new ChessBoard());
			_game.Server.OnEventMove(7, move("e2e4"), "e4");
			_game.Server.OnEventMove(7, move("e7e5"), "e5");
			_game.FramesUntil(() => pieceAt("e5") != null);

			var list = _game.GameScreen.Widgets.OfType<MoveListWidget>().Single();
			// The step is scaled as the widget scales it. Two and a half steps to the right go
			// back two moves, to position 0, and the half step keeps the point clear of a step
			// boundary.
			var step = Configuration.ScaleX(MoveListWidget.StepWidth);
			var start = new Point(list.Position.Center.X, list.Position.Center.Y);
			var touch = new Touch(3, TouchLocationState.Pressed, new Vector2(start.X, start.Y), _game.ScreenManager.Now);
			send(touch);
			touch.State = TouchLocationState.Moved;
			touch.IsDrag = true;
			touch.Current = new Point(start.X + step * 2 + step / 2, start.Y);
			send(touch);

			// -- back at the start: the board shows the first position, and a move that arrives meanwhile waits
			Assert.True(list.IsDragging);
			Assert.Equal(0, Viewing.EventsPlayed);
			_game.FramesUntil(() => pieceAt("e2") != null && pieceAt("e7") != null);
			_game.Server.OnEventMove(7, move("g1f3"), "Nf3");
			// While the list is held, the new move stays unplayed.
			Assert.Equal(0, Viewing.EventsPlayed);

			// -- forward again, past the end, to the live position
			touch.Current = new Point(start.X - step * 2, start.Y);
			send(touch);
			touch.State = TouchLocationState.Released;
			send(touch);
			Assert.False(list.IsDragging);
			Assert.Equal(3, Viewing.EventsPlayed);
			_game.FramesUntil(() => pieceAt("f3") != null && pieceAt("e4") != null && pieceAt("e5") != null);
		}

		[Fact]
		public void HoldingTheBoardDuringAGameOpensTheOffers()
		{
			startGame(GameRelationship.PlayingWhite, new ChessBoard());
			var at = center(4, 3);
			var touch = new Touch(4, TouchLocationState.Pressed, new Vector2(at.X, at.Y), _game.ScreenManager.Now);
			send(touch);
			touch.State = TouchLocationState.Moved;
			// Duration is set past TapAndHoldTime rather than waited out in real time.
			touch.Duration = Configuration.TapAndHoldTime + TimeSpan.FromSeconds(0.1);
			send(touch);
			_game.FramesUntil(() => _game.ScreenManager.Primary is OfferScreen && !_game.ScreenManager.IsInTransition);

			// -- the phone turns while the offers are up, and they close: the game screen under them is drawn again
			_game.GraphicsDeviceManager.PreferredBackBufferWidth = 800;
			_game.GraphicsDeviceManager.PreferredBackBufferHeight = 480;
			_game.GraphicsDeviceManager.ApplyChanges();
			_game.Frames(3);
			_game.ScreenManager.FadeOutPopup();
			_game.FramesUntil(() => _game.ScreenManager.Primary == _game.GameScreen && !_game.ScreenManager.IsInTransition);
		}
	}
}

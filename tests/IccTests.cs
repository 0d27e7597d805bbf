/*
 * Exercises the program's ICC and WCL connections in two ways. With Wire, the test plays the
 * server over a loopback socket: it runs the timestamp handshake, ciphers both directions, and
 * sends datagrams framed by \x19( and \x19). The other tests connect to the StandIn's ICC port,
 * one of them with a Seat as opponent. Start sets Preferences by reflection and records each old
 * value, and Stop writes those values back before disposing. Wire interleaves socket I/O with
 * frames, and Deliver's numbered pings show that the program has consumed everything sent before
 * them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ChessServer;
using Xunit;

namespace ChessClub.Tests
{
	/// <summary>
	/// The ICC connection through the program: the timestamp handshake and cipher, the cracker's
	/// splitting and command characters, and the datagrams, against a server played by the test.
	/// </summary>
	public class IccTests
	{
		// The program pointed at an ICC port; the preferences it changes are put back afterwards.
		static ChessClub Start(ServerType type, int port, string login, string password, Dictionary<string, object> saved)
		{
			var game = Harness.Start();
			var values = new Dictionary<string, object> { { "ServerType", type }, { "ServerAddress", "localhost:" + port }, { "Login", login }, { "Password", password },
				{ "ShowChat", true }, { "ShowShout", true }, { "PlaySpeed", ChessGameSpeed.FiveMinute }, { "PlayAnyone", true },
				{ "PuzzleDifficulty", PuzzleType.Easy }, { "EndgamePractice", EndgameType.KQk } };
			foreach (var value in values)
			{
				// Each property is read before it is written, so the saved dictionary holds the
				// values from before this test.
				var property = typeof(Preferences).GetProperty(value.Key);
				saved[value.Key] = property.GetValue(game.Preferences);
				property.SetValue(game.Preferences, value.Value);
			}
			// The server is rebuilt so that it picks up the new type, address and login.
			game.ReconstructServer();
			return game;
		}

		static void Stop(ChessClub game, Dictionary<string, object> saved)
		{
			// Preferences are restored before Dispose, while the game still holds them.
			foreach (var value in saved)
				typeof(Preferences).GetProperty(value.Key).SetValue(game.Preferences, value.Value);
			game.Dispose();
		}

		// The server's side of one ICC connection, driven a step at a time between the program's frames.
		class Wire : IDisposable
		{
			public ChessClub Game;
			public Socket Socket;
			public TimestampEncryptor SendCipher, ReceiveCipher;
			/// <summary>
			/// Raw keeps bytes as they came off the socket, before deciphering. It is cleared after
			/// the handshake so the test can check that the greeting arrived ciphered.
			/// </summary>
			public List<byte> Raw = new List<byte>();
			/// <summary>
			/// The _pending buffer holds deciphered bytes not yet returned as a line. A partial
			/// line stays there until its '\n' arrives.
			/// </summary>
			List<byte> _pending = new List<byte>();
			/// <summary>
			/// This counter gives each ping its own id, so an answer can be matched to its request.
			/// </summary>
			int _pings;
			TcpListener _listener;
			Dictionary<string, object> _saved = new Dictionary<string, object>();

			public Wire(ServerType type)
			{
				// Port 0 lets the listener take a free port, which is then read back from
				// LocalEndpoint.
				_listener = new TcpListener(IPAddress.Loopback, 0);
				_listener.Start();
				Game = Start(type, ((IPEndPoint)_listener.LocalEndpoint).Port, "alice", "secret", _saved);
				// The constructor steps frames until the program connects, so it returns with the
				// socket accepted.
				Game.FramesUntil(() => _listener.Pending());
				Socket = _listener.AcceptSocket();
			}

			public void Send(string text)
			{
				// Latin1 maps each character to one byte, so \x19, \x9C and the other high
				// characters go out unchanged. After the handshake, the bytes are ciphered in
				// place.
				byte[] data = Encoding.Latin1.GetBytes(text);
				if (SendCipher != null)
					SendCipher.Encrypt(data);
				Socket.Send(data);
				Game.Frames(3);
			}

			// Sends, and lets the program read it before anything else is sent.
			public void SendApart(string text)
			{
				// The 100 ms pause lets the bytes arrive before the frames run, so the program
				// reads them separately from the next Send.
				Send(text);
				Thread.Sleep(100);
				Game.Frames(3);
			}

			// Sends, then pings: the answer comes once the program has cracked everything before the ping.
			public void Deliver(string text)
			{
				// The first Deliver sends text followed by \x9C1 and waits for a line starting
				// \x9A1. The answer can only come after the program has read everything before the
				// ping.
				string ping = (++_pings).ToString();
				Send(text + "\x9C" + ping + "\n");
				ReadLineBeginning("\x9A" + ping);
				Game.Frames(1);
			}

			public string ReadLine()
			{
				string line = null;
				Game.FramesUntil(() =>
				{
					// All available bytes are drained on each frame. Once ReceiveCipher exists,
					// they pass through its Encrypt before being buffered.
					while (Socket.Available > 0)
					{
						byte[] data = new byte[Socket.Available];
						Socket.Receive(data);
						Raw.AddRange(data);
						if (ReceiveCipher != null)
							ReceiveCipher.Encrypt(data);
						_pending.AddRange(data);
					}
					// The line excludes its '\n', and anything after it stays in _pending for the
					// next call. If no full line arrives within 300 frames, FramesUntil fails.
					int end = _pending.IndexOf((byte)'\n');
					if (end == -1)
						return false;
					line = Encoding.Latin1.GetString(_pending.GetRange(0, end).ToArray());
					_pending.RemoveRange(0, end + 1);
					return true;
				});
				return line;
			}

			// Reads past the lines that the program sends unasked, to the one that begins so, without its timestamp.
			public string ReadLineBeginning(string begin)
			{
				string line;
				// A leading timestamp is stripped before comparing, so "123 finger" is checked as
				// "finger". Lines that do not match are dropped.
				while (!(line = Regex.Replace(ReadLine(), "^[0-9]+ ", "")).StartsWith(begin, StringComparison.Ordinal))
				{
				}
				return line;
			}

			public void Dispose()
			{
				// The socket and listener close before the preferences are restored and the game
				// is disposed.
				Socket.Close();
				_listener.Stop();
				Stop(Game, _saved);
			}

			// The timestamp handshake and the login as the server sees them, to Ready.
			public void Login(string password)
			{
				Send("Welcome.\r\nlogin: ");
				// The program answers the prompt with "Timestamp-Client", its fixed key number and
				// its own key.
				string[] hello = ReadLine().Split(' ');
				Assert.Equal("Timestamp-Client", hello[0]);
				Assert.Equal(new ChessClubTimestampClientKey().KeyNumber.ToString(), hello[1]);
				var clientKey = new TimestampKey(hello[2]);
				var serverKey = new TimestampKey();
				var fixedKey = new ChessClubTimestampClientKey();
				Send("Timestamp-Server " + serverKey + "\n");
				// The receive key starts from TimestampKey(0u), and the send key from
				// TimestampKey(1u). Both then fold in the client key, the server key and the fixed
				// key in that order.
				ReceiveCipher = new TimestampEncryptor(new TimestampKey(0u).encrypt(clientKey).encrypt(serverKey).encrypt(fixedKey));
				Raw.Clear();
				Assert.StartsWith("Quenby was here disk=", ReadLine());
				// The plain greeting text must not appear among the raw bytes, which shows it was
				// ciphered on the wire.
				Assert.DoesNotContain("Quenby", Encoding.Latin1.GetString(Raw.ToArray()));
				SendCipher = new TimestampEncryptor(new TimestampKey(1u).encrypt(clientKey).encrypt(serverKey).encrypt(fixedKey));
				Send("Quenby was here\n");
				// After the greeting, the program sends its level2settings line, equal to
				// IccDatagram.DatagramList, and then the login name.
				Assert.Matches("^[0-9]+ level2settings=" + IccDatagram.DatagramList + "$", ReadLine());
				Assert.Matches("^[0-9]+ alice$", ReadLine());
				Send("password: ");
				// A correct password gets datagram 0 naming "Alice", which becomes the program's
				// identity. Anything else gets a rejection and a new login prompt.
				if (ReadLine().EndsWith(" " + password))
					Send("\x19(0 Alice {}\x19)\n");
				else
					Send("Invalid password.\nlogin: ");
			}
		}

		[Fact]
		public void TimestampLoginSplittingAndPings()
		{
			using (var wire = new Wire(ServerType.WCL))
			{
				// WCL uses the same Wire and handshake as ICC.
				Assert.Equal(ServerType.WCL, wire.Game.Server.ServerType);
				wire.Login("secret");
				wire.Game.FramesUntil(() => wire.Game.Server.Status == Server.LoginStatus.Ready);
				Assert.Equal("Alice", wire.Game.Server.Identity);

				// A datagram cut across three reads, the last cut inside its end, plaintext around it, a ping and a board that follows.
				wire.Send("some \x19(15 7 Alice bob 0 Blitz 1 5 0 0 0 1 {} 1500 16");
				wire.SendApart("00 0 {} {} 0 0 0 0 0\x19");
				wire.Send(")\r\ntext\n\x9C" + "4711\n\x9E\n");
				Assert.Equal("\x9A" + "4711", wire.ReadLineBeginning("\x9A"));
				// The "\x9E" line sent after the ping is answered with a bare "\x9B".
				Assert.Equal("\x9B", wire.ReadLine());
				var game = wire.Game.Server.ActiveGame;
				Assert.Equal(7, game.GameID);
				Assert.Equal(GameRelationship.PlayingWhite, game.Relationship);
				// In datagram 15, game 7 has Alice as White and bob, rated 1600, as Black, so the
				// program plays White.
				Assert.Equal(1600, game.BlackPlayer.Rating);
			}
		}

		[Fact]
		public void WrongPasswordFails()
		{
			using (var wire = new Wire(ServerType.ICC))
			{
				wire.Login("other");
				wire.Game.FramesUntil(() => wire.Game.Server.Status == Server.LoginStatus.PasswordFail);
			}
		}

		[Fact]
		public void DatagramsDriveTheGame()
		{
			using (var wire = new Wire(ServerType.ICC))
			{
				wire.Login("secret");
				wire.Game.FramesUntil(() => wire.Game.Server.Status == Server.LoginStatus.Ready);
				var server = wire.Game.Server;
				// Here bob is White, so the program plays Black in a five-minute game.
				wire.Deliver("\x19(15 3 bob Alice 0 Blitz 1 5 0 0 0 1 {} 1600 1500 0 {} {} 0 0 0 0 0\x19)\n");
				var game = server.ActiveGame;
				Assert.Equal(GameRelationship.PlayingBlack, game.Relationship);
				Assert.Equal(5, game.TimeControl.MinutesStart);
				// Datagram 56 carries clocks in milliseconds, so 290000 becomes 290 s.
				wire.Deliver("\x19(56 3 W 290000 0\x19)\x19(56 3 B 280000 0\x19)\n");
				Assert.Equal(new[] { 290.0, 280.0 }, new[] { game.CurrentClock.TimeWhite.TotalSeconds, game.CurrentClock.TimeBlack.TotalSeconds });

				// Datagram 25 lists past moves with their clock seconds, 24 adds Nf3, and 56 sets
				// White's clock. Black's 299 s comes from the e5 entry.
				wire.Deliver("\x19(25 3 * {e4 e2e4 298} {e5 e7e5 299}\x19)\x19(24 3 Nf3 g1f3 0\x19)\x19(56 3 W 290500 0\x19)\n");
				Assert.Equal(3, game.CurrentHalfmoveCount);
				Assert.Equal(ChessPieceType.Knight, game.CurrentBoard.Squares[5, 2].Piece);
				Assert.Equal(TimeSpan.FromMilliseconds(290500), game.CurrentClock.TimeWhite);
				Assert.Equal(TimeSpan.FromSeconds(299), game.CurrentClock.TimeBlack);

				// The first flag of datagram 21 marks a draw offer from White.
				wire.Deliver("\x19(21 3 1 0 0 0 0 0 0 0\x19)\n");
				Assert.True(game.Offers.WhiteOffersDraw);
				// Datagram 22 with 2 takes back two half moves, so the count goes from 3 to 1.
				wire.Deliver("\x19(22 3 2\x19)\n");
				Assert.Equal(1, game.CurrentHalfmoveCount);
				wire.Deliver("\x19(39 3 1\x19)\n");
				Assert.Equal(FlipState.BlackOnBottom, game.Flip);

				// Messages from datagrams 26, 31 and 32 all appear among the game's events.
				wire.Deliver("\x19(26 3 bob {} 0 {good luck}\x19)\x19(31 dave {} {hello there} 4\x19)\x19(32 carol {} 0 {hi all}\x19)\n");
				foreach (var text in new[] { "good luck", "hello there", "hi all" })
					Assert.Contains(game.Events, e => e.Text == text);

				// Alice is Black in this game, so "Res 1-0" is recorded as BlackResigns.
				wire.Deliver("\x19(16 3 1 Res 1-0 {Alice resigns}\x19)\n");
				Assert.Equal(ChessResult.BlackResigns, game.Result);

				server.CommandSendFinger();
				Assert.Equal("finger", wire.ReadLineBeginning("finger"));
				// The finger reply is split between SendApart and Deliver, cutting a Bullet row
				// mid-number.
				wire.SendApart("Finger of Alice:\n                 rating [need] win  loss  draw  disc   best\nBullet           1420         3     4     0     0   14");
				wire.Deliver("50 (2011-02-03)\nBlitz            1500 [5]     6     2     1     0   1500 (2011-02-03)\n\naics% ");
				Assert.Equal(2, server.Ratings.Count);
				Assert.Equal("Blitz", server.Ratings[0].Category);
				// Blitz comes first in Ratings even though Bullet comes first in the reply. Its 9
				// games played are 6 wins + 2 losses + 1 draw.
				Assert.Equal(9, server.Ratings[0].GamesPlayed);
				Assert.Equal("2011-02-03", server.Ratings[1].BestDate);
			}
		}

		[Fact]
		public void PlayAgainstASecondSeatOnTheStandIn()
		{
			var standIn = StandIn.Start(0);
			var saved = new Dictionary<string, object>();
			var game = Start(ServerType.ICC, standIn.IccPort, "alice", "wonderland", saved);
			try
			{
				using (var bob = new Seat(standIn.IccPort, "bob", "builder"))
				{
					var server = (IccServer)game.Server;
					game.FramesUntil(() => server.Status == Server.LoginStatus.Ready && bob.Has("Starting ICC session"));
					Assert.Equal(IccTimestamp.TimestampState.Active, server.Timestamp.State);
					server.Goal = Goal.Play;
					// The program's seek is listed first, so bob's "seek 5 0 u" meets it.
					game.FramesUntil(() => standIn.Club.Sought().Count == 1);
					bob.Send("seek 5 0 u");
					game.FramesUntil(() => server.ActiveGame != null);
					var chess = server.ActiveGame;
					Assert.Equal(GameRelationship.PlayingWhite, chess.Relationship);

					// These coordinates are e2e4: file 4, rank index 1 to 3.
					server.CommandSendMove(new ChessMove { x1 = 4, y1 = 1, x2 = 4, y2 = 3 });
					game.FramesUntil(() => chess.CurrentHalfmoveCount == 1 && bob.Has("1. e4"));
					bob.Send("e5");
					game.FramesUntil(() => chess.CurrentHalfmoveCount == 2);
					Assert.InRange(chess.CurrentClock.TimeWhite, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));

					bob.Send("takeback 1");
					game.FramesUntil(() => chess.Offers != null && chess.Offers.BlackOffersTakeback == 1);
					server.CommandSendAcceptTakeback();
					// Bob's takeback of 1 after e4 e5 leaves one half move once the program
					// accepts.
					game.FramesUntil(() => chess.CurrentHalfmoveCount == 1);

					bob.Send("kibitz good luck");
					server.CommandSendKibitz("thanks");
					game.FramesUntil(() => chess.Events.Exists(e => e.Text == "good luck") && chess.Events.Exists(e => e.Text == "thanks") && bob.Has("kibitzes: thanks"));

					server.CommandSendOfferDraw();
					game.FramesUntil(() => bob.Has("alice offers to draw"));
					bob.Send("draw");
					game.FramesUntil(() => chess.Result == ChessResult.DrawAgree);
				}
			}
			finally
			{
				// The finally block restores preferences and stops the StandIn even when an
				// assertion fails.
				Stop(game, saved);
				standIn.Stop();
			}
		}

		[Fact]
		public void PuzzleAndEndgameOnTheStandInEndWithTheirTexts()
		{
			var standIn = StandIn.Start(0);
			var saved = new Dictionary<string, object>();
			var game = Start(ServerType.WCL, standIn.IccPort, "alice", "wonderland", saved);
			try
			{
				var server = game.Server;
				game.FramesUntil(() => server.Status == Server.LoginStatus.Ready);
				server.Goal = Goal.Puzzle;
				game.FramesUntil(() => server.ActiveGame != null);
				Assert.Equal(GameRelationship.Editing, server.ActiveGame.Relationship);
				// The move is d1d8: file 3 from rank index 0 to 7.
				server.CommandSendMove(new ChessMove { x1 = 3, y1 = 0, x2 = 3, y2 = 7 });
				game.FramesUntil(() => server.IsGoalFinished);
				Assert.Contains(server.VisibleGame.Events, e => e.Text == Strings.FinishedPuzzle);

				// the endgame bot answers a move in the examined ending, takes it back on request, and gives up on stalemate
				server.Goal = Goal.Endgame;
				game.FramesUntil(() => server.ActiveGame != null);
				var chess = server.ActiveGame;
				Assert.Equal(GameRelationship.Editing, chess.Relationship);
				server.CommandSendMove(new ChessMove { x1 = 1, y1 = 0, x2 = 1, y2 = 1 });
				game.FramesUntil(() => chess.CurrentHalfmoveCount == 2);
				server.CommandSendTakebackEndgame();
				game.FramesUntil(() => chess.CurrentHalfmoveCount == 0);
				// The move is b1g6: (1,0) to (6,5).
				server.CommandSendMove(new ChessMove { x1 = 1, y1 = 0, x2 = 6, y2 = 5 });
				game.FramesUntil(() => server.IsGoalFinished);
				Assert.Contains(chess.Events, e => e.Text == Strings.FinishedEndgameFail);
			}
			finally
			{
				Stop(game, saved);
				standIn.Stop();
			}
		}
	}
}

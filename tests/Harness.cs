using System;
using System.IO;
using System.Threading;
using System.Text;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using TaldaZa.Animation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChessClub.Tests
{
	/// <summary>
	/// Starts the real program as the desktop start does and steps it frame by frame.
	/// </summary>
	public static class Harness
	{
		/// <summary>
		/// Each test run keeps its preferences (IsolatedStorage, under XDG_DATA_HOME) in a folder of its own,
		/// away from the user's and from other runs.
		/// </summary>
		[ModuleInitializer]
		internal static void OwnPreferences()
		{
			// The module initializer runs before any test. The temporary folder is new each run
			// and is not removed here.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("chessclub-tests").FullName);
		}

		public static ChessClub Start()
		{
			// -- the phone ran one game; a test run makes one per test, so what a game leaves in statics when it closes is reset:
			// the slide's SpriteBatch on the closed device, and MonoGame's sound system, closed but still marked initialized
			typeof(ScreenManager).GetNestedType("SlideTransition", BindingFlags.NonPublic).GetField("_spriteBatch", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			var soundState = typeof(SoundEffect).GetField("_systemState", BindingFlags.NonPublic | BindingFlags.Static);
			// The field's enum type is reached through FieldType, and 0 is its zero value.
			soundState.SetValue(null, Enum.ToObject(soundState.FieldType, 0));
			var game = new ChessClub();
			Program.Start(game);
			// The first RunOneFrame initializes the game and loads its content before a test
			// touches any screen.
			game.RunOneFrame();
			return game;
		}

		public static void Frames(this ChessClub game, int count)
		{
			for (int i = 0; i < count; i++)
				game.RunOneFrame();
		}

		/// <summary>
		/// Steps the program until the condition holds; fails after the given number of frames.
		/// </summary>
		public static void FramesUntil(this ChessClub game, Func<bool> condition, int maxFrames = 300)
		{
			for (int i = 0; i < maxFrames; i++)
			{
				// The condition is checked before each frame, so one already true costs no frame.
				// The final assert checks once more after maxFrames frames.
				if (condition())
					return;
				game.RunOneFrame();
			}
			Assert.True(condition(), "condition not reached in " + maxFrames + " frames");
		}
	}

	/// <summary>
	/// A plain terminal client of the stand-in server, as `nc localhost PORT` would be.
	/// </summary>
	public class Seat : IDisposable
	{
		readonly TcpClient _client;
		readonly StringBuilder _text = new StringBuilder();

		public Seat(int port, string login, string password = null)
		{
			_client = new TcpClient("localhost", port);
			// A background reader lets Has be polled while the test thread steps frames. Closing
			// the socket in Dispose throws in Read, which ends the loop.
			new Thread(() =>
			{
				var buffer = new byte[4096];
				int count;
				try
				{
					while ((count = _client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
						lock (_text)
							_text.Append(Encoding.UTF8.GetString(buffer, 0, count));
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
			Send(login);
			// An empty line stands in for a missing password.
			Send(password ?? "");
			// Waits at most 100 × 20 ms = 2 s, and returns without failing if the session never
			// starts.
			for (int i = 0; i < 100 && !Has("**** Starting "); i++)
				Thread.Sleep(20);
		}

		public void Send(string line)
		{
			var data = Encoding.UTF8.GetBytes(line + "\n");
			_client.GetStream().Write(data, 0, data.Length);
		}

		public bool Has(string text)
		{
			lock (_text)
				return _text.ToString().Contains(text);
		}

		public void Dispose()
		{
			_client.Close();
		}
	}
}

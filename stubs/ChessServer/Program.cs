using System;
using System.IO;
using System.Threading;

namespace ChessServer
{
	// Stand-in: the chess servers Chess Club connects to (FICS at freechess.org; ICC and WCL on a second port), as one
	// small program on loopback ports over one game core (Club). Start: dotnet run --project stubs/ChessServer -- --fics 5000 --icc 5001

	/// <summary>
	/// The stand-in server: its club and its front ends. Tests start it in-process with Start(0) (any free port).
	/// </summary>
	public class StandIn
	{
		public Club Club;
		public Listener Fics;
		public Listener Icc;

		public int FicsPort { get { return Fics.Port; } }
		public int IccPort { get { return Icc.Port; } }

		public static StandIn Start(int ficsPort, int lectureStepMs = 3000, TextWriter log = null, string dataDir = null, int iccPort = 0)
		{
			StandIn standIn = new StandIn();
			standIn.Club = new Club(dataDir ?? Path.Combine(AppContext.BaseDirectory, "data"), lectureStepMs, log);
			standIn.Fics = new Listener(standIn.Club, ficsPort, (club, client, number) => new FicsSession(club, client, number));
			standIn.Icc = new Listener(standIn.Club, iccPort, (club, client, number) => new IccSession(club, client, number));
			return standIn;
		}

		public void Stop()
		{
			Fics.Stop();
			Icc.Stop();
			Club.Stop();
		}

		static void Main(string[] args)
		{
			int fics = 5000, icc = 5001, step = 3000;
			string data = null;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--fics")
					fics = int.Parse(args[i + 1]);
				else if (args[i] == "--icc")
					icc = int.Parse(args[i + 1]);
				else if (args[i] == "--lecture-step")
					step = int.Parse(args[i + 1]);
				else if (args[i] == "--data")
					data = args[i + 1];
				else
					Console.WriteLine("not served by this build: " + args[i] + " " + args[i + 1]);
			}
			StandIn standIn = Start(fics, step, Console.Out, data, icc);
			Console.WriteLine("ICC and WCL on localhost:" + standIn.IccPort);
			Console.WriteLine("FICS on localhost:" + standIn.FicsPort + " (accounts in " + Path.Combine(data ?? Path.Combine(AppContext.BaseDirectory, "data"), "accounts.txt") + ")");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}

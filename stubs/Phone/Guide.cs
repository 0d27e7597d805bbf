// Stand-in for the phone's Microsoft.Xna.Framework.GamerServices.Guide (XNA 4.0 on Windows Phone 7),
// which MonoGame does not serve. The on-screen keyboard is the terminal: the title, description and
// default text are printed, and one line of standard input is the answer (end of input cancels: null).
// The marketplace trial flag is always on (unpaid); only a test's own call may set it otherwise.
using System;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.GamerServices
{
	public static class Guide
	{
		public static bool IsTrialMode { get; set; } = true;

		public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state)
		{
			return BeginShowKeyboardInput(player, title, description, defaultText, callback, state, false);
		}

		public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state, bool usePasswordMode)
		{
			Console.WriteLine("[keyboard] " + title);
			Console.WriteLine("[keyboard] " + description);
			Console.WriteLine("[keyboard] default: " + (usePasswordMode ? new string('*', (defaultText ?? "").Length) : defaultText));
			var task = Task.Factory.StartNew(s => Console.In.ReadLine(), state);
			if (callback != null)
				task.ContinueWith(t => callback(t));
			return task;
		}

		public static string EndShowKeyboardInput(IAsyncResult result)
		{
			return ((Task<string>)result).Result;
		}
	}
}

// Stand-in for the phone's Microsoft.Phone.Tasks.WebBrowserTask (Windows Phone SDK 7.1):
// there is no browser to hand the page to, so Show prints the address it would open.
using System;

namespace Microsoft.Phone.Tasks
{
	public class WebBrowserTask
	{
		public Uri Uri { get; set; }

		public void Show()
		{
			Console.WriteLine("[browser] " + Uri);
		}
	}
}

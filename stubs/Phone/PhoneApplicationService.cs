// Stand-in for the phone's Microsoft.Phone.Shell.PhoneApplicationService (Windows Phone SDK):
// it holds the screen-lock (idle detection) mode and prints each change.
using System;

namespace Microsoft.Phone.Shell
{
	public enum IdleDetectionMode { Enabled, Disabled }

	public class PhoneApplicationService
	{
		public static PhoneApplicationService Current { get; } = new PhoneApplicationService();

		IdleDetectionMode _userIdleDetectionMode = IdleDetectionMode.Enabled;

		public IdleDetectionMode UserIdleDetectionMode
		{
			get { return _userIdleDetectionMode; }
			set
			{
				_userIdleDetectionMode = value;
				Console.WriteLine("[phone] user idle detection " + value.ToString().ToLower());
			}
		}
	}
}

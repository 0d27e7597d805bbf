/*
 * Exposes each user setting as a property that reads from and writes to one SettingsFile under a
 * fixed key, passing a default with each read. A few setters also push the new value into the
 * static Configuration, and the constructor copies the theme and accent color there at startup.
 * Square, chat and panel colors are derived from BoardColor by HSL adjustments. Three timestamp
 * slots record recent game starts so that GamesPlayedThisHour can count them.
 */
using System;
using Microsoft.Xna.Framework;

using TaldaZa.Animation;
using TaldaZa.Util;

namespace ChessClub
{
	/// <summary>
	/// This class controls the user's preferences, hopefully in a way which is future-proof.
	/// </summary>
	public class Preferences
	{
		#region Member Variables

		/// <summary>
		/// The key strings are the names values are stored under; renaming one leaves values saved
		/// under the old name unread.
		/// </summary>
		public int BoardHue
		{
			get { return File.Get<int>("BoardHue", 0); }
			set { File.Set<int>("BoardHue", value); }
		}

		public int BoardTexture
		{
			get { return File.Get<int>("BoardTexture", 1); }
			set { File.Set<int>("BoardTexture", value); }
		}

		public bool HighlightLastMove
		{
			get { return File.Get<bool>("HighlightLastMove", true); }
			set { File.Set<bool>("HighlightLastMove", value); }
		}

		public bool ShowChat
		{
			get { return File.Get<bool>("ShowChat", false); }
			set { File.Set<bool>("ShowChat", value); }
		}

		public bool ShowShout
		{
			get { return File.Get<bool>("ShowShout", false); }
			set { File.Set<bool>("ShowShout", value); }
		}

		public bool PlaySounds
		{
			get { return File.Get<bool>("PlaySounds", true); }
			set { File.Set<bool>("PlaySounds", value); }
		}

		public bool VerifiedAge
		{
			get { return File.Get<bool>("VerifiedAge", false); }
			set { File.Set<bool>("VerifiedAge", value); }
		}

		public ServerType ServerType
		{
			get { return File.Get<ServerType>("ServerType", ServerType.FICS); }
			set { File.Set<ServerType>("ServerType", value); }
		}

		public string ServerAddress
		{
			get { return File.Get<string>("ServerAddress", "freechess.org"); }
			set { File.Set<string>("ServerAddress", value); }
		}

		public bool IsGuest
		{
			get { return File.Get<bool>("IsGuest", true); }
			set { File.Set<bool>("IsGuest", value); }
		}

		public string Login
		{
			get { return File.Get<string>("Login", "MyLoginName"); }
			set { File.Set<string>("Login", value); }
		}

		public string Password
		{
			get { return File.Get<string>("Password", ""); }
			set { File.Set<string>("Password", value); }
		}

		public ChessGameSpeed WatchSpeed
		{
			get { return File.Get<ChessGameSpeed>("WatchSpeed", ChessGameSpeed.FiveMinute); }
			set { File.Set<ChessGameSpeed>("WatchSpeed", value); }
		}

		public PuzzleType PuzzleDifficulty
		{
			get { return File.Get<PuzzleType>("PuzzleDifficulty", PuzzleType.Medium); }
			set { File.Set<PuzzleType>("PuzzleDifficulty", value); }
		}

		public EndgameType EndgamePractice
		{
			get { return File.Get<EndgameType>("EndgamePractice", EndgameType.KBNk); }
			set { File.Set<EndgameType>("EndgamePractice", value); }
		}

		public bool PreventLockScreen
		{
			get { return File.Get<bool>("PreventLockScreen", true); }
			set { File.Set<bool>("PreventLockScreen", value); }
		}

		public ChessGameSpeed PlaySpeed
		{
			get { return File.Get<ChessGameSpeed>("PlaySpeed", ChessGameSpeed.FiveMinute); }
			set { File.Set<ChessGameSpeed>("PlaySpeed", value); }
		}

		public int CustomSpeedMinutes
		{
			get { return File.Get<int>("CustomSpeedMinutes", 2); }
			set { File.Set<int>("CustomSpeedMinutes", value); }
		}

		public int CustomSpeedIncrement
		{
			get { return File.Get<int>("CustomSpeedIncrement", 12); }
			set { File.Set<int>("CustomSpeedIncrement", value); }
		}

		public string CustomPlayParams
		{
			get { return File.Get<string>("CustomPlayParams", ""); }
			set { File.Set<string>("CustomPlayParams", value); }
		}

		public bool PlayRated
		{
			get { return File.Get<bool>("PlayRated", false); }
			set { File.Set<bool>("PlayRated", value); }
		}

		public bool PlayAnyone
		{
			get { return File.Get<bool>("PlayAnyone", true); }
			set { File.Set<bool>("PlayAnyone", value); }
		}

		public string PlayOpponent
		{
			get { return File.Get<string>("PlayOpponent", "MyNemesis"); }
			set { File.Set<string>("PlayOpponent", value); }
		}

		public DateTime RecentGame1
		{
			// DateTime(0) marks an empty slot; GameIsRecent treats zero ticks as not recent, and
			// RecordGameStart fills such slots first.
			get { return File.Get<DateTime>("RecentGame1", new DateTime(0)); }
			set { File.Set<DateTime>("RecentGame1", value); }
		}

		public DateTime RecentGame2
		{
			get { return File.Get<DateTime>("RecentGame2", new DateTime(0)); }
			set { File.Set<DateTime>("RecentGame2", value); }
		}

		public DateTime RecentGame3
		{
			get { return File.Get<DateTime>("RecentGame3", new DateTime(0)); }
			set { File.Set<DateTime>("RecentGame3", value); }
		}

		public bool IsLightTheme
		{
			get { return File.Get<bool>("IsLightTheme", false); }
			set
			{
				File.Set<bool>("IsLightTheme", value);
				// Configuration holds the active theme, so readers of Configuration.IsLightTheme
				// such as MenuBackgroundColor see the new value.
				Configuration.IsLightTheme = value;
			}
		}

		public int AccentColorHue
		{
			get { return File.Get<int>("AccentColorHue", 0); }
			set
			{
				File.Set<int>("AccentColorHue", value);
				// The new hue is stored, then Configuration.AccentColor is refreshed from the
				// AccentColor property.
				Configuration.AccentColor = AccentColor;
			}
		}

		public Color AccentColor
		{
			get { return File.Get<Color>("AccentColor", DefaultAccentColor); }
			set
			{
				File.Set<Color>("AccentColor", value);
				Configuration.AccentColor = AccentColor;
			}
		}

		public Color BoardColor
		{
			get { return File.Get<Color>("BoardColor", DefaultBoardColor); }
			set { File.Set<Color>("BoardColor", value); }
		}

		public Color DefaultBoardColor
		{
			get { return new Color(211, 182, 129); }
		}

		public Color DefaultAccentColor
		{
			get { return new Color(270, 74, 60); }
		}

		/// <summary>
		/// Converts BoardColor to HSL, shifts hue, saturation and lightness by the given amounts,
		/// and returns the result as a Color.
		/// </summary>
		public Color AdjustBoardColor(int dH, int dS, int dL)
		{
			return new HslColor(BoardColor).Adjust(dH, dS, dL);
		}

		public Color LightSquareColor
		{
			// Light squares raise saturation by 10 and lightness by 50 from BoardColor;
			// DarkSquareColor applies the opposite shifts.
			get { return AdjustBoardColor(0, 10, 50); }
		}

		public Color DarkSquareColor
		{
			get { return AdjustBoardColor(0, -10, -50); }
		}

		public Color MenuBackgroundColor
		{
			get
			{
				if (Configuration.IsLightTheme)
				{
					return Color.White;
				}
				else
				{
					return Color.Black;
				}
			}
		}

		public Color ChatBackgroundColor
		{
			get
			{
				// Panel colors depend on the theme: in the dark theme they are much darker than
				// the board color, and in the light theme they are lighter.
				if (!Configuration.IsLightTheme)
				{
					return AdjustBoardColor(-10, -30, -120);
				}
				else
				{
					return AdjustBoardColor(-10, -30, 70);
				}
			}
		}

		public Color PlayerBackgroundColor
		{
			get
			{
				if (!Configuration.IsLightTheme)
				{
					return AdjustBoardColor(-10, -20, -70);
				}
				else
				{
					return AdjustBoardColor(-10, -30, 50);
				}
			}
		}

		public Color BoardLineColor
		{
			get
			{
				if (!Configuration.IsLightTheme)
				{
					return Color.Black;
				}
				else
				{
					return Color.White;
				}
			}
		}

		/// <summary>
		/// Counts how many of the three recorded start times fall within the last hour, so the
		/// result is between 0 and 3.
		/// </summary>
		public int GamesPlayedThisHour
		{
			get
			{
				int count = 0;

				if (GameIsRecent(RecentGame1))
				{
					count++;
				}

				if (GameIsRecent(RecentGame2))
				{
					count++;
				}

				if (GameIsRecent(RecentGame3))
				{
					count++;
				}

				return count;
			}
		}

		#endregion

		#region Public Functions

		/// <summary>
		/// Overwrites the oldest of the three slots with the current time. An empty slot has zero
		/// ticks and so is always the oldest, and ties go to the lower-numbered slot. After three
		/// starts, each new start replaces the earliest one.
		/// </summary>
		public void RecordGameStart()
		{
			if (RecentGame1.Ticks <= RecentGame2.Ticks && RecentGame1.Ticks <= RecentGame3.Ticks)
			{
				RecentGame1 = DateTime.Now;
			}
			else if (RecentGame2.Ticks <= RecentGame1.Ticks && RecentGame2.Ticks <= RecentGame3.Ticks)
			{
				RecentGame2 = DateTime.Now;
			}
			else
			{
				RecentGame3 = DateTime.Now;
			}
		}

		#endregion

		#region Implementation: Member Variables

		/// <summary>
		/// Field initializers run before the constructor body, so File is ready when the
		/// constructor reads IsLightTheme and AccentColor.
		/// </summary>
		protected SettingsFile File = new SettingsFile("Chess Club Preferences");

		#endregion

		#region Implementation: Functions

		public Preferences()
		{
			// Copies the stored theme and accent color into Configuration so the shared settings
			// match the saved ones from startup.
			Configuration.IsLightTheme = IsLightTheme;
			Configuration.AccentColor = AccentColor;
		}

		protected bool GameIsRecent(DateTime date)
		{
			// Zero ticks is the unset value of a slot.
			if (date.Ticks == 0)
			{
				return false;
			}
			else
			{
				// 10 * 60 * 60 * 1000 * 1000 ticks is 36,000,000,000 ticks of 100 nanoseconds,
				// which is one hour; the final 1000L makes the product long, since 36,000,000,000
				// would overflow int.
				return (DateTime.Now - date).Ticks < 10 * 60 * 60 * 1000 * 1000L;
			}
		}

		#endregion
	}
}

using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using Microsoft.Phone;

using Res = ChessClub.Resources;
using TaldaZa.Animation;
using TaldaZa.Util;
using TaldaZa.Input;

namespace ChessClub
{
	/// <summary>
	/// This is the main type for your game
	/// </summary>
	public class ChessClub : Microsoft.Xna.Framework.Game
	{
		/// <summary>
		/// The desired frame rate of the game.
		/// ... Since the audio in not yet 100% skip-free, and all real optimization must take place on device -- why waste precision?
		/// ... Since the image quality on device at 32 bits of color is poor, why waste precision?
		/// </summary>
		public const long FRAMES_PER_SECOND = 30;

		public enum ButtonClick { Tap, TapAndHold };
		public GraphicsDeviceManager GraphicsDeviceManager;
		public ScreenManager ScreenManager;
		public InputManager InputManager;
		public Server Server;
		public Resources Resources;
		public MainMenuScreen MainMenuScreen;
		public GameScreen GameScreen;
		public BoardSettingsScreen BoardSettingsScreen;
		public Preferences Preferences;
		public IdleSensor IdleSensor;

		/********************************************************** public : create */
		
		public ChessClub ()
		 	: base ()
		{
			// -- manually control the frame rate, because we are bandwidth-limited and because the framework auto-adjust fails
			TargetElapsedTime = TimeSpan.FromTicks (TimeSpan.TicksPerSecond / FRAMES_PER_SECOND);

			GraphicsDeviceManager = new GraphicsDeviceManager (this);
			GraphicsDeviceManager.IsFullScreen = true;
			GraphicsDeviceManager.PreferredBackBufferWidth = 480;
			GraphicsDeviceManager.PreferredBackBufferHeight = 800;
			GraphicsDeviceManager.SupportedOrientations = DisplayOrientation.Portrait | DisplayOrientation.LandscapeLeft | DisplayOrientation.LandscapeRight;
			// Subscribed before ApplyChanges so the preserve-contents setting is already in place
			// when the device settings are applied.
			GraphicsDeviceManager.PreparingDeviceSettings += OnPreparingDeviceSettings;
			GraphicsDeviceManager.ApplyChanges ();

			// -- provide access to the main graphics device to static object-generating components
			Configuration.Init (GraphicsDevice);

			// Preferences must exist before IdleSensor and before ReconstructServer, which reads
			// server type, login, password and address from it.
			Preferences = new Preferences ();
			IdleSensor = new IdleSensor (Preferences);

			// -- build synchronous components
			Resources = new Resources (this);
			ReconstructServer ();

			// -- construct complex objects of scenery
			ScreenManager = new ScreenManager (this);
			// Screens take Resources and ScreenManager, so both are built before them.
			MainMenuScreen = new MainMenuScreen (ScreenManager, Resources, this);
			GameScreen = new GameScreen (ScreenManager, Resources, this);
			BoardSettingsScreen = new BoardSettingsScreen (ScreenManager, this);
			
			// -- select the main menu screen
			ScreenManager.Select (null, MainMenuScreen, null, ScreenManager.SelectAction.Jump);

			InputManager = new InputManager (this);
			InputManager.Registry.Add (ScreenManager);
		}

		protected void OnPreparingDeviceSettings (Object sender, PreparingDeviceSettingsEventArgs e)
		{
			// Keep back buffer contents when a render target is set and then unset, instead of the
			// default of discarding them.
			e.GraphicsDeviceInformation.PresentationParameters.RenderTargetUsage = RenderTargetUsage.PreserveContents;
		}

		/// <summary>
		/// Makes Server match Preferences. A new server is created only when the preferred type
		/// differs from the current one; ICC and WCL share IccServer and differ by the type
		/// argument. Connection details are copied in both cases, so calling this after a login or
		/// address change updates a kept server too.
		/// </summary>
		public void ReconstructServer ()
		{
			// -- remember the old server, if there was one
			Server oldServer = Server;
			ServerType oldServerType = Server == null ? ServerType.None : Server.ServerType;

			// -- if the server type preference has changed, create a new server
			if (Preferences.ServerType != oldServerType)
			{
				if (Preferences.ServerType == ServerType.ICC)
				{
					Server = new IccServer (this, ServerType.ICC);
				}
				else if (Preferences.ServerType == ServerType.WCL)
				{
					Server = new IccServer (this, ServerType.WCL);
				}
				else if (Preferences.ServerType == ServerType.FICS)
				{
					Server = new FicsServer (this);
				}
			}

			// -- otherwise, keep the same server, but update all of it's server-connection-specific information
			if (Preferences.ServerType == ServerType.FICS && Preferences.IsGuest)
			{
				Server.Login = "guest";
			}
			else
			{
				Server.Login = Preferences.Login;
			}
			Server.Password = Preferences.Password;
			Server.Address = Preferences.ServerAddress;

			// -- remove the old server, if we created a new one
			if (oldServer != null && oldServer != Server)
			{
				for (int i = 0; i < Components.Count; ++i)
				{
					if (Components [i] == oldServer)
					{
						Components.RemoveAt (i);
						oldServer.Stop ();
						break;
					}
				}
			}
		}

		/********************************* public : main menu callbacks */

		public void OnMainMenuClickTitle ()
		{
			ScreenManager.FadeInPopup (
				new AboutScreen (ScreenManager, this));
		}

		public void OnMainMenuClickPlay ()
		{
			// Each handler passes itself as retry, so ResignScreen receives the same tap or hold
			// as its callback.
			if (Pretransition (Goal.Play, ButtonClick.Tap, OnMainMenuClickPlay))
			{
				Transition (Goal.Play);
			}
		}

		public void OnMainMenuHoldPlay ()
		{
			if (Pretransition (Goal.Play, ButtonClick.TapAndHold, OnMainMenuHoldPlay))
			{
				// A hold opens the settings screen without setting Server.Goal.
				ScreenManager.Select (MainMenuScreen, new PlaySettingsScreen (ScreenManager, this), null, ScreenManager.SelectAction.AppearFromRight);
			}
		}

		public void OnMainMenuClickWatch ()
		{
			if (Pretransition (Goal.Watch, ButtonClick.Tap, OnMainMenuClickWatch))
			{
				Transition (Goal.Watch);
			}
		}

		public void OnMainMenuHoldWatch ()
		{
			if (Pretransition (Goal.Watch, ButtonClick.TapAndHold, OnMainMenuHoldWatch))
			{
				ScreenManager.Select (MainMenuScreen, new WatchSettingsScreen (ScreenManager, this), null, ScreenManager.SelectAction.AppearFromRight);
			}
		}

		public void OnMainMenuClickLecture ()
		{
			if (Pretransition (Goal.Lecture, ButtonClick.Tap, OnMainMenuClickLecture))
			{
				Transition (Goal.Lecture);
			}
		}

		public void OnMainMenuClickPuzzle ()
		{
			if (Pretransition (Goal.Puzzle, ButtonClick.Tap, OnMainMenuClickPuzzle))
			{
				Transition (Goal.Puzzle);
			}
		}

		public void OnMainMenuHoldPuzzle ()
		{
			if (Pretransition (Goal.Puzzle, ButtonClick.TapAndHold, OnMainMenuHoldPuzzle))
			{
				ScreenManager.Select (MainMenuScreen, new PuzzleSettingsScreen (ScreenManager, this), null, ScreenManager.SelectAction.AppearFromRight);
			}
		}

		public void OnMainMenuClickEndgame ()
		{
			if (Pretransition (Goal.Endgame, ButtonClick.Tap, OnMainMenuClickEndgame))
			{
				Transition (Goal.Endgame);
			}
		}

		public void OnMainMenuHoldEndgame ()
		{
			if (Pretransition (Goal.Endgame, ButtonClick.TapAndHold, OnMainMenuHoldEndgame))
			{
				ScreenManager.Select (MainMenuScreen, new EndgameSettingsScreen (ScreenManager, this), null, ScreenManager.SelectAction.AppearFromRight);
			}
		}

		public void OnMainMenuClickAccount ()
		{
			// Account settings skip Pretransition, so they open even while a game is running.
			ScreenManager.Select (MainMenuScreen, new AccountSettingsScreen (ScreenManager, this), null, ScreenManager.SelectAction.AppearFromRight);
		}

		public void OnMainMenuClickBack ()
		{
			Exit ();
		}

		/****************************** public : board callbacks */

		public void OnGameScreenClickBack ()
		{
			GameScreen.TapAction = TapAction.None;
			ScreenManager.Select (null, MainMenuScreen, GameScreen, ScreenManager.SelectAction.AppearFromLeft);
		}

		public void OnGameScreenGameHistory (int eventsPlayed)
		{
			Server.OnEventGameHistory (eventsPlayed);
		}

		/// <summary>
		/// Show the boardscreen, in whatever arrangement is sanest.
		/// This function distinguishes between loading a new board (with animation) and returning from a popup menu.
		/// </summary>
		public void OnStartPlayingGame ()
		{
			// -- if we were on the main menu, make use then select the game screen as primary
			// if the primary was hidden behind, it was never swapped into secondary and hidden when the game board appeared,
			// ... so it must be correct to name the current primary as the old screen to show
			if (ScreenManager.Primary == MainMenuScreen || ScreenManager.Secondary == MainMenuScreen)
			{
				// Whatever is primary, menu or not, is passed as the screen being left.
				ScreenManager.Select (ScreenManager.Primary, GameScreen, null, ScreenManager.SelectAction.AppearFromRight);
			}

			// -- otherwise, if the game board is neither the primary nor the secondary screen, it must be brought
			// ... to the primary position
			// the main menu, however, must play an animation for leaving the game screen
			else if (ScreenManager.Primary != GameScreen && ScreenManager.Secondary != GameScreen)
			{
				// Reached only when the board is neither primary nor secondary; the menu is passed
				// as the screen being left and the current primary as the third argument. When the
				// board is already primary or secondary nothing changes.
				ScreenManager.Select (MainMenuScreen, GameScreen, ScreenManager.Primary, ScreenManager.SelectAction.AppearFromLeft);
			}
		}

		/********************************* public : helpers */

		public bool Pretransition (Goal newGoal, ButtonClick Click, OnResignDelegate retry)
		{
			// -- determine current goal taking only acceptable goals into account
			Goal currentGoal = Server.IsGoalFinished ? Goal.None : Server.Goal;

			// -- if the new goal is the same as the previous, it was really just a tap, and we ignore holds
			if (newGoal == currentGoal && Click == ButtonClick.Tap)
			{
				// Tapping the current goal only shows the board again instead of restarting it. A
				// finished goal counts as None, so tapping the goal that just finished starts it
				// anew. A hold on the current goal skips this and goes on to its settings screen.
				ScreenManager.Select (ScreenManager.Primary, GameScreen, null, ScreenManager.SelectAction.AppearFromRight);
				return false;
			}

			// -- if the board is already playing and we are changing goals, the user must agree to resign first
			if (currentGoal == Goal.Play && Server.IsPlaying)
			{
				// This comes after the same-goal test, so tapping Play during a running game just
				// returns to the board. Any other goal asks for resignation first, and retry is
				// handed to ResignScreen as its callback.
				ScreenManager.FadeInPopup (
					new ResignScreen (ScreenManager, this, retry));
				PlaySound (SoundEffectType.Alert);
				return false;
			}

			// -- if we're going into play and this is a trial version, there is a maximum number of games that might be played per hour
			if (newGoal == Goal.Play && Configuration.IsTrial && Preferences.GamesPlayedThisHour >= 3)
			{
				// The trial limit of 3 games per hour applies to holds as well, so a hold on Play
				// in that state shows TrialScreen instead of the settings.
				ScreenManager.FadeInPopup (
					new TrialScreen (ScreenManager, this));
				PlaySound (SoundEffectType.Alert);
				return false;
			}

			// true lets the caller go on; every false path has already shown a screen or popup.
			return true;
		}

		public void Transition (Goal newGoal)
		{
			Server.Goal = newGoal;
			ScreenManager.Select (ScreenManager.Primary, GameScreen, null, ScreenManager.SelectAction.AppearFromRight);
		}

		/// <summary>
		/// Play one of the game's sounds.
		/// </summary>
		/// <param name="type">
		/// Type of sound
		/// </param>
		public void PlaySound (SoundEffectType type)
		{
			PlaySound (type, 0);
		}

		public void PlaySound (SoundEffectType type, ChessPlayer player, ChessPlayer playing)
		{
			// && binds tighter than ||: the higher pitch goes to the side being played, or to
			// White when playing is None; the other side gets the lower pitch. Pitch runs from -1
			// to 1 for an octave down or up, so 0.15 is about 1.8 semitones.
			if (player == ChessPlayer.White && playing == ChessPlayer.None || playing == player)
			{
				PlaySound (type, 0.15f);
			}
			else
			{
				PlaySound (type, -0.15f);
			}
		}

		/// <summary>
		/// Play one of the game's sounds.
		/// </summary>
		/// <param name="type">
		/// Type of sound
		/// </param>
		public void PlaySound (SoundEffectType type, float pitch)
		{
			if (Preferences.PlaySounds)
			{
				switch (type)
				{
					// Full volume and centered pan. Types without a case play nothing, and nothing
					// plays while PlaySounds is off.
					case SoundEffectType.Alert:	 		Resources.SoundAlert.Play (1.0f, pitch, 0.0f);	 	break;
					case SoundEffectType.BadInput:	 	Resources.SoundBadInput.Play (1.0f, pitch, 0.0f);	break;
					case SoundEffectType.Capture: 		Resources.SoundCapture.Play (1.0f, pitch, 0.0f);	break;
					case SoundEffectType.Castle:	 		Resources.SoundCastle.Play (1.0f, pitch, 0.0f);		break;
					case SoundEffectType.Check: 		Resources.SoundCheck.Play (1.0f, pitch, 0.0f);		break;
					case SoundEffectType.Draw: 			Resources.SoundDraw.Play (1.0f, pitch, 0.0f);		break;
					case SoundEffectType.Lose: 			Resources.SoundLose.Play (1.0f, pitch, 0.0f);		break;
					case SoundEffectType.Move:	 		Resources.SoundMove.Play (1.0f, pitch, 0.0f);		break;
					case SoundEffectType.Start:	 		Resources.SoundStart.Play (1.0f, pitch, 0.0f);		break;
					case SoundEffectType.Tap:	 		Resources.SoundTap.Play (1.0f, pitch, 0.0f);		break;
					case SoundEffectType.Win:	 		Resources.SoundWin.Play (1.0f, pitch, 0.0f);		break;
				}
			}
		}
	}
}

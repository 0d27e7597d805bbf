using System.Collections.Generic;
using System.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;

using Microsoft.Phone.Tasks;

using TaldaZa.Animation;

namespace ChessClub
{
	/// <summary>
	/// Shows the player how high his fingerprinted rating is compared to other Chess Club members.
	/// </summary>
	public class ViewRatingScreen : Screen
	{
		// Maximum number of ratings we can display.
		protected const int NumRatingsMax = 4;

		// During a login normally we don't want to ask for ratings.  Unless the
		// login is simply getting us to the Ready state, then we will auto-ask
		// for ratings after the login process successfully completes.
		protected bool _askingForRatings;

		// Background of entire page.
		protected MenuBackgroundWidget _backgroundWidget;

		// Our title.
		protected TextWidget _titleWidget;

		// We will have two text widgets for each rating line.  One is the rating
		// description and the other shows the current and best ratings.
		protected TextWidget[] _textWidgets = new TextWidget [2*NumRatingsMax];

		// Save the server's login status now so we won't rebuild in Update unless
		// something really happened.  If we're not connected then the status
		// text will tell what's going on.
		protected Server.LoginStatus _lastLoginStatus;

		// Other game data.
		public ChessClub App;
		public Screen ParentScreen;
		public int DepthBackground = 200;
		public int DepthButtons = 100;

		/// <summary>
		/// Initializes a new instance of the <see cref="ChessClub.ViewRatingScreen"/> class.
		/// </summary>
		/// <param name='screenManager'>
		/// Screen manager.
		/// </param>
		public ViewRatingScreen(ScreenManager screenManager, ChessClub app, Screen parentScreen)
		: base(screenManager)
		{
			App = app;
			ParentScreen = parentScreen;
			_askingForRatings = false;
		}

		/// <summary>
		/// Loads the content.  This must call LayoutPage again so all the content will be sized properly.
		/// </summary>
		public override void LoadContent()
		{
			// Create our widgets as part of our loading.
			Widgets.AddLast(_backgroundWidget = new MenuBackgroundWidget(
				App, this, DepthBackground, App.Resources, App.Preferences));
			Widgets.AddLast(_titleWidget = new TextWidget(this, DepthButtons));
			// Each rating row uses two widgets: the even index holds the name and current rating,
			// and the next odd index holds the best-rating and games details.
			for (int i = 0; i < 2*NumRatingsMax; i++)
			{
				Widgets.AddLast(_textWidgets[i] = new TextWidget(this, DepthButtons));
			}

			// Finish the loading.
			base.LoadContent();
		}

		public override void UnloadContent()
		{
			_backgroundWidget = null;
			_titleWidget = null;
			for (int i = 0; i < 2*NumRatingsMax; i++)
			{
				_textWidgets[i] = null;
			}

			Widgets.Clear();
			base.UnloadContent();
		}

		/// <summary>
		/// Lay out every on-screen element now that we know the size.
		/// </summary>
		public override void Layout()
		{
			CompiledText.Style titleStyle =
				new CompiledText.Style(App.Resources.MajorFont);
			CompiledText.Style listStyle =
				new CompiledText.Style(App.Resources.MajorFont);
			CompiledText.Style moreStyle =
				new CompiledText.Style(App.Resources.SmallFont);

			// Define the title text.
			_titleWidget.Text = new CompiledText(
				Strings.ViewRatingTitle, CompiledText.MarkupType.HtmlMarkup, titleStyle);
			_titleWidget.Layout(0.02, 0.04, 1, 0.1);

			// Define our text widget positions.
			double top = 0.14;
			// Each row takes 0.22 of the screen height. Rows start at 0.14, 0.36, 0.58 and 0.80,
			// and the details sit 0.09 below the name. The last row's details end at 0.99.
			for (int i = 0; i < NumRatingsMax; i++)
			{
				// First the rating name.
				_textWidgets[i*2].Text = null;
				_textWidgets[i*2].Layout(0.02, top,        0.96, 0.08);

				// Then the current/best ratings.
				_textWidgets[i*2+1].Text = null;
				_textWidgets[i*2+1].Layout(0.08, top+0.09,        0.9, 0.10);

				// Blank space between.
				top += 0.22;
			}

			// Put in the available rating lines.
			int numRatings = 0;
			string html, bestHtml;
			List<ServerRating> ratings = App.Server.Ratings;
			if (ratings != null)
			{
				foreach (ServerRating rating in ratings)
				{
					// A zero current rating is skipped without using a row. The loop stops once
					// four rows are filled.
					if (rating.CurrentRating == 0) continue;
					if (numRatings >= NumRatingsMax) break;

					html = "" + rating.Category + "    <i>" + rating.CurrentRating + "</i>";
					bestHtml = "";
					// The best rating is shown only when it beats the current rating and a date is
					// known.
					if ((rating.BestRating > rating.CurrentRating) &&
						(rating.BestDate != null) && (rating.BestDate != ""))
					{
						bestHtml = string.Format(Strings.ViewRatingBest, 
							rating.BestRating, rating.BestDate);
					}

					if (rating.GamesPlayed != 0)
					{
						// The paragraph break is added only when a best-rating line comes before
						// the games line.
						if (bestHtml != "") bestHtml += "<p>";
						bestHtml += string.Format(Strings.ViewRatingGames,
							rating.GamesPlayed, rating.GamesWon, rating.GamesLost, rating.GamesDrawn);
					}

					// Rows are indexed by numRatings rather than by list position, so skipped
					// ratings leave no gaps.
					_textWidgets[numRatings*2].Text = new CompiledText(
						html, CompiledText.MarkupType.HtmlMarkup,
						listStyle, Configuration.ScaleX(0.96));

					_textWidgets[numRatings*2+1].Text = new CompiledText(
						bestHtml, CompiledText.MarkupType.HtmlMarkup,
						moreStyle, Configuration.ScaleX(0.9));

					numRatings++;
				}
			}

			// If nothing to show, show status.
			if (numRatings == 0)
			{
				// Server status text takes priority. Otherwise a null list means the request is
				// still pending, and an empty or all-zero list means there is nothing to show.
				string text = App.Server.StatusText;
				if (text == null)
				{
					if (App.Server.Ratings == null)
					{
						text = Strings.ViewRatingWait;
					}
					else
					{
						text = Strings.ViewRatingNone;
					}
				}

				// The status goes in the name widget of the second row, below the title.
				_textWidgets[2].Text = new CompiledText(
					text, CompiledText.MarkupType.HtmlMarkup,
					moreStyle, Configuration.ScaleX(0.96));
			}

			// Remember we did this render in case status changes.
			_lastLoginStatus = App.Server.Status;
		}

		/// <summary>
		/// Update with user input, etc.  We also use our Update pass to see
		/// if the view changed enough that we have to re-layout.
		/// </summary>
		public override void Update(GraphicsDevice device, GameTime gameTime)
		{
			// Go back when the back button is pressed.
			if ((GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed) &&
				!ScreenManager.IsInTransition)
			{
				ScreenManager.Select(App.MainMenuScreen, ParentScreen,
					this, ScreenManager.SelectAction.AppearFromLeft);
			}

			// Server is ready and we're not asking.  Get our current rating now.
			if ((App.Server.Status == Server.LoginStatus.Ready) && !_askingForRatings)
			{
				_askingForRatings = true;
				App.Server.PurgeRatings();
				App.Server.CommandSendFinger();
				Layout();
			}

			// Server is not ready and we are asking.  Go back to not asking.
			else if ((App.Server.Status != Server.LoginStatus.Ready) && _askingForRatings)
			{
				_askingForRatings = false;
				Layout();
			}

			// Handle other things that may change the layout.
			else if (_lastLoginStatus != App.Server.Status)
			{
				Layout();
			}

			// Finish
			base.Update(device, gameTime);
		}
	}
}

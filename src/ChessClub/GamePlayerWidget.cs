/*
 * Draws a player's bar as a filled background rectangle with, once set, one line of markup naming
 * the side and the player with titles and rating. The text sits a margin in from the left edge and
 * is centered vertically.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TaldaZa.Animation;

namespace ChessClub
{
    /// <summary>
    /// A player's bar above or below the board: the side, and the player's name with titles and rating.
    /// </summary>
    public class GamePlayerWidget : Widget
    {
        public const double TextLeftEdge = 0.02;
        public Resources Resources;
        public Color BackgroundColor;

        public GamePlayerWidget(Screen screen, int depth, Resources resources)
            : base(screen, depth)
        {
            Resources = resources;
        }

        public void Set(ChessPlayer side, GamePlayer player)
        {
            // With no side or no player the text is dropped, and only the background is drawn.
            if (side == ChessPlayer.None || player == null)
            {
                _text = null;
            }
            else
            {
                var prefix = side == ChessPlayer.White ? Strings.WhitePlayerPrefix : Strings.BlackPlayerPrefix;
                // The name goes inside a <b> tag after the side prefix, so the HtmlMarkup style
                // sets the name apart from the prefix.
                _text = new CompiledText(prefix + " <b>" + Misc.AssemblePlayerName(player.Identity, player.Titles, player.Rating) + "</b>",
                    CompiledText.MarkupType.HtmlMarkup, new CompiledText.Style(Resources.MinorFont), 0);
            }
        }

        public override void Draw(GraphicsDevice device)
        {
            if (_primitive == null || _primitive.Position != Position)
            {
                _primitive = new PrimitiveRect(device, Position);
            }
            _primitive.Fill(Screen.SpriteBatch, null, BackgroundColor);
            if (_text != null)
            {
                // TextLeftEdge is a fraction that Configuration.ScaleX turns into pixels. The text
                // rectangle starts that far in and is narrowed by the same amount.
                var margin = Configuration.ScaleX(TextLeftEdge);
                _text.Draw(Screen.SpriteBatch, new Rectangle(Position.X + margin, Position.Center.Y - _text.Height / 2, Position.Width - margin, _text.Height),
                    Configuration.DefaultTextColor, Configuration.AccentColor);
            }
        }

        protected PrimitiveRect _primitive;
        protected CompiledText _text;
    }
}

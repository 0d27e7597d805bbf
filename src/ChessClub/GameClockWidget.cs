/*
 * Shows a player's clock as minutes and seconds over a filled rectangle. SetRunning and
 * SetNotRunning store the time, and Clear hides it. Update turns the stored time into text each
 * frame, rebuilding the compiled text only when the displayed string changes. Draw paints the
 * background in the running or stopped color and centers the text on it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TaldaZa.Animation;

namespace ChessClub
{
    /// <summary>
    /// A player's clock in minutes and seconds. A running clock counts down from the time it was set with, on the running color.
    /// </summary>
    public class GameClockWidget : Widget
    {
        public Resources Resources;
        public Color StoppedColor;
        public Color RunningColor;

        public GameClockWidget(Screen screen, int depth, Resources resources)
            : base(screen, depth)
        {
            Resources = resources;
        }

        public void Clear()
        {
            _isRunning = false;
            _isSet = false;
        }

        /// <summary>
        /// The start is back-dated by elapsedSinceClockSet, so a clock reported some time ago
        /// already shows that time gone: 60 s set with 2 s elapsed displays 0:58 at once.
        /// </summary>
        public void SetRunning(TimeSpan clockTime, TimeSpan elapsedSinceClockSet)
        {
            _isRunning = true;
            _isSet = true;
            _clockTime = clockTime;
            _timeSet = Screen.ScreenManager.Now - elapsedSinceClockSet;
        }

        public void SetNotRunning(TimeSpan clockTime)
        {
            _isRunning = false;
            _isSet = true;
            _clockTime = clockTime;
        }

        public override void Update(GraphicsDevice device, GameTime gameTime)
        {
            string text = null;
            if (_isSet)
            {
                var left = _isRunning ? _clockTime - (Screen.ScreenManager.Now - _timeSet) : _clockTime;
                // Ticks are truncated to whole seconds and clamped at zero: 125.9 s left shows
                // 2:05, and any negative remainder shows 0:00.
                var seconds = Math.Max(0L, left.Ticks / TimeSpan.TicksPerSecond);
                text = (seconds / 60) + ":" + (seconds % 60).ToString("00");
            }
            // Because strings are compared, a running clock rebuilds its CompiledText about once a
            // second rather than every frame; an unset clock yields null text and draws no
            // numbers.
            if (text != _clockText)
            {
                _clockText = text;
                _text = text == null ? null : new CompiledText(text, CompiledText.MarkupType.HtmlMarkup, new CompiledText.Style(Resources.MediumFont), 0);
            }
            base.Update(device, gameTime);
        }

        public override void Draw(GraphicsDevice device)
        {
            // The rectangle primitive is rebuilt only when the widget's position or size changes.
            if (_primitive == null || _primitive.Position != Position)
            {
                _primitive = new PrimitiveRect(device, Position);
            }
            _primitive.Fill(Screen.SpriteBatch, null, _isRunning ? RunningColor : StoppedColor);
            if (_text != null)
            {
                _text.Draw(Screen.SpriteBatch, new Rectangle(Position.Center.X - _text.Width / 2, Position.Center.Y - _text.Height / 2, _text.Width, _text.Height),
                    Configuration.DefaultTextColor, Configuration.AccentColor);
            }
        }

        protected bool _isRunning;
        protected bool _isSet;
        protected string _clockText;
        protected TimeSpan _clockTime;
        protected TimeSpan _timeSet;
        protected PrimitiveRect _primitive;
        protected CompiledText _text;
    }
}

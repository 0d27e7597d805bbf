using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

using TaldaZa.Input;
using Input = TaldaZa.Input;

namespace TaldaZa.Animation
{
    /// <summary>
    /// Shows one Primary screen and runs its updates, drawing and touches. LeftScreen and
    /// RightScreen can be swiped to; Secondary is the screen behind a popup. Also runs the queue of
    /// timed actions and the slide and fade transitions, during which nothing else updates.
    /// </summary>
    public class ScreenManager : DrawableGameComponent, InputHandler
    {
        // one "frame," which is what one Update and Draw is called, is essentially
        // 16 milliseconds, so the frame times occur at 16 ms intervals to sync
        // with actual drawing

        public TimeSpan Now { get { return GameTime.TotalGameTime; } }
        /// <summary>
        /// Replaced by each Update; Now and FrameTime read it.
        /// </summary>
        public GameTime GameTime = new GameTime();
        public bool IsDrawing { get; private set; }
        public bool AllowSwipe = true;

        public Screen Primary;
        public Screen Secondary;
        public Screen LeftScreen;
        public Screen RightScreen;
        public bool IsContentLoaded;

        public Texture2D Background;
        public Rectangle FullScreen;

        public event ChangedScreens OnChangedScreen;
        public event ChangedLayout OnChangedLayout;

        /// <summary>
        /// When set, Screen.Draw holds this lock for the length of its sprite batch.
        /// </summary>
        public object SpriteBatchLock;
        protected SpriteBatch _spriteBatch;
        public bool IsInTransition { get { return _transition != null; } }
        /// <summary>
        /// A counter, so nested ApplyAllActions calls hold new actions back until the outermost one
        /// ends.
        /// </summary>
        protected int _useDelayedQueue;
        protected Transition _transition;
        /// <summary>
        /// Slides use buffers 1 and 2, fades all three; after a popup fades in, buffer 3 stays on
        /// as Background, and slides never write to it.
        /// </summary>
        private FullScreenBuffer _transitionBuffer1 = new FullScreenBuffer();
        private FullScreenBuffer _transitionBuffer2 = new FullScreenBuffer();
        private FullScreenBuffer _transitionBuffer3 = new FullScreenBuffer();
        protected LinkedList<Action> _actions = new LinkedList<Action>();
        protected LinkedList<Action> _delayedActions = new LinkedList<Action>();

        public ScreenManager(Game game) : base(game)
        {
            DrawOrder = 100;
            UpdateOrder = 100;

            FullScreen = new Rectangle(0, 0, Configuration.ScreenWidth, Configuration.ScreenHeight);
            IsDrawing = false;
            // Constructing adds the manager to Game.Components; it must not be added again.
            Game.Components.Add(this);
        }

        protected override void LoadContent()
        {
            // Set before loading, since load does nothing while IsContentLoaded is false.
            IsContentLoaded = true;

            load(Primary);
            load(Secondary);
            load(LeftScreen);
            load(RightScreen);
        }

        protected override void UnloadContent()
        {
            unload(Primary);
            unload(Secondary);
            unload(LeftScreen);
            unload(RightScreen);

            // Cleared only after unloading, for the same reason.
            IsContentLoaded = false;
        }

        public virtual TimeSpan FrameTime(int frameIndex)
        {
            // With a 16 ms target, FrameTime(3) is Now plus 48 ms.
            return TimeSpan.FromTicks(Now.Ticks + Game.TargetElapsedTime.Ticks * frameIndex);
        }

        public virtual void ProcessTouch(Touch touch)
        {
            // when there is a transition going on, disable touch completely, the transition
            // will finish quickly and processing will be re-enabled
            if (_transition != null)
                return;

            // if a widget or overlay has already beaten us here, stop processing
            if (touch.Handler != null)
                return;

            // first pass the touch to the Primary screen
            if (Primary != null)
                Primary.ProcessTouch(touch);

            // if processing is done here (in ScreenManager), touch.Handler will be "this" here
            // but for now, if a widget handles it, it will be non-null, or if an overlay handles,
            // it will be non-null, so we should not do anything screen-related
            if (touch.Handler != null)
                return;

            // next, if there's nothing dragging, we can start a new transition via dragging
            // but only in the case that there is no secondary overlay, and screens
            // are allowed, check if there is already a transition or a *secondary
            // screen which is actually just an overlay like the back button
            if ((LeftScreen == null && RightScreen == null) || Secondary != null || !AllowSwipe)
                return;

            // left transition?
            if (LeftScreen != null && touch.Current.X - touch.Start.X > Configuration.MinDragDistance / 2)
            {
                // Reached only when no widget of Primary holds the touch and it has travelled half
                // MinDragDistance to the right. LeftScreen slides in with the old Primary to its
                // right and, on commit, nothing to its left.
                _transition = new SlideTransition(this, null, LeftScreen, Primary, SelectAction.AppearFromLeft, touch);
                _transition.Prepare(GraphicsDevice);
                return;
            }

            // right transition?
            if (RightScreen != null && touch.Start.X - touch.Current.X > Configuration.MinDragDistance / 2)
            {
                // RightScreen slides in with the old Primary to its left and nothing to its right.
                _transition = new SlideTransition(this, Primary, RightScreen, null, SelectAction.AppearFromRight, touch);
                _transition.Prepare(GraphicsDevice);
                return;
            }
        }

        public override void Update(GameTime gameTime)
        {
            GameTime = gameTime;

            // during a transition, do ONLY the transition to avoid any odd updates
            if (_transition != null)
            {
                _transition.Update(gameTime);
            }
            else
            {
                // check if orientation changed, in which case, relayout everything (must happen the first frame after 
                // the orientation change)
                bool changed = false;
                // Configuration sizes and FullScreen change before the screens lay out again
                // below, so their layouts see the new size.
                if (Configuration.Orientation != Game.GraphicsDevice.PresentationParameters.DisplayOrientation)
                {
                    Configuration.Orientation = Game.GraphicsDevice.PresentationParameters.DisplayOrientation;
                    Configuration.ScreenWidth = Game.GraphicsDevice.PresentationParameters.BackBufferWidth;
                    Configuration.ScreenHeight = Game.GraphicsDevice.PresentationParameters.BackBufferHeight;

                    FullScreen = new Rectangle(0, 0, 
                        Configuration.ScreenWidth, Configuration.ScreenHeight);

                    changed = true;
                }

                checkOrientation(Secondary);
                checkOrientation(Primary);
                checkOrientation(LeftScreen);
                checkOrientation(RightScreen);

                if (changed && OnChangedLayout != null)
                    OnChangedLayout();

                // apply any actions which are have reach their time
                Action action;
                while ((action = nextAction()) != null)
                {
                    // nextAction returns the earliest action, so once it is not yet due none of
                    // the rest are either.
                    if (action.Time > Now)
                        break;

                    // Removed before Apply, so an action that queues or applies actions never
                    // meets itself again.
                    _actions.Remove(action);
                    action.Apply();
                }

                if (Primary != null)
                    Primary.CallUpdate(gameTime);
            }

            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            IsDrawing = true;

            // if we're in a transition, draw only that
            if (_transition != null)
            {
                _transition.Draw(Game.GraphicsDevice);
            }
            else if (Background == null && Primary == null)
            {
                Game.GraphicsDevice.Clear(Color.Black);
            }
            else
            {
                if (Background != null)
                {
                    // The batch is made the first time a Background is drawn.
                    if (_spriteBatch == null)
                        _spriteBatch = new SpriteBatch(Game.GraphicsDevice);

                    _spriteBatch.Begin();
                    _spriteBatch.Draw(Background, FullScreen, Color.White);
                    _spriteBatch.End();
                }

                if (Primary != null)
                    Primary.Draw(Game.GraphicsDevice);
            }

            IsDrawing = false;

            base.Draw(gameTime);
        }

        public void QueueAction(Action act)
        {
            // While ApplyAllActions runs, new actions wait in _delayedActions so the running loop
            // does not apply them; they join _actions in their order when it ends.
            if (_useDelayedQueue > 0)
            {
                _delayedActions.AddLast(act);
            }
            else
            {
                _actions.AddLast(act);
            }
        }

        /// <summary>
        /// Applies every queued action now, whatever its time, earliest first.
        /// </summary>
        public virtual void ApplyAllActions()
        {
            startDelayedQueue();

            Action action;
            while ((action = nextAction()) != null)
            {
                _actions.Remove(action);
                action.Apply();
            }

            endDelayedQueue();
        }

        /// <summary>
        /// Only WidgetActions whose widget belongs to this screen are applied; the rest stay
        /// queued.
        /// </summary>
        public virtual void ApplyAllActions(Screen screen)
        {
            startDelayedQueue();

            Action action;
            while ((action = nextAction(screen)) != null)
            {
                _actions.Remove(action);
                action.Apply();
            }

            endDelayedQueue();
        }

        /// <summary>
        /// Only WidgetActions of this widget are applied; the rest stay queued.
        /// </summary>
        public virtual void ApplyAllActions(Widget widget)
        {
            startDelayedQueue();

            Action action;
            while ((action = nextAction(widget)) != null)
            {
                _actions.Remove(action);
                action.Apply();
            }

            endDelayedQueue();
        }

        public bool IsUsing(Screen screen)
        {
            return screen != null && (screen == Primary || screen == LeftScreen || screen == RightScreen || screen == Secondary);
        }

        /// <summary>
        /// A running transition is committed first; CommitNow clears _transition before calling
        /// Select again, which keeps this from recursing. New screens are loaded before the slots
        /// change.
        /// </summary>
        public void Select(Screen left, Screen primary, Screen right, SelectAction action)
        {
            // may have just finished a transition to the draggable screen, 
            if (_transition != null)
                _transition.CommitNow();

            // don't unload a screen we are currently using...for example if we are just
            // switching which one is Primary
            if (primary != null && !IsUsing(primary))
                load(primary);

            if (left != null && !IsUsing(left))
                load(left);

            if (right != null && !IsUsing(right))
                load(right);

            var oldPrimary = Primary;
            var oldSecondary = Secondary;
            var oldLeft = LeftScreen;
            var oldRight = RightScreen;

            Primary = primary;
            // Select always closes a popup: Secondary is cleared.
            Secondary = null;
            LeftScreen = left;
            RightScreen = right;

            // Old screens are unloaded only after the slots change, so a screen that merely moves
            // between slots keeps its content.
            if (!IsUsing(oldPrimary))
                unload(oldPrimary);

            if (!IsUsing(oldSecondary))
                unload(oldSecondary);

            if (!IsUsing(oldLeft))
                unload(oldLeft);

            if (!IsUsing(oldRight))
                unload(oldRight);

            // When a popup closes back onto the screen under it, oldSecondary is the new Primary
            // and no change is reported.
            if (oldPrimary != Primary && oldSecondary != Primary && OnChangedScreen != null)
            {
                // NOTE: the secondary screens in this game are all overlay which are local to a transition
                // and so while strange, the code onChangedScreen expects the oldScreen to be the screen
                // it was on before the transition began
                if (oldSecondary != null)
                    OnChangedScreen(oldSecondary, Primary);
                else
                    OnChangedScreen(oldPrimary, Primary);
            }

            // actually do the (chosen) transition
            if (action == SelectAction.Jump)
            {
                // Primary must be set for a jump; it is updated once now so it is current before
                // its first draw.
                Primary.CallUpdate(GameTime);
            }
            else
            {
                // No touch is given, so the slide commits and moves in by itself.
                _transition = new SlideTransition(this, LeftScreen, Primary, RightScreen, action, null);
                _transition.Prepare(this.GraphicsDevice);

                // Primary screen update will have to wait until the transition is complete
            }
        }

        /// <summary>
        /// The popup becomes Primary and the old Primary becomes Secondary, shown behind it; an
        /// earlier Secondary is unloaded unless still in use.
        /// </summary>
        public void FadeInPopup(Screen popup)
        {
            // don't unload a screen we are currently using...for example if we are just
            // switching which one is Primary
            if (!IsUsing(popup))
                load(popup);

            var oldSecondary = Secondary;

            Secondary = Primary;
            Primary = popup;

            if (!IsUsing(oldSecondary))
                unload(oldSecondary);

            _transition = new FadeTransition(this, FadeAction.FadeInPopup);
            _transition.Prepare(GraphicsDevice);

            // Primary screen update will have to wait until the transition is complete
        }

        /// <summary>
        /// Needs a Secondary; when the fade ends, Select makes it Primary again and unloads the
        /// popup unless it is still in use.
        /// </summary>
        public void FadeOutPopup()
        {
            _transition = new FadeTransition(this, FadeAction.FadeOutPopup);
            _transition.Prepare(GraphicsDevice);

            // Primary screen update will have to wait until the transition is complete
        }

        public RenderTarget2D GetTransitionBuffer1(GraphicsDevice device)
        {
            return _transitionBuffer1.Get(device);
        }

        public RenderTarget2D GetTransitionBuffer2(GraphicsDevice device)
        {
            return _transitionBuffer2.Get(device);
        }

        public RenderTarget2D GetTransitionBuffer3(GraphicsDevice device)
        {
            return _transitionBuffer3.Get(device);
        }

        protected Action nextAction()
        {
            // we will always apply the next earliest action
            Action earliest = null;
            foreach (Action action in _actions)
            {
                // on ties, first in is first out
                // don't use skips we need actions which come later and have the same time
                if (earliest == null || action.Time < earliest.Time)
                    earliest = action;
            }

            // Returns null when no action is queued.
            return earliest;
        }

        protected Action nextAction(Screen screen)
        {
            // we will always apply the next earliest action
            Action earliest = null;
            foreach (Action action in _actions)
            {
                if (action is WidgetAction && (action as WidgetAction).Widget.Screen == screen)
                {
                    // on ties, first in is first out
                    // don't use skips we need actions which come later and have the same time
                    if (earliest == null || action.Time < earliest.Time)
                        earliest = action;
                }
            }

            return earliest;
        }

        protected Action nextAction(Widget widget)
        {
            // we will always apply the next earliest action
            Action earliest = null;
            foreach (Action action in _actions)
            {
                if (action is WidgetAction && (action as WidgetAction).Widget == widget)
                {
                    // on ties, first in is first out
                    // don't use skips we need actions which come later and have the same time
                    if (earliest == null || action.Time < earliest.Time)
                        earliest = action;
                }
            }

            return earliest;
        }

        protected void startDelayedQueue()
        {
            _useDelayedQueue++;
        }

        protected void endDelayedQueue()
        {
            // The zero check keeps an unmatched end from taking the counter below zero; the
            // delayed actions are still moved.
            if (_useDelayedQueue == 0 || --_useDelayedQueue == 0)
            {
                // Move Delayed actions into real queue in the same order
                // they were put into Delayed queue,
                // using guaranteed-FIFO-order behavior of collection
                while (_delayedActions.Count != 0)
                {
                    var action = _delayedActions.First.Value;
                    _delayedActions.RemoveFirst();
                    _actions.AddLast(action);
                }
            }
        }

        protected void load(Screen screen)
        {
            // Before content is loaded, screens are only stored; LoadContent loads all four slots
            // later.
            if (IsContentLoaded && screen != null)
            {
                screen.LoadContent();
                // Orientation is recorded before Layout, so checkOrientation does not lay the
                // screen out a second time.
                screen.Orientation = Game.GraphicsDevice.PresentationParameters.DisplayOrientation;
                screen.Layout();
            }
        }

        protected void unload(Screen screen)
        {
            if (IsContentLoaded && screen != null)
                screen.UnloadContent();
        }

        protected void checkOrientation(Screen screen)
        {
            // A screen is laid out again only when its own recorded orientation differs.
            if (screen != null && screen.Orientation != Game.GraphicsDevice.PresentationParameters.DisplayOrientation)
            {
                screen.Orientation = Game.GraphicsDevice.PresentationParameters.DisplayOrientation;
                screen.Layout();
            }
        }

        public enum SelectAction
        {
            Jump,
            AppearFromRight,
            AppearFromLeft,
        };

        public enum FadeAction
        {
            FadeInPopup,
            FadeOutPopup,
        };

        protected interface Transition
        {
            void Prepare(GraphicsDevice device);
            void Update(GameTime time);
            void Draw(GraphicsDevice device);
            void CommitNow();
        }

        /// <summary>
        /// Slides between two snapshots taken once in Prepare, so neither screen animates during
        /// the slide. AmountMoved, 0 to ScreenWidth, is how far the incoming screen has come in.
        /// </summary>
        protected class SlideTransition : Transition
        {
            public ScreenManager Manager;
            public Touch Dragging;

            public Screen Current;
            public Screen LeftScreen;
            public Screen RightScreen;
            public SelectAction Action;

            public int AmountMoved;
            public bool Commit;

            /// <summary>
            /// Static: the buffers and batch are shared by every slide, and the batch is made once,
            /// on the first device it sees.
            /// </summary>
            protected static RenderTarget2D _buffer1;
            protected static RenderTarget2D _buffer2;

            protected static SpriteBatch _spriteBatch;
            protected bool _drawnAtLeastOnce;

            public SlideTransition(ScreenManager manager,
                Screen newLeft, Screen newCurrent, Screen newRight,
                SelectAction action,
                Touch dragging)
            {
                Manager = manager;
                Dragging = dragging;

                LeftScreen = newLeft;
                Current = newCurrent;
                RightScreen = newRight;
                Action = action;

                AmountMoved = Dragging != null ? Math.Abs(Dragging.Current.X - Dragging.Start.X) : 0;
                // A dragged slide decides on release whether to commit; one started by Select
                // always commits.
                Commit = Dragging == null;

                // The manager holds the touch, so no widget takes it during the drag.
                if (Dragging != null)
                    Dragging.Handler = manager;
            }

            public void Prepare(GraphicsDevice device)
            {
                _buffer1 = Manager.GetTransitionBuffer1(device);
                _buffer2 = Manager.GetTransitionBuffer2(device);

                if (_spriteBatch == null)
                    _spriteBatch = new SpriteBatch(device);

                // amount moved is center of view
                var left = (Action == SelectAction.AppearFromLeft || LeftScreen == null) ? Current : LeftScreen;
                // left goes to _buffer1 and right to _buffer2; the incoming screen is on the left
                // for AppearFromLeft and on the right otherwise.
                var right = (Action == SelectAction.AppearFromLeft && RightScreen != null) ? RightScreen : Current;

                // Updated first so the snapshots show the current state.
                left.CallUpdate(Manager.GameTime);
                right.CallUpdate(Manager.GameTime);

                // The saved targets are put back after each snapshot.
                var saved = device.GetRenderTargets();
                device.SetRenderTarget(_buffer1);
                left.Draw(device);

                device.SetRenderTargets(saved);
                device.SetRenderTarget(_buffer2);
                right.Draw(device);

                device.SetRenderTargets(saved);
            }

            public void CommitNow()
            {
                Manager._transition = null;
                Manager.Select(LeftScreen, Current, RightScreen, SelectAction.Jump);
            }

            public void Update(GameTime time)
            {
                // follow the drag while it is still going on
                if (Dragging != null && Dragging.State != TouchLocationState.Released)
                {
                    // Clamped at 0, so dragging back past the start shows the old screen whole.
                    if (Action == SelectAction.AppearFromLeft)
                        AmountMoved = Math.Max(Dragging.Current.X - Dragging.Start.X, 0);
                    else
                        AmountMoved = Math.Max(Dragging.Start.X - Dragging.Current.X, 0);

                    return;
                }

                // process a drag after it ends
                if (Dragging != null)
                {
                    // must be past midway or have a flick
                    if (AmountMoved > Configuration.ScreenWidth / 2)
                        Commit = true;
                    else if (Action == SelectAction.AppearFromLeft && Dragging.Motion.X > Configuration.MinFlickDistance)
                        Commit = true;
                    else if (Action == SelectAction.AppearFromRight && Dragging.Motion.X < -Configuration.MinFlickDistance)
                        Commit = true;
                    else
                        Commit = false;

                    // The drag is over; later frames move on their own to the decided end.
                    Dragging = null;
                    return;
                }

                // or moving to the left by 1/3rd rule
                // or until expires back to left and ends
                if (Commit && AmountMoved < Configuration.ScreenWidth - 3)
                {
                    // Each frame closes a third of the gap by integer division: on a 480 width,
                    // 240 goes to 320, 373, 408, … until 477, three pixels short, where it
                    // commits. Waiting for a first draw keeps the starting position on screen for
                    // one frame.
                    if (_drawnAtLeastOnce)
                        AmountMoved += (Configuration.ScreenWidth - AmountMoved) / 3;
                }
                else if (Commit)
                {
                    CommitNow();
                }
                else if (!Commit && AmountMoved > 3)
                {
                    // Backs out by a third each frame until 3 pixels or fewer remain.
                    AmountMoved = AmountMoved - AmountMoved / 3;
                }
                else if (!Commit)
                {
                    // A cancelled slide just ends; the screens stay as they were, as Select is
                    // never called.
                    Manager._transition = null;
                }
            }

            public void Draw(GraphicsDevice device)
            {
                // amount moved is center of view
                int diff = (Action == SelectAction.AppearFromLeft) ? AmountMoved : (Configuration.ScreenWidth - AmountMoved);

                // diff is the x of the seam: _buffer1 ends there and _buffer2 starts there. From
                // the left the seam moves right with AmountMoved; from the right it starts at the
                // right edge and moves left.
                double t = 0.2;
                // A snapshot darkens towards black as fewer than ScaleX(0.2) pixels of it show; if
                // that is 96, a seam at 48 gives 48 * 255 / 96 = 127.
                byte left = (byte)((diff > Configuration.ScaleX(t)) ?
                    255 :				// full opacity
                    (diff * 255 / Configuration.ScaleX(t)));

                byte right = (byte)((diff <= Configuration.ScaleX(1 - t)) ?
                    255 :						// full opacity
                    ((Configuration.ScreenWidth - diff) * 255 / Configuration.ScaleX(t)));

                _spriteBatch.Begin();
                // The grey tint multiplies the snapshot's colours; alpha stays opaque.
                _spriteBatch.Draw(_buffer1,
                    new Rectangle(diff - Configuration.ScreenWidth, 0, Configuration.ScreenWidth, Configuration.ScreenHeight),
                    new Color(left, left, left));

                _spriteBatch.Draw(_buffer2,
                    new Rectangle(diff, 0, Configuration.ScreenWidth, Configuration.ScreenHeight),
                    new Color(right, right, right));

                _spriteBatch.End();

                _drawnAtLeastOnce = true;
            }
        }

        // fade in a popup pushes the old screen back and darkens it, while the popup
        // grows from the center and fades in

        // fade out a popup runs the same animation in reverse and then returns to the
        // screen that was behind the popup
        protected class FadeTransition : Transition
        {
            /// <summary>
            /// The back screen shrinks to 80% of the full screen; the popup grows from 30% of its
            /// own Position.
            /// </summary>
            public const float FadeBackTotal = 0.80f;
            public const int BackDarkTotalDark = 64;
            public const int BackDarkTotalLight = 192;

            public const float RiseFrontTotal = 0.3f;
            public const int FrontMinAlpha = 0;
            public const int FrontMinDark = 64;

            /// <summary>
            /// 2,500,000 ticks of 100 ns is 250 ms; past that the fade commits wherever it is.
            /// </summary>
            public const long TotalFadeTicks = 2500000L;

            public ScreenManager Manager;
            public FadeAction Action;

            protected RenderTarget2D _final;

            protected RenderTarget2D _back;
            protected RenderTarget2D _front;

            protected SpriteBatch _spriteBatch;
            protected float _progress;
            protected TimeSpan _timeStart;

            protected Color _backTint;
            protected Rectangle _backTarget = new Rectangle();
            protected Color _foreTint;
            protected Rectangle _foreTarget = new Rectangle();

            public FadeTransition(ScreenManager manager, FadeAction action)
            {
                Manager = manager;
                Action = action;

                // Progress 0 is without the popup and 1 with it; a fade out runs from 1 towards 0.
                _progress = (Action == FadeAction.FadeOutPopup) ? 1.0f : 0.0f;
                _timeStart = manager.Now;

                _backTint = Color.White;
                _foreTint = Color.White;
            }

            public void Prepare(GraphicsDevice device)
            {
                _back = Manager.GetTransitionBuffer1(device);
                _front = Manager.GetTransitionBuffer2(device);
                _final = Manager.GetTransitionBuffer3(device);

                // A new batch for each fade, disposed in CommitNow.
                _spriteBatch = new SpriteBatch(device);

                // the screen under the popup is drawn again, but it was not updated while the popup was up
                // (a turn of the phone lays it out anew)
                if (Action == FadeAction.FadeOutPopup)
                    Manager.Secondary.CallUpdate(Manager.GameTime);
            }

            public void CommitNow()
            {
                Manager._transition = null;
                _spriteBatch.Dispose();
                if (Action == FadeAction.FadeInPopup)
                {
                    // The last picture of the shrunk back screen stays as Background, painted
                    // under the popup every frame; Secondary is neither updated nor drawn
                    // meanwhile.
                    Manager.Background = _final;
                }
                else
                {
                    // Select clears Secondary and unloads the popup unless still in use;
                    // _transition is already null, so Select does not commit again.
                    Manager.Select(Manager.LeftScreen, Manager.Secondary, Manager.RightScreen, SelectAction.Jump);
                    Manager.Background = null;
                }

                // NOTE: the secondary screens in this game are all overlay which are local to a transition
                // and so while strange, the code onChangedScreen expects the oldScreen to be the screen
                // it was on before the transition began
                if (Manager.OnChangedScreen != null && Action == FadeAction.FadeInPopup)
                    Manager.OnChangedScreen(Manager.Secondary, Manager.Primary);
            }

            public void Update(GameTime time)
            {
                if ((time.TotalGameTime - _timeStart).Ticks > TotalFadeTicks)
                {
                    CommitNow();
                    return;
                }

                // Progress moves a third of the remaining way each frame: 0, 0.333, 0.556, 0.704,
                // 0.802, … and only the time limit ends it.
                float target = (Action == FadeAction.FadeOutPopup) ? 0.0f : 1.0f;

                // the target should never be reached, but the transition is sped up and ended
                // when it is close, so it doesn't asymptotically get infinitesimally close to
                // the target quite dramatically
                _progress = _progress + (target - _progress) / 3;

                // Light theme: the back screen fades towards alpha 192 over the white clear; dark
                // theme: its colours darken towards 64 over black.
                if (Configuration.IsLightTheme)
                    _backTint.A = (byte)lerp(_progress, 255, BackDarkTotalLight);
                else
                    _backTint.R = _backTint.G = _backTint.B = (byte)lerp(_progress, 255, BackDarkTotalDark);

                _foreTint.R = _foreTint.G = _foreTint.B = (byte)lerp(_progress, FrontMinDark, 255);
                _foreTint.A = (byte)lerp(_progress, FrontMinAlpha, 255);

                // At progress 0.5 on a 480 width: 480 + (384 - 480) * 0.5 = 432 wide, at X = 24.
                _backTarget.Width = lerp(_progress, Configuration.ScreenWidth, (int)(FadeBackTotal * Configuration.ScreenWidth));
                _backTarget.X = (Configuration.ScreenWidth - _backTarget.Width) / 2;
                _backTarget.Height = lerp(_progress, Configuration.ScreenHeight, (int)(FadeBackTotal * Configuration.ScreenHeight));
                _backTarget.Y = (Configuration.ScreenHeight - _backTarget.Height) / 2;

                // The popup grows about the centre of its own Position.
                _foreTarget.Width = lerp(_progress, (int)(RiseFrontTotal * Manager.Primary.Position.Width), Manager.Primary.Position.Width);
                _foreTarget.X = Manager.Primary.Position.X + Manager.Primary.Position.Width / 2 - _foreTarget.Width / 2;
                _foreTarget.Height = lerp(_progress, (int)(RiseFrontTotal * Manager.Primary.Position.Height), Manager.Primary.Position.Height);
                _foreTarget.Y = Manager.Primary.Position.Y + Manager.Primary.Position.Height / 2 - _foreTarget.Height / 2;
            }

            public void Draw(GraphicsDevice device)
            {
                // draw regular screen to _back
                var saved = device.GetRenderTargets();
                // Both screens are drawn again every frame, unlike a slide's snapshots.
                device.SetRenderTarget(_back);
                Manager.Secondary.Draw(device);

                // draw popup to _front
                device.SetRenderTarget(_front);
                Manager.Primary.Draw(device);

                // draw back to _final
                device.SetRenderTargets(_final);
                // Cleared to the theme colour, which shows round the shrunk back screen.
                device.Clear(Configuration.IsLightTheme ? Color.White : Color.Black);
                _spriteBatch.Begin();
                _spriteBatch.Draw(_back, _backTarget, _backTint);
                _spriteBatch.End();

                // next to screen, but in the center of the screen
                device.SetRenderTargets(saved);

                _spriteBatch.Begin();
                _spriteBatch.Draw(_final, Manager.FullScreen, Color.White);
                // Only the popup's own area of _front is taken and scaled into _foreTarget.
                _spriteBatch.Draw(_front, _foreTarget, Manager.Primary.Position, _foreTint);
                _spriteBatch.End();
            }

            /// <summary>
            /// Clamped: progress outside 0 to 1 gives the end value.
            /// </summary>
            protected int lerp(float progress, int a, int b)
            {
                if (progress <= 0)
                    return a;

                if (progress >= 1)
                    return b;

                return a + (int)((b - a) * progress);
            }
        }
    }
}

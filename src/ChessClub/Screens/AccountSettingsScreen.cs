/*
 * Shows a settings screen of six button widgets that display and change the account preferences on
 * App.Preferences: server type, login, password, lock-screen prevention and sound. LoadContent
 * creates the widgets and hooks the handlers that apply in every state. Layout then rewrites every
 * label from the current preferences and, through the hook helpers, attaches or detaches the
 * title-click, login-click and password-hold handlers that apply only in some states. Each handler
 * that edits a preference calls Layout again, so labels and hooks follow the new values. The
 * server, login and password edits set _changedSettings, and onExit uses that flag to ask App to
 * rebuild the server once the screen manager moves to another primary screen.
 */
using System;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using TaldaZa.Animation;

namespace ChessClub {

    public class AccountSettingsScreen : Screen {

        public ChessClub App;

        public int DepthBackground = 200;
        public int DepthButtons    = 100;

        protected MenuBackgroundWidget _backgroundWidget;

        protected ButtonWidget _titleWidget;
        protected ButtonWidget _serverWidget;
        protected ButtonWidget _loginWidget;
        protected ButtonWidget _passwordWidget;
        protected ButtonWidget _idleWidget;
        protected ButtonWidget _audioWidget;

        /// <summary>
        /// These flags record whether each conditional handler is attached, so Layout can run any
        /// number of times without stacking duplicate subscriptions.
        /// </summary>
        protected bool _isLoginHooked;
        protected bool _isPasswordHooked;
        protected bool _isTitleHooked;

        /// <summary>
        /// Set only by the server, login and password handlers. onExit reads and clears it, so the
        /// server is rebuilt only after one of those edits.
        /// </summary>
        protected bool _changedSettings;

        // .............................................................

        public AccountSettingsScreen(ScreenManager screenManager, ChessClub app) : base(screenManager) {
            App = app;
            // Subscribed in the constructor rather than LoadContent, so onExit hears screen
            // changes even while the widgets are unloaded.
            ScreenManager.OnChangedScreen += new ChangedScreens(onExit);
        }

        public override void LoadContent() {

            Widgets.AddLast(_backgroundWidget = new MenuBackgroundWidget(App, this, DepthBackground, App.Resources, App.Preferences));

            Widgets.AddLast(_titleWidget    = new ButtonWidget(this, DepthButtons, null));
            Widgets.AddLast(_serverWidget   = new ButtonWidget(this, DepthButtons, null));
            Widgets.AddLast(_loginWidget    = new ButtonWidget(this, DepthButtons, null));
            Widgets.AddLast(_passwordWidget = new ButtonWidget(this, DepthButtons, null));
            Widgets.AddLast(_idleWidget     = new ButtonWidget(this, DepthButtons, null));
            Widgets.AddLast(_audioWidget    = new ButtonWidget(this, DepthButtons, null));

            // Only handlers that make sense for every server and guest state are attached here.
            // Title click, login click and password hold are left to Layout.
            _serverWidget.OnClick += new ButtonWidgetOnClick(onClickServer);
            _serverWidget.OnHold  += new ButtonWidgetOnHold(onHoldServer);

            _loginWidget.OnHold   += new ButtonWidgetOnHold(onHoldLogin);

            _idleWidget.OnClick   += new ButtonWidgetOnClick(onClickIdle);

            _audioWidget.OnClick  += new ButtonWidgetOnClick(onClickAudio);

            base.LoadContent();   // this must be the last statement
        }

        public override void UnloadContent() {

            _backgroundWidget = null;

            _titleWidget    = null;
            _serverWidget   = null;
            _loginWidget    = null;
            _passwordWidget = null;
            _idleWidget     = null;
            _audioWidget    = null;

            // -- the buttons are made anew at the next load, with no handlers hooked
            _isTitleHooked = _isLoginHooked = _isPasswordHooked = false;

            // Emptying the list keeps the next LoadContent from adding a second set of widgets
            // beside the old ones.
            Widgets.Clear();

            base.UnloadContent();    // this must be the last statement

        }

        public override void Layout() {

            // A null background means content is not loaded. All widgets are created and nulled
            // together, so this one check guards every widget access below.
            if (_backgroundWidget == null) {
                return;
            }

            CompiledText.Style majorStyle  = new CompiledText.Style(App.Resources.MajorFont);
            CompiledText.Style mediumStyle = new CompiledText.Style(App.Resources.MediumFont);
            CompiledText.Style smallStyle  = new CompiledText.Style(App.Resources.SmallFont);

            // Tapping login toggles guest mode, which is wired only for FICS. Switching to ICC
            // detaches that click, and switching back reattaches it.
            if (App.Preferences.ServerType == ServerType.ICC) {
                _serverWidget.SetText(mediumStyle, smallStyle, Strings.AccountSettingsButtonServerICC1, Strings.AccountSettingsButtonServerICC2, Strings.TapToChange, Strings.HoldToVisitRegPage);
                hookLoginButton(false);
            } else {
                _serverWidget.SetText(mediumStyle, smallStyle, Strings.AccountSettingsButtonServerFICS1, Strings.AccountSettingsButtonServerFICS2, Strings.TapToChange, Strings.HoldToVisitRegPage);
                hookLoginButton(true);
            }

            // There are three label cases. A FICS guest gets the guest text. A FICS member gets
            // the login plus both tap and hold hints. ICC gets the login with only the hold hint,
            // because tapping does nothing there. For example, FICS with IsGuest false and Login
            // "abc" formats "abc" into the member string.
            if (App.Preferences.IsGuest && App.Preferences.ServerType == ServerType.FICS) {
                _loginWidget.SetText(mediumStyle, smallStyle, Strings.AccountSettingsButtonLoginGuestFICS, Strings.TapToChange);
            } else if (App.Preferences.ServerType == ServerType.FICS) {
                _loginWidget.SetText(mediumStyle, smallStyle, String.Format(Strings.AccountSettingsButtonLoginMember, App.Preferences.Login), Strings.TapToChange, Strings.HoldToChangeLogin);
            } else {
                _loginWidget.SetText(mediumStyle, smallStyle, String.Format(Strings.AccountSettingsButtonLoginMember, App.Preferences.Login), Strings.HoldToChangeLogin);
            }

            // Only a FICS guest loses the title click and password hold. ICC always keeps both,
            // even when IsGuest is true.
            if (App.Preferences.IsGuest && App.Preferences.ServerType == ServerType.FICS) {
                _titleWidget.SetText(majorStyle, smallStyle, Strings.AccountSettingsTitle, Strings.AccountSettingsTitle2Guest);
                hookTitleButton(false);
                _passwordWidget.SetText(mediumStyle, smallStyle, Strings.AccountSettingsButtonPasswordNone);
                hookPasswordButton(false);
            } else {
                _titleWidget.SetText(majorStyle, smallStyle, Strings.AccountSettingsTitle, Strings.AccountSettingsTitle2);
                hookTitleButton(true);
                _passwordWidget.SetText(mediumStyle, smallStyle, Strings.AccountSettingsButtonPassword, Strings.HoldToChangePassword);
                hookPasswordButton(true);
            }

            if (App.Preferences.PreventLockScreen) {
                _idleWidget.SetText(mediumStyle, smallStyle, Strings.AccountSettingsButtonIdlePrevent1, Strings.TapToChange, Strings.AccountSettingsButtonIdlePrevent2);
            } else {
                _idleWidget.SetText(mediumStyle, smallStyle, Strings.AccountSettingsButtonIdleAllow1, Strings.TapToChange, Strings.AccountSettingsButtonIdleAllow2);
            }

            if (App.Preferences.PlaySounds) {
                _audioWidget.SetText(mediumStyle, smallStyle, Strings.AccountSettingsButtonAudioPlay, Strings.TapToChange);
            } else {
                _audioWidget.SetText(mediumStyle, smallStyle, Strings.AccountSettingsButtonAudioSilent, Strings.TapToChange);
            }

            _titleWidget.Layout(0.02, 0.04, 1, 0.1);

            // In portrait each row starts 0.16 below the last and is 0.1 tall: 0.22, 0.38, 0.54,
            // 0.70, 0.86, so the last ends at 0.96. Landscape keeps the 0.16 step but uses taller,
            // narrower rows.
            if (Orientation == DisplayOrientation.Portrait) {
                _serverWidget.Layout(0.02, 0.22, 0.96, 0.1);
                _loginWidget.Layout(0.02, 0.38, 0.96, 0.1);
                _passwordWidget.Layout(0.02, 0.54, 0.96, 0.1);
                _idleWidget.Layout(0.02, 0.7, 0.96, 0.1);
                _audioWidget.Layout(0.02, 0.86, 0.96, 0.1);
            } else {
                _serverWidget.Layout(0.02, 0.18, 0.6, 0.15);
                _loginWidget.Layout(0.02, 0.34, 0.6, 0.15);
                _passwordWidget.Layout(0.02, 0.50, 0.6, 0.15);
                _idleWidget.Layout(0.02, 0.66, 0.6, 0.15);
                _audioWidget.Layout(0.02, 0.82, 0.6, 0.15);
            }

        }


        public override void Update(GraphicsDevice device, GameTime gameTime) {

            // The pad state is polled every frame, so the transition check keeps a held Back
            // button from starting another selection while one is still running.
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed && !ScreenManager.IsInTransition) {
                ScreenManager.Select(null, App.MainMenuScreen, this, ScreenManager.SelectAction.AppearFromLeft);
            }

            base.Update(device, gameTime);

        }

        // Title Button Handlers ........................................

        protected void onClickTitle() {

            // This is reachable only while hookTitleButton(true) has it attached, that is, for
            // everyone except a FICS guest.
            ScreenManager.Select(this, new ViewRatingScreen(ScreenManager, App, this), null, ScreenManager.SelectAction.AppearFromRight);
        }

        // Server Button Handlers .......................................

        protected void onClickServer() {

            // Each tap flips between the two server types and stores the matching default address.
            // The Layout call then rehooks the login click for the new type.
            if (App.Preferences.ServerType == ServerType.ICC) {
                App.Preferences.ServerType = ServerType.FICS;
                App.Preferences.ServerAddress = "freechess.org";
            } else {
                App.Preferences.ServerType = ServerType.ICC;
                App.Preferences.ServerAddress = "chessclub.com";
            }

            _changedSettings = true;
            Layout();
        }

        public void onHoldServer() {

            // A hold opens the registration page for the current server type in the phone's
            // browser.
            WebBrowserTask webBrowserTask = new WebBrowserTask();

            if (App.Preferences.ServerType == ServerType.ICC) {
                webBrowserTask.Uri = new System.Uri(Strings.UrlRegisterIcc);
            } else {
                webBrowserTask.Uri = new System.Uri(Strings.UrlRegisterFics);
            }

            webBrowserTask.Show();
        }

        // Login Button Handlers ........................................

        protected void onClickLogin() {
            // This is attached only for FICS. The guard still makes a stray call on ICC do
            // nothing.
            if (App.Preferences.ServerType == ServerType.FICS) {
                App.Preferences.IsGuest = !App.Preferences.IsGuest;
                _changedSettings = true;
                Layout();
            }
        }

        protected void onHoldLogin() {
            // This opens the system keyboard prefilled with the current login and returns at once.
            // The typed text arrives later in onHoldLoginDone.
            Guide.BeginShowKeyboardInput(PlayerIndex.One, Strings.AccountSettingsLoginLine1, App.Preferences.ServerType == ServerType.FICS ? Strings.AccountSettingsLoginLine2Fics : Strings.AccountSettingsLoginLine2Icc, App.Preferences.Login, onHoldLoginDone, null);
        }

        protected void onHoldLoginDone(IAsyncResult iar) {

            string msg = Guide.EndShowKeyboardInput(iar);

            // A null or empty result, such as a cancelled keyboard, changes nothing. Typing
            // exactly "guest" turns on guest mode without overwriting Login, so a later tap on
            // FICS brings back the stored name.
            if (msg != null && msg != "") {
                if (msg == "guest") {
                    App.Preferences.IsGuest = true;
                } else {
                    App.Preferences.Login = msg;
                    App.Preferences.IsGuest = false;
                }
                _changedSettings = true;
                Layout();
            }
        }

        // Password Button Handlers .....................................

        protected void onHoldPassword() {

            // The trailing true selects the password-mode overload of BeginShowKeyboardInput,
            // which masks the typed characters.
            Guide.BeginShowKeyboardInput(PlayerIndex.One, Strings.AccountSettingsPasswordLine1, App.Preferences.ServerType == ServerType.FICS ? Strings.AccountSettingsPasswordLine2Fics : Strings.AccountSettingsPasswordLine2Icc, App.Preferences.Password, onHoldPasswordDone, null, true);
        }

        protected void onHoldPasswordDone(IAsyncResult iar) {

            string msg = Guide.EndShowKeyboardInput(iar);

            // Empty input is ignored, so this dialog can't set the stored password to an empty
            // string.
            if (msg != null && msg != "") {
                App.Preferences.Password = msg;
                _changedSettings = true;
                Layout();
            }

        }

        // Idle Button Handlers .........................................

        protected void onClickIdle() {

            App.Preferences.PreventLockScreen = !App.Preferences.PreventLockScreen;

            // The lock-screen choice takes effect at once through the idle sensor and needs no
            // server rebuild.
            App.IdleSensor.Refresh();

            Layout();
        }

        // Audio Button Handlers ........................................

        protected void onClickAudio() {

            App.Preferences.PlaySounds = !App.Preferences.PlaySounds;

            Layout();
        }

        // Screen Handlers...............................................

        protected void onExit(Screen oldPrimary, Screen newPrimary) {

            // This fires on every screen change, including the move to ViewRatingScreen from the
            // title. The rebuild runs whenever this screen stops being primary with edits pending.
            // Clearing the flag keeps later switches from rebuilding again.
            if (!Object.ReferenceEquals(newPrimary, this) && _changedSettings) {
                App.ReconstructServer();
                _changedSettings = false;
            }
        }

        // Protected Methods ............................................

        protected void hookTitleButton(bool want) {

            // The handler is added only when wanted and not yet hooked, and removed only when
            // hooked and no longer wanted. Removing through a fresh delegate works because
            // delegates compare equal by target and method. For example, two Layout calls for a
            // non-guest subscribe once, and the second call just finds the flag set.
            if (want && !_isTitleHooked) {
                _titleWidget.OnClick += new ButtonWidgetOnClick(onClickTitle);
            } else if (_isTitleHooked && !want) {
                _titleWidget.OnClick -= new ButtonWidgetOnClick(onClickTitle);
            }

            _isTitleHooked = want;
        }

        protected void hookLoginButton(bool want) {

            // The same add-or-remove rule as hookTitleButton applies here, for the login click.
            if (want && !_isLoginHooked) {
                _loginWidget.OnClick += new ButtonWidgetOnClick(onClickLogin);
            } else if (_isLoginHooked && !want) {
                _loginWidget.OnClick -= new ButtonWidgetOnClick(onClickLogin);
            }

            _isLoginHooked = want;
        }

        protected void hookPasswordButton(bool want) {

            // The same rule applies here, but to the hold event, because the password is only ever
            // changed by holding.
            if (want && !_isPasswordHooked) {
                _passwordWidget.OnHold += new ButtonWidgetOnHold(onHoldPassword);
            } else if (_isPasswordHooked && !want) {
                _passwordWidget.OnHold -= new ButtonWidgetOnHold(onHoldPassword);
            }

            _isPasswordHooked = want;
        }
    }
}

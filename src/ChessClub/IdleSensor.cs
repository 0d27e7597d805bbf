using System;
using Microsoft.Phone.Shell;

namespace ChessClub
{
    /// <summary>
    /// Class that disables or enables the user idle detection.
    /// </summary>
    public class IdleSensor
    {
        protected Preferences _preferences;
        protected bool _isAppActive;

        public IdleSensor(Preferences pref)
        {
            _preferences = pref;
            Refresh();
        }

        public void SetAppActive(bool isActive)
        {
            _isAppActive = isActive;
            Refresh();
        }

        public void Refresh()
        {
            // Idle detection is disabled only while the app is active and PreventLockScreen is
            // set.
            IdleDetectionMode desired = _isAppActive && _preferences.PreventLockScreen ? IdleDetectionMode.Disabled : IdleDetectionMode.Enabled;
            if(PhoneApplicationService.Current.UserIdleDetectionMode != desired)
                try {
                    // The setter can throw InvalidOperationException; the mode then stays as it
                    // was until a later Refresh.
                    PhoneApplicationService.Current.UserIdleDetectionMode = desired;
                } catch(InvalidOperationException) { } // "Operation is not valid due to the current state of the object"
        }
    }
}

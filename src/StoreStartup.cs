namespace Bradevex
{
    // Starting with Windows for the Store package: the package declares a startup task, and only
    // that task (not the Run key) may start a packaged app. Callers check AppPackage.Packaged first.
    static class StoreStartup
    {
        public enum Status { On, Off, OffInWindowsSettings, Unavailable }

        // The id the package manifest gives the startup task.
        private const string TaskId = "BradevexStartup";

        public static Status Current()
        {
            return Map(StartupTask.Get(TaskId).State);
        }

        /// <summary>Asks for the change and returns the status that took.</summary>
        public static Status SetEnabled(bool on)
        {
            StartupTask task = StartupTask.Get(TaskId);
            // A task the user switched off in Windows Settings stays off: the request answers
            // DisabledByUser, which maps to OffInWindowsSettings.
            if (on) return Map(task.RequestEnable());
            // Only an enabled task can be disabled; the other states are not the app's to change.
            if (task.State == StartupTaskState.Enabled) task.Disable();
            return Map(task.State);
        }

        /// <summary>Whether this launch came from the startup task, so the window starts hidden.</summary>
        public static bool LaunchedAtSignIn()
        {
            return AppPackage.Packaged && StartupTask.LaunchedByTask;
        }

        private static Status Map(StartupTaskState s)
        {
            switch (s)
            {
                case StartupTaskState.Enabled: return Status.On;
                case StartupTaskState.Disabled: return Status.Off;
                case StartupTaskState.DisabledByUser: return Status.OffInWindowsSettings;
                // DisabledByPolicy and EnabledByPolicy: an administrator decides, not the app.
                default: return Status.Unavailable;
            }
        }
    }
}

/*
 * Checks StoreStartup against the startup task named BradevexStartup. It covers plain switching on
 * and off, a user-disabled state that SetEnabled cannot undo, and a policy-enabled state reported
 * as Unavailable. Tests place the task in a state through Task.State, and each puts it back to
 * Disabled in finally.
 */
using Xunit;

namespace Bradevex.Tests
{
    public class StoreStartupTests
    {
        /// <summary>
        /// Looks the task up by name on every use rather than holding one instance.
        /// </summary>
        static StartupTask Task { get { return StartupTask.Get("BradevexStartup"); } }

        [Fact]
        public void TurnsOnAndOff()
        {
            try
            {
                // SetEnabled returns the resulting status, and Current must then report the same.
                Assert.Equal(StoreStartup.Status.On, StoreStartup.SetEnabled(true));
                Assert.Equal(StoreStartup.Status.On, StoreStartup.Current());
                Assert.Equal(StoreStartup.Status.Off, StoreStartup.SetEnabled(false));
                Assert.Equal(StoreStartup.Status.Off, StoreStartup.Current());
            }
            finally { Task.State = StartupTaskState.Disabled; }
        }

        // Switched off in Windows Settings: the app's request cannot turn it back on.
        [Fact]
        public void UserDisabledStaysOff()
        {
            Task.State = StartupTaskState.DisabledByUser;
            try { Assert.Equal(StoreStartup.Status.OffInWindowsSettings, StoreStartup.SetEnabled(true)); }
            finally { Task.State = StartupTaskState.Disabled; }
        }

        // Enabled by policy is still not the app's to show or change.
        [Fact]
        public void PolicyIsUnavailable()
        {
            Task.State = StartupTaskState.EnabledByPolicy;
            try { Assert.Equal(StoreStartup.Status.Unavailable, StoreStartup.Current()); }
            finally { Task.State = StartupTaskState.Disabled; }
        }
    }
}

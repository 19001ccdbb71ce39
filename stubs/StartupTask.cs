// STAND-IN, not the real thing. The Windows Store's StartupTask (Windows.ApplicationModel.StartupTask
// with StartupTaskState) is WinRT and cannot be referenced from this build, so this class takes
// its place, compiled into the exe. It keeps the task's state in memory only: nothing reaches
// Windows, and nothing is remembered between runs. It has the real API's shape as far as
// StoreStartup calls it, made synchronous (the real calls are async).
using System.Collections.Generic;

namespace Bradevex
{
    // Same names and order as Windows.ApplicationModel.StartupTaskState.
    enum StartupTaskState { Disabled, DisabledByUser, Enabled, DisabledByPolicy, EnabledByPolicy }

    sealed class StartupTask
    {
        private static readonly Dictionary<string, StartupTask> tasks = new Dictionary<string, StartupTask>();

        // Starts Disabled, as a freshly installed package's task does. Only tests set it directly,
        // to reach the states that the user or a policy would cause.
        public StartupTaskState State { get; internal set; }

        // Windows: StartupTask.GetAsync(taskId).
        public static StartupTask Get(string taskId)
        {
            lock (tasks)
            {
                StartupTask t;
                if (!tasks.TryGetValue(taskId, out t)) tasks[taskId] = t = new StartupTask();
                return t;
            }
        }

        // Windows: RequestEnableAsync(). Only a Disabled task can be enabled by the app.
        public StartupTaskState RequestEnable()
        {
            if (State == StartupTaskState.Disabled) State = StartupTaskState.Enabled;
            return State;
        }

        // Windows: Disable(). Only an Enabled task changes.
        public void Disable()
        {
            if (State == StartupTaskState.Enabled) State = StartupTaskState.Disabled;
        }

        // Windows: the activation kind is ActivationKind.StartupTask. No startup task launches
        // this build, so never.
        public static bool LaunchedByTask { get { return false; } }
    }
}


/*
 * Manages Windows Task Scheduler tasks through late-bound COM calls. Each operation creates a
 * Schedule.Service object, connects it and opens the root folder "\". It then releases the COM
 * objects it holds in a finally block, even when a step throws. DeleteTask deletes a task only if
 * it is disabled, has no running instances and still matches the expected fingerprint.
 */
namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceImagePlatform : IServiceImagePlatform, IDisposable
{
    private sealed partial class NativeBackend : IBackend, IDisposable
    {
        /// <summary>
        /// Returns false for any mutation other than Disable or Restore, leaving it to the caller.
        /// For those two, Enabled is written only on change: beforeEnabled true and enabled false
        /// sets it to false.
        /// </summary>
        private static bool ApplyEnabledMutation(dynamic task, TaskMutation mutation, bool beforeEnabled, bool enabled)
        {
            if (mutation is not (TaskMutation.Disable or TaskMutation.Restore))
            {
                return false;
            }
            if (beforeEnabled != enabled)
            {
                task.Enabled = enabled;
            }
            return true;
        }

        private void DeleteTask(string name, string fingerprint)
        {
            object? service = null;
            object? folder = null;
            object? task = null;
            try
            {
                Observe("image_task_read");
                service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")
                    ?? throw Failure()) ?? throw Failure();
                ((dynamic)service).Connect();
                folder = ((dynamic)service).GetFolder(@"\");
                task = ((dynamic)folder).GetTask(name);
                var state = Snapshot(task, name);
                // Any mismatch throws before deletion, so a task changed since fingerprinting is
                // kept.
                if (state.Enabled || state.Instances.Length != 0
                    || Fingerprint(state.Xml, state.Security) != fingerprint)
                {
                    throw Failure();
                }
                Observe("image_task_delete");
                ((dynamic)folder).DeleteTask(name, 0);
                // Re-reads the task to confirm that it is gone.
                WindowsServiceImagePlatform.ConfirmTaskAbsent(() => ((dynamic)folder).GetTask(name), Release);
            }
            finally
            {
                Release(task);
                Release(folder);
                Release(service);
            }
        }

        private T WithTask<T>(string name, bool required, Func<object, T> action)
        {
            object? service = null;
            object? folder = null;
            try
            {
                Observe("image_task_read");
                service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")
                    ?? throw Failure()) ?? throw Failure();
                ((dynamic)service).Connect();
                folder = ((dynamic)service).GetFolder(@"\");
                // The folder and service stay open until WithTaskLookup returns.
                return WithTaskLookup(() => ((dynamic)folder).GetTask(name), required, action, Release);
            }
            finally
            {
                Release(folder);
                Release(service);
            }
        }
    }
}

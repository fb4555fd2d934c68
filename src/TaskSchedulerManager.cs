using Microsoft.Win32.TaskScheduler; // Gives us full access to the Task Scheduler API
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WinOneShot
{
    /// <summary>
    /// How a disable request ended: Unchanged is a task that is missing or was already disabled.
    /// </summary>
    internal enum TaskDisableResult
    {
        Disabled,
        Unchanged,
        Failed
    }

    /// <summary>
    /// Helper class for managing Windows Task Scheduler tasks directly.
    /// </summary>
    internal static class TaskSchedulerManager
    {
        /// <summary>
        /// Disables a scheduled task by its exact name or path.
        /// </summary>
        public static bool DisableTask(string taskName, Action<string> log)
        {
            // Only Failed maps to false, so a task that is missing or already disabled still
            // counts as success here.
            return DisableTaskWithResult(taskName, log) != TaskDisableResult.Failed;
        }

        /// <summary>
        /// Reports whether the task was actually switched off, so callers can tell a real change
        /// from a no-op. Any exception becomes Failed rather than propagating.
        /// </summary>
        public static TaskDisableResult DisableTaskWithResult(string taskName, Action<string> log)
        {
            try
            {
                using TaskService ts = new TaskService();
                var task = FindTask(ts, taskName);
                // A missing task is treated as nothing to do, not as an error, unlike EnableTask
                // where it fails.
                if (task == null)
                {
                    log($"Task '{taskName}' is not installed; skipping disable operation.");
                    return TaskDisableResult.Unchanged;
                }

                // Skipping the write keeps an already-disabled task reported as Unchanged instead
                // of Disabled.
                if (!task.Enabled)
                {
                    log($"Task '{taskName}' is already disabled.");
                    return TaskDisableResult.Unchanged;
                }

                task.Enabled = false;
                log($"Disabled '{taskName}' in Task Scheduler");
                return TaskDisableResult.Disabled;
            }
            catch (Exception ex)
            {
                log($"Error changing task startup type: {ex.Message}");
                return TaskDisableResult.Failed;
            }
        }

        /// <summary>
        /// Enables a scheduled task by its exact name or path.
        /// </summary>
        public static bool EnableTask(string taskName, Action<string> log)
        {
            // Unlike disabling, a task that is not installed returns false, because enabling
            // cannot succeed without it.
            try
            {
                using TaskService ts = new TaskService();
                var task = FindTask(ts, taskName);
                if (task == null)
                {
                    log($"Task '{taskName}' is not installed and cannot be enabled.");
                    return false;
                }

                // Already enabled counts as success so that repeated reverts stay idempotent.
                if (task.Enabled)
                {
                    log($"Task '{taskName}' is already enabled.");
                    return true;
                }

                task.Enabled = true;
                log($"Enabled '{taskName}' in Task Scheduler");
                return true;
            }
            catch (Exception ex)
            {
                log($"Error enabling task: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Disables all scheduled tasks under a specifically pathed directory.
        /// </summary>
        public static bool DisableTasksByPath(string taskPath, Action<string> log)
        {
            try
            {
                using TaskService ts = new TaskService();
                // An invalid pattern throws and returns false.
                var tasks = FindTasksByPath(ts, taskPath);
                int disabledCount = 0;
                foreach (var task in tasks)
                {
                    if (task.Enabled)
                    {
                        task.Enabled = false;
                        log($"Disabled '{task.Name}' in Task Scheduler");
                        disabledCount++;
                    }
                    else
                    {
                        log($"Task '{task.Name}' is already disabled.");
                    }
                }

                // True whenever at least one task matched, even if all were already disabled; zero
                // matches return false. The first condition never adds anything once the second
                // holds.
                return disabledCount > 0 || tasks.Length > 0;
            }
            catch (Exception ex)
            {
                log($"Error disabling tasks by path '{taskPath}': {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Enables all scheduled tasks under a specified path.
        /// </summary>
        public static bool EnableTasksByPath(string taskPath, Action<string> log)
        {
            try
            {
                using TaskService ts = new TaskService();
                var tasks = FindTasksByPath(ts, taskPath);
                int enabledCount = 0;
                foreach (var task in tasks)
                {
                    if (!task.Enabled)
                    {
                        task.Enabled = true;
                        log($"Enabled '{task.Name}' in Task Scheduler");
                        enabledCount++;
                    }
                    else
                    {
                        log($"Task '{task.Name}' is already enabled.");
                    }
                }
                
                // Same rule as disabling: any match means success, no match means failure.
                return enabledCount > 0 || tasks.Length > 0;
            }
            catch (Exception ex)
            {
                log($"Error enabling tasks by path '{taskPath}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// FindTask matches names only, so a path is looked up as a path; the second argument
        /// searches subfolders too, so a bare name can match a task anywhere in the library and the
        /// first match is used.
        /// </summary>
        private static Microsoft.Win32.TaskScheduler.Task? FindTask(TaskService ts, string taskName) =>
            taskName.Contains('\\') ? ts.GetTask(taskName) : ts.FindTask(taskName, true);

        /// <summary>
        /// The path is used as a regular expression over each task's path (the Regex overload of
        /// FindAllTasks matches names only), so characters such as backslash or dot must be escaped
        /// by the caller.
        /// </summary>
        private static Microsoft.Win32.TaskScheduler.Task[] FindTasksByPath(TaskService ts, string taskPath)
        {
            var pattern = new Regex(taskPath);
            return ts.FindAllTasks(task => pattern.IsMatch(task.Path), true);
        }
    }
}

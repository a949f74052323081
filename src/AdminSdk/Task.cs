using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Instrumentation;
using System.Timers;

namespace Obrotro.UPM.Wmi
{
    /// <summary>
    /// WMI sub-object for tracking tasks started via methods on the WMI provider object;
    /// for example, by AdminProvider.ResetUpmProfile()
    /// </summary>
    [ManagementEntity(Name = "Task")]
    public class Task
    {
        //
        // Management probes
        //

        /// <summary>ID of the task.</summary>
        [ManagementKey]
        public UInt32 TaskId { get; private set; }

        private LazyRefresher statusRefresher;

        /// <summary>boolean indicating if the task has completed. If false, no other
        /// probes will return meaningful results.</summary>
        private bool m_isComplete;
        [ManagementProbe]
        public bool IsComplete
        { 
            get
            {
                // Each probe asks the refresher to update status before returning the cached
                // field.
                statusRefresher.Refresh();
                return this.m_isComplete;
            }
        }

        /// <summary>Text string with results of the task. Empty unless isComplete = true.</summary>
        private string m_result;
        [ManagementProbe]
        public string Result
        {
            get
            {
                statusRefresher.Refresh();
                return this.m_result;
            }
        }

        //
        // Management methods
        //

        /// <summary>Cancel the task if it is running, pending, or completed.</summary>
        [ManagementTask]
        public void Cancel()
        {
            Cdf.Trace.TraceEntryExit("Task.Cancel called for task {0}", TaskId);

            UInt32 status = 0;
            bool fixSucceeded = TryWithFixHelper.Do(
                () => Wmi.Com.UpmService.CancelTask(TaskId, out status),
                Wmi.Com.FixComServerException);
            // Nothing is traced or removed when the COM call could not be completed.
            if (!fixSucceeded)
            {
                return;
            }

            // A task stays in the list when the service refuses the cancel, so the timer will try
            // again later.
            if (status != 0)
            {
                Cdf.Trace.TraceMsg("UPM COM CancelTask failed, status {0}", status);
                return;
            }

            // Remove task from our list
            lock (tasks)
            {
                tasks.Remove(this);
            }

            Cdf.Trace.TraceEntryExit("Task.Cancel exiting");
        }

        static Task()
        {
            // The static field initializer for tasks runs before this body, so the list exists
            // before the timer can fire. Elapsed is raised on pool threads, which is why every
            // access to tasks is locked.
            removeOldTasksTimer = new Timer(TimeSpan.FromMinutes(5).TotalMilliseconds);
            removeOldTasksTimer.Elapsed += new ElapsedEventHandler(RemoveOldTasks);
            removeOldTasksTimer.Enabled = true;
        }

        private Task()
        {
            statusRefresher = new LazyRefresher(10, UpdateStatus);
            // Kept in UTC so the 30-minute age check is unaffected by local clock shifts.
            m_timeStarted = DateTime.UtcNow;
        }

        /// <summary>
        /// Start a reset user profile task.
        /// </summary>
        /// <param name="sid">SID of the user to reset the profile</param>
        /// <param name="backupPath">Path to store the backup, or null to use 
        /// \\ProfileUNCRoot\username_sid\Backups</param>
        /// <returns>New task ID</returns>
        public static uint ResetUserProfile(UpmCom.UPM_PROFILE_TYPE profileType, string sid, string backupPath)
        {
            Cdf.Trace.TraceEntryExit("Task.ResetUserProfile, SID = {0}", sid);

            uint taskId = 0;
            uint status = 1;
            bool fixSucceeded = TryWithFixHelper.Do(
                () => Wmi.Com.UpmService.ResetProfile(profileType, sid, backupPath, out taskId, out status),
                Wmi.Com.FixComServerException);
            // 0 is returned when the COM call could not be made. On a nonzero status no Task is
            // tracked.
            if (!fixSucceeded)
            {
                return 0;
            }

            if (status != 0)
            {
                Cdf.Trace.TraceMsg("UPM Service ResetProfile failed, status {0}", status);
            }
            else
            {
                Cdf.Trace.TraceMsg("UPM service ResetProfile returned task ID {0}", taskId);

                Task task = new Task();
                task.TaskId = taskId;
                lock (tasks)
                {
                    tasks.Add(task);
                }
            }

            Cdf.Trace.TraceEntryExit("Task.ResetUserProfile exiting");
            return taskId;
        }

        [ManagementEnumerator]
        public static IEnumerable EnumerateTasks()
        {
            lock (tasks)
            {
                // Returns a copy so callers enumerate without holding the lock and without seeing
                // concurrent changes.
                return new List<Task>(tasks);
            }
        }

        /// <summary>
        /// Management binding for task instances
        /// </summary>
        /// <param name="id">Index of the instance to return</param>
        /// <returns>The requested Task instance</returns>
        [ManagementBind]
        public static Task GetInstance([ManagementName("TaskId")] UInt32 id)
        {
            Task instance;
            lock (tasks)
            {
                instance = tasks.Find(t => t.TaskId == id);
            }
            // Null when no task with that ID is in the list, for example after it was cancelled or
            // aged out.
            return instance;
        }

        private bool UpdateStatus()
        {
            Cdf.Trace.TraceEntryExit("Task.UpdateStatus for task {0} entry", TaskId);
            Cdf.Trace.TraceMsg("Task.UpdateStatus refresh time expired for task {0}, updating", TaskId);

            UpmCom.UPM_TASK_STATE taskState = UpmCom.UPM_TASK_STATE.UPM_TASK_STATE_PENDING;
            uint status = 0;
            bool fixSucceeded = TryWithFixHelper.Do(
                () => Wmi.Com.UpmService.QueryTaskStatus(TaskId, out taskState, out status),
                Wmi.Com.FixComServerException);
            // On any failure the previous m_isComplete and m_result are kept.
            if (!fixSucceeded)
            {
                return false;
            }

            if (status != 0)
            {
                Cdf.Trace.TraceMsg("QueryTaskStatus failed, status {0}", status);
                return false;
            }

            // Cancelled counts as complete, so a cancelled task also fetches a result.
            this.m_isComplete = (taskState == UpmCom.UPM_TASK_STATE.UPM_TASK_STATE_CANCELLED ||
                                 taskState == UpmCom.UPM_TASK_STATE.UPM_TASK_STATE_COMPLETED);
            if (this.m_isComplete)
            {
                Cdf.Trace.TraceMsg("Task {0} is complete, retrieving its result", TaskId);
                uint resetStatus = 0;
                String backupPath = "";
                object foldersCopiedObj = null, foldersNotCopiedObj = null;
                String[] foldersCopied, foldersNotCopied;
                fixSucceeded = TryWithFixHelper.Do(
                    () =>
                {
                    Wmi.Com.UpmService.ResetProfileResult(TaskId, out resetStatus, out backupPath, out foldersCopiedObj, out foldersNotCopiedObj, out status);
                    // Have to do explicit conversion to array after the lambda invocation
                    // Doesn't work if outside the lambda
                    foldersCopied = (String[])foldersCopiedObj;
                    foldersNotCopied = (String[])foldersNotCopiedObj;
                },
                Wmi.Com.FixComServerException);
                if (!fixSucceeded)
                {
                    return false;
                }
                else if (status != 0)
                {
                    Cdf.Trace.TraceMsg("ResetProfileResult failed, status {0}", status);
                    return false;
                }

                Cdf.Trace.TraceMsg("ResetProfileResult returned result {0}, backupPath {1}", resetStatus, backupPath);
                // The result is the numeric reset status as a decimal string, so a status of 0
                // gives "0".
                m_result = resetStatus.ToString();
            }

            Cdf.Trace.TraceEntryExit("Task.UpdateStatus exiting");
            return true;
        }

        private static void RemoveOldTasks(Object sender, ElapsedEventArgs args)
        {
            Cdf.Trace.TraceEntryExit("RemoveOldTasks running");

            // Remember the tasks to cancel under the lock, but do the cancel outside it
            // so that one client that's blocked downloading 8000 files doesn't block
            // all other clients from checking the status of their resets
            List<Task> doomedTasks = new List<Task>();
            lock (tasks)
            {
                foreach (Task task in tasks)
                {
                    // The timer ticks every 5 minutes, so a task is removed on the first tick past
                    // 30 minutes, up to about 35 minutes after it started.
                    if (DateTime.UtcNow > task.m_timeStarted.AddMinutes(30))
                    {
                        doomedTasks.Add(task);
                    }
                }
            }

            foreach (Task task in doomedTasks)
            {
                // Bring the task status up to date for the log (the Cancel call
                // doesn't do this)
                task.UpdateStatus();

                // Remove this task from our list
                // (Doesn't matter if we end up canceling twice in an unlikely race between
                // remote cancel via Cancel() and this method.)
                lock (tasks)
                {
                    Cdf.Trace.TraceMsg("Removing task {0}", task.TaskId);
                    // Removing a task that Cancel() already removed does nothing.
                    tasks.Remove(task);
                }

                // Tell the UPM service to cancel the task
                uint status = 0;
                // The return value and status are only traced. The task is already out of the list
                // either way.
                TryWithFixHelper.Do(
                    () =>
                    {
                        Wmi.Com.UpmService.CancelTask(task.TaskId, out status);
                        Cdf.Trace.TraceMsg("Cancelled task {0}, status {1}", task.TaskId, status);
                    },
                    Wmi.Com.FixComServerException);
            }

            Cdf.Trace.TraceEntryExit("RemoveOldTasks exiting");
        }

        /// <summary>List of all currently existing tasks.</summary>
        private static List<Task> tasks = new List<Task>();

        private static Timer removeOldTasksTimer;

        /// <summary>Time the task was started</summary>
        private DateTime m_timeStarted;
    }
}

// Stand-in for the UPM service's COM object (the COM server), which is not here: a small
// working replacement. The profile store is the folder named by UPM_PROFILE_STORE (the temp
// folder when it is unset), and a SID's profile is the folder <store>/<SID>. A reset moves
// each folder of the profile into the backup path, and completes before ResetProfile returns.
using System;
using System.Collections.Generic;
using System.IO;

namespace UpmCom
{
    public class UpmService : IUpmService
    {
        private const UInt32 ErrorFileNotFound = 2;
        private const UInt32 ErrorInvalidParameter = 87;
        private const UInt32 ErrorNotFound = 1168;

        /// <summary>A reset task and its result.</summary>
        private class ResetTask
        {
            public UInt32 ResetStatus;
            public string BackupPath;
            public List<string> FoldersCopied = new List<string>();
            public List<string> FoldersNotCopied = new List<string>();
        }

        /// <summary>The service's tasks; they outlive a client's COM object.</summary>
        private static readonly Dictionary<UInt32, ResetTask> tasks = new Dictionary<UInt32, ResetTask>();
        private static UInt32 lastTaskId;

        public void ResetProfile(UPM_PROFILE_TYPE profileType, string sid, string backupPath, out UInt32 taskId, out UInt32 status)
        {
            taskId = 0;
            if (String.IsNullOrEmpty(sid))
            {
                status = ErrorInvalidParameter;
                return;
            }

            string store = Environment.GetEnvironmentVariable("UPM_PROFILE_STORE") ?? Path.GetTempPath();
            string profile = Path.Combine(store, sid);
            ResetTask task = new ResetTask { BackupPath = backupPath ?? Path.Combine(profile, "Backups") };
            if (!Directory.Exists(profile))
            {
                task.ResetStatus = ErrorFileNotFound;
            }
            else
            {
                Directory.CreateDirectory(task.BackupPath);
                string backupFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(task.BackupPath));
                foreach (string folder in Directory.GetDirectories(profile))
                {
                    string name = Path.GetFileName(folder);
                    if (Path.GetFullPath(folder) == backupFolder)
                    {
                        continue;
                    }
                    try
                    {
                        Directory.Move(folder, Path.Combine(task.BackupPath, name));
                        task.FoldersCopied.Add(name);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        task.FoldersNotCopied.Add(name);
                    }
                }
            }

            lock (tasks)
            {
                taskId = ++lastTaskId;
                tasks[taskId] = task;
            }
            status = 0;
        }

        public void QueryTaskStatus(UInt32 taskId, out UPM_TASK_STATE taskState, out UInt32 status)
        {
            ResetTask task = Find(taskId, out status);
            // A reset completes before ResetProfile returns
            taskState = task == null ? UPM_TASK_STATE.UPM_TASK_STATE_PENDING : UPM_TASK_STATE.UPM_TASK_STATE_COMPLETED;
        }

        public void ResetProfileResult(UInt32 taskId, out UInt32 resetStatus, out string backupPath, out object foldersCopied, out object foldersNotCopied, out UInt32 status)
        {
            ResetTask task = Find(taskId, out status);
            resetStatus = task?.ResetStatus ?? 0;
            backupPath = task?.BackupPath;
            foldersCopied = task?.FoldersCopied.ToArray();
            foldersNotCopied = task?.FoldersNotCopied.ToArray();
        }

        public void CancelTask(UInt32 taskId, out UInt32 status)
        {
            lock (tasks)
            {
                status = tasks.Remove(taskId) ? 0 : ErrorNotFound;
            }
        }

        private static ResetTask Find(UInt32 taskId, out UInt32 status)
        {
            lock (tasks)
            {
                tasks.TryGetValue(taskId, out ResetTask task);
                status = task == null ? ErrorNotFound : 0;
                return task;
            }
        }
    }
}

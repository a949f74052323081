using System;

namespace UpmCom
{
    /// <summary>
    /// COM interface of the UPM service: resetting profiles, and tracking the tasks that do it.
    /// A nonzero status means the call failed.
    /// </summary>
    public interface IUpmService
    {
        /// <summary>Start a task that resets the profile of the user with the given SID,
        /// backing it up to backupPath, or to the default location when it is null.</summary>
        void ResetProfile(UPM_PROFILE_TYPE profileType, string sid, string backupPath, out UInt32 taskId, out UInt32 status);

        /// <summary>Get the state of a task.</summary>
        void QueryTaskStatus(UInt32 taskId, out UPM_TASK_STATE taskState, out UInt32 status);

        /// <summary>Get the result of a completed reset task; each folder list is a string[].</summary>
        void ResetProfileResult(UInt32 taskId, out UInt32 resetStatus, out string backupPath, out object foldersCopied, out object foldersNotCopied, out UInt32 status);

        /// <summary>Cancel a task, and forget it.</summary>
        void CancelTask(UInt32 taskId, out UInt32 status);
    }
}

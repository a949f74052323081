using System;
using System.Management.Instrumentation;

namespace Obrotro.UPM.Wmi
{
    /// <summary>
    /// Provider for the new Admin WMI interface.
    /// </summary>
    public class AdminProvider : IDisposable
    {
        /// <summary>
        /// Registers Task as a WMI type so task instances become visible for the lifetime of this
        /// provider; Dispose undoes it.
        /// </summary>
        public AdminProvider()
        {
            InstrumentationManager.RegisterType(typeof(Task));
        }

        /// <summary>
        /// Splits at the first comma only, so the backup path may itself contain commas. "S,x,y"
        /// gives SID "S" and path "x,y".
        /// </summary>
        private void ResetUserProfile(UpmCom.UPM_PROFILE_TYPE profileType, string sidPlusPath)
        {
            // Pull out SID and backup path, if there is one
            int delimiterPos = sidPlusPath.IndexOf(',');
            string sid;
            string backupPath;
            if (delimiterPos == -1)
            {
                sid = sidPlusPath;
                // Null selects the default backup location.
                backupPath = null;
            }
            else
            {
                sid = sidPlusPath.Substring(0, delimiterPos);
                // A trailing comma yields an empty path rather than null.
                backupPath = sidPlusPath.Substring(delimiterPos + 1);
            }

            Task.ResetUserProfile(profileType, sid, backupPath);
        }

        public void Dispose()
        {
            InstrumentationManager.UnregisterType(typeof(Task));
        }

        /// <summary>Start a task to reset a UPM-managed user profile to a known good state.
        /// </summary>
        /// <param name="sidPlusPath">SID, or SID + "," + path if the backup of their old
        /// profile should go somewhere other than the default location.</param>
        public void ResetUpmProfile(string sidPlusPath)
        {
            ResetUserProfile(UpmCom.UPM_PROFILE_TYPE.UPM_PROFILE_TYPE_UPM_MANAGED, sidPlusPath);
        }

        /// <summary>Start a task to reset a roaming user profile to a known good state.
        /// </summary>
        /// <param name="sidPlusPath">SID, or SID + "," + path if the backup of their old
        /// profile should go somewhere other than the default location.</param>
        public void ResetRoamingProfile(string sidPlusPath)
        {
            ResetUserProfile(UpmCom.UPM_PROFILE_TYPE.UPM_PROFILE_TYPE_MS_ROAMING, sidPlusPath);
        }
    }
}

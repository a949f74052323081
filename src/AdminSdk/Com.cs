using System;
using System.Runtime.InteropServices;

namespace Obrotro.UPM.Wmi
{
    /// <summary>
    /// The connection to the UPM service's COM server.
    /// </summary>
    public static class Com
    {
        private static readonly object serviceLock = new object();
        private static UpmCom.IUpmService upmService;

        /// <summary>The UPM service's COM object, created on first use.</summary>
        public static UpmCom.IUpmService UpmService
        {
            get
            {
                // The lock keeps two threads from each creating a COM object on first use.
                lock (serviceLock)
                {
                    if (upmService == null)
                    {
                        upmService = new UpmCom.UpmService();
                    }
                    return upmService;
                }
            }
        }

        /// <summary>Fix for TryWithFixHelper: after a COM failure, drop the COM object so
        /// that the retry connects anew.</summary>
        /// <returns>true if a retry is worth it</returns>
        public static bool FixComServerException(Exception e)
        {
            // Only COM failures are worth reconnecting for; any other exception returns false, so
            // TryWithFixHelper gives up.
            if (!(e is COMException))
            {
                return false;
            }

            Cdf.Trace.TraceMsg("UPM service COM call failed ({0}), reconnecting", e.Message);
            lock (serviceLock)
            {
                // The next UpmService get creates a fresh object, while callers still holding the
                // old reference keep it.
                upmService = null;
            }
            return true;
        }
    }
}

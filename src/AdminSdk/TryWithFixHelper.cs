using System;

namespace Obrotro.UPM.Wmi
{
    /// <summary>
    /// Runs an action, and once more if it failed and a fix for the failure says so.
    /// </summary>
    public static class TryWithFixHelper
    {
        /// <summary>Run action; if it throws, hand the exception to fix, and if fix
        /// returns true, run action again.</summary>
        /// <returns>true if the action ran without throwing</returns>
        public static bool Do(Action action, Func<Exception, bool> fix)
        {
            // There are at most two attempts, so the action runs once or twice.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return true;
                }
                catch (Exception e)
                {
                    Cdf.Trace.TraceMsg("TryWithFixHelper: attempt {0} failed: {1}", attempt, e.Message);
                    // fix is never asked after the second attempt, so it runs at most once, and
                    // its side effect happens before the retry.
                    if (attempt == 2 || !fix(e))
                    {
                        return false;
                    }
                }
            }
        }
    }
}

using System;

namespace Obrotro.UPM.Wmi
{
    /// <summary>
    /// Calls an update at most once in a period; an update that fails is tried again at
    /// the next Refresh.
    /// </summary>
    public class LazyRefresher
    {
        private readonly TimeSpan period;
        private readonly Func<bool> update;

        /// <summary>Time of the last successful update.</summary>
        private DateTime lastUpdate = DateTime.MinValue;

        public LazyRefresher(int seconds, Func<bool> update)
        {
            this.period = TimeSpan.FromSeconds(seconds);
            this.update = update;
        }

        /// <summary>Update, unless the last successful update is less than the period ago.</summary>
        public void Refresh()
        {
            // lastUpdate starts at MinValue, so the first Refresh always updates, and a period of
            // 0 seconds updates on every call.
            if (DateTime.UtcNow - lastUpdate < period)
            {
                return;
            }

            // Only a success moves lastUpdate, so a failed update runs again on the very next
            // call.
            if (update())
            {
                lastUpdate = DateTime.UtcNow;
            }
        }
    }
}

/*
 * Runs a periodic background reserve sync: a thread-pool timer calls
 * SiteReserveService.SyncReserves at once and then every IntervalSyncSec seconds.
 */
using System;
using System.Threading;
using LormeDor.Front.SevenRooms.Services;

namespace LormeDor.Front.SevenRooms
{
    public class ReservesCheckTimer
    {
        private static readonly string _source = "ReservesCheckTimer";
        private static Timer _timer;
        /// <summary>
        /// Computed when the type is first used, so PluginSettings must already be initialized by
        /// then; a value of 0 makes the timer fire only once.
        /// </summary>
        private static readonly TimeSpan _interval = TimeSpan.FromSeconds(PluginSettings.Current.IntervalSyncSec);
        private static readonly SiteReserveService _service = new SiteReserveService();
        

        public void Execute()
        {
            PluginLogger.GetInMethod(_source, nameof(Execute));
            // Held in a static field so the timer stays referenced; the callback passes on its
            // null state and false as the second argument.
            _timer =
                new Timer(x =>
            {
                _service.SyncReserves(x, false);
            }, null, TimeSpan.FromSeconds(0), _interval);
            PluginLogger.OutFromMethod(_source, nameof(Execute));
        }
    }
}

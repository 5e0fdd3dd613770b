/*
 * Blocks the calling thread, polling every five seconds, until none of the three observers reports
 * IsRunning; an observer whose Current is null counts as stopped. There is no time limit, so the
 * wait lasts as long as any observer keeps running.
 */
using LormeDor.Front.SevenRooms.Observers;
using System;
using System.Threading.Tasks;

namespace LormeDor.Front.SevenRooms.Helpers
{
    public static class ObserversHelper
    {
        private static readonly string _source = nameof(ObserversHelper);

        private static bool _observersRunning =>
            BaseObserver.Current?.IsRunning == true ||
            OrderChangesObserver.Current?.IsRunning == true ||
            BanquetChangesObserver.Current?.IsRunning == true;

        public static void WaitIfObserversRunning()
        {
            while (true)
            {
                PluginLogger.GetInMethod(_source, nameof(WaitIfObserversRunning));

                if (!_observersRunning)
                {
                    break;
                }

                Task.Delay(TimeSpan.FromSeconds(5)).Wait();
            }
            PluginLogger.OutFromMethod(_source, nameof(WaitIfObserversRunning));
        }
    }
}

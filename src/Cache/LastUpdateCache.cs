/*
 * Stores one last-update time per host terminal in the plugin's database, keyed by the terminal id
 * that is read once when the type is first used.
 */
using Get.Common.Cache;
using System;
using Resto.Front.Api;

namespace LormeDor.Front.SevenRooms.Cache
{
    internal class LastUpdateCache
    {
        private static readonly Guid _terminalId = PluginContext.Operations.GetHostTerminal().Id;
        public static LiteDatabaseCollection<Guid, DateTime?> LastUpdateTimes =
            SevenRoomsPlugin.Db.CreateNewCollection<Guid, DateTime?>(nameof(LastUpdateCache));

        public static bool TryGet(out DateTime? lastUpdate)
        {
            return LastUpdateTimes.TryGetById(_terminalId, out lastUpdate);
        }

        public static void AddOrUpdate(DateTime dateTime)
        {
            LastUpdateTimes.AddOrUpdate(_terminalId, dateTime);
        }

        public static void RemoveAll()
        {
            // Clears the whole collection, including entries kept under other terminal ids.
            LastUpdateTimes.RemoveAll();
        }
    }
}

using LormeDor.Front.SevenRooms.Helpers;
using Get.Common.Cache;
using System.Collections.Generic;
using System.Linq;

namespace LormeDor.Front.SevenRooms.Cache
{
    /// <summary>
    /// Maps reserve ids to table numbers in the "TableMonitoring" LiteDatabase collection so table
    /// changes can be traced back to a reserve.
    /// </summary>
    public class TableMonitoringCache
    {
        private static readonly string _source = nameof(TableMonitoringCache);

        private static readonly LiteDatabaseCollection<KeyValuePair<string, string>> Tables =
                    SevenRoomsPlugin.Db.CreateNewCollection<KeyValuePair<string, string>>("TableMonitoring");

        /// <summary>
        /// Adds reserve Id -> table number pair into cache file.
        /// </summary>
        /// <param name="reserveId">Reserve Id</param>
        /// <param name="tables">List of tables' Ids</param>
        public static void Add(string reserveId, List<string> tables)
        {
            PluginLogger.GetInMethod(_source, $"{nameof(TableMonitoringCache)}/{nameof(Add)}");
            // An empty table list adds nothing, and a null list throws.
            for (int i = 0; i < tables.Count; i++)
            {
                // Only the first table carries the reserve id; the other tables are stored with an
                // empty key. For reserve "R1" with tables "5","6" the pairs are ("R1","5") and
                // ("","6"), so a lookup by reserve id finds only table "5".
                var pair = i == 0 ? new KeyValuePair<string, string>(reserveId, tables[i]) : new KeyValuePair<string, string>("", tables[i]);
                Tables.Add(pair);
            }
            PluginLogger.OutFromMethod(_source, $"{nameof(TableMonitoringCache)}/{nameof(Add)}");
        }

        /// <summary>
        /// Checks that specified tables list contains at least one table from cached map
        /// </summary>
        /// <param name="tables">Tables list</param>
        /// <returns>True if cache contains; false if not contains.</returns>
        public static bool Contains(List<string> tables)
        {
            // Matches on table number only, so tables stored under an empty key also count. The
            // collection is read again for each table checked.
            return tables.Any(value => Tables.GetAllEntities().Any(pair => pair.Value == value));
        }

        /// <summary>
        /// Removes reserve Id -> Table number pair from cache file.
        /// </summary>
        /// <param name="tableNumber">Table Id</param>
        public static void Remove(string tableNumber)
        {
            PluginLogger.GetInMethod(_source, $"{nameof(TableMonitoringCache)}/{nameof(Remove)}");
            // When no entry has this table number, FirstOrDefault yields a default pair, and the
            // Remove and log below run with a default key.
            var itemToRemove = Tables.GetAll()
                .FirstOrDefault(x => x.Value.Value == tableNumber);

            // Removes by the database key, not by the reserve id, so only the first entry with
            // this table number is removed.
            Tables.Remove(itemToRemove.Key);

            PluginLogger.LogInfo(_source, $"From {nameof(TableMonitoringCache)} was removed item {itemToRemove.Value.Key} with table number {itemToRemove.Value.Value}");

            PluginLogger.OutFromMethod(_source, $"{nameof(TableMonitoringCache)}/{nameof(Remove)}");
        }

        public static KeyValuePair<string, string> Get(string tableNumber)
        {
            // Returns default(KeyValuePair) with a null key and value when the table is not
            // cached.
            return Tables.GetAllEntities().FirstOrDefault(x => x.Value == tableNumber);
        }

        /// <summary>
        /// Change table Id for existing reserve id in cache file
        /// </summary>
        /// <param name="reserveId">Reserve id</param>
        /// <param name="tableNumber">New table id</param>
        public static void UpdateTable(string reserveId, string tableNumber)
        {
            PluginLogger.GetInMethod(_source, $"{nameof(TableMonitoringCache)}/{nameof(UpdateTable)}");
            // Only the first table of a reserve is stored under its id, so only that entry is
            // replaced.
            var cachedTable = Tables.GetAll().FirstOrDefault(x => x.Value.Key == reserveId);
            var key = cachedTable.Key;
            // An unknown reserve gives a default pair with a null key, which this check skips, so
            // UpdateTable never adds a new reserve.
            if (!string.IsNullOrEmpty(cachedTable.Value.Key))
                if (cachedTable.Value.Value != null)
                {
                    PluginLogger.LogInfo(_source, $"Try to update table in {nameof(TableMonitoringCache)} from {cachedTable.Value.Value} to {tableNumber}");
                    // The entry is removed and added again rather than edited in place, so it gets
                    // a new database key.
                    Tables.Remove(key);
                    Tables.Add(new KeyValuePair<string, string>(reserveId, tableNumber));
                    PluginLogger.LogInfo(_source, "Update table was successfully completed");
                }

            PluginLogger.OutFromMethod(_source, $"{nameof(TableMonitoringCache)}/{nameof(UpdateTable)}");

        }

    }
}

/*
 * Keeps a persistent record of site reserve ids that are being processed, each with the time it
 * was recorded, so that reserves already in hand can be told apart from new ones. Callers record
 * an id with AddReserveBySevenRoomsReserveId, split an incoming list of site reserves with the two
 * Get methods, and drop an id with RemoveBySevenRoomsReserveId. RemoveOldData expires entries by
 * age. Lookups scan every stored entry, because the collection key is a Guid unrelated to the site
 * id.
 */
using Get.Common.Cache;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Front.SevenRooms.Api.Models;
using Resto.Front.Api;

namespace LormeDor.Front.SevenRooms.Cache
{
    public class InProcessReservesCache
    {
        private static readonly string _source = nameof(ProcessedReservesCache);

        /// <summary>
        /// Keyed by a Guid of its own; the value holds the site reserve id and the time it was
        /// recorded.
        /// </summary>
        public static readonly LiteDatabaseCollection<Guid, KeyValuePair<string, DateTime>> ProcessedReservesCache =
            SevenRoomsPlugin.Db.CreateNewCollection<Guid, KeyValuePair<string, DateTime>>("processedReservesCache");

        public static void AddReserveBySevenRoomsReserveId(string reserveIdFromSiteId)
        {
            // With no entry for this site id, a new key is made, so each reserve keeps its own entry.
            var key = ProcessedReservesCache.GetAll().FirstOrDefault(c => c.Value.Key == reserveIdFromSiteId).Key;
            // When an entry for the site id exists, its key is reused and only its timestamp is
            // refreshed to now.
            ProcessedReservesCache.AddOrUpdate(key == Guid.Empty ? Guid.NewGuid() : key, new KeyValuePair<string, DateTime>(reserveIdFromSiteId, DateTime.Now));
            PluginLogger.VerboseLogInfo(_source, $"Reserve id from site '{reserveIdFromSiteId}' added to processed reserves cache file.");
        }

        public static void RemoveOldData()
        {
            try
            {
                if (ProcessedReservesCache == null && ProcessedReservesCache.Count <= 1) return;
                // An entry is stale once its recorded time plus 15 days is before now: one
                // recorded 16 days ago is removed, one recorded 14 days ago stays.
                var listToDelete = ProcessedReservesCache.GetAll().Where(x => x.Value.Value.AddDays(15) < DateTime.Now);
                if (listToDelete == null) return;
                foreach (var item in listToDelete)
                {
                    ProcessedReservesCache.Remove(item.Key);
                }
            }
            catch (Exception ex)
            {
                // A failure while expiring entries is logged here and does not reach the caller.
                PluginContext.Log.Error($"{ex}");
            }
        }

        /// <summary>
        /// Keeps the input order and returns a new list holding each reserve whose Id is not found
        /// by ContainsKey.
        /// </summary>
        public static List<ReserveFromSite> GetWithoutInProcessingReserves(List<ReserveFromSite> activeReservesFromSite)
        {
            PluginLogger.GetInMethod(_source, nameof(GetWithoutInProcessingReserves));
            var reservesWithoutInProcessing = new List<ReserveFromSite>();
            foreach (var activeReserve in activeReservesFromSite)
            {
                if (!ContainsKey(activeReserve.Id))
                {
                    reservesWithoutInProcessing.Add(activeReserve);
                }
            }

            PluginLogger.OutFromMethod(_source, nameof(GetWithoutInProcessingReserves));
            return reservesWithoutInProcessing;
        }

        /// <summary>
        /// Complement of GetWithoutInProcessingReserves over the same input.
        /// </summary>
        public static List<ReserveFromSite> GetInProcessingReserves(List<ReserveFromSite> activeReservesFromSite)
        {
            PluginLogger.GetInMethod(_source, nameof(GetInProcessingReserves));

            var inProcessingReserves = new List<ReserveFromSite>();
            foreach (var activeReserve in activeReservesFromSite)
            {
                if (ContainsKey(activeReserve.Id))
                {
                    inProcessingReserves.Add(activeReserve);
                }
            }

            PluginLogger.OutFromMethod(_source, nameof(GetInProcessingReserves));
            return inProcessingReserves;
        }

        public static void RemoveBySevenRoomsReserveId(string processedReserveFromSiteId)
        {
            // Ids not found by ContainsKey return without touching the collection.
            if (!ContainsKey(processedReserveFromSiteId))
                return;

            var key = ProcessedReservesCache.GetAll().FirstOrDefault(c => c.Value.Key == processedReserveFromSiteId).Key;
            ProcessedReservesCache.Remove(key);
        }

        public static bool ContainsKey(string processedReserveFromSiteId)
        {
            // Each call scans every stored entity, and both Get methods call it once per reserve.
            var resultKey = ProcessedReservesCache.GetAllEntities().FirstOrDefault(c => c.Key == processedReserveFromSiteId).Key;
            return resultKey != null;
        }
    }
}

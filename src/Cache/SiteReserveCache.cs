using LormeDor.Front.SevenRooms.Api.Models;
using LormeDor.Front.SevenRooms.Cache.Models;
using LormeDor.Front.SevenRooms.Helpers;
using System;
using System.Linq;

namespace LormeDor.Front.SevenRooms.Cache
{
    /// <summary>
    /// Static facade over SiteReservesCacheHelper.Current that wraps each lookup or write in entry
    /// and exit logging; it holds no state of its own.
    /// </summary>
    public class SiteReserveCache
    {
        private static readonly string _source = nameof(SiteReserveCache);

        /// <summary>
        /// Adds or updates iiko banquet id and site reserve id (Reserve information) in reserve cache.
        /// </summary>
        /// <param name="reserveIdFromSite">Site reserve id to be added or update</param>
        /// <param name="iikoBanquetGuid">iiko banquet id to be added or update</param>
        /// <param name="iikoOrderGuid">iiko order id to be added or update</param>
        public static void AddOrUpdateReserve(string reserveIdFromSite, Guid iikoBanquetGuid, Guid? iikoOrderGuid)
        {
            PluginLogger.GetInMethod(_source, nameof(AddOrUpdateReserve));

            // A new item is always built, so an update replaces the banquet and order ids stored
            // for this site reserve id with the ones passed here, including a null order id.
            var item = new ReserveCacheItem() { SiteReserveId = reserveIdFromSite, IikoBanquetId = iikoBanquetGuid, IikoOrderId = iikoOrderGuid };

            SiteReservesCacheHelper.Current.AddOrUpdate(item);

            PluginLogger.OutFromMethod(_source, nameof(AddOrUpdateReserve));
        }

        /// <summary>
        /// Adds or updates iiko order id in reserve cache.
        /// </summary>
        /// <param name="banquetId">Iiko banquet id to update.</param>
        /// <param name="orderId">Iiko order id for added or update.</param>
        public static void AddOrUpdateIikoOrderIdInReserveFromSevenRooms(Guid banquetId, Guid orderId)
        {
            PluginLogger.GetInMethod(_source, nameof(AddOrUpdateIikoOrderIdInReserveFromSevenRooms));

            // The item fetched here is only changed in memory; the stored copy is written by the
            // AddOrUpdateReserve call below.
            var itemFromCache = GetByBanquetId(banquetId);

            // If no item exists for the banquet, reserveId is null and the item is saved under a
            // null site reserve id.
            var reserveId = GetSevenRoomsReserveIdByBanquetId(banquetId);
            if (itemFromCache != null)
                itemFromCache.IikoOrderId = orderId;

            AddOrUpdateReserve(reserveId, banquetId, orderId);
            PluginLogger.VerboseLogInfo(_source, $"Order '{orderId}' added to cache file for banquet '{banquetId}'.");

            PluginLogger.OutFromMethod(_source, nameof(AddOrUpdateIikoOrderIdInReserveFromSevenRooms));
        }

        /// <summary>
        /// Gets Seven rooms reserve id by banquet id.
        /// </summary>
        /// <param name="banquetId">Banquet id to select reserve.</param>
        /// <returns>Seven rooms reserve id.</returns>
        public static string GetSevenRoomsReserveIdByBanquetId(Guid banquetId)
        {
            PluginLogger.GetInMethod(_source, nameof(GetSevenRoomsReserveIdByBanquetId));

            // Returns null when no item matches the banquet id, rather than throwing.
            var reserveId = SiteReservesCacheHelper.Current.GetByBanquetId(banquetId)?.SiteReserveId;

            PluginLogger.OutFromMethod(_source, nameof(GetSevenRoomsReserveIdByBanquetId));
            return reserveId;
        }

        /// <summary>
        /// Gets item by banquet id.
        /// </summary>
        /// <param name="banquetId">Banquet id to select reserve.</param>
        /// <returns>ReserveCacheItem.</returns>
        public static ReserveCacheItem GetByBanquetId(Guid banquetId)
        {
            PluginLogger.GetInMethod(_source, nameof(GetByBanquetId));

            var reserveCacheItem = SiteReservesCacheHelper.Current.GetByBanquetId(banquetId);

            PluginLogger.OutFromMethod(_source, nameof(GetByBanquetId));
            return reserveCacheItem;
        }

        /// <summary>
        /// Gets item by order id.
        /// </summary>
        /// <param name="orderId">Order id to select reserve.</param>
        /// <returns>ReserveCacheItem.</returns>
        public static ReserveCacheItem GetByOrderId(Guid orderId)
        {
            PluginLogger.GetInMethod(_source, nameof(GetByOrderId));

            var reserveCacheItem = SiteReservesCacheHelper.Current.GetByOrderId(orderId);

            PluginLogger.OutFromMethod(_source, nameof(GetByOrderId));
            return reserveCacheItem;
        }

        /// <summary>
        /// Gets item by Seven rooms reserve id.
        /// </summary>
        /// <param name="reserveIdFromSite">Seven rooms reserve id to select reserve.</param>
        /// <returns>ReserveCacheItem.</returns>
        public static ReserveCacheItem GetByReserveId(string reserveIdFromSite)
        {
            PluginLogger.GetInMethod(_source, nameof(GetByReserveId));

            // Returns null when nothing matches, which ContainsByReserveId relies on.
            var reserveCacheItem = SiteReservesCacheHelper.Current.GetByReserveSiteId(reserveIdFromSite);

            PluginLogger.OutFromMethod(_source, nameof(GetByReserveId));
            return reserveCacheItem;
        }

        /// <summary>
        /// Check that reserveCache file contains reserve with Seven rooms reserve id.
        /// </summary>
        /// <param name="reserveId">Seven rooms reserve id.</param>
        /// <returns>True if cache contains item; false if not contains.</returns>
        public static bool ContainsByReserveId(string reserveId)
        {
            // The log names RemoveByReserveId although this method only reads, so log entries for
            // this method appear under that name.
            PluginLogger.GetInMethod(_source, nameof(RemoveByReserveId));

            // True only when an item with this site reserve id exists; it costs one full lookup.
            var existsInCache = GetByReserveId(reserveId) != null;

            PluginLogger.OutFromMethod(_source, nameof(RemoveByReserveId));
            return existsInCache;
        }

        /// <summary>
        /// Check that reserveCache file contains reserve with banquet id.
        /// </summary>
        /// <param name="banquetId">Iiko banquet id.</param>
        /// <returns>True if cache contains item; false if not contains.</returns>
        public static bool ContainsByBanquetId(Guid banquetId)
        {
            PluginLogger.GetInMethod(_source, nameof(ContainsByBanquetId));

            var existsInCache = GetByBanquetId(banquetId) != null;

            PluginLogger.OutFromMethod(_source, nameof(ContainsByBanquetId));
            return existsInCache;
        }

        /// <summary>
        /// Removes item from cache by Seven rooms reserve id.
        /// </summary>
        /// <param name="reserveId">Seven rooms reserve id to remove item.</param>
        public static void RemoveByReserveId(string reserveId)
        {
            PluginLogger.GetInMethod(_source, nameof(RemoveByReserveId));

            // The site reserve id is the only key used here; banquet and order links go with the
            // item.
            SiteReservesCacheHelper.Current.RemoveBySevenRoomsReserveId(reserveId);

            PluginLogger.OutFromMethod(_source, nameof(RemoveByReserveId));
        }
    }
}

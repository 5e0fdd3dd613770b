/*
 * Keeps an in-memory list of reserve cache entries that mirrors a database collection named
 * "SiteReserveCache", where each record pairs a SevenRooms reserve id with a ReserveCacheItem. The
 * constructor loads every stored record once. After that, AddOrUpdate and
 * RemoveBySevenRoomsReserveId write to the collection and the list together, while the Get methods
 * read only the list. Each list entry carries the collection id it was stored under, so removal
 * and replacement can target that record.
 */
using LormeDor.Front.SevenRooms.Cache;
using LormeDor.Front.SevenRooms.Cache.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using static LormeDor.Front.SevenRooms.SevenRoomsPlugin;

namespace LormeDor.Front.SevenRooms.Helpers
{
    public class SiteReservesCacheHelper
    {
        /// <summary>
        /// Lookups scan this list in order and return the first match, so if a reserve id appears
        /// twice only the earliest entry is ever seen.
        /// </summary>
        private readonly List<ReserveCacheEntity> _reservesCacheEntity;

        private static SiteReservesCacheHelper _current;

        public SiteReservesCacheHelper()
        {
            _reservesCacheEntity = new List<ReserveCacheEntity>();
            foreach (var cacheItem in ReserveFromSiteCache.GetAll())
            {
                _reservesCacheEntity.Add(new ReserveCacheEntity()
                {
                    EntityId = cacheItem.Key,
                    SevenRoomsReserveId = cacheItem.Value.Key,
                    ReserveCacheItem = cacheItem.Value.Value
                });
            }
        }

        /// <summary>
        /// Created lazily on first access, which is when the stored records are loaded; instances
        /// built with the public constructor keep their own separate lists.
        /// </summary>
        public static SiteReservesCacheHelper Current => _current ?? (_current = new SiteReservesCacheHelper());
        /// <summary>
        /// Each record's key is the SevenRooms reserve id and its value the cached item; the id
        /// returned by Add identifies the record itself, not the reserve.
        /// </summary>
        public static Get.Common.Cache.LiteDatabaseCollection<KeyValuePair<string, ReserveCacheItem>> ReserveFromSiteCache = Db.CreateNewCollection<KeyValuePair<string, ReserveCacheItem>>("SiteReserveCache");

        public void AddOrUpdate(ReserveCacheItem reserveCacheItem)
        {
            // Entries are matched on the item's SiteReserveId, the same value that is stored as
            // SevenRoomsReserveId.
            ReserveCacheEntity existedEntity = _reservesCacheEntity.FirstOrDefault(x => x.SevenRoomsReserveId == reserveCacheItem.SiteReserveId);
            if (existedEntity != null)
            {
                // The replacement keeps the old EntityId because Update uses it to delete the
                // stored record before writing the new one.
                ReserveCacheEntity entity = new ReserveCacheEntity()
                {
                    EntityId = existedEntity.EntityId,
                    SevenRoomsReserveId = reserveCacheItem.SiteReserveId,
                    ReserveCacheItem = reserveCacheItem
                };
                Update(existedEntity, entity);
            }
            else
            {
                // EntityId stays unset until Add receives it from the collection.
                var newEntity = new ReserveCacheEntity
                {
                    SevenRoomsReserveId = reserveCacheItem.SiteReserveId,
                    ReserveCacheItem = reserveCacheItem
                };
                Add(newEntity);
            }
        }

        public void RemoveBySevenRoomsReserveId(string sevenRoomsReserveId)
        {
            var reserveCacheItem =
                _reservesCacheEntity.FirstOrDefault(x => x.SevenRoomsReserveId == sevenRoomsReserveId);
            if (reserveCacheItem != null)
            {
                // The stored record goes first, then the list entry; an unknown id changes
                // nothing.
                ReserveFromSiteCache.Remove(reserveCacheItem.EntityId);
                _reservesCacheEntity.Remove(reserveCacheItem);
            }
        }

        private void Add(ReserveCacheEntity newEntity)
        {
            var newReserveCacheItemId = ReserveFromSiteCache.Add(new KeyValuePair<string, ReserveCacheItem>(newEntity.SevenRoomsReserveId, newEntity.ReserveCacheItem));
            newEntity.EntityId = newReserveCacheItemId;
            _reservesCacheEntity.Add(newEntity);

        }

        /// <summary>
        /// Replacement is delete-then-insert rather than an in-place edit, so the entry gets a new
        /// EntityId from the collection and moves to the end of the list.
        /// </summary>
        private void Update(ReserveCacheEntity oldEntity, ReserveCacheEntity newEntity)
        {
            ReserveFromSiteCache.Remove(newEntity.EntityId);
            var newReserveCacheItemId = ReserveFromSiteCache.Add(new KeyValuePair<string, ReserveCacheItem>(newEntity.SevenRoomsReserveId, newEntity.ReserveCacheItem));
            _reservesCacheEntity.Remove(oldEntity);
            newEntity.EntityId = newReserveCacheItemId;
            _reservesCacheEntity.Add(newEntity);
        }

        public ReserveCacheItem GetByReserveSiteId(string sevenRoomsReserveId)
        {
            // Returns null when no entry has this reserve id.
            return _reservesCacheEntity?.FirstOrDefault(x => x.SevenRoomsReserveId == sevenRoomsReserveId)?.ReserveCacheItem;
        }

        public ReserveCacheItem GetByBanquetId(Guid banquetId)
        {
            // Compares against each item's IikoBanquetId and returns null when nothing matches.
            return _reservesCacheEntity?.FirstOrDefault(x => x.ReserveCacheItem.IikoBanquetId == banquetId)?.ReserveCacheItem;
        }

        public ReserveCacheItem GetByOrderId(Guid orderId)
        {
            return _reservesCacheEntity?.FirstOrDefault(x => x.ReserveCacheItem.IikoOrderId == orderId)?.ReserveCacheItem;
        }
    }
}

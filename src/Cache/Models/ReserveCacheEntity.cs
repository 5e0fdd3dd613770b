/*
 * Stored record linking an entity Guid and a reservation id to one cache item.
 */
using System;

namespace LormeDor.Front.SevenRooms.Cache.Models
{
    public class ReserveCacheEntity
    {
        public Guid EntityId { get; set; }

        public string SevenRoomsReserveId { get; set; }

        public ReserveCacheItem ReserveCacheItem { get; set; }
    }
}

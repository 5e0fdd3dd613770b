/*
 * Links a site reserve id to a banquet id and, when set, an order id.
 */
using Get.Common.Cache;
using System;

namespace LormeDor.Front.SevenRooms.Cache
{
    public class ReserveCacheItem
    {
        public string SiteReserveId { get; set; }

        public Guid IikoBanquetId { get; set; }

        public Guid? IikoOrderId { get; set; }
    }
}

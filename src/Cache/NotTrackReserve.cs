/*
 * Pairs a banquet Guid identifier with a string reservation identifier, both freely settable.
 */
using System;

namespace LormeDor.Front.SevenRooms.Cache
{
    public class NotTrackReserve
    {
        public Guid IikoBanquetId { get; set; }
        public string SiteReserveId { get; set; }
    }
}

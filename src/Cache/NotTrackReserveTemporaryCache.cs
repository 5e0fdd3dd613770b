/*
 * Holds, in memory only, the banquet and site reserve pairs that should no longer be tracked,
 * behind a single lazily created instance. Add records a pair once per banquet id, and Contains
 * answers by site reserve id. Nothing here removes entries, so they last as long as the process.
 */
using Resto.Front.Api;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace LormeDor.Front.SevenRooms.Cache
{
    public class NotTrackReserveItem
    {
        public Guid IikoBanquetId { get; set; }

        public string SiteReserveId { get; set; }
    }

    public class NotTrackReserveTemporaryCache 
    {
        private static NotTrackReserveTemporaryCache _current;
        private static readonly object _lock = new object();
        private readonly ConcurrentBag<NotTrackReserveItem> _closedBanquets = new ConcurrentBag<NotTrackReserveItem>();

        private NotTrackReserveTemporaryCache()
        {
        }

        public static NotTrackReserveTemporaryCache Current
        {
            get
            {
                lock (_lock)
                {
                    // Creation happens under the lock, so concurrent first calls share one
                    // instance.
                    return _current ?? (_current = new NotTrackReserveTemporaryCache());
                }
            }
        }

        public void Add(Guid iikoBanquetId, string siteReserveId)
        {
            var item = _closedBanquets.FirstOrDefault(x => x.IikoBanquetId == iikoBanquetId);
            if (item != null)
            {
                // A second Add for the same banquet id is ignored, even when it carries a
                // different site reserve id.
                return;
            }

            _closedBanquets.Add(new NotTrackReserveItem { IikoBanquetId = iikoBanquetId, SiteReserveId = siteReserveId });
        }

        public bool Contains(string siteReserveId)
        {
            var item = _closedBanquets.FirstOrDefault(x => x.SiteReserveId == siteReserveId);

            return item != null;
        }
    }
}

/*
 * Static groupings of reservation statuses. Active and Started are settable and stay null until
 * assigned. The other two build a new list on every read, so a caller changing the returned list
 * affects no one else.
 */
using System.Collections.Generic;

namespace LormeDor.Front.SevenRooms.Api.Models
{
    public static class StatusesGroupedByType
    {
        public static List<SiteReserveStatuses> Active { get; set; }
        public static List<SiteReserveStatuses> Started { get; set; }
        /// <summary>
        /// Six statuses; every read, including a membership check, allocates a new list.
        /// </summary>
        public static List<SiteReserveStatuses> ForNotTrackReserveList
        {
            get
            {
                return new List<SiteReserveStatuses>()
                {
                    SiteReserveStatuses.ARRIVED,
                    SiteReserveStatuses.CHECK_DROPPED,
                    SiteReserveStatuses.COMPLETE,
                    SiteReserveStatuses.CLOSED,
                    SiteReserveStatuses.CANCELED,
                    SiteReserveStatuses.VOID,
                };
            }
        }
        /// <summary>
        /// The four course statuses, in course order.
        /// </summary>
        public static List<SiteReserveStatuses> Courses
        {
            get
            {
                return new List<SiteReserveStatuses>()
                {
                    SiteReserveStatuses.FIRST_COURSE,
                    SiteReserveStatuses.SECOND_COURSE,
                    SiteReserveStatuses.THIRD_COURSE,
                    SiteReserveStatuses.DESSERT,
                };
            }
        }
    }


}

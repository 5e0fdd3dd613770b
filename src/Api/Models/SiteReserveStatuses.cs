/*
 * Lists the reservation statuses used as Basket's status field; StatusStringConverter controls how
 * they are written to JSON.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace LormeDor.Front.SevenRooms.Api.Models
{
    [JsonConverter(typeof(StatusStringConverter))]
    public enum SiteReserveStatuses
    {
        /// <summary>
        /// UNKNOWN is 0, so a Status that is never assigned has this value.
        /// </summary>
        UNKNOWN = 0,

        ARRIVED = 1,

        ARRIVED_PARTIAL = 2,

        BOOKED = 3,

        BUS_TABLE = 4,

        CANCELED = 5,

        CHECK_DROPPED = 6,

        CLOSED = 7,

        COMPLETE = 8,

        CONFIRMED = 9,

        DESSERT = 10,

        /// <summary>
        /// EnumMember supplies course names that begin with a digit, which C# identifiers cannot.
        /// </summary>
        [EnumMember(Value = "1ST_COURSE")]
        FIRST_COURSE = 11,

        [EnumMember(Value = "4TH_COURSE")]
        FOURTH_COURSE = 12,

        HOLD = 13,

        LATE = 14,

        LEFT_MESSAGE = 15,

        NO_ANSWER = 16,

        NO_ENTRY = 17,

        NO_SHOW = 18,

        NOT_RECONCILED = 19,

        OPEN = 20,

        ORDER_PLACED = 21,

        PAID = 22,

        PARTIALLY_ARRIVED = 23,

        PRE_ARRIVED = 24,

        PRE_PARTIALLY_ARRIVED = 25,

        [EnumMember(Value = "2ND_COURSE")]
        SECOND_COURSE = 26,

        [EnumMember(Value = "3RD_COURSE")]
        THIRD_COURSE = 27,

        VOID = 28,

        WRONG_NUMBER = 29,

        LEFT = 30,
    }
}

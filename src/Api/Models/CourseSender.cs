/*
 * Holds one order item course value in a settable property.
 */
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Front.SevenRooms.Api.Models
{
    internal class CourseSender
    {
        public OrderItemCourse Course { get; set; }
    }
}

/*
 * Holds a table's Guid, name and hall Guid as strings.
 */
namespace LormeDor.Front.SevenRooms.Api.Models
{
    internal class Tables
    {
        public string Guid { get; set; }

        public string Name { get; set; }

        public string HallGuid { get; set; }
    }
}

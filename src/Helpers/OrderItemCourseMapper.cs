/*
 * Maps a course to a configured name by reading and parsing course.json from the plugin config
 * directory on every call and looking up the course's ToString() as a key; a missing key returns
 * an empty string.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System.IO;
using Newtonsoft.Json.Linq;

namespace LormeDor.Front.SevenRooms.Helpers
{
    class OrderItemCourseMapper
    {
        public static string GetSevenRoomsCourseName(OrderItemCourse course)
        {
            JToken value;            
            if (!JObject.Parse(File.ReadAllText(Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "course.json"))).TryGetValue(course.ToString(), out value))
            {
                return string.Empty;
            }

            if (value == null)
            {
                return string.Empty;
            }

            return value.ToString();
        }
    }
}

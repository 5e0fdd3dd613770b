/*
 * Identifier and name read from the JSON fields id and name.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.SevenRooms.Api.Models
{
    public class User
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

    }
}

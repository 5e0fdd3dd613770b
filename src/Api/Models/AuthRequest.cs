/*
 * Client credentials mapped to the JSON names client_id and client_secret.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.SevenRooms.Api.Models
{
    public class AuthRequest
    {
        [JsonProperty("client_id")]
        public string ClientId { get; set; }

        [JsonProperty("client_secret")]
        public string ClientSecret { get; set; }
    }
}

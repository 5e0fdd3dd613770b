/*
 * Models a token reply: a status code, a message, and data carrying the token and its expiration.
 */
using System;

using Newtonsoft.Json;

namespace LormeDor.Front.SevenRooms.Api.Models
{
    public class TokenResponse
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("msg")]
        public string Msg { get; set; }

        [JsonProperty("data")]
        public TokenData Data { get; set; }
    }

    public class TokenData
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        /// <summary>
        /// This field is read into a DateTime, so the JSON value must be a date Json.NET can parse.
        /// </summary>
        [JsonProperty("token_expiration_datetime")]
        public DateTime TokenExpirationDatetime { get; set; }
    }
}

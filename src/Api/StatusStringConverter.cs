/*
 * Reads enum values as strings like its base StringEnumConverter. Any exception from the base read
 * is caught, logged with the raw token value, and replaced by SiteReserveStatuses.UNKNOWN, so one
 * unrecognised status does not fail deserialization of the whole object.
 */
using LormeDor.Front.SevenRooms.Api.Models;
using Newtonsoft.Json;
using System;

namespace LormeDor.Front.SevenRooms.Api
{
    /// <summary>
    /// String json converted for statuses.
    /// </summary>
    public class StatusStringConverter : Newtonsoft.Json.Converters.StringEnumConverter
    {
        /// <inheritdoc />
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var unknownStatus = SiteReserveStatuses.UNKNOWN;
            try
            {
                return base.ReadJson(reader, objectType, existingValue, serializer);
            }
            catch
            {
                PluginLogger.LogError($"Cannot map status for '{reader.Value}' status. It will be mapped to '{unknownStatus}' default status and reserves will not be processed with this status.");
                return unknownStatus;
            }
        }
    }
}

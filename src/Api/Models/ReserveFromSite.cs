/*
 * Reservation record deserialized from snake_case JSON through Newtonsoft JsonProperty names,
 * using nullable types where a field may be absent or null.
 */
using LormeDor.Front.SevenRooms.Cache.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LormeDor.Front.SevenRooms.Api.Models
{
    public class ReserveFromSite
    {
        [JsonProperty("status")]
        public SiteReserveStatuses Status { get; set; }
        [JsonProperty("notes")]
        public string Notes { get; set; }
        [JsonProperty("last_name")]
        public string LastName { get; set; }
        [JsonProperty("first_name")]
        public string FirstName { get; set; }
        [JsonProperty("check_numbers")]
        public string CheckNumbers { get; set; }
        [JsonProperty("date")]
        public DateTime Date { get; set; }
        [JsonProperty("arrival_time")]
        public DateTime? ArrivalTime { get; set; }
        [JsonProperty("real_datetime_of_slot")]
        public DateTime? RealDatetimeOfSlot { get; set; }
        /// <summary>
        /// Computed and not serialized: the date plus the arrival time of day, or 15:00 when
        /// ArrivalTime is null. A Date at midnight with ArrivalTime 19:30 yields 19:30 that day,
        /// and with no ArrivalTime yields 15:00 that day. Any time already in Date is added to.
        /// </summary>
        [JsonIgnore]
        public DateTime EstimatedStartTime => Date.Add(ArrivalTime?.TimeOfDay ?? TimeSpan.FromHours(15));
        [JsonProperty("venue_seating_area_name")]
        public string SeatingArea { get; set; }
        /// <summary>
        /// Null when the field is missing or null in the JSON.
        /// </summary>
        [JsonProperty("table_numbers")]
        public List<string> TableNumbers { get; set; }
        [JsonProperty("booked_by")]
        public string BookedBy { get; set; }
        [JsonProperty("max_guests")]
        public int? MaxGuests { get; set; }
        [JsonProperty("phone_number")]
        public string PhoneNumber { get; set; }
        [JsonProperty("duration")]
        public int? Duration { get; set; }
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("reference_code")]
        public string ReferenceCode { get; set; }
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("user")]
        public User User { get; set; }
        /// <summary>
        /// The payment amount that the guest paid at the time of booking.
        /// </summary>
        [JsonProperty("prepayment_total")]
        public decimal? PrePaymentTotal { get; set; }
        [JsonProperty("served_by")]
        public string ServedBy { get; set; }
    }
}

/*
 * Loads plugin configuration from the application's appSettings into one shared PluginSettings
 * instance, which Initialize creates and other code reads through Current. The private constructor
 * first reads the base values, adding a trailing slash to the server address and checking the
 * phone number. It then parses the reserve status lists into StatusesGroupedByType. Most keys are
 * parsed strictly, so a missing or malformed value throws out of Initialize and Current is not
 * assigned.
 */
using LormeDor.Front.SevenRooms.Api.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;

namespace LormeDor.Front.SevenRooms
{
    public class PluginSettings
    {
        private PluginSettings()
        {
            //settings in configuration file
            SetUpBaseSettings();

            SetUpReserveStatusesSettings();
        }


        public static void Initialize()
        {
            // Each call rebuilds the settings from the configuration file and replaces the shared
            // instance.
            Current = new PluginSettings();
        }

        public static PluginSettings Current { get; set; }

        public bool CreateReserveOnOrder { get; set; }
        public bool SimpleMode { get; set; }
        public bool ChangeTablesOnTheSite { get; set; }
        public int WalkInReserveHandlePastTime { get; set; }

        public string ServerAddress { get; set; }
        public int IntervalSyncSec { get; set; }
        public uint ReservesCheckDaysAheadAgo { get; set; }

        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string VenueId { get; set; }

        public string PosId { get; set; }

        public string PhoneNumber { get; set; }

        public string ExtPaymentName { get; set; }

        public bool VerboseLogging { get; set; }

        public bool RestrictSendingRequestsCount { get; set; }

        public string IikoUserPIN { get; set; }

        public bool MakeLeft { get; set; }

        #region Private methods
        public uint MaxReservesQuantity { get; set; }

        private void SetUpBaseSettings()
        {
            var serverAddress = ConfigurationManager.AppSettings["ServerAddress"];

            var slash = '/';
            var apiPhoneNumber = ConfigurationManager.AppSettings["PhoneNumber"];
            // Accepts an optional plus and a one-to-three digit code, then ten digits grouped
            // 3-3-2-2, with optional parentheses around the first group and optional spaces or
            // hyphens between groups, e.g. "+7 (123) 456-78-90".
            var phoneNumberRegex = @"^(?<code>\+?\d{1,3})[-\s]{0,}(?<number>\(?\d{3}\)?[-\s]{0,}\d{3}[-\s]{0,}\d{2}[-\s]{0,}\d{2})$";
            // Adds a trailing slash when there is none, so a value ending in "api" becomes "api/";
            // a missing or empty ServerAddress throws here.
            serverAddress = serverAddress.Last() != slash ? serverAddress + slash : serverAddress;
            // A missing PhoneNumber key makes IsMatch throw; an invalid value falls back to a
            // fixed number and only logs an error.
            var match = Regex.IsMatch(apiPhoneNumber, phoneNumberRegex);
            PhoneNumber = match ? apiPhoneNumber : "+71112223344";
            if (!match)
            {
                PluginLogger.LogError("Defualt phone number in config is not valid");
            }
            ServerAddress = serverAddress;
            // uint, int and bool parsing throws on a missing or malformed key; MakeLeft is the
            // only one with a default, which is false.
            MaxReservesQuantity = uint.Parse(ConfigurationManager.AppSettings["MaxReservesQuantity"]);
            ReservesCheckDaysAheadAgo = uint.Parse(ConfigurationManager.AppSettings["ReservesCheckDaysAheadAgo"]);
            IntervalSyncSec = int.Parse(ConfigurationManager.AppSettings["IntervalSyncSec"]);
            WalkInReserveHandlePastTime = int.Parse(ConfigurationManager.AppSettings["WalkInReserveHandlePastTime"]);
            CreateReserveOnOrder = bool.Parse(ConfigurationManager.AppSettings["CreateReserveOnOrder"]);
            ChangeTablesOnTheSite = bool.Parse(ConfigurationManager.AppSettings["ChangeTablesOnTheSite"]);
            SimpleMode = bool.Parse(ConfigurationManager.AppSettings["SimpleMode"]);
            MakeLeft = bool.Parse(ConfigurationManager.AppSettings["MakeLeft"] ?? "false");
            // These strings are taken as they are and are null when the key is absent.
            ClientId = ConfigurationManager.AppSettings["ClientId"];
            ClientSecret = ConfigurationManager.AppSettings["ClientSecret"];
            VenueId = ConfigurationManager.AppSettings["VenueId"];
            PosId = ConfigurationManager.AppSettings["PosId"];
            ExtPaymentName = ConfigurationManager.AppSettings["ExtPaymentName"];
            VerboseLogging = bool.Parse(ConfigurationManager.AppSettings["VerboseLogging"]);
            RestrictSendingRequestsCount = bool.Parse(ConfigurationManager.AppSettings["RestrictSendingRequestsCount"]);
            IikoUserPIN = ConfigurationManager.AppSettings["IikoUserPIN"];
        }

        private void SetUpReserveStatusesSettings()
        {
            var active = ConfigurationManager.AppSettings["CreateBanquetIfReserveStatus"];
            StatusesGroupedByType.Active = ParseStringToStatuses(active);

            var started = ConfigurationManager.AppSettings["StartBanquetIfReserveStatus"];
            StatusesGroupedByType.Started = ParseStringToStatuses(started);
        }

        private List<SiteReserveStatuses> ParseStringToStatuses(string strStatuses)
        {
            // Spaces are stripped before splitting, so "a, b" yields "a" and "b". Names match
            // case-insensitively, and an unknown or empty name throws, so an empty setting fails
            // instead of giving an empty list.
            var statusStrings = strStatuses.Replace(" ", "").Split(',');
            var statuses = new List<SiteReserveStatuses>();
            foreach (var status in statusStrings)
            {
                var parsedStatus = Enum.Parse(typeof
                  (SiteReserveStatuses), status, true);

                statuses.Add((SiteReserveStatuses)parsedStatus);
            }
            return statuses;
        }

        #endregion
    }
}

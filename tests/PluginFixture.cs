using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using LormeDor.Front.SevenRooms;
using Resto.Front.Api.StandIn;
using SevenRoomsApi;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("LormeDor.Front.SevenRooms.Tests.StopTestsLast", "LormeDor.Front.SevenRooms.Tests")]

namespace LormeDor.Front.SevenRooms.Tests
{
    /// <summary>
    /// One API stand-in, one stand-in host and one plug-in for the whole run, as the plug-in keeps its
    /// state in static fields; created on first use, after the timer's first sync has ended.
    /// </summary>
    public sealed class PluginFixture
    {
        public static readonly PluginFixture Current = new PluginFixture();

        private PluginFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Api = SevenRoomsApiServer.Start(port, Path.Combine(AppContext.BaseDirectory, "reservations.json"), "demo-client", "demo-secret");

            var dataDirectory = Directory.CreateTempSubdirectory("sevenrooms-tests").FullName;
            Host = FrontHost.Start(dataDirectory, AppContext.BaseDirectory);
            Host.Quiet = true;
            Host.AddSection("Main Hall", Enumerable.Range(1, 24).ToArray());
            Manager = Host.AddUser("Manager", "1111");
            Host.AddUser("Anna", "2222");
            Host.AddPaymentType("Cash");
            Host.AddPaymentType("SevenRooms prepayment");

            // The POS already holds a banquet for R1 (2 guests) when the plug-in starts.
            ExistingR1Order = CreateBanquet(3, "R1").BoundOrder.Id;

            ConfigFile = Path.Combine(dataDirectory, "plugin.config");
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", ConfigFile);
            WriteConfig(("ServerAddress", $"http://127.0.0.1:{port}/"), ("IntervalSyncSec", "3600"));
            Plugin = new SevenRoomsPlugin();
            for (var i = 0; i < 300 && !Host.LogLines.ToArray().Any(l => l.Contains("SyncReserves done.")); i++)
                Thread.Sleep(100);
        }

        /// <summary>
        /// A banquet with its order, made by a POS user.
        /// </summary>
        public Reserve CreateBanquet(int table, string siteReserveId = null)
        {
            var credentials = Host.AuthenticateByPin("1111");
            var banquet = Host.CreateBanquet(DateTime.Today.AddDays(1).AddHours(19), null, new[] { Host.Table(table) }, credentials);
            var session = Host.CreateEditSession();
            var order = session.CreateOrder(banquet.Tables, null);
            session.BindReserveToOrder(banquet, order);
            session.ChangeReserveGuestsCount(2, banquet);
            if (siteReserveId != null)
                session.AddOrderExternalData("SiteReserveId", siteReserveId, false, order);
            Host.SubmitChanges(credentials, session);
            return (Reserve)banquet;
        }

        public FrontHost Host { get; }
        public SevenRoomsApiServer Api { get; }
        public SevenRoomsPlugin Plugin { get; }
        public User Manager { get; }
        public Guid ExistingR1Order { get; }
        public string ConfigFile { get; }

        /// <summary>
        /// Writes the plug-in's settings with the values given changed, and has them read anew.
        /// </summary>
        public void WriteConfig(params (string key, string value)[] changes)
        {
            var config = XDocument.Load(File.Exists(ConfigFile) ? ConfigFile : Path.Combine(AppContext.BaseDirectory, "LormeDor.Front.SevenRooms.dll.config"));
            foreach (var (key, value) in changes)
                config.Descendants("add").Single(e => (string)e.Attribute("key") == key).SetAttributeValue("value", value);
            config.Save(ConfigFile);
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// A reservation changed on the site: venue-1, tomorrow at 19:00, Main Hall.
        /// </summary>
        public void PutReservation(string id, string status, string tables, string extra = "")
        {
            var date = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
            Api.PutReservation(JsonNode.Parse($$"""
                {"id":"{{id}}","venue_id":"venue-1","status":"{{status}}","first_name":"Test","last_name":"{{id}}",
                 "phone_number":"+1 555 {{id}}","date":"{{date}}","arrival_time":"{{date}}T19:00:00","duration":60,
                 "max_guests":3,"venue_seating_area_name":"Main Hall","table_numbers":[{{tables}}],"reference_code":"REF-{{id}}"{{extra}}}
                """).AsObject());
        }

        public string Field(string reserveId, string field) => Api.GetReservation(reserveId)[field]?.ToString();

        public void Sync() => Host.PressPluginButton("Sync. SevenRooms");

        public Reserve BanquetOf(string reserveId) =>
            Host.Reserves.Single(r => r.BoundOrder?.ExternalData.GetValueOrDefault("SiteReserveId") == reserveId);

        public Order OrderOf(string reserveId) =>
            Host.Orders.Single(o => o.Reserve == null && o.ExternalData.GetValueOrDefault("SiteReserveId") == reserveId);

        /// <summary>
        /// Switches the plug-in's mode where the code reads it at run time, until disposed.
        /// </summary>
        public IDisposable Mode(bool createReserveOnOrder, bool simpleMode = false)
        {
            PluginSettings.Current.CreateReserveOnOrder = createReserveOnOrder;
            PluginSettings.Current.SimpleMode = simpleMode;
            return new ModeReset();
        }

        private sealed class ModeReset : IDisposable
        {
            public void Dispose()
            {
                PluginSettings.Current.CreateReserveOnOrder = false;
                PluginSettings.Current.SimpleMode = false;
            }
        }
    }

    /// <summary>
    /// The test that disposes the shared plug-in runs after all others.
    /// </summary>
    public class StopTestsLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
            testCollections.OrderBy(c => c.DisplayName.Contains(nameof(StopTests)));
    }
}

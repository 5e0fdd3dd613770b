/*
 * Checks the rules the jobs depend on by calling the plug-in's classes directly. It covers
 * settings loading, the status converter, basket building, paged reserve reads, the request limit,
 * error messages, table lookup, a wrong PIN, defaults for empty fields, and billing in order and
 * simple mode. These tests share the fixture and its static state with JobTests, so each one that
 * changes a setting puts it back in a finally block or through Mode. Most checks read the message
 * the host showed last, or the reservation as the API now holds it.
 */
using System.Net;
using System.Text.Json.Nodes;
using LormeDor.Front.SevenRooms.Api;
using LormeDor.Front.SevenRooms.Api.Models;
using LormeDor.Front.SevenRooms.Cache;
using LormeDor.Front.SevenRooms.Exceptions;
using LormeDor.Front.SevenRooms.Services;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace LormeDor.Front.SevenRooms.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        private readonly PluginFixture _f = PluginFixture.Current;

        /// <summary>
        /// The newest error the host showed, read right after the action that should raise it.
        /// </summary>
        private string LastError => _f.Host.ErrorMessages.Last();

        [Fact]
        public void Settings_BadPhoneFallsBackAndUnknownStatusStopsTheStart()
        {
            // The second plug-in start below can replace this static map, so it is saved here and
            // put back in finally.
            var reserveMap = SevenRoomsPlugin.ReservesFromSevenRooms;
            try
            {
                // A phone number that fails validation is replaced by the fixed fallback number
                // once settings are read again.
                _f.WriteConfig(("PhoneNumber", "12-34"));
                PluginSettings.Initialize();
                Assert.Equal("+71112223344", PluginSettings.Current.PhoneNumber);

                // SEATED is not a known status, as the converter test shows. The constructor
                // therefore shows this message, shuts the host down and throws
                // OperationCanceledException.
                _f.WriteConfig(("StartBanquetIfReserveStatus", "ARRIVED, SEATED"));
                Assert.Throws<OperationCanceledException>(() => new SevenRoomsPlugin());
                Assert.Equal("Check settings in configuration file.", LastError);
                Assert.True(_f.Host.IsShutDown);
            }
            finally
            {
                // Restores the values the other tests rely on and reads them again.
                _f.WriteConfig(("PhoneNumber", "+1 (212) 555-00-00"), ("StartBanquetIfReserveStatus", "ARRIVED"));
                PluginSettings.Initialize();
                SevenRoomsPlugin.ReservesFromSevenRooms = reserveMap;
            }
        }

        [Fact]
        public void StatusConverter_ReadsCourseNamesAndMapsUnknownStatusToUnknown()
        {
            // A course status that starts with a digit still maps to its member, and an unknown
            // status maps to UNKNOWN instead of failing.
            Assert.Equal(SiteReserveStatuses.FIRST_COURSE, JsonConvert.DeserializeObject<ReserveFromSite>("{\"status\":\"1ST_COURSE\"}").Status);
            Assert.Equal(SiteReserveStatuses.UNKNOWN, JsonConvert.DeserializeObject<ReserveFromSite>("{\"status\":\"SEATED\"}").Status);
        }

        [Fact]
        public void Basket_NamesModifiersAndSizeAndSumsCostTaxTipsAndTables()
        {
            var order = _f.Host.OpenOrder(22, 23);
            // A Burger at 10, quantity 2, size Large, with two modifiers. Bacon is deleted below,
            // so it is left out of both name and price: 10 + 1.5 = 11.5.
            var burger = _f.Host.AddProduct(order, "Burger", 10, 2, OrderItemCourse.First, 20, "Large", ("Cheese", 1.5m), ("Bacon", 2m));
            burger.Modifiers[1].Deleted = true;
            // A deleted item is left out of the basket entirely.
            _f.Host.AddProduct(order, "Removed", 99).Deleted = true;
            _f.Host.AddService(order, "Service charge", 5, 10);
            _f.Host.AddCompound(order, "Pizza", 12, null, "Big", new[] { ("Olives", 1m) }, ("Half cheese", 2m), ("Anchovies", 3m)).Common[1].Deleted = true;
            // The donation of 3 becomes the basket's tips.
            _f.Host.AddDonation(order, 3);

            var basket = new Basket(order);

            // The expected items come in the reverse of the order they were added. Each name lists
            // its remaining modifiers and size in parentheses.
            Assert.Equal(new[] { ("Pizza (Half cheese, Big, Olives)", 1m, 14m), ("Service charge", 1m, 5m), ("Burger (Cheese, Large)", 2m, 11.5m) },
                basket.Items.Select(i => (i.Name, i.Quantity, i.Price)));
            // TableNo joins both table numbers with a comma, and the check number is the order
            // number.
            Assert.Equal((2.8m, 3m, "22,23", order.Number.ToString()), (basket.Tax, basket.Tips, basket.TableNo, basket.CheckNumber));
        }

        [Fact]
        public void GetReserves_ReadsEveryPageAndAsksOnlyChangesSinceTheLastSync()
        {
            // The full window at the default page size, kept as the reference list.
            var window = ApiClient.Current.GetReserves(true);
            PluginSettings.Current.MaxReservesQuantity = 2;
            try
            {
                // With two reserves per page the same ids come back, and the window holds more
                // than two, so several pages were read.
                Assert.Equal(window.Select(r => r.Id), ApiClient.Current.GetReserves(true).Select(r => r.Id));
                Assert.True(window.Count > 2);
                Assert.DoesNotContain(window, r => r.Id == "R6");

                _f.PutReservation("R19", "LEFT_MESSAGE", "\"24\"");
                // Passing false asks only for changes since the last sync: the new R19 is there
                // and the unchanged R3 is not.
                var changed = ApiClient.Current.GetReserves(false).Select(r => r.Id).ToList();
                Assert.Contains("R19", changed);
                Assert.DoesNotContain("R3", changed);
            }
            finally
            {
                // Puts back the page size the other tests use.
                PluginSettings.Current.MaxReservesQuantity = 50;
            }
        }

        [Fact]
        public void RestrictSendingRequestsCount_StopsStatusCourseTableAndCancelRequests()
        {
            // With the limit on, the status, course, table and cancel calls leave the site
            // unchanged: R3 keeps its loaded values and R6 stays CONFIRMED.
            PluginSettings.Current.RestrictSendingRequestsCount = true;
            try
            {
                ApiClient.Current.UpdateReserve("R3", SiteReserveStatuses.ARRIVED, 7);
                ApiClient.Current.UpdateCourse("R3", "1ST_COURSE");
                ApiClient.Current.ChangeTableNumbers("R3", new List<string> { "1" });
                ApiClient.Current.CancelReserve("R6");
                Assert.Equal(("CANCELED", null, "[\"6\"]"), (_f.Field("R3", "status"), _f.Field("R3", "check_numbers"), _f.Api.GetReservation("R3")["table_numbers"].ToJsonString()));
                Assert.Equal("CONFIRMED", _f.Field("R6", "status"));
            }
            finally
            {
                PluginSettings.Current.RestrictSendingRequestsCount = false;
            }
        }

        [Fact]
        public void ExceptionHandler_ShowsUserTextOrWebMsgOrGenericTextAndHidesEating()
        {
            // A UserException's own text is shown. A WebException shows the message from the
            // server's reply, and any other exception shows the generic text. One whose message is
            // "Eating is in progress" shows nothing, so the error count stays the same.
            ExceptionHandler.Handle(new UserException("Table '30' doesn't exist."));
            Assert.Equal("Table '30' doesn't exist.", LastError);
            ExceptionHandler.Handle(Assert.Throws<WebException>(() => ApiClient.Current.GetReserve("R-missing")));
            Assert.Equal("Reservation not found", LastError);
            ExceptionHandler.Handle(new InvalidOperationException("Sequence contains no elements"));
            Assert.Equal("Something went wrong", LastError);
            var count = _f.Host.ErrorMessages.Count;
            ExceptionHandler.Handle(new InvalidOperationException("Eating is in progress"));
            Assert.Equal(count, _f.Host.ErrorMessages.Count);
        }

        [Fact]
        public void Tables_MatchedByNameThenNumberOrDefault_UnknownSectionOrTableFails()
        {
            // The section name matches ignoring case and outer spaces. "Table 3" matches a table
            // by name and "4" by number.
            Assert.Equal(new[] { 3, 4 }, BanquetService.GetIikoTables(Reserve(" main HALL", "Table 3", "4")).Select(t => t.Number));
            // A reserve with no tables gets the terminal group's default table.
            Assert.Same(_f.Host.TerminalsGroup.DefaultTable, BanquetService.GetIikoTables(Reserve("Main Hall")).Single());
            Assert.Equal("Section 'Terrace' doesn't exist in Iiko.", Assert.Throws<UserException>(() => BanquetService.GetIikoTables(Reserve("Terrace", "1"))).Message);
            // An unknown section, or a number missing from the section, raises a UserException
            // with this text.
            Assert.Equal("Table '31' doesn't exist in Iiko section 'Main Hall'.", Assert.Throws<UserException>(() => BanquetService.GetIikoTables(Reserve("Main Hall", "31"))).Message);
            // Asked again, the missing table is left out, but alone it still fails.
            Assert.Equal(new[] { 4 }, BanquetService.GetIikoTables(Reserve("Main Hall", "31", "4")).Select(t => t.Number));
            Assert.Equal("Table '31' doesn't exist in Iiko section 'Main Hall'.", Assert.Throws<UserException>(() => BanquetService.GetIikoTables(Reserve("Main Hall", "31"))).Message);
            // Text that is neither a table name nor a number gets its own message.
            Assert.Equal("Unable to find table 'Bar' by name or number in section 'Main Hall'.", Assert.Throws<UserException>(() => BanquetService.GetIikoTables(Reserve("Main Hall", "Bar"))).Message);
        }

        /// <summary>
        /// Only the seating area and the table list are set.
        /// </summary>
        private static ReserveFromSite Reserve(string seatingArea, params string[] tables) =>
            new ReserveFromSite { SeatingArea = seatingArea, TableNumbers = tables.ToList() };

        [Fact]
        public void WrongPin_IsShownAndTheServiceCreatesNothing()
        {
            // No user has this PIN, so building the service shows the generic error and a sync
            // then creates nothing for R20.
            PluginSettings.Current.IikoUserPIN = "0000";
            try
            {
                var service = new SiteReserveService();
                Assert.Equal("Something went wrong", LastError);
                _f.PutReservation("R20", "CONFIRMED", "\"21\"");
                service.SyncReserves(null);
                Assert.DoesNotContain(_f.Host.Orders, o => o.ExternalData.ContainsValue("R20"));
            }
            finally
            {
                // 1111 is the manager's PIN from the fixture.
                PluginSettings.Current.IikoUserPIN = "1111";
            }
        }

        [Fact]
        public void EmptyReservationFields_GiveDefaultGuestsNamePhoneAndStart()
        {
            var tomorrow = DateTime.Today.AddDays(1);
            // The reservation has no first name, phone, guest count, arrival time or duration.
            _f.Api.PutReservation(JsonNode.Parse($$"""
                {"id":"R18","venue_id":"venue-1","status":"CONFIRMED","last_name":"Doe","date":"{{tomorrow:yyyy-MM-dd}}",
                 "venue_seating_area_name":"Main Hall","table_numbers":["18"]}
                """).AsObject());
            _f.Sync();
            var banquet = _f.BanquetOf("R18");
            // The defaults are 2 guests, a guest named "Guest" plus the last name, and a 15:00
            // start on the reservation date. The client gets the configured phone number.
            Assert.Equal((2, "Guest Doe", tomorrow.AddHours(15)), (banquet.GuestsCount, banquet.BoundOrder.Guests.Single(), banquet.EstimatedStartTime));
            Assert.Equal(PluginSettings.Current.PhoneNumber, _f.Host.Clients.Single(c => c.Id == banquet.Client.Id).Phones.Single().PhoneValue);
        }

        [Fact]
        public void OrderMode_BillPrintedAndBillCancelledSendCheckDropped()
        {
            using (_f.Mode(createReserveOnOrder: true))
            {
                _f.PutReservation("R21", "CONFIRMED", "\"19\"");
                _f.Sync();
                var order = _f.OrderOf("R21");
                // In order mode, printing the bill sends CHECK_DROPPED, and cancelling it after
                // the site moved to COMPLETE sends CHECK_DROPPED again.
                _f.Host.PrintBill(order, _f.Manager);
                Assert.Equal("CHECK_DROPPED", _f.Field("R21", "status"));
                _f.PutReservation("R21", "COMPLETE", "\"19\"");
                _f.Host.CancelBill(order, _f.Manager);
                Assert.Equal("CHECK_DROPPED", _f.Field("R21", "status"));
            }
        }

        [Fact]
        public void SimpleMode_OrderAtTrackedTableIsLinkedBilledAndCompleted()
        {
            using (_f.Mode(createReserveOnOrder: false, simpleMode: true))
            {
                _f.PutReservation("R22", "ARRIVED", "\"20\"");
                _f.Sync();
                var order = _f.Host.OpenOrder(20);
                _f.Host.AddProduct(order, "Juice", 4);
                // In simple mode alone, an order opened later at the synced ARRIVED reserve's
                // table is linked when its first item is added.
                Assert.Equal(("ARRIVED", order.Number.ToString()), (_f.Field("R22", "status"), _f.Field("R22", "check_numbers")));
                // The basket is sent with status OPEN while the order is open.
                Assert.Equal("OPEN", _f.Api.GetBasket(order.Number.ToString())["status"].ToString());
                _f.Host.PrintBill(order, _f.Manager);
                Assert.Equal("CHECK_DROPPED", _f.Field("R22", "status"));
                _f.Host.PayAndClose(order, "Cash");
                Assert.Equal("COMPLETE", _f.Field("R22", "status"));
                // Closing clears the tracked entry, so Get returns a pair with a null key.
                Assert.Null(TableMonitoringCache.Get("20").Key);
            }
        }

        [Fact]
        public void SimpleMode_BanquetAtTrackedTableSendsBasketAndCompletes()
        {
            using (_f.Mode(createReserveOnOrder: false, simpleMode: true))
            {
                _f.PutReservation("R23", "ARRIVED", "\"21\"");
                _f.Sync();
                // This banquet is made in the POS with no site reserve id. Starting it at table 21
                // links R23 to the banquet's own id, not its order's.
                var banquet = _f.CreateBanquet(21);
                _f.Host.StartBanquet(banquet);
                Assert.Equal(banquet.Id, SevenRoomsPlugin.ReservesFromSevenRooms["R23"]);
                Assert.Equal("OPEN", _f.Api.GetBasket(banquet.BoundOrder.Number.ToString())["status"].ToString());
                _f.Host.PayAndClose(banquet.BoundOrder, "Cash");
                // Closing sends COMPLETE with the bound order's number and clears tracking of
                // table 21.
                Assert.Equal(("COMPLETE", banquet.BoundOrder.Number.ToString()), (_f.Field("R23", "status"), _f.Field("R23", "check_numbers")));
                Assert.Null(TableMonitoringCache.Get("21").Key);
            }
        }
    }
}

/*
 * Exercises each job of the plug-in end to end. Each test acts as the POS host would, by pressing
 * buttons, editing orders, printing bills or closing the session. It then checks the result on
 * both sides: in the host's reserves and orders, and in the reservation API through Field,
 * GetReservation and GetBasket. All tests share one fixture, so banquets made by the startup sync
 * (R1, R2, R4, R5) and entries in the plug-in's static caches carry over from test to test. Tests
 * that need order mode or simple mode switch it through Mode in a using block, which sets both
 * flags back to false on dispose.
 */
using LormeDor.Front.SevenRooms.Cache;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using LormeDor.Front.SevenRooms.Helpers;
using Xunit;

namespace LormeDor.Front.SevenRooms.Tests
{
    /// <summary>
    /// One test for each job of the plug-in, driven through what the POS host does.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Built once per run. The assembly attribute runs tests one at a time, but they still see
        /// each other's reserves and cache entries.
        /// </summary>
        private readonly PluginFixture _f = PluginFixture.Current;

        [Fact]
        public void Job01_Start_AddsButtonsMapsReserveOrdersAndSyncs()
        {
            // OrderBy on a bool puts false before true and is stable. So only the order button
            // moves to the end, and the plug-in buttons keep the order in which they were added.
            Assert.Equal(new[] { "Re-process of erroneous reserves SevenRooms", "Sync. SevenRooms", "Sync. SevenRooms without link to last update time", "Send order info" },
                _f.Host.Buttons.OrderBy(b => b == "Send order info"));
            // The fixture made a banquet for R1 before the plug-in started. At start the map ties
            // R1 to that banquet's bound order instead of a newly made one.
            Assert.Equal(_f.ExistingR1Order, SevenRoomsPlugin.ReservesFromSevenRooms["R1"]);
            // The fixture polls for this line up to 300 times, 100 ms apart, so it is present once
            // the first sync ends within those 30 seconds.
            Assert.Contains(_f.Host.LogLines, l => l.Contains("SyncReserves done."));
        }

        [Fact]
        public void Job02_TimerSync_BanquetMode_CreatesUpdatesAndStartsBanquets()
        {
            var r4 = _f.BanquetOf("R4");
            // R4's two site tables become two POS tables on one banquet.
            Assert.Equal(new[] { 7, 8 }, r4.TableList.Select(t => t.Number));
            // Duration is compared in minutes as a double, so a three-hour site duration gives
            // 180d.
            Assert.Equal((10, 180d, "Birthday party, two tables joined"), (r4.GuestsCount, r4.Duration.TotalMinutes, r4.Comment));
            // The bound order carries the site reference code as its origin name (Job03 shows
            // REF-R11 the same way) and one guest named after the booker. Its client's first phone
            // is the site phone number.
            Assert.Equal(("SR-1004", "Olga Ivanova", "+1 212 555 0104"), (r4.BoundOrder.OriginName, r4.BoundOrder.Guests.Single(), _f.Host.Clients.Single(c => c.Id == r4.Client.Id).Phones[0].PhoneValue));
            // The banquet already in the POS for R1 is updated, not created again.
            Assert.Equal((4, "Window seat, one guest is vegetarian"), (_f.BanquetOf("R1").GuestsCount, _f.BanquetOf("R1").Comment));
            var r2 = _f.BanquetOf("R2");
            // Starting a banquet writes its bound order's number back to the site as
            // check_numbers.
            Assert.Equal(ReserveStatus.Started, r2.Status);
            Assert.Equal(r2.BoundOrder.Number.ToString(), _f.Field("R2", "check_numbers"));
            // The R5 prepayment is added once, under the payment type the fixture registered, with
            // status None.
            var prepayment = Assert.Single(_f.BanquetOf("R5").BoundOrder.PaymentList);
            Assert.Equal(("SevenRooms prepayment", 50m, PaymentStatus.None), (prepayment.Type.Name, prepayment.Sum, prepayment.Status));
            // Neither R3 nor R6 yields any POS order; RuleTests shows that R6 lies outside the
            // date window the full sync asks for.
            Assert.DoesNotContain(_f.Host.Orders, o => o.ExternalData.ContainsValue("R3") || o.ExternalData.ContainsValue("R6"));
        }

        [Fact]
        public void Job03_TimerSync_OrderMode_CreatesOrderAndMovesItToTheSiteTables()
        {
            // Order mode makes a plain order rather than a banquet, which is why OrderOf requires
            // Reserve to be null.
            using (_f.Mode(createReserveOnOrder: true))
            {
                // Ben's session opens after the plug-in has started.
                _f.Host.AddUser("Ben", "3333");
                // The table argument is raw JSON spliced into table_numbers, hence the quotes. The
                // extra text starts with a comma and lands inside the object. served_by differs
                // from the user's name only in case, so the waiter lookup ignores case.
                _f.PutReservation("R11", "CONFIRMED", "\"13\"", ",\"served_by\":\"ben\",\"prepayment_total\":30");
                _f.Sync();
                var order = _f.OrderOf("R11");
                // The guest name is first_name plus last_name, which PutReservation sets to the
                // id; the 3 comes from max_guests.
                Assert.Equal((13, "Ben", "REF-R11", "Test R11", 3), (order.TableList.Single().Number, order.Waiter.Name, order.OriginName, order.Guests.Single(), order.EstimatedGuestsCount));
                Assert.Equal(30m, order.PaymentList.Single(p => p.Type.Name == "SevenRooms prepayment").Sum);

                // A later update on another table moves the same order instead of making a second
                // one.
                _f.PutReservation("R11", "ARRIVED", "\"14\"");
                _f.Sync();
                Assert.Equal(14, order.TableList.Single().Number);
                Assert.Single(_f.Host.Orders, o => o.ExternalData.ContainsValue("R11"));
            }
        }

        [Fact]
        public void Job04_TimerSync_SimpleMode_LinksTheNewOrderAtTheReserveTable()
        {
            using (_f.Mode(createReserveOnOrder: true, simpleMode: true))
            {
                // The order is opened at table 6 before the site reservation exists.
                var order = _f.Host.OpenOrder(6);
                _f.Host.AddProduct(order, "Tea", 3);
                _f.PutReservation("R12", "ARRIVED", "\"6\"");
                // The reservation is already ARRIVED, so the sync links it to the open order at
                // table 6: the site gets the check number and the basket, and the table is tracked
                // under R12.
                _f.Sync();
                Assert.Equal(("ARRIVED", order.Number.ToString()), (_f.Field("R12", "status"), _f.Field("R12", "check_numbers")));
                Assert.Equal("Tea", _f.Api.GetBasket(order.Number.ToString())["items"][0]["name"].ToString());
                // TableMonitoringCache maps a table number's text to a pair whose key is the site
                // reserve id.
                Assert.Equal("R12", TableMonitoringCache.Get("6").Key);
            }
        }

        [Fact]
        public void Job05_MenuSync_CreatesNewReserveAndDateWindowSyncCancelsIt()
        {
            _f.PutReservation("R10", "BOOKED", "\"15\"");
            var changedDuringSync = false;
            // The handler fires on every reserve change during the sync, but the flag lets it put
            // R25 on the site only once. The using removes the handler after this one sync.
            using (_f.Host.ReserveChanged.Subscribe(_ => { if (!changedDuringSync) { changedDuringSync = true; _f.PutReservation("R25", "BOOKED", "\"4\""); } }))
                _f.Sync();
            // A BOOKED reservation gives a banquet that stays in status New.
            Assert.Equal(ReserveStatus.New, _f.BanquetOf("R10").Status);
            // This query parameter in the log shows that the button sync asks only for changes
            // since the last update.
            Assert.Contains(_f.Host.LogLines, l => l.Contains("updated_since="));
            // R25 changed on the site while that sync ran, so the next sync asks for it.
            _f.Sync();
            // R25 is found, so the stored update time does not skip changes that arrived during
            // the previous sync.
            Assert.Equal(4, _f.BanquetOf("R25").TableList.Single().Number);

            _f.PutReservation("R10", "CANCELED", "\"15\"");
            // This button reads the full window without updated_since, and R10's CANCELED status
            // closes its banquet with reason Other.
            _f.Host.PressPluginButton("Sync. SevenRooms without link to last update time");
            Assert.Equal((ReserveStatus.Closed, ReserveCancelReason.Other), (_f.BanquetOf("R10").Status, _f.BanquetOf("R10").CancelReason));
            // Re-reading the whole window still leaves exactly one banquet for R4.
            Assert.Single(_f.Host.Reserves, r => r.BoundOrder?.ExternalData.ContainsValue("R4") == true);
        }

        [Fact]
        public void Job06_Reprocess_ProcessesReservesThatFailedInAnEarlierSync()
        {
            // The fixture's section holds tables 1 to 24 only, so R17 on table 25 fails while R24
            // on table 16 succeeds.
            _f.PutReservation("R17", "CONFIRMED", "\"25\"");
            _f.PutReservation("R24", "CONFIRMED", "\"16\"");
            _f.Sync();
            // A reserve that failed stays in InProcessReservesCache; one that was processed is not
            // kept there.
            Assert.True(InProcessReservesCache.ContainsKey("R17"));
            Assert.False(InProcessReservesCache.ContainsKey("R24"));

            // Table 25 is added in the POS; R17 has not changed on the site since.
            _f.Host.Sections[0].TableList.Add(new Resto.Front.Api.StandIn.Table { Number = 25, Name = "Table 25" });
            // A normal sync would not ask for R17 again. The reprocess button works from the cache
            // instead, makes the banquet on the new table and clears the entry.
            _f.Host.PressPluginButton("Re-process of erroneous reserves SevenRooms");
            Assert.Equal(25, _f.BanquetOf("R17").TableList.Single().Number);
            Assert.False(InProcessReservesCache.ContainsKey("R17"));
        }

        [Fact]
        public void Job07_SendOrderInfo_SendsBasketTracksTableAndLinksSeatedReserve()
        {
            var order = _f.Host.OpenOrder(1);
            _f.Host.AddProduct(order, "Coffee", 4);
            _f.PutReservation("R13", "LEFT_MESSAGE", "\"1\"");
            // The order button sends the basket, starts tracking table 1 and links R13, whose site
            // table is 1, to this order's id.
            _f.Host.PressOrderButton("Send order info", order);
            Assert.Equal("Coffee", _f.Api.GetBasket(order.Number.ToString())["items"][0]["name"].ToString());
            Assert.True(TableMonitoringHelper.Current.Contains("1"));
            Assert.Equal(order.Id, SevenRoomsPlugin.ReservesFromSevenRooms["R13"]);
            Assert.Contains($"Basket of order {order.Number} on table 1 was sent to SevenRooms", _f.Host.NotificationMessages);
        }

        [Fact]
        public void Job08_BanquetChanged_SendsTablesBasketArrivedAndComplete()
        {
            var banquet = _f.BanquetOf("R4");
            var order = banquet.BoundOrder;
            // The order ends up on tables 7 and 10, and the site's table_numbers follow as
            // strings.
            _f.Host.MoveOrder(order, 7, 10);
            Assert.Equal("[\"7\",\"10\"]", _f.Api.GetReservation("R4")["table_numbers"].ToJsonString());

            _f.Host.AddProduct(order, "Cake", 30);
            // Adding an item resends the basket; the total is compared as the JSON number's text.
            Assert.Equal("30.0", _f.Api.GetBasket(order.Number.ToString())["total"].ToString());

            _f.Host.StartBanquet(banquet);
            Assert.Equal(("ARRIVED", order.Number.ToString()), (_f.Field("R4", "status"), _f.Field("R4", "check_numbers")));

            _f.Host.PayAndClose(order, "Cash");
            // Closing sends COMPLETE and removes R4 from SiteReserveCache.
            Assert.Equal("COMPLETE", _f.Field("R4", "status"));
            Assert.False(SiteReserveCache.ContainsByReserveId("R4"));
        }

        [Fact]
        public void Job09_OrderChanged_OrderMode_ArrivedCancelCompleteAndTrackedBasket()
        {
            using (_f.Mode(createReserveOnOrder: true))
            {
                _f.PutReservation("R14", "CONFIRMED", "\"11\"");
                _f.PutReservation("R15", "CONFIRMED", "\"12\"");
                _f.Sync();
                var deleted = _f.OrderOf("R14");
                _f.Host.AddProduct(deleted, "Water", 2);
                // In order mode, the first item marks the reserve ARRIVED with the check number;
                // deleting the order then sends CANCELED.
                Assert.Equal(("ARRIVED", deleted.Number.ToString()), (_f.Field("R14", "status"), _f.Field("R14", "check_numbers")));
                _f.Host.DeleteOrder(deleted);
                Assert.Equal("CANCELED", _f.Field("R14", "status"));

                var closed = _f.OrderOf("R15");
                // Pressing the order button starts tracking table 12, so later item changes resend
                // the basket.
                _f.Host.PressOrderButton("Send order info", closed);
                _f.Host.AddProduct(closed, "Wine", 12);
                Assert.Equal("Wine", _f.Api.GetBasket(closed.Number.ToString())["items"][0]["name"].ToString());
                _f.Host.MoveOrder(closed, 12, 24);
                Assert.Equal("[\"12\",\"24\"]", _f.Api.GetReservation("R15")["table_numbers"].ToJsonString());
                _f.Host.PayAndClose(closed, "Cash");
                Assert.Equal("COMPLETE", _f.Field("R15", "status"));
                // Closing sends COMPLETE and ends tracking of table 12.
                Assert.False(TableMonitoringHelper.Current.Contains("12"));
            }
        }

        [Fact]
        public void Job10_Kitchen_SendsEachCourseOncePerOrder()
        {
            var order = _f.BanquetOf("R1").BoundOrder;
            _f.Host.AddProduct(order, "Soup", 6, course: OrderItemCourse.First);
            _f.Host.AddProduct(order, "Steak", 25, course: OrderItemCourse.Second);
            _f.Host.StartCooking(order, OrderItemCourse.First);
            // Starting the first course sends 1ST_COURSE.
            Assert.Equal("1ST_COURSE", _f.Field("R1", "status"));

            // The site status is reset so that any second send would show.
            _f.PutReservation("R1", "CONFIRMED", "\"3\"");
            _f.Host.StartCooking(order, OrderItemCourse.First);
            // The first course is sent only once per order, so cooking it again leaves CONFIRMED;
            // the second course is still sent.
            Assert.Equal("CONFIRMED", _f.Field("R1", "status"));
            _f.Host.StartCooking(order, OrderItemCourse.Second);
            Assert.Equal("2ND_COURSE", _f.Field("R1", "status"));
        }

        [Fact]
        public void Job11_BillPrinted_SendsCheckDropped()
        {
            var order = _f.BanquetOf("R5").BoundOrder;
            _f.Host.AddProduct(order, "Menu", 80);
            _f.Host.PrintBill(order, _f.Manager);
            // Printing the bill as the manager sends CHECK_DROPPED.
            Assert.Equal("CHECK_DROPPED", _f.Field("R5", "status"));
        }

        [Fact]
        public void Job12_BillCancelled_ReopensCompleteReserveAsCheckDropped()
        {
            _f.PutReservation("R16", "CONFIRMED", "\"17\"");
            _f.Sync();
            var order = _f.BanquetOf("R16").BoundOrder;
            _f.PutReservation("R16", "COMPLETE", "\"17\"");
            _f.Host.PrintBill(order, _f.Manager);
            // With the site already COMPLETE, printing the bill leaves that status, while
            // cancelling the bill reopens it as CHECK_DROPPED.
            Assert.Equal("COMPLETE", _f.Field("R16", "status"));
            _f.Host.CancelBill(order, _f.Manager);
            Assert.Equal("CHECK_DROPPED", _f.Field("R16", "status"));
        }

        [Fact]
        public void Job13_CafeSessionClosing_RemovesInProcessMarkersOlderThan15Days()
        {
            var old = Guid.NewGuid();
            var recent = Guid.NewGuid();
            // Entries are keyed by a Guid and hold the reserve id with the time it was marked.
            // Ages of 16 and 14 days fall on either side of the 15-day limit, so closing the
            // session removes only the first.
            InProcessReservesCache.ProcessedReservesCache.AddOrUpdate(old, new KeyValuePair<string, DateTime>("R-old", DateTime.Now.AddDays(-16)));
            InProcessReservesCache.ProcessedReservesCache.AddOrUpdate(recent, new KeyValuePair<string, DateTime>("R-recent", DateTime.Now.AddDays(-14)));
            _f.Host.CloseCafeSession(_f.Manager);
            Assert.False(InProcessReservesCache.ProcessedReservesCache.Contains(old));
            Assert.True(InProcessReservesCache.ProcessedReservesCache.Contains(recent));
        }
    }
}

/*
 * Front plugin entry point that connects the POS to SevenRooms. The constructor loads the
 * reserve-to-Guid map and the settings. It then registers observers for order, kitchen-order,
 * bill-cancel and session-close notifications, plus reserve changes when that is enabled, along
 * with a pre-bill handler, an order-screen button and plugin-menu buttons, and starts the sync
 * timer. Each registration is kept in _subscriptions so Dispose can release it together with the
 * shared cache database. CreateReserveOnOrder turns off reserve-change observation and changes the
 * pre-bill lookup, and SimpleMode makes that lookup use ReservesFromSevenRooms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using LormeDor.Front.SevenRooms.Api;
using Get.Common.Cache;
using LormeDor.Front.SevenRooms.Api.Models;
using LormeDor.Front.SevenRooms.Cache;
using LormeDor.Front.SevenRooms.Helpers;
using LormeDor.Front.SevenRooms.Services;
using LormeDor.Front.SevenRooms.Observers;

namespace LormeDor.Front.SevenRooms
{
    [PluginLicenseModuleId(21065701)]
    public class SevenRoomsPlugin : IFrontPlugin, IDisposable
    {
        private readonly SiteReserveService reservesProcessor;
        private readonly ReservesCheckTimer _reservesCheckTimer;

        /// <summary>
        /// Maps a SevenRooms reserve id to a POS-side Guid; it is filled at startup and extended by
        /// the send-order button.
        /// </summary>
        public static Dictionary<string, Guid> ReservesFromSevenRooms;
        /// <summary>
        /// Opened at type initialisation in the plugin data directory and shared with other code
        /// through the static import, as in SiteReservesCacheHelper.
        /// </summary>
        public static DataBase Db = new DataBase(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "SevenRoomsCache.db"));
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        public SevenRoomsPlugin()
        {
            try
            {
                // Settings must be initialized before ReservesCheckTimer is used below, because
                // its interval is read from them at type initialisation; a failure here is logged,
                // shown to the user and triggers a shutdown.
                ReservesFromSevenRooms = BanquetService.GetBanquetFromIiko();
                PluginSettings.Initialize();
            }
            catch (Exception exception)
            {
                PluginLogger.LogError(exception.ToString());
                PluginContext.Operations.AddErrorMessage("Check settings in configuration file.", "SevenRooms plugin");
                PluginContext.Shutdown();
            }



            reservesProcessor = new SiteReserveService();
            _subscriptions.Add(reservesProcessor);
            // Reserve changes are observed only when reserves are not created from orders.
            if (!PluginSettings.Current.CreateReserveOnOrder)
            {
                var banquetChangesObserver = new BanquetChangesObserver();
                _subscriptions.Add(
                    PluginContext.Notifications.ReserveChanged
                        .Subscribe(banquetChangesObserver));
            }

            _subscriptions.Add(
            PluginContext.Operations.AddButtonToOrderEditScreen(
                    "Send order info",
                    SendOrderInfoButtonHandler));

            var orderChangesObserver = new OrderChangesObserver();
            _subscriptions.Add(
                PluginContext.Notifications.OrderChanged
                    .Subscribe(orderChangesObserver));

            var kitchenOrderChangeObserver = new KitchenOrderChangeObserver();
            _subscriptions.Add(
                PluginContext.Notifications.KitchenOrderChanged
                    .Subscribe(kitchenOrderChangeObserver));

            _subscriptions.Add(
                PluginContext.Notifications.BeforeOrderBill
                .Subscribe(BeforeOrderBillHandler));

            var orderBillCancelObserver = new OrderBillCancelObserver();
            _subscriptions.Add(
                PluginContext.Notifications.OrderBillCancelled
                    .Subscribe(orderBillCancelObserver));

            _subscriptions.Add(
                PluginContext.Notifications.CafeSessionClosing
                    .Subscribe(x=> reservesProcessor.CafeSessionClosing()));

            

            // Starts the first sync at once on a background thread while the constructor goes on
            // registering menu buttons.
            _reservesCheckTimer = new ReservesCheckTimer();
            _reservesCheckTimer.Execute();
            
            _subscriptions.Add(
            PluginContext.Operations.AddButtonToPluginsMenu(
                    "Re-process of erroneous reserves SevenRooms",
                    _ =>
                    {
                        reservesProcessor.ReProcessErroneousReserves();
                    }));
            
            _subscriptions.Add(
            PluginContext.Operations.AddButtonToPluginsMenu(
                    "Sync. SevenRooms",
                    _ =>
                    {
                        reservesProcessor.SyncReserves(null, false);
                    }));

            // The true argument asks SyncReserves to ignore the last update time.
            _subscriptions.Add(
            PluginContext.Operations.AddButtonToPluginsMenu(
                        "Sync. SevenRooms without link to last update time",
                        _ =>
                        {
                            reservesProcessor.SyncReserves(null, true);
                        }));

            PluginContext.Integration.GetDataStorageDirectoryPath();
        }

        private void SendOrderInfoButtonHandler((IOrder, IOperationService, IViewManager) tuple)
        {
            // Only the order's first table is used, and the lookup is keyed by that table's number
            // as a string.
            var tableBasket = TableMonitoringCache.Get(tuple.Item1.Tables.First().Number.ToString());
            var iikoOrder = tuple.Item1;
            // A non-empty key means the table is already in the monitoring cache, so nothing is
            // sent again.
            if (!string.IsNullOrEmpty(tableBasket.Key))
                return;
            PluginLogger.LogInfo("SendOrderInfo", $"Try to send basket of order {iikoOrder.Number} on table {iikoOrder.Tables.First().Number}");
            var basket = new Basket(iikoOrder);
            ApiClient.Current.UpdateBasket(basket);
            TableMonitoringHelper.Current.Add(iikoOrder.Tables.First().Number.ToString());
            PluginLogger.LogInfo("SendOrderInfo", $"Basket sent of order {iikoOrder.Number} on table {iikoOrder.Tables.First().Number}");
            tuple.Item2.AddNotificationMessage($"Basket of order {iikoOrder.Number} on table {iikoOrder.Tables.First().Number} was sent to SevenRooms", nameof(SevenRoomsPlugin));
            // Afterwards the current reserves are fetched, and the first one at the basket's table
            // is linked to this order unless its id is already mapped.
            var reserves = ApiClient.Current.GetReserves(false);
            var reserve = reserves?.FirstOrDefault(r => r.TableNumbers.Exists(x => x == basket.TableNo));
            if (reserve != null && !ReservesFromSevenRooms.ContainsKey(reserve.Id))
                ReservesFromSevenRooms.Add(reserve.Id, iikoOrder.Id);
        }

        /// <summary>
        /// Before a bill is printed, tells SevenRooms that the check was dropped for the reserve
        /// tied to the order. The reserve is found in one of three ways, tried in this order:
        /// SimpleMode, then CreateReserveOnOrder with a cached table order, then the site reserve
        /// cache.
        /// </summary>
        private void BeforeOrderBillHandler((IOrder, IUser, IOperationService, IViewManager) tuple)
        {
            try
            {
                if (PluginSettings.Current.SimpleMode)
                {
                    // On a dictionary, FirstOrDefault returns a pair with a null key when no entry
                    // maps to this order.
                    var reservePair = ReservesFromSevenRooms.FirstOrDefault(x => x.Value == tuple.Item1.Id);
                    if (!string.IsNullOrEmpty(reservePair.Key))
                    {
                        ApiClient.Current.UpdateCourse(reservePair.Key, "CHECK_DROPPED");
                    }
                }
                else if (PluginSettings.Current.CreateReserveOnOrder && BanquetService.TableOrderCache.TryGetById(tuple.Item1.Id, out var sevenRoomsReserveId))
                {
                    ApiClient.Current.UpdateCourse(sevenRoomsReserveId, "CHECK_DROPPED");
                }
                else
                {
                    // The chain goes from the order to its cached reserve, then to its banquet,
                    // then to the site reserve id recorded for that banquet; the handler returns
                    // quietly if any link is missing.
                    var reserveCacheItem = SiteReserveCache.GetByOrderId(tuple.Item1.Id);
                    if (reserveCacheItem == null || reserveCacheItem.IikoBanquetId == null)
                        return;
                    var banquet = PluginContext.Operations.GetReserveById(reserveCacheItem.IikoBanquetId);
                    if (!SiteReserveCache.ContainsByBanquetId(banquet.Id))
                        return;
                    var siteReserveId = SiteReserveCache.GetByBanquetId(banquet.Id).SiteReserveId;
                    if (reserveCacheItem != null && reserveCacheItem.IikoBanquetId != null)
                        ApiClient.Current.UpdateCourse(siteReserveId, "CHECK_DROPPED");
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so none escapes from this handler.
                PluginLogger.LogError($"{e}");
            }
        }

        public void Dispose()
        {
            // The database is disposed before the subscriptions are released.
            Db?.Dispose();
            _subscriptions?.ForEach(s => s.Dispose());
        }
    }
}

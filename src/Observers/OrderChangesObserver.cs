/*
 * Mirrors order changes from the front API onto reservations on the site by sending baskets,
 * reservation statuses and table numbers. OnNext re-reads the order, pushes a basket for monitored
 * tables, then either runs the full path (UpdateBasketAndStatus, then ChangeTableOnTheSite), which
 * finds reservations by order id, or the simple-mode path, which finds them by first table number.
 * The methods share static caches: TableMonitoringCache, TableMonitoringHelper.Current,
 * CourseSenderCache, BanquetService caches and SevenRoomsPlugin.ReservesFromSevenRooms, which maps
 * reserve id to order id. These links are dropped once an order is deleted, or closed with
 * payments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Front.SevenRooms.Api;
using LormeDor.Front.SevenRooms.Api.Models;
using LormeDor.Front.SevenRooms.Cache;
using LormeDor.Front.SevenRooms.Exceptions;
using LormeDor.Front.SevenRooms.Helpers;
using LormeDor.Front.SevenRooms.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Front.SevenRooms.Observers
{
    /// <summary>
    /// OnCompleted does nothing; errors from the stream and any exception raised while handling a
    /// change both go to ExceptionHandler instead of propagating.
    /// </summary>
    public class OrderChangesObserver : BaseObserver, IObserver<EntityChangedEventArgs<IOrder>>
    {
        private readonly string _source = "OrderChangesObserver";

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
            ExceptionHandler.Handle(error);
        }

        /// <summary>
        /// IsRunning is true while a change is being handled and is reset in the finally block on
        /// every exit, including the early return and the catch.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            try
            {
                PluginLogger.GetInMethod(_source, nameof(OnNext));
                IsRunning = true;

                // Works on the order fetched by id rather than on value.Entity; if no order is
                // found, nothing is sent.
                var order = PluginContext.Operations.TryGetOrderById(value.Entity.Id);
                if (order == null)
                {
                    return;
                }

                // Only the first table decides tracking. The value is read once, before any cache
                // changes below, and reused for the cleanup at the end of this method.
                var isTracking = TableMonitoringHelper.Current.Contains(order.Tables.First().Number.ToString());

                if (isTracking)
                {
                    // Only New and Bill orders on monitored tables push their basket here; the
                    // mode-specific paths below may send another basket.
                    if (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill)
                    {
                        PluginLogger.LogInfo("SendOrderInfo", $"Try to send basket of order {order.Number} on table {order.Tables.First().Number}");
                        var basket = new Basket(order);
                        ApiClient.Current.UpdateBasket(basket);
                        PluginLogger.LogInfo("SendOrderInfo", $"Basket sent of order {order.Number} on table {order.Tables.First().Number}");
                    }
                }

                if (!PluginSettings.Current.SimpleMode)
                {
                    UpdateBasketAndStatus(order);
                    ChangeTableOnTheSite(order);
                }
                else
                {
                    CheckOrderOnSimpleMode(order);
                }

                // Cleanup condition matches the closing branches of the status methods: deleted,
                // or closed with at least one payment. The cache is checked with all of the
                // order's table numbers, but only the first table's entry is removed; for tables 5
                // and 6 that is "5".
                if (order.Status == OrderStatus.Deleted || (order.Status == OrderStatus.Closed && order.Payments.Count > 0))
                {
                    if (TableMonitoringCache.Contains(order.Tables.Select(x => x.Number.ToString()).ToList()))
                    {
                        TableMonitoringCache.Remove(order.Tables.First().Number.ToString());
                    }

                    if (isTracking)
                    {
                        TableMonitoringHelper.Current.Delete(order.Tables.First().Number.ToString());
                    }
                }

                PluginLogger.OutFromMethod(_source, nameof(OnNext));
            }
            catch (Exception ex)
            {
                // Logs the exit here too, so entry and exit logs stay paired when handling fails.
                PluginLogger.OutFromMethod(_source, nameof(OnNext));
                ExceptionHandler.Handle(ex);
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Simple-mode path: the reservation comes from TableMonitoringCache by first table number,
        /// and its Key is used as the reserve id on the site.
        /// </summary>
        private void CheckOrderOnSimpleMode(IOrder order)
        {
            var reserve = TableMonitoringCache.Get(order.Tables.First().Number.ToString());
            // The basket is built before reserve.Key is checked; it is sent below only if the key
            // is non-empty.
            var basket = SiteReserveHelper.GetBasket(order, reserve.Key);

            // Adds the reserve-to-order link only when both parts are set and the key is new, so
            // Add never meets a duplicate key.
            if (reserve.Key != null && reserve.Value != null && !SevenRoomsPlugin.ReservesFromSevenRooms.ContainsKey(reserve.Key))
            {
                SevenRoomsPlugin.ReservesFromSevenRooms.Add(reserve.Key, order.Id);
            }

            if (basket != null && !string.IsNullOrEmpty(reserve.Key))
            {
                PluginLogger.VerboseLogInfo(_source, $"Updating basket on site because order in banquet '{order.Id}' has changes...");
                // The reservation status is updated before the basket is sent.
                UpdateReserveStatusOnSiteOnSimpleMode(order, reserve.Key);
                ApiClient.Current.UpdateBasket(basket);
                PluginLogger.VerboseLogInfo(_source, $"Basket on site because order in banquet '{order.Id}' has changes updated.");
            }
            
            if (!PluginSettings.Current.ChangeTablesOnTheSite)
            {
                return;
            }

            // FirstOrDefault on the dictionary gives a default pair with a null Key when no
            // reservation maps to this order, which the next check turns into an early return.
            var orderSourceReservePair = SevenRoomsPlugin.ReservesFromSevenRooms.FirstOrDefault(x => x.Value == order.Id);
            if (string.IsNullOrEmpty(orderSourceReservePair.Key))
            {
                return;
            }

            var siteReserve = ApiClient.Current.GetReserve(orderSourceReservePair.Key);
            if (siteReserve == null)
            {
                return;
            }

            var siteTables = BanquetService.GetIikoTables(siteReserve);
            // Skips when every order table is among the reservation's tables, so extra tables on
            // the site alone change nothing. Order {3}, site {3,4}: skip. Order {3,5}, site {3}:
            // sends ["3","5"].
            if (order.Tables.All(orderTable => siteTables.Any(reserveTable => reserveTable.Number == orderTable.Number)))
            {
                return;
            }

            var tableNumbers = order.Tables.Select(x => x.Number.ToString() ?? x.Name).ToList();
            PluginLogger.LogInfo(_source, $"Try to compare tables in SevenRooms and order: {order.Id}");
            ApiClient.Current.ChangeTableNumbers(siteReserve.Id, tableNumbers);
            // Only the first new table number goes to the cache, matching the first-table lookups
            // used throughout this class.
            TableMonitoringCache.UpdateTable(siteReserve.Id, tableNumbers.First());
        }

        /// <summary>
        /// Full-mode table sync: the reservation is found through BanquetService.TableOrderCache by
        /// order id. The boolean from TryGetById is ignored; an empty out value ends the method
        /// instead.
        /// </summary>
        private void ChangeTableOnTheSite(IOrder order)
        {
            if (!PluginSettings.Current.ChangeTablesOnTheSite)
            {
                return;
            }

            PluginLogger.LogInfo(_source, $"Try to comapre tables in SevenRooms and order: {order.Id}");
            BanquetService.TableOrderCache.TryGetById(order.Id, out var reserveOriginId);

            if (string.IsNullOrEmpty(reserveOriginId))
            {
                return;
            }

            var reserve = ApiClient.Current.GetReserve(reserveOriginId);
            if (reserve == null)
            {
                return;
            }

            var siteTables = BanquetService.GetIikoTables(reserve);
            if (order.Tables.All(orderTable => siteTables.Any(reserveTable => reserveTable.Number == orderTable.Number)))
            {
                return;
            }

            var tableNumbers = order.Tables.Select(x => x.Number.ToString() ?? x.Name).ToList();
            ApiClient.Current.ChangeTableNumbers(reserveOriginId, tableNumbers);
        }

        /// <summary>
        /// When CreateReserveOnOrder is on and the order is linked to a reservation, the status is
        /// updated and the order's own basket is sent. Otherwise, a SiteReserveCache entry for the
        /// order leads to a banquet reserve, and that reserve's basket is sent without any status
        /// update. With neither link, nothing is sent.
        /// </summary>
        private void UpdateBasketAndStatus(IOrder order)
        {
            if (PluginSettings.Current.CreateReserveOnOrder && BanquetService.TableOrderCache.TryGetById(order.Id, out var reserveId))
            {
                var basket = SiteReserveHelper.GetBasket(order);
                if (basket == null)
                {
                    return;
                }

                PluginLogger.VerboseLogInfo(_source, $"Updating basket on site because order in banquet '{order.Id}' has changes...");
                UpdateReserveStatusOnSite(order, reserveId);
                ApiClient.Current.UpdateBasket(basket);
                PluginLogger.VerboseLogInfo(_source, $"Basket on site because order in banquet '{order.Id}' has changes updated.");
                return;
            }

            var reserveCacheItem = SiteReserveCache.GetByOrderId(order.Id);
            if (reserveCacheItem == null)
            {
                return;
            }

            var banquet = PluginContext.Operations.GetReserveById(reserveCacheItem.IikoBanquetId);
            var banquetBasket = SiteReserveHelper.GetBasket(banquet);
            if (banquetBasket == null)
            {
                return;
            }

            PluginLogger.VerboseLogInfo(_source, $"Updating basket on site because order in banquet '{banquet.Id}' has changes...");
            ApiClient.Current.UpdateBasket(banquetBasket);
            PluginLogger.VerboseLogInfo(_source, $"Basket on site because order in banquet '{banquet.Id}' has changes updated.");
        }

        /// <summary>
        /// Pushes status transitions for a linked reservation. If the reservation no longer exists
        /// on the site, the order is moved to NotTrackingOrderCache and its links in the other
        /// caches are dropped.
        /// </summary>
        private void UpdateReserveStatusOnSite(IOrder order, string reserveId)
        {
            PluginLogger.GetInMethod(_source, nameof(UpdateReserveStatusOnSite));

            // Re-reads the order so that status, number and payments are current, not those of the
            // instance passed in.
            order = PluginContext.Operations.GetOrderById(order.Id);
            var orderNumber = order.Number;

            var reserve = ApiClient.Current.GetReserve(reserveId);
            if (reserve == null)
            {
                PluginContext.Log.Info("[" + _source + "] [266] - Reserve not found on the site. Id reserve: " + reserveId);
                BanquetService.NotTrackingOrderCache.AddOrUpdate(order.Id, reserveId);
                BanquetService.TableOrderCache.Remove(order.Id);
                CourseSenderCache.Remove(order.Id);
                SevenRoomsPlugin.ReservesFromSevenRooms.Remove(reserveId);
                return;
            }

            PluginContext.Log.Info($"[{_source}] [263] - Current status reserve on the site: {reserve.Status}.");

            // Marking reservation as ARRIVED
            if (order.Status == OrderStatus.New && CourseSenderCache.IsEmpty(order.Id))
            {
                // An arrival is written only while no course has been recorded for the order in
                // CourseSenderCache, and never over a cancelled or complete reservation.
                if (reserve?.Status != SiteReserveStatuses.CANCELED)
                {
                    if (reserve?.Status != SiteReserveStatuses.COMPLETE)
                    {
                        SiteReserveHelper.UpdateTableOrder(reserveId, order.Id, SiteReserveStatuses.ARRIVED, orderNumber);
                    }
                }
            }

            // A deleted order is recorded as not tracked with its reserve id, cancelled on the
            // site, and then unlinked from the table, course and reservation caches.
            if (order.Status == OrderStatus.Deleted) // Order canceled
            {
                BanquetService.NotTrackingOrderCache.AddOrUpdate(order.Id, reserveId);
                ApiClient.Current.CancelReserve(reserveId);
                BanquetService.TableOrderCache.Remove(order.Id);
                CourseSenderCache.Remove(order.Id);
                SevenRoomsPlugin.ReservesFromSevenRooms.Remove(reserveId);
            }

            if (order.Status == OrderStatus.Closed && order.Payments.Count > 0)
            {
                // MakeLeft chooses LEFT over COMPLETE. The caches below are cleared even when the
                // status was already final and nothing is written.
                if (reserve.Status != SiteReserveStatuses.COMPLETE && reserve.Status != SiteReserveStatuses.CANCELED) // Avoid writing a double record 
                {
                    SiteReserveHelper.UpdateTableOrder(reserveId, order.Id, PluginSettings.Current.MakeLeft ? SiteReserveStatuses.LEFT : SiteReserveStatuses.COMPLETE, orderNumber);
                }
                BanquetService.TableOrderCache.Remove(order.Id);
                CourseSenderCache.Remove(order.Id);
                SevenRoomsPlugin.ReservesFromSevenRooms.Remove(reserveId);
            }

            PluginLogger.OutFromMethod(_source, nameof(UpdateReserveStatusOnSite));
        }

        /// <summary>
        /// Simple-mode counterpart of UpdateReserveStatusOnSite with the same status rules.
        /// Unlinking removes the first table's number from TableMonitoringCache and
        /// TableMonitoringHelper instead of writing to NotTrackingOrderCache.
        /// </summary>
        private void UpdateReserveStatusOnSiteOnSimpleMode(IOrder order, string reserveId)
        {
            order = PluginContext.Operations.GetOrderById(order.Id);
            var orderNumber = order.Number;

            var reserve = ApiClient.Current.GetReserve(reserveId);
            if (reserve == null)
            {
                PluginContext.Log.Info("[" + _source + "] [323] - Reserve not found on the site. Id reserve: " + reserveId);
                TableMonitoringCache.Remove(order.Tables.First().Number.ToString());
                TableMonitoringHelper.Current.Delete(order.Tables.First().Number.ToString());
                CourseSenderCache.Remove(order.Id);
                SevenRoomsPlugin.ReservesFromSevenRooms.Remove(reserveId);
                return;
            }

            PluginContext.Log.Info($"[{_source}] [320] - Current status reserve on the site: {reserve.Status}.");

            // Marking reservation as ARRIVED
            if (order.Status == OrderStatus.New && CourseSenderCache.IsEmpty(order.Id))
            {
                if (reserve?.Status != SiteReserveStatuses.CANCELED)
                {
                    if (reserve?.Status != SiteReserveStatuses.COMPLETE)
                    {
                        SiteReserveHelper.UpdateTableOrder(reserveId, order.Id, SiteReserveStatuses.ARRIVED, orderNumber);
                    }
                }
            }

            // Unlike the full path, a deleted order here sends no cancellation to the site; it
            // only clears local links.
            if (order.Status == OrderStatus.Deleted) // Order canceled
            {
                TableMonitoringCache.Remove(order.Tables.First().Number.ToString());
                TableMonitoringHelper.Current.Delete(order.Tables.First().Number.ToString());
                CourseSenderCache.Remove(order.Id);
                SevenRoomsPlugin.ReservesFromSevenRooms.Remove(reserveId);
            }

            if (order.Status == OrderStatus.Closed && order.Payments.Count > 0)
            {
                if (reserve?.Status != SiteReserveStatuses.COMPLETE) // Avoid writing a double record 
                {
                    if (reserve?.Status != SiteReserveStatuses.CANCELED)
                    {
                        SiteReserveHelper.UpdateTableOrder(reserveId, order.Id, PluginSettings.Current.MakeLeft ? SiteReserveStatuses.LEFT : SiteReserveStatuses.COMPLETE, orderNumber);
                    }
                }

                // Besides the table entries, this branch also drops the order from
                // BanquetService.TableOrderCache, which the full-mode path relies on.
                TableMonitoringCache.Remove(order.Tables.First().Number.ToString());
                TableMonitoringHelper.Current.Delete(order.Tables.First().Number.ToString());
                BanquetService.TableOrderCache.Remove(order.Id);
                CourseSenderCache.Remove(order.Id);
                SevenRoomsPlugin.ReservesFromSevenRooms.Remove(reserveId);
            }
        }
    }
}

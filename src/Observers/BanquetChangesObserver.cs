/*
 * Pushes changes of an iiko banquet reserve to the booking site whenever a reserve-changed event
 * arrives. OnNext picks one of two paths by the SimpleMode setting. Simple mode links the banquet
 * to a site reserve through the table monitoring cache and the shared ReservesFromSevenRooms
 * dictionary, then updates the basket and status with that reserve id. The other path relies on
 * SiteReserveCache entries keyed by banquet id. Each path may first sync table numbers to the
 * site, then sends the basket, then the status; a closed, non-cancelled banquet gets a final site
 * status and its cache entries are dropped.
 */
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LormeDor.Front.SevenRooms.Observers
{
    /// <summary>
    /// Класс наблюдателя за банкетом, при котором у банкета есть изменения
    /// </summary>
    public class BanquetChangesObserver: BaseObserver, System.IObserver<EntityChangedEventArgs<IReserve>>
    {
        /// <summary>
        /// Taken once at construction from ApiClient.Current and used for table and basket updates;
        /// the status methods call ApiClient.Current directly.
        /// </summary>
        private readonly Api.ApiClient _client;

        private readonly string _source = nameof(BanquetChangesObserver);

        /// <summary>
        /// Конструктор <see cref="BanquetChangesObserver"/>.
        /// </summary>
        public BanquetChangesObserver()
        {
            _client = Api.ApiClient.Current;
        }

        /// <summary>
        /// Выполняемое действие при делегировании
        /// </summary>
        /// <param name="reserve">Банкет, у которого есть изменения</param>
        public void OnNext(EntityChangedEventArgs<IReserve> reserve)
        {
            try
            {
                PluginLogger.GetInMethod(_source, nameof(OnNext));

                // Reset in the finally block, so the flag clears even when a step throws.
                IsRunning = true;

                var banquet = reserve.Entity;

                PluginLogger.VerboseLogInfo(_source, $"Updating reserve on site because banquet {banquet.Id} has changes...");

                // In simple mode the reserve id comes from CheckOrderInSimpleMode and is null when
                // no link to the banquet exists; it is passed on to the basket and status steps as
                // is.
                if (PluginSettings.Current.SimpleMode)
                {
                    var reserveId = CheckOrderInSimpleMode(banquet);

                    UpdateBasketOnSite(banquet, reserveId);

                    UpdateReserveStatusOnSite(banquet, reserveId);
                }
                else
                {
                    CheckOrder(banquet);

                    UpdateBasketOnSite(banquet);

                    UpdateReserveStatusOnSite(banquet);
                }

                PluginLogger.VerboseLogInfo(_source, $"Reserve on site because banquet {banquet.Id} has changes updated.");

                PluginLogger.OutFromMethod(_source, nameof(OnNext));
            }
            catch (Exception ex)
            {
                // The exit entry is written here too, so every entry log has a matching exit log
                // even on failure.
                PluginLogger.OutFromMethod(_source, nameof(OnNext));

                Exceptions.ExceptionHandler.Handle(ex);
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Looks up the monitoring entry by the first table's number, and First() throws
        /// InvalidOperationException for a banquet with no tables. An entry with both key and value
        /// links its key to the banquet id unless that key is already present, so an existing link
        /// is never overwritten. The reverse lookup then takes the first pair whose value is the
        /// banquet id. With no match FirstOrDefault yields a default pair whose Key is null, and
        /// that null is returned.
        /// </summary>
        private string CheckOrderInSimpleMode(IReserve banquet)
        {
            var monitoredTable = Cache.TableMonitoringCache.Get(banquet.Tables.First().Number.ToString());

            if (monitoredTable.Key != null && monitoredTable.Value != null)
            {
                if (!SevenRoomsPlugin.ReservesFromSevenRooms.ContainsKey(monitoredTable.Key))
                {
                    SevenRoomsPlugin.ReservesFromSevenRooms.Add(monitoredTable.Key, banquet.Id);
                }
            }

            var reserve = SevenRoomsPlugin.ReservesFromSevenRooms.FirstOrDefault(x => x.Value == banquet.Id);

            // Table sync runs only when a linked site reserve was found.
            if (PluginSettings.Current.ChangeTablesOnTheSite && !string.IsNullOrEmpty(reserve.Key))
            {
                var reserveFromSite = Api.ApiClient.Current.GetReserve(reserve.Key);

                var siteTables = Services.BanquetService.GetIikoTables(reserveFromSite);

                // True when every iiko table number appears among the site tables; extra site
                // tables do not matter. Iiko {3} against site {3, 4} gives true, while iiko {3, 5}
                // against site {3} gives false.
                var isTablesEqual = banquet.Tables.All(orderTable => siteTables.Any(reserveTable => reserveTable.Number == orderTable.Number));

                // In simple mode, tables are pushed only for a started banquet that has an order.
                if (banquet.Status == ReserveStatus.Started && banquet.Order != null && !isTablesEqual)
                {
                    var tableNumbers = banquet.Tables.Select(x => x.Number.ToString() ?? x.Name).ToList();

                    PluginLogger.VerboseLogInfo(_source, $"Table in iiko and site are not the same. Updating table numbers on site...");

                    _client.ChangeTableNumbers(reserveFromSite.Id, tableNumbers);

                    // Keeps the monitoring cache pointing at the first of the new table numbers
                    // for this site reserve.
                    Cache.TableMonitoringCache.UpdateTable(reserveFromSite.Id, tableNumbers.First());
                }
            }

            return reserve.Key;
        }

        /// <summary>
        /// When the banquet's order id differs from the one cached for it, the cache is updated, so
        /// order-id lookups such as the one in OrderBillCancelObserver find the reserve.
        /// </summary>
        private void CheckOrder(IReserve banquet)
        {
            if (banquet.Order != null && Cache.SiteReserveCache.ContainsByBanquetId(banquet.Id)
                && (Cache.SiteReserveCache.GetByBanquetId(banquet.Id).IikoOrderId != banquet.Order.Id))
            {
                Cache.SiteReserveCache.AddOrUpdateIikoOrderIdInReserveFromSevenRooms(banquet.Id, banquet.Order.Id);
            }

            // Here tables are pushed only while the banquet has an order but is still NotStarted,
            // unlike simple mode, which requires Started.
            if (banquet.Order != null && banquet.Status == ReserveStatus.NotStarted)
            {
                if (PluginSettings.Current.ChangeTablesOnTheSite && Services.BanquetService.IsTableChangedInIiko(banquet, out var tableNumbers))
                {
                    PluginLogger.VerboseLogInfo(_source, $"Table in iiko and site are not the same. Updating table numbers on site...");

                    var reserveId = Cache.SiteReserveCache.GetByBanquetId(banquet.Id).SiteReserveId;

                    _client.ChangeTableNumbers(reserveId, tableNumbers);
                }
            }
        }

        private void UpdateReserveStatusOnSite(IReserve banquet)
        {
            PluginLogger.GetInMethod(_source, nameof(UpdateReserveStatusOnSite));

            // A banquet with no cached site reserve is not linked to the site, so nothing is sent.
            if (!Cache.SiteReserveCache.ContainsByBanquetId(banquet.Id))
            {
                PluginLogger.OutFromMethod(_source, nameof(UpdateReserveStatusOnSite));

                return;
            }

            var reserveId = Cache.SiteReserveCache.GetByBanquetId(banquet.Id).SiteReserveId;

            var orderNumber = banquet.Order?.Number;

            var reserveFromSite = Api.ApiClient.Current.GetReserve(reserveId);

            PluginLogger.VerboseLogInfo(_source, $"Updating reserve status on site for banquet id {banquet.Id} order number {banquet.Order?.Number}...");

            // ARRIVED is sent for a started banquet with no order or with an empty course sender
            // entry for its order, and only while the site reserve is not already COMPLETE or
            // CANCELED. Every matching event sends it again.
            if (banquet.Status == ReserveStatus.Started && (banquet.Order == null || Cache.CourseSenderCache.IsEmpty(banquet.Order.Id))
                && reserveFromSite.Status != Api.Models.SiteReserveStatuses.COMPLETE 
                && reserveFromSite.Status != Api.Models.SiteReserveStatuses.CANCELED)
            {
                PluginLogger.VerboseLogInfo(_source, $"Banquet {banquet.Id} order number {banquet.Order?.Number} in status STARTED, trying to update in seven rooms...");

                Helpers.SiteReserveHelper.UpdateReserve(reserveId, Api.Models.SiteReserveStatuses.ARRIVED, banquet.Id, orderNumber);
            }

            if (banquet.Status == ReserveStatus.Closed)
            {
                // A banquet closed with a cancel reason leaves the site status and all caches
                // unchanged.
                if (banquet.CancelReason == null)
                {
                    // The final status is LEFT when MakeLeft is on, else COMPLETE; it is skipped
                    // if the site already holds a final status.
                    if (reserveFromSite.Status != Api.Models.SiteReserveStatuses.COMPLETE && reserveFromSite.Status != Api.Models.SiteReserveStatuses.CANCELED)
                    {
                        Helpers.SiteReserveHelper.UpdateReserve(reserveId, PluginSettings.Current.MakeLeft
                        ? Api.Models.SiteReserveStatuses.LEFT : Api.Models.SiteReserveStatuses.COMPLETE, banquet.Id, orderNumber);
                    }

                    // Cleanup runs whether or not the status was sent, so a reserve already final
                    // on the site is still released from the caches.
                    Cache.SiteReserveCache.RemoveByReserveId(reserveId);

                    if (banquet.Order != null)
                    {
                        Cache.CourseSenderCache.Remove(banquet.Order.Id);
                    }

                    SevenRoomsPlugin.ReservesFromSevenRooms.Remove(reserveId);
                }
            }

            PluginLogger.OutFromMethod(_source, nameof(UpdateReserveStatusOnSite));
        }

        private void UpdateBasketOnSite(IReserve banquet)
        {
            PluginLogger.GetInMethod(_source, nameof(UpdateBasketOnSite));

            // A null basket means there is nothing to send.
            var basket = Helpers.SiteReserveHelper.GetBasket(banquet);

            if (basket == null)
            {
                PluginLogger.OutFromMethod(_source, nameof(UpdateBasketOnSite));

                return;
            }

            PluginLogger.VerboseLogInfo(_source, $"Updating basket on site for banquet id {banquet.Id} order number {banquet.Order?.Number}...");

            _client.UpdateBasket(basket);

            PluginLogger.OutFromMethod(_source, nameof(UpdateBasketOnSite));
        }

        /// <summary>
        /// Simple-mode variant: it uses the given reserve id, never reads or clears
        /// SiteReserveCache, and removes the table monitoring entry on close.
        /// </summary>
        private void UpdateReserveStatusOnSite(IReserve banquet, string reserveId)
        {
            var reserveFromSite = Api.ApiClient.Current.GetReserve(reserveId);

            PluginLogger.VerboseLogInfo(_source, $"Updating reserve status on site for banquet id {banquet.Id} order number {banquet.Order?.Number}...");

            // In simple mode a started banquet is only logged; no ARRIVED status is sent.
            if (banquet.Status == ReserveStatus.Started && (banquet.Order == null || Cache.CourseSenderCache.IsEmpty(banquet.Order.Id)))
            {
                PluginLogger.VerboseLogInfo(_source, $"Banquet {banquet.Id} order number {banquet.Order?.Number} in status STARTED, trying to update in seven rooms...");
            }

            if (banquet.Status == ReserveStatus.Closed)
            {
                if (banquet.CancelReason == null)
                {
                    if (reserveFromSite.Status != Api.Models.SiteReserveStatuses.COMPLETE && reserveFromSite.Status != Api.Models.SiteReserveStatuses.CANCELED)
                    {
                        // The reserve is updated through the API client directly rather than
                        // through SiteReserveHelper.
                        Api.ApiClient.Current.UpdateReserve(reserveId, PluginSettings.Current.MakeLeft
                        ? Api.Models.SiteReserveStatuses.LEFT : Api.Models.SiteReserveStatuses.COMPLETE, banquet.Order?.Number);
                    }

                    if (banquet.Order != null)
                    {
                        Cache.CourseSenderCache.Remove(banquet.Order.Id);
                    }

                    SevenRoomsPlugin.ReservesFromSevenRooms.Remove(reserveId);

                    // Removes the monitoring entry keyed by the first table, matching the key used
                    // in CheckOrderInSimpleMode.
                    Cache.TableMonitoringCache.Remove(banquet.Tables.First().Number.ToString());
                }
            }
        }

        private void UpdateBasketOnSite(IReserve banquet, string reserveId)
        {
            PluginLogger.GetInMethod(_source, nameof(UpdateBasketOnSite));

            // Unlike the other overload, the helper also receives the simple-mode reserve id.
            var basket = Helpers.SiteReserveHelper.GetBasket(banquet, reserveId);

            if (basket == null)
            {
                PluginLogger.OutFromMethod(_source, nameof(UpdateBasketOnSite));

                return;
            }

            PluginLogger.VerboseLogInfo(_source, $"Updating basket on site for banquet id {banquet.Id} order number {banquet.Order?.Number}...");

            _client.UpdateBasket(basket);

            PluginLogger.OutFromMethod(_source, nameof(UpdateBasketOnSite));
        }

        /// <summary>
        /// При возникновении ошибки
        /// </summary>
        /// <param name="error">Ошибка</param>
        public void OnError(Exception error)
        {
            // Errors from the event source are routed to the shared exception handler, the same
            // one OnNext uses.
            Exceptions.ExceptionHandler.Handle(error);
        }

        /// <summary>
        /// При завершении
        /// </summary>
        public void OnCompleted()
        {
        }
    }
}

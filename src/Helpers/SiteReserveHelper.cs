/*
 * Builds Basket objects carrying a site reserve status for banquets and table orders, and sends
 * reserve status changes to the site API. The GetBasket overloads differ in where the site reserve
 * id comes from: SiteReserveCache for a banquet, BanquetService.TableOrderCache for an order, or
 * the caller. Status is mapped from local banquet and order state where possible and read from the
 * site otherwise. The update and cancel methods mark reserves as not tracked before calling the
 * API, in NotTrackReserveTemporaryCache for banquets or BanquetService.NotTrackingOrderCache for
 * table orders.
 */
using System;
using System.Linq;
using LormeDor.Front.SevenRooms.Api;
using LormeDor.Front.SevenRooms.Api.Models;
using LormeDor.Front.SevenRooms.Cache;
using LormeDor.Front.SevenRooms.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Front.SevenRooms.Helpers
{
    public static class SiteReserveHelper
    {
        private static readonly string _source = nameof(SiteReserveHelper);

        public static Basket GetBasket(IReserve banquet)
        {
            PluginLogger.GetInMethod(_source, nameof(GetBasket));
            IOrder iikoOrder = banquet.Order;

            var siteReserveCache = SiteReserveCache.GetByBanquetId(banquet.Id);
            // Returns null when the banquet has no order or no cached site reserve id, so no
            // status lookup or site call is made.
            if (iikoOrder == null || siteReserveCache?.SiteReserveId == null)
            {
                PluginLogger.OutFromMethod(_source, nameof(GetBasket));
                return null;
            }

            var siteReserveStatus = MapSiteReserveStatus(banquet, siteReserveCache.SiteReserveId);

            // The basket is built from the banquet's order, and only its status comes from the
            // mapping.
            var basket = new Basket(iikoOrder) { Status = siteReserveStatus};

            PluginLogger.OutFromMethod(_source, nameof(GetBasket));
            return basket;
        }

        public static Basket GetBasket(IReserve banquet, string reserveId)
        {
            PluginLogger.GetInMethod(_source, nameof(GetBasket));
            IOrder iikoOrder = banquet.Order;

            if (iikoOrder == null || reserveId == null)
            {
                PluginLogger.OutFromMethod(_source, nameof(GetBasket));
                return null;
            }

            var siteReserveStatus = MapSiteReserveStatus(banquet, reserveId);

            var basket = new Basket(iikoOrder) { Status = siteReserveStatus };

            PluginLogger.OutFromMethod(_source, nameof(GetBasket));
            return basket;
        }

        public static Basket GetBasket(IOrder order)
        {
            PluginLogger.GetInMethod(_source, nameof(GetBasket));

            // Only orders present in TableOrderCache get a basket; others return null.
            if (!BanquetService.TableOrderCache.TryGetById(order.Id, out string siteReserveId))
            {
                PluginLogger.OutFromMethod(_source, nameof(GetBasket));
                return null;
            }

            var siteReserveStatus = MapSiteReserveStatus(order, siteReserveId);

            var basket = new Basket(order) { Status = siteReserveStatus };

            PluginLogger.OutFromMethod(_source, nameof(GetBasket));

            return basket;
        }

        public static Basket GetBasket(IOrder order, string siteReserveId)
        {
            PluginLogger.GetInMethod(_source, nameof(GetBasket));
            // A null or empty id returns null before any status mapping.
            if (string.IsNullOrEmpty(siteReserveId))
            {
                return null;
            }

            var siteReserveStatus = MapSiteReserveStatus(order, siteReserveId);

            var basket = new Basket(order) { Status = siteReserveStatus };

            PluginLogger.OutFromMethod(_source, nameof(GetBasket));
            return basket;
        }

        public static void CancelSiteReserve(string siteReserveId, Guid banquetId)
        {
            PluginLogger.GetInMethod(_source, nameof(CancelSiteReserve));
            // The banquet is marked as not tracked before the cancel request, so it stays marked
            // even if the request fails.
            NotTrackReserveTemporaryCache.Current.Add(banquetId, siteReserveId);
            ApiClient.Current.CancelReserve(siteReserveId);
            PluginLogger.OutFromMethod(_source, nameof(CancelSiteReserve));
        }

        public static void UpdateReserve(string siteReserveId, SiteReserveStatuses siteReserveStatus, Guid banquetId, int? orderNumber)
        {
            PluginLogger.GetInMethod(_source, nameof(UpdateReserve));
            // Only statuses listed in ForNotTrackReserveList mark the banquet; the site update is
            // sent for every status.
            if (StatusesGroupedByType.ForNotTrackReserveList.Any(x => x == siteReserveStatus))
            {
                NotTrackReserveTemporaryCache.Current.Add(banquetId, siteReserveId);
            }

            ApiClient.Current.UpdateReserve(siteReserveId, siteReserveStatus, orderNumber);
            PluginLogger.OutFromMethod(_source, nameof(UpdateReserve));
        }

        /// <summary>
        /// Table orders are tracked by order id in NotTrackingOrderCache, not by banquet id as in
        /// UpdateReserve.
        /// </summary>
        public static void UpdateTableOrder(string siteReserveId, Guid orderId, SiteReserveStatuses siteReserveStatus, int orderNumber)
        {
            PluginLogger.GetInMethod(_source, nameof(UpdateTableOrder));

            if (StatusesGroupedByType.ForNotTrackReserveList.Any(x => x == siteReserveStatus))
            {
                // Keyed by order id, so a repeated update for the same order overwrites the stored
                // site reserve id.
                BanquetService.NotTrackingOrderCache.AddOrUpdate(orderId, siteReserveId);
            }

            ApiClient.Current.UpdateReserve(siteReserveId, siteReserveStatus, orderNumber);

            PluginLogger.OutFromMethod(_source, nameof(UpdateTableOrder));
        }

        private static SiteReserveStatuses MapSiteReserveStatus(IReserve banquet, string siteReserveId)
        {
            PluginLogger.GetInMethod(_source, nameof(MapSiteReserveStatus));
            SiteReserveStatuses mappedStatus;

            // Checks run in this order and the first match wins: a started banquet maps to OPEN
            // whatever its order status, then a closed order maps to CLOSED, then a deleted order
            // or a closed banquet with a cancel reason maps to VOID.
            if (banquet.Status == ReserveStatus.Started)
            {
                mappedStatus = SiteReserveStatuses.OPEN;
            }
            else if (banquet.Order.Status == OrderStatus.Closed)
            {
                mappedStatus = SiteReserveStatuses.CLOSED;
            }
            else if (banquet.Order.Status == OrderStatus.Deleted ||
                     banquet.Status == ReserveStatus.Closed && banquet.CancelReason != null)
            {
                mappedStatus = SiteReserveStatuses.VOID;
            }
            else
            {
                // Any other state asks the site for the reserve's current status, which is a
                // network call each time this branch is taken.
                mappedStatus = ApiClient.Current.GetReserve(siteReserveId).Status;
            }
            PluginLogger.OutFromMethod(_source, nameof(MapSiteReserveStatus));
            return mappedStatus;
        }

        private static SiteReserveStatuses MapSiteReserveStatus(IOrder order, string siteReserveId)
        {
            PluginLogger.GetInMethod(_source, nameof(MapSiteReserveStatus));
            SiteReserveStatuses mappedStatus;

            // Only New, Closed and Deleted are mapped locally, with New becoming OPEN; any other
            // order status is read back from the site.
            switch (order.Status)
            {
                case OrderStatus.New:
                    mappedStatus = SiteReserveStatuses.OPEN;
                    break;

                case OrderStatus.Closed:
                    mappedStatus = SiteReserveStatuses.CLOSED;
                    break;

                case OrderStatus.Deleted:
                    mappedStatus = SiteReserveStatuses.VOID;
                    break;

                default:
                    mappedStatus = ApiClient.Current.GetReserve(siteReserveId).Status;
                    break;
            }

            PluginLogger.OutFromMethod(_source, nameof(MapSiteReserveStatus));
            return mappedStatus;
        }
    }
}

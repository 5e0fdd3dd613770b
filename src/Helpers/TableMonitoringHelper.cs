/*
 * Keeps a process-wide list of table numbers, exposed through a lazily created Current instance.
 * HandleReserves links a site reserve to the new order on a given table by marking the reserve
 * arrived and sending that order's basket.
 */
using LormeDor.Front.SevenRooms.Api;
using LormeDor.Front.SevenRooms.Api.Models;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LormeDor.Front.SevenRooms.Helpers
{
    public class TableMonitoringHelper
    {
        private static List<string> _tableForNotLinkedReserves;
        private static TableMonitoringHelper _current;
        private const string _source = nameof(TableMonitoringHelper);

        public TableMonitoringHelper()
        {
            // The list is static, so each constructor call replaces it with an empty one and drops
            // tables added through any earlier instance.
            _tableForNotLinkedReserves = new List<string>();
        }

        public static TableMonitoringHelper Current
        {
            get
            {
                if (_current == null)
                {
                    _current = new TableMonitoringHelper();
                }

                return _current;
            }
        }

        public void Add(string tableNumber)
        {
            _tableForNotLinkedReserves.Add(tableNumber);
        }

        public bool Contains(string tableNumber)
        {
            return _tableForNotLinkedReserves.Contains(tableNumber);
        }

        public void Delete(string tableNumber)
        {
            // Removes only the first match, so a table added twice is still found by Contains
            // after one Delete.
            _tableForNotLinkedReserves.Remove(tableNumber);
        }

        public void HandleReserves (string reserveId, string tableNumber)
        {
            PluginLogger.LogInfo(_source, $"Try to find order with table { tableNumber } and send order info");
            var orders = PluginContext.Operations.GetOrders(false, false);
            // Table numbers are compared as strings, so "12" matches table 12 but "012" does not;
            // only orders in New status qualify, and the first one found is used.
            var order = orders.Where(x => x.Tables.Any(t => t.Number.ToString() == tableNumber)).Where(x => x.Status == Resto.Front.Api.Data.Orders.OrderStatus.New).FirstOrDefault();

            if (order == null)
            {
                PluginLogger.LogInfo(_source, $"There is no such order with table { tableNumber }");
                return;
            }
            PluginLogger.LogInfo(_source, $"Order with number { order.Number } and table { tableNumber } with status { order.Status } was found.");
            // The reserve is marked ARRIVED with the order number before the basket is sent.
            ApiClient.Current.UpdateReserve(reserveId, SiteReserveStatuses.ARRIVED, order.Number);
            var basket = new Basket(order);
            ApiClient.Current.UpdateBasket(basket);
            PluginLogger.LogInfo(_source, $"Basket of order { order.Number } was sent");
        }
    }
}

/*
 * Reports a cancelled bill of an iiko order to the booking site. OnNext finds the site reserve
 * linked to the order, first in SiteReserveCache by order id and otherwise in
 * BanquetService.TableOrderCache. It then fetches that reserve from the site and acts only when
 * its status is COMPLETE or CANCELED, setting it to CHECK_DROPPED. With CreateReserveOnOrder the
 * table-order helper is used, otherwise the reserve helper with the cached banquet id. IsRunning
 * is true for the duration of each call, and exceptions go to ExceptionHandler.
 */
namespace LormeDor.Front.SevenRooms.Observers
{
    /// <summary>
    /// Класс наблюдателя за отменой чеков заказов в айко
    /// </summary>
    class OrderBillCancelObserver : BaseObserver, System.IObserver<(Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Security.IUser user)>
    {
        /// <summary>
        /// Исходный класс
        /// </summary>
        private readonly string _source = nameof(OrderBillCancelObserver);

        /// <summary>
        /// Сообщение, что наблюдение завершено
        /// </summary>
        public void OnCompleted()
        {
        }

        /// <summary>
        /// Обработка исключения
        /// </summary>
        /// <param name="error">Исключение</param>
        public void OnError(System.Exception error)
        {
            Exceptions.ExceptionHandler.Handle(error);
        }
         
        /// <summary>
        /// Выполняется при делегировании
        /// </summary>
        /// <param name="value">Заказ и пользователь, который удалил чек</param>
        public void OnNext((Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Security.IUser user) value)
        {
            try
            {
                // Set before the null check; the finally block clears it on the early returns as
                // well.
                IsRunning = true;

                var order = value.order;

                if (order == null)
                {
                    return;
                }

                // Orders without a cached site reserve are not linked to the booking service, so
                // they are logged and ignored.
                // An order made for a reserve (CreateReserveOnOrder) has its site reserve id in the table-order cache.
                var reserveFromCache = Cache.SiteReserveCache.GetByOrderId(order.Id)
                    ?? (Services.BanquetService.TableOrderCache.TryGetById(order.Id, out var orderReserveId) ? new Cache.ReserveCacheItem { SiteReserveId = orderReserveId } : null);

                if (reserveFromCache == null)
                {
                    Resto.Front.Api.PluginContext.Log.Info($"[{_source}] [303] - Reserve not found on the cache. Id order: {order.Id}");

                    return;
                }

                // A fallback item built from TableOrderCache carries only SiteReserveId, so its
                // IikoBanquetId keeps its default.
                var reserveFromSite = Api.ApiClient.Current.GetReserve(reserveFromCache.SiteReserveId);

                if (reserveFromSite == null)
                {
                    Resto.Front.Api.PluginContext.Log.Info($"[{_source}] [303] - Reserve not found on the site. Id reserve: {reserveFromCache.SiteReserveId}");

                    return;
                }

                Resto.Front.Api.PluginContext.Log.Info($"[{_source}] [299] - Current status reserve on the site: {reserveFromSite.Status.ToString()}.");

                // Only a reserve already closed on the site is reopened as CHECK_DROPPED; for
                // example, a reserve in ARRIVED is left as it is.
                if (reserveFromSite.Status != Api.Models.SiteReserveStatuses.COMPLETE && reserveFromSite.Status != Api.Models.SiteReserveStatuses.CANCELED)
                {
                    return;
                }

                if (PluginSettings.Current.CreateReserveOnOrder)
                {
                    // In this mode the order must be in TableOrderCache, so an order found only
                    // through SiteReserveCache is left unchanged.
                    if (!Services.BanquetService.TableOrderCache.TryGetById(order.Id, out var reserveId))
                    {
                        return;
                    }

                    PluginLogger.LogInfo(_source, $"Updating reserve on site '{reserveId}' because '{order.Id}' order bill cancelled...");

                    Helpers.SiteReserveHelper.UpdateTableOrder(reserveId, order.Id, Api.Models.SiteReserveStatuses.CHECK_DROPPED, order.Number);

                    PluginLogger.LogInfo(_source, $"Reserve on site '{reserveId}' because '{order.Id}' order bill cancelled updated.");
                }
                else
                {
                    PluginLogger.LogInfo(_source, $"Updating reserve on site '{reserveFromCache.SiteReserveId}' because '{order.Id}' order bill cancelled...");

                    // The cached banquet id is passed with the order number so the helper can tie
                    // the update to the iiko banquet.
                    Helpers.SiteReserveHelper.UpdateReserve(reserveFromCache.SiteReserveId, Api.Models.SiteReserveStatuses.CHECK_DROPPED, reserveFromCache.IikoBanquetId, order.Number);

                    PluginLogger.LogInfo(_source, $"Reserve on site '{reserveFromCache.SiteReserveId}' because '{order.Id}' order bill cancelled updated.");
                }
            }
            catch (System.Exception ex)
            {
                Exceptions.ExceptionHandler.Handle(ex);
            }
            finally
            {
                IsRunning = false;
            }
        }
    }
}

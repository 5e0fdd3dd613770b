/*
 * Reports to the site the courses a reserve's guests have reached, driven by kitchen order change
 * events. OnNext finds the site reserve id for the kitchen order's base order by one of three
 * lookups chosen by settings. UpdateCourse then sends each started course once per order,
 * remembered in CourseSenderCache. IsRunning is true while OnNext runs and is reset in finally,
 * also after a logged exception.
 */
namespace LormeDor.Front.SevenRooms.Observers
{
    using System;
    using System.Linq;
    using Api;
    using Api.Models;
    using Cache;
    using Helpers;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Kitchen;
    using Services;

    internal class KitchenOrderChangeObserver : BaseObserver, IObserver<EntityChangedEventArgs<IKitchenOrder>>
    {
        private readonly string _source = "KitchenOrderChangeObserver";

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
            PluginLogger.LogError($"{error}");
        }

        public void OnNext(EntityChangedEventArgs<IKitchenOrder> value)
        {
            try
            {
                PluginLogger.LogInfo(_source, "Checking kitchen order after change.");
                IsRunning = true;

                var kitchenOrder = value.Entity;
                // ReservesFromSevenRooms maps site reserve ids to order ids; with no match
                // FirstOrDefault gives a default pair with a null Key, so in SimpleMode a miss
                // falls through to the lookups below.
                var reservePair = SevenRoomsPlugin.ReservesFromSevenRooms
                    .FirstOrDefault(a => a.Value == kitchenOrder.BaseOrderId);
                if (PluginSettings.Current.SimpleMode)
                {
                    if (kitchenOrder != null && !string.IsNullOrEmpty(reservePair.Key))
                    {
                        UpdateCourse(kitchenOrder, reservePair.Key);
                        return;
                    }
                }

                if (kitchenOrder == null)
                    return;

                if (PluginSettings.Current.CreateReserveOnOrder)
                {
                    // TableOrderCache's out value is used as the site reserve id; a miss falls
                    // through to the banquet lookup.
                    if (BanquetService.TableOrderCache.TryGetById(kitchenOrder.BaseOrderId, out var reserveId))
                    {
                        UpdateCourse(kitchenOrder, reserveId);
                        return;
                    }
                }

                // The chain runs from order id to cache item, from banquet id to iiko reserve,
                // then back to the cache entry holding the site reserve id; any gap returns
                // without an update.
                var siteReserveCacheItem = SiteReserveCache.GetByOrderId(kitchenOrder.BaseOrderId);
                if (siteReserveCacheItem?.IikoBanquetId == null)
                    return;

                var banquetReserve = PluginContext.Operations.GetReserveById(siteReserveCacheItem.IikoBanquetId);
                if (!SiteReserveCache.ContainsByBanquetId(banquetReserve.Id))
                    return;

                var siteReserveId = SiteReserveCache.GetByBanquetId(banquetReserve.Id).SiteReserveId;
                if (siteReserveCacheItem?.IikoBanquetId == null)
                    return;

                UpdateCourse(kitchenOrder, siteReserveId);
            }
            catch (Exception exp)
            {
                PluginLogger.LogError($"{exp}");
            }
            finally
            {
                IsRunning = false;
            }
        }

        public void UpdateCourse(IKitchenOrder kitchenOrder, string reserveId)
        {
            var reserve = ApiClient.Current.GetReserve(reserveId);
            // Missing, canceled and completed reserves get no course updates.
            if (reserve == null || reserve.Status == SiteReserveStatuses.CANCELED || reserve.Status == SiteReserveStatuses.COMPLETE)
                return;

            PluginLogger.GetInMethod(_source, nameof(UpdateCourse));

            foreach (var item in kitchenOrder.Items)
            {
                if (item.IsCookingStarted == false)
                    continue;

                var siteCourse = OrderItemCourseMapper.GetSevenRoomsCourseName(item.Course);
                // The course is recorded only after the API call returns, so an update that throws
                // is not recorded and is tried again on a later change event.
                if (!CourseSenderCache.ContainsCourseByOrderId(kitchenOrder.BaseOrderId, item.Course))
                {
                    ApiClient.Current.UpdateCourse(reserveId, siteCourse);
                    CourseSenderCache.AddOrUpdateCourse(kitchenOrder.BaseOrderId, new Api.Models.CourseSender() { Course = item.Course });
                }
            }
            PluginLogger.OutFromMethod(_source, nameof(UpdateCourse));
        }
    }
}

/*
 * Persists, per order id, the list of courses already recorded for that order, in a collection of
 * the plugin's database. Callers check a course with ContainsCourseByOrderId, record it with
 * AddOrUpdateCourse, and drop the whole order entry with Remove, while GetByOrderId and IsEmpty
 * read the stored entry. Every method is static and works directly on the shared CourseCache
 * collection, so entries outlive any single call.
 */
using LormeDor.Front.SevenRooms.Api;
using LormeDor.Front.SevenRooms.Api.Models;
using Get.Common.Cache;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Front.SevenRooms.Cache
{
    /// <summary>
    /// One stored record: the order id repeated from the collection key, plus the course entries
    /// recorded for that order.
    /// </summary>
    internal class CourseCacheItem
    {
        public Guid OrderId { get; set; }
        public List<CourseSender> CourseSenders { get; set; }
    }

    internal class CourseSenderCache
    {
        /// <summary>
        /// Log source label passed to every PluginLogger call in this class.
        /// </summary>
        private static readonly string _source = nameof(CourseCache);

        public static readonly LiteDatabaseCollection<Guid, CourseCacheItem> CourseCache = 
            SevenRoomsPlugin.Db.CreateNewCollection<Guid, CourseCacheItem>(nameof(CourseCache));

        public static CourseCacheItem GetByOrderId(Guid orderId)
        {
            PluginLogger.GetInMethod(_source, nameof(GetByOrderId));

            // The flag returned by TryGetById is ignored; the out value is returned as it is.
            CourseCache.TryGetById(orderId, out var response);

            PluginLogger.OutFromMethod(_source, nameof(GetByOrderId));
            return response;
        }

        public static bool IsEmpty(Guid orderId)
        {
            PluginLogger.GetInMethod(_source, nameof(IsEmpty));
            CourseCache.TryGetById(orderId, out var courseCacheItem);
            PluginLogger.OutFromMethod(_source, nameof(IsEmpty));
            // True both when the order has no entry and when its entry holds a null course list;
            // an entry with an empty list counts as not empty.
            return courseCacheItem?.CourseSenders == null;
        }

        public static void AddOrUpdateCourse(Guid orderId, CourseSender item)
        {
            PluginLogger.GetInMethod(_source, nameof(AddOrUpdateCourse));
            CourseCache.TryGetById(orderId, out var courseSendersCacheItem);

            if (courseSendersCacheItem != null)
            {
                var courseSender = courseSendersCacheItem.CourseSenders.FirstOrDefault(x => x.Course == item.Course);

                // An entry for the same course stops the add, so a course is listed once.
                if (courseSender != null)
                {
                   PluginLogger.VerboseLogInfo(_source, $"CourseCacheItem'{item}' already exists in cache.");
                   PluginLogger.OutFromMethod(_source, nameof(AddOrUpdateCourse));
                   return;
                }

                // The list is read again from the full entity set rather than reused from the
                // entry found above; the new course is appended to it and the whole entry is
                // written back under the same order id.
                var courseSenders = CourseCache
                   .GetAllEntities()
                   .FirstOrDefault(c => c.OrderId == orderId)
                   .CourseSenders;
                courseSenders.Add(item);
                var updatedCacheItem = new CourseCacheItem { OrderId = orderId, CourseSenders = courseSenders };
                CourseCache.AddOrUpdate(orderId, updatedCacheItem);
                PluginLogger.OutFromMethod(_source, nameof(AddOrUpdateCourse));
                PluginLogger.VerboseLogInfo(_source, $"CourseCacheItem '{item}' update in cache.");
                return;
            }

            // First course for an order: a fresh entry with a one-item list is stored.
            var courseSenderCacheItem = new CourseCacheItem { OrderId = orderId, CourseSenders = new List<CourseSender> { item } };
            CourseCache.AddOrUpdate(orderId, courseSenderCacheItem);
            PluginLogger.OutFromMethod(_source, nameof(AddOrUpdateCourse));
            PluginLogger.VerboseLogInfo(_source, $"CourseCacheItem added to cache");
        }

        public static void Remove(Guid id)
        {
            PluginLogger.GetInMethod(_source, nameof(Remove));

            // A missing id returns early, so nothing is logged as removed.
            if (!CourseCache.Contains(id))
            {
                return;
            }

            CourseCache.Remove(id);
            PluginLogger.VerboseLogInfo(_source, $"Remove {id} course cache item from cache. ");
            PluginLogger.OutFromMethod(_source, nameof(Remove));
        }

        public static bool ContainsCourseByOrderId(Guid orderId, OrderItemCourse course)
        {
            PluginLogger.GetInMethod(_source, nameof(ContainsCourseByOrderId));

            if (!CourseCache.Contains(orderId))
            {
                PluginLogger.OutFromMethod(_source, nameof(ContainsCourseByOrderId));
                return false;
            }

            // A course matches by equality on OrderItemCourse, the same test AddOrUpdateCourse
            // uses to refuse duplicates.
            var courseSender = CourseCache.GetById(orderId).CourseSenders.FirstOrDefault(x => x.Course == course);

            PluginLogger.OutFromMethod(_source, nameof(ContainsCourseByOrderId));

            return courseSender != null;
        }
    }
}

// Stand-in for the POS front host's plug-in SDK (Resto.Front.Api), written from the plug-in's calls:
// the context the host hands to a plug-in and the services on it. The host behind them is
// StandIn/FrontHost.cs, an in-memory stand-in for the POS front program.
using System;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// Services of the host that loaded the plug-in; set by the host before it creates the plug-in.
    /// </summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }

        public static INotificationService Notifications { get; internal set; }

        public static ILog Log { get; internal set; }

        public static IIntegrationService Integration { get; internal set; }

        internal static Action ShutdownAction { get; set; }

        /// <summary>
        /// Asks the host to unload the plug-in; the host stops the plug-in's code at once.
        /// </summary>
        public static void Shutdown()
        {
            ShutdownAction();
        }
    }

    /// <summary>
    /// A plug-in class that the host creates and disposes.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);

        void Error(string message);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();

        string GetConfigsDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IReserve>> ReserveChanged { get; }

        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }

        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }

        IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill { get; }

        IObservable<(IOrder order, IUser user)> OrderBillCancelled { get; }

        IObservable<IUser> CafeSessionClosing { get; }
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// Names the licence module a plug-in needs. The stand-in host checks no licence.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.UI
{
    /// <summary>
    /// The screen a button was pressed on; the stand-in host has no screens.
    /// </summary>
    public interface IViewManager
    {
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OrderExtensions
    {
        /// <summary>
        /// The value stored under the key by AddOrderExternalData, or null.
        /// </summary>
        public static string TryGetOrderExternalDataByKey(this IOrder order, string key)
        {
            return ((StandIn.Order)order).ExternalData.TryGetValue(key, out var value) ? value : null;
        }
    }
}

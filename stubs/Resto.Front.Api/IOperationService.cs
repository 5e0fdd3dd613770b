// Stand-in for the POS front host's plug-in SDK (Resto.Front.Api), written from the plug-in's calls:
// the operations a plug-in asks of the host and the edit session that collects changes.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Persistence.Infrastructure;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IOperationService
    {
        void AddErrorMessage(string message, string source);

        void AddNotificationMessage(string message, string source);

        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IOperationService operationService)> callback);

        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback);

        ICredentials AuthenticateByPin(string pin);

        IUser GetUser(ICredentials credentials);

        IReadOnlyList<IUser> GetUsers();

        ITerminal GetHostTerminal();

        ITerminalsGroup GetHostTerminalsGroup();

        IReadOnlyList<IRestaurantSection> GetRestaurantSections();

        IRestaurantSection GetRestaurantSectionById(Guid id);

        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed);

        IOrder GetOrderById(Guid id);

        IOrder TryGetOrderById(Guid id);

        IReadOnlyList<IReserve> GetReserves();

        IReserve GetReserveById(Guid id);

        IReserve TryGetReserveById(Guid id);

        IReadOnlyList<IOrderType> GetOrderTypes();

        IReadOnlyList<IPaymentType> GetPaymentTypes();

        IClient TryGetClientByPhone(ICredentials credentials, string phone);

        IClient GetClientById(Guid id);

        IEditSession CreateEditSession();

        ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession);

        bool CheckCanEditOrder(ICredentials credentials, IOrder order);

        IReserve CreateBanquet(DateTime estimatedStartTime, IClient client, IEnumerable<ITable> tables, ICredentials credentials);

        void StartBanquet(IReserve banquet, IUser user, ICredentials credentials);

        void CancelReserve(ICredentials credentials, IReserve reserve, ReserveCancelReason cancelReason);

        void ChangeOrderOriginName(string originName, IOrder order, ICredentials credentials);

        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);

        void AddExternalPaymentItem(decimal sum, bool isProcessedExternally, object paymentAdditionalData, object paymentItemAdditionalData, IPaymentType paymentType, IOrder order, ICredentials credentials);

        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
    }

    /// <summary>
    /// What SubmitChanges made of the session's new entities.
    /// </summary>
    public interface ISubmittedEntities
    {
        IOrder Get(INewOrderStub newOrder);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>
    /// An order as an edit session names it: an existing order or one the session creates.
    /// </summary>
    public interface IOrderStub
    {
        Guid Id { get; }
    }

    public interface INewOrderStub : IOrderStub
    {
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>
    /// Collects changes; SubmitChanges applies them all and the session can then collect more.
    /// </summary>
    public interface IEditSession
    {
        bool HasChanges { get; }

        INewOrderStub CreateOrder(IEnumerable<ITable> tables, IOrderType orderType);

        void SetOrderType(IOrderType orderType, IOrderStub order);

        void ChangeEstimatedOrderGuestsCount(int count, IOrderStub order);

        void AddOrderGuest(string name, IOrderStub order);

        void ChangeOrderWaiter(IOrderStub order, IUser waiter);

        void ChangeOrderOriginName(string originName, IOrderStub order);

        void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order);

        void ChangeOrderTables(IOrderStub order, IEnumerable<ITable> tables);

        void BindReserveToOrder(IReserve reserve, IOrderStub order);

        void ChangeReserveEstimatedStartTime(DateTime estimatedStartTime, IReserve reserve);

        void ChangeReserveDuration(TimeSpan duration, IReserve reserve);

        void ChangeReserveComment(string comment, IReserve reserve);

        void ChangeReserveGuestsCount(int count, IReserve reserve);

        void ChangeReserveTables(IEnumerable<ITable> tables, IReserve reserve);

        void CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated);

        void ChangeClientSurname(string surname, IClient client);
    }
}

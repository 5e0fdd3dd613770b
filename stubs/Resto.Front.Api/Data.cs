// Stand-in for the POS front host's plug-in SDK (Resto.Front.Api), written from the plug-in's calls:
// the data the host shows a plug-in. Collections are copies taken when read.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Persistence.Infrastructure;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
        Guid Id { get; }

        string Name { get; }

        bool IsSessionOpen { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }

        string Name { get; }

        ITable DefaultTable { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }

        string Name { get; }

        ITerminalsGroup TerminalsGroup { get; }

        IReadOnlyList<ITable> Tables { get; }
    }

    public interface ITable
    {
        Guid Id { get; }

        int Number { get; }

        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Persistence.Infrastructure
{
    public class PhoneDto
    {
        public string PhoneValue { get; set; }

        public bool IsMain { get; set; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public enum ReserveStatus
    {
        New = 0,
        /// <summary>
        /// The same state as New: a banquet not started yet.
        /// </summary>
        NotStarted = New,
        Started = 1,
        Closed = 2,
    }

    public enum ReserveCancelReason
    {
        Other = 0,
    }

    public interface IClient
    {
        Guid Id { get; }

        string Name { get; }
    }

    public interface IReserve
    {
        Guid Id { get; }

        ReserveStatus Status { get; }

        ReserveCancelReason? CancelReason { get; }

        DateTime EstimatedStartTime { get; }

        TimeSpan Duration { get; }

        string Comment { get; }

        int GuestsCount { get; }

        IReadOnlyList<ITable> Tables { get; }

        IOrder Order { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentStatus
    {
        /// <summary>
        /// Not processed yet: the POS processes an order's payments when the order is closed.
        /// </summary>
        None = 0,
        Processed = 1,
    }

    public interface IPaymentType
    {

        string Name { get; }
    }

    public interface IPaymentItem
    {

        IPaymentType Type { get; }

        decimal Sum { get; }

        PaymentStatus Status { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New = 0,
        Bill = 1,
        Closed = 2,
        Deleted = 3,
    }

    public enum OrderServiceTypes
    {
        Common = 0,
        DeliveryByCourier = 1,
    }

    public enum OrderItemCourse
    {
        First = 1,
        Second = 2,
        Third = 3,
        Fourth = 4,
    }

    public interface IOrderType
    {

        OrderServiceTypes OrderServiceType { get; }

        bool IsActive { get; }

        bool IsDefaultForServiceType { get; }
    }

    public interface IOrder : IOrderStub
    {
        int Number { get; }

        OrderStatus Status { get; }

        DateTime OpenTime { get; }

        DateTime? CloseTime { get; }

        IReadOnlyList<ITable> Tables { get; }

        IUser Waiter { get; }

        IReadOnlyList<IOrderItem> Items { get; }

        IReadOnlyList<IOrderDonationItem> Donations { get; }

        IReadOnlyList<IPaymentItem> Payments { get; }

        decimal FullSum { get; }

        decimal ResultSum { get; }
    }

    public interface IProduct
    {
        string Name { get; }
    }

    public interface IProductSize
    {
        string Name { get; }
    }

    public interface IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }

        decimal Cost { get; }

        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }

        IProductSize Size { get; }

        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }

        decimal Amount { get; }

        decimal Cost { get; }

        decimal? TaxPercent { get; }
    }

    public interface IOrderServiceItem : IOrderItem
    {
        IProduct Service { get; }

        decimal Cost { get; }

        decimal? TaxPercent { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }

        IReadOnlyList<IOrderModifierItem> Modifiers { get; }

        decimal Cost { get; }

        decimal? TaxPercent { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }

        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }

        IProductSize Size { get; }

        decimal Amount { get; }
    }

    public interface IOrderDonationItem
    {
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public interface IKitchenOrder
    {

        Guid BaseOrderId { get; }

        IReadOnlyList<IKitchenOrderItem> Items { get; }
    }

    public interface IKitchenOrderItem
    {
        OrderItemCourse Course { get; }

        bool IsCookingStarted { get; }
    }
}

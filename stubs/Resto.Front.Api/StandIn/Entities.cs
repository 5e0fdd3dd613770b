// Stand-in for the POS front program: the entities its in-memory state is made of. They implement the
// SDK's data interfaces; lists are copied when the plug-in reads them.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Persistence.Infrastructure;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.StandIn
{
    public class Credentials : ICredentials
    {
        public User User { get; set; }
    }

    public class User : IUser
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Pin { get; set; }
        public bool IsSessionOpen { get; set; }
    }

    public class Terminal : ITerminal
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    public class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public ITable DefaultTable { get; set; }
    }

    public class Section : IRestaurantSection
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public ITerminalsGroup TerminalsGroup { get; set; }
        public List<Table> TableList { get; } = new List<Table>();
        public IReadOnlyList<ITable> Tables => TableList.ToList();
    }

    public class Table : ITable
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    public class Client : IClient
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public List<PhoneDto> Phones { get; set; } = new List<PhoneDto>();
    }

    public class OrderType : IOrderType
    {
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsDefaultForServiceType { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public string Name { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
        public bool IsExternal { get; set; }
    }

    public class NewOrderStub : INewOrderStub
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    public class Product : IProduct, IProductSize
    {
        public string Name { get; set; }
    }

    public class ModifierItem : IOrderModifierItem
    {
        public IProduct Product { get; set; }
        public decimal Cost { get; set; }
        public bool Deleted { get; set; }
    }

    public abstract class OrderItem : IOrderItem
    {
        public bool Deleted { get; set; }
        public OrderItemCourse Course { get; set; } = OrderItemCourse.First;
        public abstract decimal FullCost { get; }
    }

    public class ProductItem : OrderItem, IOrderProductItem
    {
        public IProduct Product { get; set; }
        public IProductSize Size { get; set; }
        public List<ModifierItem> Modifiers { get; set; } = new List<ModifierItem>();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers.ToList();
        public decimal Amount { get; set; } = 1;
        public decimal Cost { get; set; }
        public decimal? TaxPercent { get; set; }
        public override decimal FullCost => Cost + Modifiers.Where(m => !m.Deleted).Sum(m => m.Cost);
    }

    public class ServiceItem : OrderItem, IOrderServiceItem
    {
        public IProduct Service { get; set; }
        public decimal Cost { get; set; }
        public decimal? TaxPercent { get; set; }
        public override decimal FullCost => Cost;
    }

    public class CompoundComponent : IOrderCompoundItemComponent
    {
        public IProduct Product { get; set; }
        public List<ModifierItem> ModifierList { get; set; }
        public IReadOnlyList<IOrderModifierItem> Modifiers => ModifierList?.ToList();
        public decimal Cost { get; set; }
        public decimal? TaxPercent { get; set; }
    }

    public class CompoundItem : OrderItem, IOrderCompoundItem
    {
        public CompoundComponent Primary { get; set; }
        public IOrderCompoundItemComponent PrimaryComponent => Primary;
        public List<ModifierItem> Common { get; set; } = new List<ModifierItem>();
        public IReadOnlyList<IOrderModifierItem> CommonModifiers => Common.ToList();
        public IProductSize Size { get; set; }
        public decimal Amount { get; set; } = 1;
        public override decimal FullCost => Primary.Cost + Common.Where(m => !m.Deleted).Sum(m => m.Cost);
    }

    public class DonationItem : IOrderDonationItem
    {
        public decimal Sum { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? CloseTime { get; set; }
        public List<Table> TableList { get; set; } = new List<Table>();
        public IReadOnlyList<ITable> Tables => TableList.ToList();
        public IUser Waiter { get; set; }
        public IOrderType OrderType { get; set; }
        public int EstimatedGuestsCount { get; set; }
        public List<string> Guests { get; } = new List<string>();
        public string OriginName { get; set; }
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
        public List<OrderItem> ItemList { get; } = new List<OrderItem>();
        public IReadOnlyList<IOrderItem> Items => ItemList.ToList();
        public List<DonationItem> DonationList { get; } = new List<DonationItem>();
        public IReadOnlyList<IOrderDonationItem> Donations => DonationList.ToList();
        public List<PaymentItem> PaymentList { get; } = new List<PaymentItem>();
        public IReadOnlyList<IPaymentItem> Payments => PaymentList.ToList();
        public decimal FullSum => ItemList.Where(i => !i.Deleted).Sum(i => i.FullCost);
        /// <summary>
        /// ResultSum always equals FullSum in this stub, which has no discounts or surcharges; in
        /// the POS program ResultSum is the sum after them.
        /// </summary>
        public decimal ResultSum => FullSum;
        public Reserve Reserve { get; set; }
    }

    public class Reserve : IReserve
    {
        public Guid Id { get; } = Guid.NewGuid();
        public ReserveStatus Status { get; set; }
        public ReserveCancelReason? CancelReason { get; set; }
        public DateTime EstimatedStartTime { get; set; }
        public TimeSpan Duration { get; set; }
        public string Comment { get; set; }
        public int GuestsCount { get; set; }
        public IClient Client { get; set; }
        public List<Table> TableList { get; set; } = new List<Table>();
        public IReadOnlyList<ITable> Tables => TableList.ToList();
        public Order BoundOrder { get; set; }
        public IOrder Order => BoundOrder;
    }

    public class KitchenOrder : IKitchenOrder
    {
        public Guid BaseOrderId { get; set; }
        public List<KitchenOrderItem> ItemList { get; } = new List<KitchenOrderItem>();
        public IReadOnlyList<IKitchenOrderItem> Items => ItemList.ToList();
    }

    public class KitchenOrderItem : IKitchenOrderItem
    {
        public OrderItemCourse Course { get; set; }
        public bool IsCookingStarted { get; set; }
    }
}

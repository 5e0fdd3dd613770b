// Stand-in for the POS front program that loads the plug-in. Not the real host: an in-memory one that
// keeps sections, tables, users, clients, order and payment types, orders, banquets and kitchen orders,
// does on them what the SDK calls ask, raises the notifications a host raises, and offers plain methods
// for what a POS user does. It checks no licence. Messages and log lines are kept and printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Persistence.Infrastructure;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.StandIn
{
    public class FrontHost : IOperationService, INotificationService, ILog, IIntegrationService, IViewManager
    {
        private readonly object _lock = new object();
        private readonly string _dataDirectory;
        private readonly string _configsDirectory;
        private readonly Terminal _terminal = new Terminal();
        private readonly List<Credentials> _issuedCredentials = new List<Credentials>();
        private readonly Dictionary<string, Action<(IViewManager, IOperationService)>> _menuButtons = new Dictionary<string, Action<(IViewManager, IOperationService)>>();
        private readonly Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> _orderButtons = new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();
        private readonly Subject<EntityChangedEventArgs<IReserve>> _reserveChanged = new Subject<EntityChangedEventArgs<IReserve>>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<EntityChangedEventArgs<IKitchenOrder>> _kitchenOrderChanged = new Subject<EntityChangedEventArgs<IKitchenOrder>>();
        private readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> _beforeOrderBill = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();
        private readonly Subject<(IOrder, IUser)> _orderBillCancelled = new Subject<(IOrder, IUser)>();
        private readonly Subject<IUser> _cafeSessionClosing = new Subject<IUser>();
        private int _lastOrderNumber;

        private FrontHost(string dataDirectory, string configsDirectory)
        {
            _dataDirectory = dataDirectory;
            _configsDirectory = configsDirectory;
            TerminalsGroup = new TerminalsGroup { Name = "Main group" };
        }

        /// <summary>
        /// Puts a new host in place in PluginContext, as the POS program does before it creates a plug-in.
        /// </summary>
        public static FrontHost Start(string dataDirectory, string configsDirectory)
        {
            var host = new FrontHost(dataDirectory, configsDirectory);
            PluginContext.Operations = host;
            PluginContext.Notifications = host;
            PluginContext.Log = host;
            PluginContext.Integration = host;
            PluginContext.ShutdownAction = host.Shutdown;
            return host;
        }

        public TerminalsGroup TerminalsGroup { get; }
        public List<Section> Sections { get; } = new List<Section>();
        public List<User> Users { get; } = new List<User>();
        public List<Client> Clients { get; } = new List<Client>();
        public List<OrderType> OrderTypes { get; } = new List<OrderType>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<Order> Orders { get; } = new List<Order>();
        public List<Reserve> Reserves { get; } = new List<Reserve>();
        public List<KitchenOrder> KitchenOrders { get; } = new List<KitchenOrder>();
        public List<string> ErrorMessages { get; } = new List<string>();
        public List<string> NotificationMessages { get; } = new List<string>();
        public List<string> LogLines { get; } = new List<string>();
        public bool IsShutDown { get; private set; }
        public bool Quiet { get; set; }

        #region Host set-up

        /// <summary>
        /// A section of the host's terminal group with tables "Table N"; the first table becomes the group's default table.
        /// </summary>
        public Section AddSection(string name, params int[] tableNumbers)
        {
            var section = new Section { Name = name, TerminalsGroup = TerminalsGroup };
            section.TableList.AddRange(tableNumbers.Select(n => new Table { Number = n, Name = $"Table {n}" }));
            Sections.Add(section);
            TerminalsGroup.DefaultTable = TerminalsGroup.DefaultTable ?? section.TableList.FirstOrDefault();
            return section;
        }

        public User AddUser(string name, string pin, bool isSessionOpen = true)
        {
            var user = new User { Name = name, Pin = pin, IsSessionOpen = isSessionOpen };
            Users.Add(user);
            return user;
        }

        public PaymentType AddPaymentType(string name)
        {
            var paymentType = new PaymentType { Name = name };
            PaymentTypes.Add(paymentType);
            return paymentType;
        }

        public Table Table(int number) => Sections.SelectMany(s => s.TableList).First(t => t.Number == number);

        #endregion

        #region What a POS user does

        public Order OpenOrder(params int[] tableNumbers)
        {
            Order order;
            lock (_lock)
                order = CreateOrder(Guid.NewGuid(), tableNumbers.Select(Table));
            RaiseChanged(order);
            return order;
        }

        public ProductItem AddProduct(IOrder order, string name, decimal cost, decimal amount = 1, OrderItemCourse course = OrderItemCourse.First,
            decimal? taxPercent = null, string size = null, params (string name, decimal cost)[] modifiers)
        {
            var item = new ProductItem
            {
                Product = new Product { Name = name }, Cost = cost, Amount = amount, Course = course, TaxPercent = taxPercent,
                Size = size == null ? null : new Product { Name = size },
                Modifiers = modifiers.Select(m => new ModifierItem { Product = new Product { Name = m.name }, Cost = m.cost }).ToList(),
            };
            return AddItem(order, item);
        }

        public ServiceItem AddService(IOrder order, string name, decimal cost, decimal? taxPercent = null)
        {
            return AddItem(order, new ServiceItem { Service = new Product { Name = name }, Cost = cost, TaxPercent = taxPercent });
        }

        public CompoundItem AddCompound(IOrder order, string name, decimal cost, decimal? taxPercent = null, string size = null,
            (string name, decimal cost)[] componentModifiers = null, params (string name, decimal cost)[] commonModifiers)
        {
            var item = new CompoundItem
            {
                Primary = new CompoundComponent
                {
                    Product = new Product { Name = name }, Cost = cost, TaxPercent = taxPercent,
                    ModifierList = componentModifiers?.Select(m => new ModifierItem { Product = new Product { Name = m.name }, Cost = m.cost }).ToList(),
                },
                Size = size == null ? null : new Product { Name = size },
                Common = commonModifiers.Select(m => new ModifierItem { Product = new Product { Name = m.name }, Cost = m.cost }).ToList(),
            };
            return AddItem(order, item);
        }

        public void AddDonation(IOrder order, decimal sum)
        {
            var hostOrder = Find(order);
            lock (_lock)
            {
                EnsureEditable(hostOrder);
                hostOrder.DonationList.Add(new DonationItem { Sum = sum });
            }
            RaiseChanged(hostOrder);
        }

        /// <summary>
        /// Sends the order's items of the course to the kitchen and starts cooking them.
        /// </summary>
        public KitchenOrder StartCooking(IOrder order, OrderItemCourse course)
        {
            var hostOrder = Find(order);
            KitchenOrder kitchenOrder;
            lock (_lock)
            {
                kitchenOrder = KitchenOrders.FirstOrDefault(k => k.BaseOrderId == hostOrder.Id);
                if (kitchenOrder == null)
                {
                    kitchenOrder = new KitchenOrder { BaseOrderId = hostOrder.Id };
                    KitchenOrders.Add(kitchenOrder);
                }

                var items = hostOrder.ItemList.Where(i => !i.Deleted && i.Course == course).ToList();
                if (items.Count == 0)
                    throw new InvalidOperationException($"Order {hostOrder.Number} has no items of course {course}.");
                kitchenOrder.ItemList.AddRange(items.Select(i => new KitchenOrderItem { Course = course, IsCookingStarted = true }));
            }
            Print($"kitchen: order {hostOrder.Number} course {course} cooking started");
            _kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(kitchenOrder));
            return kitchenOrder;
        }

        public void PrintBill(IOrder order, User user)
        {
            var hostOrder = Find(order);
            lock (_lock)
            {
                EnsureEditable(hostOrder);
            }
            _beforeOrderBill.OnNext((hostOrder, user, this, this));
            hostOrder.Status = OrderStatus.Bill;
            Print($"bill printed for order {hostOrder.Number}");
            RaiseChanged(hostOrder);
        }

        public void CancelBill(IOrder order, User user)
        {
            var hostOrder = Find(order);
            if (hostOrder.Status != OrderStatus.Bill)
                throw new InvalidOperationException($"Order {hostOrder.Number} has no printed bill.");
            hostOrder.Status = OrderStatus.New;
            Print($"bill cancelled for order {hostOrder.Number}");
            RaiseChanged(hostOrder);
            _orderBillCancelled.OnNext((hostOrder, user));
        }

        /// <summary>
        /// Pays what the order still owes with the payment type, processes its payments and closes it;
        /// a banquet bound to the order closes with it.
        /// </summary>
        public void PayAndClose(IOrder order, string paymentTypeName)
        {
            var hostOrder = Find(order);
            lock (_lock)
            {
                EnsureEditable(hostOrder);
                var owed = hostOrder.ResultSum - hostOrder.PaymentList.Sum(p => p.Sum);
                if (owed > 0)
                    hostOrder.PaymentList.Add(new PaymentItem { Type = PaymentTypes.First(t => t.Name == paymentTypeName), Sum = owed });
                hostOrder.PaymentList.ForEach(p => p.Status = PaymentStatus.Processed);
                hostOrder.Status = OrderStatus.Closed;
                hostOrder.CloseTime = DateTime.Now;
                if (hostOrder.Reserve != null)
                    hostOrder.Reserve.Status = ReserveStatus.Closed;
            }
            Print($"order {hostOrder.Number} paid and closed");
            if (hostOrder.Reserve != null)
                RaiseChanged(hostOrder.Reserve);
            RaiseChanged(hostOrder);
        }

        public void DeleteOrder(IOrder order)
        {
            var hostOrder = Find(order);
            lock (_lock)
            {
                EnsureEditable(hostOrder);
                hostOrder.Status = OrderStatus.Deleted;
            }
            Print($"order {hostOrder.Number} deleted");
            RaiseChanged(hostOrder);
        }

        public void StartBanquet(IReserve banquet) => ChangeBanquetStatus(FindReserve(banquet), ReserveStatus.Started);

        /// <summary>
        /// Moves an order, or a banquet with its order, to other tables.
        /// </summary>
        public void MoveOrder(IOrder order, params int[] tableNumbers)
        {
            var hostOrder = Find(order);
            lock (_lock)
            {
                EnsureEditable(hostOrder);
                hostOrder.TableList = tableNumbers.Select(Table).ToList();
                if (hostOrder.Reserve != null)
                    hostOrder.Reserve.TableList = hostOrder.TableList.ToList();
            }
            Print($"order {hostOrder.Number} moved to tables {string.Join(",", tableNumbers)}");
            RaiseChanged(hostOrder);
            if (hostOrder.Reserve != null)
                RaiseChanged(hostOrder.Reserve);
        }

        public void CloseCafeSession(User user)
        {
            Print("cafe session closing");
            _cafeSessionClosing.OnNext(user);
        }

        public void PressPluginButton(string caption)
        {
            Print($"plug-ins menu: '{caption}' pressed");
            _menuButtons[caption]((this, this));
        }

        public void PressOrderButton(string caption, IOrder order)
        {
            Print($"order screen of order {order.Number}: '{caption}' pressed");
            _orderButtons[caption]((Find(order), this, this));
        }

        #endregion

        #region IOperationService

        public void AddErrorMessage(string message, string source)
        {
            lock (_lock)
                ErrorMessages.Add(message);
            Print($"ERROR MESSAGE [{source}]: {message}");
        }

        public void AddNotificationMessage(string message, string source)
        {
            lock (_lock)
                NotificationMessages.Add(message);
            Print($"NOTIFICATION [{source}]: {message}");
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IOperationService operationService)> callback)
        {
            _menuButtons.Add(caption, x => callback(x));
            return Disposable.Create(() => _menuButtons.Remove(caption));
        }

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback)
        {
            _orderButtons.Add(caption, x => callback(x));
            return Disposable.Create(() => _orderButtons.Remove(caption));
        }

        public IReadOnlyCollection<string> Buttons => _menuButtons.Keys.Concat(_orderButtons.Keys).ToList();

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = Users.FirstOrDefault(u => u.Pin == pin) ?? throw new UnauthorizedAccessException("Wrong PIN.");
            var credentials = new Credentials { User = user };
            lock (_lock)
                _issuedCredentials.Add(credentials);
            return credentials;
        }

        public IUser GetUser(ICredentials credentials) => Check(credentials).User;

        public IReadOnlyList<IUser> GetUsers() => Users.ToList();

        public ITerminal GetHostTerminal() => _terminal;

        public ITerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;

        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => Sections.ToList();

        public IRestaurantSection GetRestaurantSectionById(Guid id) =>
            Sections.FirstOrDefault(s => s.Id == id) ?? throw new KeyNotFoundException($"Section '{id}' not found.");

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed)
        {
            lock (_lock)
                return Orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeClosed || o.Status != OrderStatus.Closed)).ToList();
        }

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new KeyNotFoundException($"Order '{id}' not found.");

        public IOrder TryGetOrderById(Guid id)
        {
            lock (_lock)
                return Orders.FirstOrDefault(o => o.Id == id);
        }

        public IReadOnlyList<IReserve> GetReserves()
        {
            lock (_lock)
                return Reserves.ToList();
        }

        public IReserve GetReserveById(Guid id) => TryGetReserveById(id) ?? throw new KeyNotFoundException($"Reserve '{id}' not found.");

        public IReserve TryGetReserveById(Guid id)
        {
            lock (_lock)
                return Reserves.FirstOrDefault(r => r.Id == id);
        }

        public IReadOnlyList<IOrderType> GetOrderTypes() => OrderTypes.ToList();

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes.ToList();

        public IClient TryGetClientByPhone(ICredentials credentials, string phone)
        {
            Check(credentials);
            lock (_lock)
                return Clients.FirstOrDefault(c => c.Phones.Any(p => p.PhoneValue == phone));
        }

        public IClient GetClientById(Guid id)
        {
            lock (_lock)
                return Clients.FirstOrDefault(c => c.Id == id) ?? throw new KeyNotFoundException($"Client '{id}' not found.");
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            Check(credentials);
            var session = (EditSession)editSession;
            var changed = new List<object>();
            lock (_lock)
            {
                foreach (var change in session.TakeChanges())
                    changed.Add(change());
            }
            foreach (var entity in changed.Where(e => e != null).Distinct())
                RaiseChanged(entity);
            return session;
        }

        public bool CheckCanEditOrder(ICredentials credentials, IOrder order)
        {
            Check(credentials);
            var status = Find(order).Status;
            return status == OrderStatus.New || status == OrderStatus.Bill;
        }

        public IReserve CreateBanquet(DateTime estimatedStartTime, IClient client, IEnumerable<ITable> tables, ICredentials credentials)
        {
            Check(credentials);
            var reserve = new Reserve { EstimatedStartTime = estimatedStartTime, Client = client, TableList = ToHostTables(tables) };
            lock (_lock)
                Reserves.Add(reserve);
            Print($"banquet created at {estimatedStartTime:g} on tables {string.Join(",", reserve.TableList.Select(t => t.Number))}");
            RaiseChanged(reserve);
            return reserve;
        }

        public void StartBanquet(IReserve banquet, IUser user, ICredentials credentials)
        {
            Check(credentials);
            ChangeBanquetStatus(FindReserve(banquet), ReserveStatus.Started);
        }

        public void CancelReserve(ICredentials credentials, IReserve reserve, ReserveCancelReason cancelReason)
        {
            Check(credentials);
            var hostReserve = FindReserve(reserve);
            hostReserve.CancelReason = cancelReason;
            ChangeBanquetStatus(hostReserve, ReserveStatus.Closed);
        }

        public void ChangeOrderOriginName(string originName, IOrder order, ICredentials credentials)
        {
            Check(credentials);
            var hostOrder = Find(order);
            hostOrder.OriginName = originName;
            RaiseChanged(hostOrder);
        }

        /// <summary>
        /// The isPublic argument is ignored, so every value is stored in ExternalData the same way,
        /// whereas in the SDK that flag marks the data as public or private.
        /// </summary>
        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
        {
            Check(credentials);
            var hostOrder = Find(order);
            lock (_lock)
                hostOrder.ExternalData[key] = value;
            RaiseChanged(hostOrder);
        }

        /// <summary>
        /// isProcessedExternally and both additional-data objects are ignored, so an externally
        /// processed payment is stored like any other external item and is only marked Processed
        /// when PayAndClose marks every payment, whereas in the SDK that flag tells whether the
        /// payment was already processed outside the POS.
        /// </summary>
        public void AddExternalPaymentItem(decimal sum, bool isProcessedExternally, object paymentAdditionalData, object paymentItemAdditionalData,
            IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            Check(credentials);
            var hostOrder = Find(order);
            lock (_lock)
            {
                EnsureEditable(hostOrder);
                hostOrder.PaymentList.Add(new PaymentItem { Type = paymentType, Sum = sum, IsExternal = true });
            }
            Print($"external payment {sum} ({paymentType.Name}) added to order {hostOrder.Number}");
            RaiseChanged(hostOrder);
        }

        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            Check(credentials);
            var hostOrder = Find(order);
            lock (_lock)
            {
                EnsureEditable(hostOrder);
                if (hostOrder.PaymentList.RemoveAll(p => p == paymentItem && p.IsExternal) == 0)
                    throw new KeyNotFoundException($"External payment not found in order {hostOrder.Number}.");
            }
            RaiseChanged(hostOrder);
        }

        #endregion

        #region INotificationService, ILog, IIntegrationService

        public IObservable<EntityChangedEventArgs<IReserve>> ReserveChanged => _reserveChanged;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => _kitchenOrderChanged;
        public IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill => _beforeOrderBill;
        public IObservable<(IOrder order, IUser user)> OrderBillCancelled => _orderBillCancelled;
        public IObservable<IUser> CafeSessionClosing => _cafeSessionClosing;

        public void Info(string message) => AddLogLine("INFO " + message);

        public void Error(string message) => AddLogLine("ERROR " + message);

        public string GetDataStorageDirectoryPath() => _dataDirectory;

        public string GetConfigsDirectoryPath() => _configsDirectory;

        #endregion

        internal Order Find(IOrderStub order)
        {
            lock (_lock)
                return Orders.FirstOrDefault(o => o.Id == order.Id) ?? throw new KeyNotFoundException($"Order '{order.Id}' not found.");
        }

        internal Reserve FindReserve(IReserve reserve)
        {
            lock (_lock)
                return Reserves.FirstOrDefault(r => r.Id == reserve.Id) ?? throw new KeyNotFoundException($"Reserve '{reserve.Id}' not found.");
        }

        internal List<Table> ToHostTables(IEnumerable<ITable> tables)
        {
            var all = Sections.SelectMany(s => s.TableList).ToList();
            return tables.Select(t => all.FirstOrDefault(h => h.Id == t?.Id) ?? throw new KeyNotFoundException($"Table '{t?.Name}' not found.")).ToList();
        }

        internal Order CreateOrder(Guid id, IEnumerable<ITable> tables)
        {
            var order = new Order { Id = id, Number = ++_lastOrderNumber, TableList = ToHostTables(tables) };
            Orders.Add(order);
            Print($"order {order.Number} created on tables {string.Join(",", order.TableList.Select(t => t.Number))}");
            return order;
        }

        internal static void EnsureEditable(Order order)
        {
            if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                throw new InvalidOperationException($"Order {order.Number} is {order.Status} and can't be changed.");
        }

        private Credentials Check(ICredentials credentials)
        {
            lock (_lock)
            {
                if (credentials is Credentials issued && _issuedCredentials.Contains(issued))
                    return issued;
            }
            throw new UnauthorizedAccessException("The operation needs the credentials of a user of this host.");
        }

        private T AddItem<T>(IOrder order, T item) where T : OrderItem
        {
            var hostOrder = Find(order);
            lock (_lock)
            {
                EnsureEditable(hostOrder);
                hostOrder.ItemList.Add(item);
            }
            RaiseChanged(hostOrder);
            return item;
        }

        private void ChangeBanquetStatus(Reserve reserve, ReserveStatus status)
        {
            reserve.Status = status;
            Print($"banquet {reserve.Id} is {status}");
            RaiseChanged(reserve);
        }

        private void RaiseChanged(object entity)
        {
            if (entity is Order order)
                _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
            else if (entity is Reserve reserve)
                _reserveChanged.OnNext(new EntityChangedEventArgs<IReserve>(reserve));
        }

        private void Shutdown()
        {
            IsShutDown = true;
            Print("the plug-in asked to be shut down");
            throw new OperationCanceledException("The host shut the plug-in down.");
        }

        private void AddLogLine(string line)
        {
            lock (_lock)
                LogLines.Add(line);
            Print("log: " + line);
        }

        private void Print(string line)
        {
            if (!Quiet)
                Console.WriteLine("[host] " + line);
        }
    }
}

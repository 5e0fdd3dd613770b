// Stand-in for the POS front program: its edit session. Each call is kept as a change and applied, in
// order, by SubmitChanges; the session can then collect and submit more.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Persistence.Infrastructure;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.StandIn
{
    internal class EditSession : IEditSession, ISubmittedEntities
    {
        private readonly FrontHost _host;
        private readonly List<Func<object>> _changes = new List<Func<object>>();

        public EditSession(FrontHost host)
        {
            _host = host;
        }

        public bool HasChanges => _changes.Count > 0;

        public IOrder Get(INewOrderStub newOrder) => _host.Find(newOrder);

        internal List<Func<object>> TakeChanges()
        {
            var changes = _changes.ToList();
            _changes.Clear();
            return changes;
        }

        public INewOrderStub CreateOrder(IEnumerable<ITable> tables, IOrderType orderType)
        {
            var stub = new NewOrderStub();
            var tableList = tables.ToList();
            _changes.Add(() => _host.CreateOrder(stub.Id, tableList));
            if (orderType != null)
                SetOrderType(orderType, stub);
            return stub;
        }

        public void SetOrderType(IOrderType orderType, IOrderStub order) => ChangeOrder(order, o => o.OrderType = orderType);

        public void ChangeEstimatedOrderGuestsCount(int count, IOrderStub order) => ChangeOrder(order, o => o.EstimatedGuestsCount = count);

        public void AddOrderGuest(string name, IOrderStub order) => ChangeOrder(order, o => o.Guests.Add(name));

        public void ChangeOrderWaiter(IOrderStub order, IUser waiter) => ChangeOrder(order, o => o.Waiter = waiter);

        public void ChangeOrderOriginName(string originName, IOrderStub order) => ChangeOrder(order, o => o.OriginName = originName);

        /// <summary>
        /// The isPublic flag is dropped in this stub, and the value overwrites any earlier one
        /// under the same key, while the POS program also keeps whether the entry is public.
        /// </summary>
        public void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order) => ChangeOrder(order, o => o.ExternalData[key] = value);

        public void ChangeOrderTables(IOrderStub order, IEnumerable<ITable> tables)
        {
            var tableList = tables.ToList();
            ChangeOrder(order, o => o.TableList = _host.ToHostTables(tableList));
        }

        public void BindReserveToOrder(IReserve reserve, IOrderStub order)
        {
            _changes.Add(() =>
            {
                var hostOrder = _host.Find(order);
                var hostReserve = _host.FindReserve(reserve);
                hostReserve.BoundOrder = hostOrder;
                hostOrder.Reserve = hostReserve;
                return hostReserve;
            });
        }

        public void ChangeReserveEstimatedStartTime(DateTime estimatedStartTime, IReserve reserve) => ChangeReserve(reserve, r => r.EstimatedStartTime = estimatedStartTime);

        public void ChangeReserveDuration(TimeSpan duration, IReserve reserve) => ChangeReserve(reserve, r => r.Duration = duration);

        public void ChangeReserveComment(string comment, IReserve reserve) => ChangeReserve(reserve, r => r.Comment = comment);

        public void ChangeReserveGuestsCount(int count, IReserve reserve) => ChangeReserve(reserve, r => r.GuestsCount = count);

        public void ChangeReserveTables(IEnumerable<ITable> tables, IReserve reserve)
        {
            var tableList = tables.ToList();
            ChangeReserve(reserve, r => r.TableList = _host.ToHostTables(tableList));
        }

        public void CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated)
        {
            // This stub stores only the id, the name and a copy of the phone list; cardNumber and
            // dateCreated are ignored, while the POS program keeps them with the new client.
            _changes.Add(() =>
            {
                _host.Clients.Add(new Client { Id = id, Name = name, Phones = phones.ToList() });
                return null;
            });
        }

        public void ChangeClientSurname(string surname, IClient client)
        {
            _changes.Add(() =>
            {
                ((Client)_host.GetClientById(client.Id)).Surname = surname;
                return null;
            });
        }

        private void ChangeOrder(IOrderStub order, Action<Order> change)
        {
            _changes.Add(() =>
            {
                var hostOrder = _host.Find(order);
                FrontHost.EnsureEditable(hostOrder);
                change(hostOrder);
                return hostOrder;
            });
        }

        private void ChangeReserve(IReserve reserve, Action<Reserve> change)
        {
            _changes.Add(() =>
            {
                var hostReserve = _host.FindReserve(reserve);
                change(hostReserve);
                return hostReserve;
            });
        }
    }
}

/*
 * Mirrors reserves from the booking site into the front API, either as banquets (a reserve with a
 * bound order) or as plain orders, and keeps banquets in step with later site data. Both creation
 * paths resolve tables through GetIikoTables, ProcessTables and GetIikoSection, then find or
 * create a client by phone. They build and submit an edit session and tag the order with the site
 * reserve id under the SiteReserveId external-data key, which GetBanquetFromIiko reads back. They
 * also record the pair in the plugin's reserve map. UpdateBanquet recomputes start, duration,
 * comment, guests and optionally tables, then reconciles the prepayment. Static state is shared by
 * all calls: _tables keeps the latest table set per banquet, and _cacheTables remembers missing
 * table numbers across all reserves. The section used for table lookup is resolved when the class
 * is first used, and that fails if no section belongs to the host terminals group.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Persistence.Infrastructure;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using LormeDor.Front.SevenRooms.Api;
using LormeDor.Front.SevenRooms.Api.Models;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Data.Organization;
using LormeDor.Front.SevenRooms.Cache;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Extensions;
using LormeDor.Front.SevenRooms.Exceptions;
using LormeDor.Front.SevenRooms.Helpers;
using Get.Common.Cache;
using Newtonsoft.Json;

namespace LormeDor.Front.SevenRooms.Services
{
    /// <summary>
    /// Banquet service.
    /// </summary>
    public static class BanquetService
    {
        /// <summary>
        /// Source name.
        /// </summary>
        private static readonly string _source = "BanquetService";

        /// <summary>
        /// External data key.
        /// </summary>
        private static readonly string _externalDataKey = "SiteReserveId";

        /// <summary>
        /// Cache of orders created for reserves.
        /// </summary>
        public static LiteDatabaseCollection<Guid, string> TableOrderCache =
            SevenRoomsPlugin.Db.CreateNewCollection<Guid, string>("TableOrderCache");

        /// <summary>
        /// Banquets with table changes.
        /// </summary>
        private static readonly Dictionary<Guid, List<ITable>> _tables = new Dictionary<Guid, List<ITable>>();

        /// <summary>
        /// Table list.
        /// </summary>
        private static readonly List<string> _cacheTables = new List<string>();

        /// <summary>
        /// The caching svc to track not exist orders
        /// </summary>
        public static LiteDatabaseCollection<Guid, string> NotTrackingOrderCache =
            SevenRoomsPlugin.Db.CreateNewCollection<Guid, string>("NotTrakingOrderCache");
        /// <summary>
        /// Terminals group.
        /// </summary>
        private static readonly ITerminalsGroup _terminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();

        /// <summary>
        /// Restaurant section.
        /// </summary>
        private static readonly IRestaurantSection _currentRestaurantSection =
            PluginContext.Operations.GetRestaurantSectionById(PluginContext.Operations.GetRestaurantSections()
                .First(x => x.TerminalsGroup.Id == _terminalsGroup.Id).Id);

        /// <summary>
        /// Returns Banquets Dictionary where key - SevenRooms reserve Id and value - iiko order Id.
        /// </summary>
        public static Dictionary<string, Guid> GetBanquetFromIiko()
        {
            // Orders come from two sources: orders of reserves that are not closed and have an
            // order, and orders from GetOrders. An order present in both appears twice in the
            // sequence.
            var orders = PluginContext.Operations.GetReserves()
                .Where(x => x.Status != ReserveStatus.Closed && x.Order != null)
                .Select(x => x.Order)
                .ToList()
                .Concat(
                    PluginContext.Operations
                        .GetOrders(false, false)
                        .Where(s => s.Status != OrderStatus.Closed || !(s.Status == OrderStatus.Deleted))
                        .ToList());
            var dictionary = new Dictionary<string, Guid>();
            foreach (var order in orders)
            {
                // Only orders carrying the external-data tag written by CreateOrder or
                // AddSiteReserveInfoToOrder count; untagged orders are skipped.
                var reserveId = order.TryGetOrderExternalDataByKey(_externalDataKey);
                if (string.IsNullOrEmpty(reserveId)) continue;
                // When two orders carry the same site reserve id, the first one met wins, so
                // reserve orders take precedence over orders from GetOrders.
                if (dictionary.ContainsKey(reserveId)) continue;
                dictionary.Add(reserveId, order.Id);
            }

            // The logged count is of all orders scanned, including untagged and duplicate ones,
            // not of the entries in the dictionary.
            PluginLogger.LogInfo(_source, $"Count reserves: {orders.Count()}");

            return dictionary;
        }

        /// <summary>
        /// Creates order and returns iiko object.
        /// </summary>
        public static IOrder CreateOrder(ReserveFromSite reserveFromSite, ICredentials credentials)
        {
            try
            {
                PluginLogger.LogInfo(_source, "Creating order...");
                
                var editSession = PluginContext.Operations.CreateEditSession();
                // Tables are resolved before anything is created, so an unknown section or table
                // throws before a client or order exists.
                var tables = GetIikoTables(reserveFromSite);

                // When a new client is needed, this call already submits the same session, so the
                // order changes below go out in a second submit.
                GetOrCreateClient(reserveFromSite, editSession, credentials);

                var newOrderStub = editSession.CreateOrder(tables, null);
                // Takes the first active order type that is default for courier delivery; with
                // none found, the order keeps the type the API assigns.
                var type = PluginContext.Operations.GetOrderTypes()
                    .FirstOrDefault(t => t.OrderServiceType == OrderServiceTypes.DeliveryByCourier && t.IsActive && t.IsDefaultForServiceType);

                //MaxGuests may be set to null, and then the iiko API throw an exception
                reserveFromSite.FirstName = string.IsNullOrEmpty(reserveFromSite.FirstName) ? "Guest" : reserveFromSite.FirstName;
                // The defaults are applied after the client lookup, so a new client is named from
                // BookedBy when FirstName is blank, while the order guest becomes "Guest" plus the
                // last name. A null or zero guest count becomes 2.
                reserveFromSite.MaxGuests = reserveFromSite.MaxGuests == null || reserveFromSite.MaxGuests == 0 ? 2 : reserveFromSite.MaxGuests;

                editSession.ChangeEstimatedOrderGuestsCount((int)reserveFromSite.MaxGuests, newOrderStub);
                if (type != null)
                    editSession.SetOrderType(type, newOrderStub);
                editSession.AddOrderGuest($"{reserveFromSite.FirstName} {reserveFromSite.LastName}", newOrderStub);

                if (MatchUserFromReserve(reserveFromSite, out var user))
                {
                    editSession.ChangeOrderWaiter(newOrderStub, user);
                }
                editSession.ChangeOrderOriginName(reserveFromSite.ReferenceCode, newOrderStub);
                // This tag is what GetBanquetFromIiko uses to map the site reserve back to this
                // order.
                editSession.AddOrderExternalData(_externalDataKey, reserveFromSite.Id, false, newOrderStub);

                // Get resolves the stub created in this session to the order as it exists after
                // submission.
                var order = PluginContext.Operations.SubmitChanges(credentials, editSession).Get(newOrderStub);
                // For plain orders, the map and TableOrderCache hold the order id; CreateBanquet
                // stores the reserve id instead.
                SevenRoomsPlugin.ReservesFromSevenRooms.Add(reserveFromSite.Id, order.Id);
                TableOrderCache.AddOrUpdate(order.Id, reserveFromSite.Id);

                PluginLogger.LogInfo(_source, $"Order '{order.Id}' with number {order.Number} and id {order.Id} created.");

                // Prepayment is applied after the order exists, because it works on the submitted
                // order through separate API calls.
                ProcessPrepayInOrder(reserveFromSite, order.Id, credentials);
                return order;
            }
            finally
            {
                // The 30 ms pause runs whether the method returns or throws.
                Thread.Sleep(30);
            }
        }

        /// <summary>
        /// Updates the basket on site.
        /// </summary>
        private static void UpdateBasketOnSite(IOrder order)
        {
            var basket = SiteReserveHelper.GetBasket(order);
            // A null basket means nothing is sent to the site.
            if (basket == null) return;

            PluginLogger.VerboseLogInfo(_source, $"Updating basket on site for {order.Id} order...");
            ApiClient.Current.UpdateBasket(basket);
        }

        /// <summary>
        /// Determines whether any user with an open session matches the waiter named in the reserve.
        /// </summary>
        private static bool MatchUserFromReserve(ReserveFromSite reserveFromSite, out IUser user)
        {
            // Matching is by name, case-insensitive, and only among users with an open session now.
            var isUserFromReserveExist = PluginContext.Operations.GetUsers().Where(u => u.IsSessionOpen)
                .Any(u => u.Name.Equals(reserveFromSite.ServedBy, StringComparison.OrdinalIgnoreCase));
            // The users are queried a second time to pick the first open-session user whose name
            // matches. A null ServedBy never matches, so user is null and false is returned.
            if (isUserFromReserveExist)
            {
                user = PluginContext.Operations.GetUsers()
                    .Where(u => u.IsSessionOpen)
                    .FirstOrDefault(u =>
                        u.Name.Equals(reserveFromSite.ServedBy, StringComparison.OrdinalIgnoreCase));
                PluginLogger.LogInfo(_source, $"Match user from reserve {reserveFromSite.Id}, user from iiko name: {user.Name}, id {user.Id}");
            }
            else
            {
                PluginLogger.LogInfo(_source, $"Can't find user from reserve {reserveFromSite.Id} in iiko!");
                user = null;
            }
            return isUserFromReserveExist;
        }

        /// <summary>
        /// Creates banquet.
        /// </summary>
        public static IReserve CreateBanquet(ReserveFromSite reserveFromSite, ICredentials credentials)
        {
            try
            {
                PluginLogger.LogInfo(_source, $"Creating banquet... {JsonConvert.SerializeObject(reserveFromSite)}");

                // The start is the reserve date plus the arrival time of day, or 15:00 when no
                // arrival time is given. For example, a date of the 10th with a 19:30 arrival
                // gives 19:30 on the 10th.
                var estimatedStartTime = reserveFromSite.Date + (reserveFromSite.ArrivalTime?.TimeOfDay ?? TimeSpan.FromHours(15));
                // Duration is taken in minutes, because it is later passed to
                // TimeSpan.FromMinutes; a missing duration gives 2.
                var duration = reserveFromSite.Duration ?? 2;
                // A start already in the past is moved to three minutes from now, and the duration
                // is raised to at least 15.
                CorrectionDate(ref duration, ref estimatedStartTime);

                var editSession = PluginContext.Operations.CreateEditSession();
                var tables = GetIikoTables(reserveFromSite);
                // As in CreateOrder, a new client is submitted here on the same session before the
                // banquet exists.
                var guest = GetOrCreateClient(reserveFromSite, editSession, credentials);
                // The banquet is created directly through the API, not through the session, so the
                // session changes below can refer to it before the submit.
                var banquet = PluginContext.Operations.CreateBanquet(estimatedStartTime, guest, tables, credentials);
                editSession.ChangeReserveDuration(TimeSpan.FromMinutes(duration), banquet);
                if (!string.IsNullOrWhiteSpace(reserveFromSite.Notes))
                {
                    // Comments longer than 250 characters are cut to their first 250.
                    editSession.ChangeReserveComment(reserveFromSite.Notes.Length > 250 ?
                        reserveFromSite.Notes.Substring(0, 250) : reserveFromSite.Notes, banquet);
                }

                //MaxGuests may be set to null, and then the iiko API throw an exception
                reserveFromSite.FirstName = string.IsNullOrEmpty(reserveFromSite.FirstName) ? "Guest" : reserveFromSite.FirstName;
                reserveFromSite.MaxGuests = reserveFromSite.MaxGuests == null || reserveFromSite.MaxGuests == 0 ? 2 : reserveFromSite.MaxGuests;

                editSession.ChangeReserveGuestsCount((int)reserveFromSite.MaxGuests, banquet);

                // The order is built on the banquet's own tables and bound to it in the same
                // session, so both are submitted together.
                var newOrder = editSession.CreateOrder(banquet.Tables, null);
                var type = PluginContext.Operations.GetOrderTypes()
                    .FirstOrDefault(t => t.OrderServiceType == OrderServiceTypes.DeliveryByCourier && t.IsActive && t.IsDefaultForServiceType);
                editSession.BindReserveToOrder(banquet, newOrder);
                if (type != null)
                    editSession.SetOrderType(type, newOrder);
                editSession.AddOrderGuest($"{reserveFromSite.FirstName} {reserveFromSite.LastName}", newOrder);
                editSession.ChangeEstimatedOrderGuestsCount((int)reserveFromSite.MaxGuests, newOrder);
                PluginContext.Operations.SubmitChanges(credentials, editSession);

                // The reserve is read again after the submit so that its Order is populated for
                // tagging and logging.
                var reserve = PluginContext.Operations.GetReserveById(banquet.Id);
                // The origin name and external-data tag are written through separate API calls
                // after the submit, not in the session.
                AddSiteReserveInfoToOrder(reserveFromSite, reserve, credentials);
                SevenRoomsPlugin.ReservesFromSevenRooms.Add(reserveFromSite.Id, banquet.Id);

                PluginLogger.LogInfo(_source, $"Banquet '{reserve.Id}' with order number {reserve.Order.Number} and id {reserve.Order.Id} created.");
                return reserve;
            }
            finally
            {
                Thread.Sleep(30);
            }
        }

        /// <summary>
        /// Starts banquet.
        /// </summary>
        public static void StartBanquet(IReserve banquet, ICredentials credentials)
        {
            // The banquet is started on behalf of the user tied to the given credentials;
            // banquet.Order must be set for the log lookup below.
            PluginContext.Operations.StartBanquet(banquet, PluginContext.Operations.GetUser(credentials), credentials);
            var order = PluginContext.Operations.GetOrderById(banquet.Order.Id);
            PluginLogger.LogInfo(_source, $"Banquet '{order.Id}' started.");
        }

        /// <summary>
        /// Updates banquet.
        /// </summary>
        public static void UpdateBanquet(ReserveFromSite reserveFromSR, IReserve banquet, ICredentials credentials)
        {
            try
            {
                PluginLogger.LogInfo(_source, $"Banquet '{banquet.Id}' updating...");

                // For a closed banquet, the finally block still pauses, but the "done" log below
                // is skipped.
                if (banquet.Status == ReserveStatus.Closed)
                {
                    PluginLogger.LogInfo(_source, "Banquet was closed. Nothing to update.");
                    return;
                }
                // Tables are resolved first, so a missing section or table aborts the whole update
                // through the catch below.
                var tables = GetIikoTables(reserveFromSR);
                var estimatedStartTime = reserveFromSR.Date + (reserveFromSR.ArrivalTime?.TimeOfDay ?? TimeSpan.FromHours(15));
                var duration = reserveFromSR.Duration ?? 2;
                var editSession = PluginContext.Operations.CreateEditSession();

                CorrectionDate(ref duration, ref estimatedStartTime);
                // Because a past start is moved to three minutes from now, such a reserve gets a
                // new start time written on each update.
                if (estimatedStartTime != banquet.EstimatedStartTime)
                {
                    editSession.ChangeReserveEstimatedStartTime(estimatedStartTime, banquet);
                }

                // The duration adjusted by CorrectionDate is compared and written, as on creation.
                if (TimeSpan.FromMinutes(duration) != banquet.Duration)
                {
                    editSession.ChangeReserveDuration(TimeSpan.FromMinutes(duration), banquet);
                }

                // A null note clears the comment to an empty string. A note longer than 250
                // characters never equals the truncated comment, so it is rewritten on each
                // update.
                if (reserveFromSR.Notes != banquet.Comment)
                {
                    var comment = reserveFromSR.Notes == null ? string.Empty : reserveFromSR.Notes.Length > 250 ? reserveFromSR.Notes.Substring(0, 250) : reserveFromSR.Notes;
                    editSession.ChangeReserveComment(comment, banquet);
                }

                // Null or zero guest counts from the site leave the banquet unchanged. Otherwise,
                // the reserve and its order get the same count.
                if (reserveFromSR.MaxGuests.HasValue && reserveFromSR.MaxGuests != 0 && reserveFromSR.MaxGuests != banquet.GuestsCount)
                {
                    editSession.ChangeReserveGuestsCount((int)reserveFromSR.MaxGuests, banquet);
                    var order = PluginContext.Operations.GetOrderById(banquet.Order.Id);
                    if (order != null)
                        editSession.ChangeEstimatedOrderGuestsCount((int)reserveFromSR.MaxGuests, order);
                }

                // Table changes from the site are applied only when the ChangeTablesOnTheSite
                // setting is on.
                if (PluginSettings.Current.ChangeTablesOnTheSite)
                {
                    CheckMatchTables(banquet, tables, editSession);
                }

                // The session is submitted only when at least one change was queued.
                if (editSession.HasChanges)
                {
                    PluginContext.Operations.SubmitChanges(credentials, editSession);
                }

                // Prepayment runs after the submit, against a freshly read reserve and order.
                ProcessPrepay(reserveFromSR, banquet.Id, credentials);
            }
            catch (Exception exp)
            {
                // Any failure, including table lookup errors, is passed on as a UserException that
                // keeps only the original message.
                var ex = new UserException(exp.Message);
                ExceptionHandler.Handle(ex);
            }
            finally
            {
                Thread.Sleep(30);
            }
            
            PluginLogger.LogInfo(_source, "Banquet update done.");
        }

        /// <summary>
        /// Checks tables.
        /// </summary>
        private static void CheckMatchTables(IReserve banquet, List<ITable> tables, IEditSession editSession)
        {
            // Nothing is queued when the banquet already has the same table ids.
            if (TablesNotChanged(banquet.Tables, tables)) return;

            // The latest requested tables for this banquet are kept in the shared static
            // dictionary, keyed by banquet id.
            _tables[banquet.Id] = tables;
            editSession.ChangeReserveTables(tables, banquet);

            var order = PluginContext.Operations.GetOrderById(banquet.Order.Id);
            if (order == null) return;
            // The order's tables are changed in the same session as the reserve's, so both move
            // together on submit.
            editSession.ChangeOrderTables(order, tables);
        }

        /// <summary>
        /// Gets or creates client.
        /// </summary>
        public static IClient GetOrCreateClient(ReserveFromSite reserveFromSite, IEditSession editSession, ICredentials credentials)
        {
            var operations = PluginContext.Operations;

            // An existing client with the reserve's phone number is reused as is; no name or
            // surname is updated.
            var clientExist = operations.TryGetClientByPhone(credentials, reserveFromSite.PhoneNumber);
            if (clientExist != null) return clientExist;

            // The name is the first name plus the last name when both are set. For example, "Ann"
            // and "Lee" give "Ann Lee", and "Ann" with a blank last name gives "Ann". A blank
            // first name falls back to BookedBy.
            var name = !string.IsNullOrWhiteSpace(reserveFromSite.FirstName)
                ? reserveFromSite.FirstName + (string.IsNullOrWhiteSpace(reserveFromSite.LastName)
                      ? string.Empty
                      : $" {reserveFromSite.LastName}")
                : reserveFromSite.BookedBy;

            List<PhoneDto> phonesToAdd = new List<PhoneDto>();

            bool passedPhoneNumber = !string.IsNullOrWhiteSpace(reserveFromSite.PhoneNumber);
            // Without a phone on the reserve, the default phone number from the plugin settings is
            // used as the main phone.
            var phoneNumber = passedPhoneNumber ? reserveFromSite.PhoneNumber : PluginSettings.Current.PhoneNumber;
            phonesToAdd.Add(new PhoneDto { PhoneValue = phoneNumber, IsMain = true });
            if (passedPhoneNumber == false)
            {
                
                PluginLogger.LogInfo("Banquet Service", "The phone number is not listed in the reserve, then was created one for the default phone number");
            }

            var clientId = Guid.NewGuid();
            editSession.CreateClient(clientId, 
                name, 
                phonesToAdd, 
                null,
                DateTime.Now);

            // Submitting here commits the caller's whole session, including any changes the caller
            // queued before this call.
            operations.SubmitChanges(credentials, editSession);

            var client = operations.GetClientById(clientId);

            if (!string.IsNullOrWhiteSpace(reserveFromSite.LastName))
            {
                // The surname change is queued on the caller's session and reaches the front only
                // when the caller submits that session again.
                editSession.ChangeClientSurname(reserveFromSite.LastName, client);
            }

            return client;
        }

        /// <summary>
        /// Determines whether is table changed in iiko.
        /// </summary>
        public static bool IsTableChangedInIiko(IReserve banquet, out List<string> newTableNumbers)
        {
            PluginLogger.GetInMethod(_source, "IsTableChangedInIiko");
            newTableNumbers = new List<string>();
            // With table sync disabled, no change is reported and newTableNumbers stays empty.
            if (PluginSettings.Current.ChangeTablesOnTheSite == false)
            {
                return false;
            }
            // Table numbers are compared as strings, matching the string table numbers on the site
            // reserve.
            var orderTablesNumber = banquet.Order.Tables.Select(x => x.Number.ToString()).ToList();
            var reserveCacheItem = SiteReserveCache.GetByBanquetId(banquet.Id);
            // A banquet with no entry in SiteReserveCache is treated as unchanged, without calling
            // the site.
            if (reserveCacheItem == null) return false;
            var siteReserveId = reserveCacheItem.SiteReserveId;
            var siteReserve = ApiClient.Current.GetReserve(siteReserveId);
            // Only one direction is checked: any order table missing from the site reserve counts
            // as a change. For example, order tables 5 and 7 against site ["5"] return true with
            // ["5", "7"], while extra site tables alone return false.
            if (!orderTablesNumber.All(orderTable => siteReserve.TableNumbers.Any(reserveTable => reserveTable == orderTable)))
            {
                newTableNumbers = orderTablesNumber;
                return true;
            }
            PluginLogger.OutFromMethod(_source, "IsTableChangedInIiko");
            return false;
        }

        /// <summary>
        /// Corrections date.
        /// </summary>
        private static void CorrectionDate(ref int duration, ref DateTime estimatedStartTime)
        {
            // A start still in the future is left as is, together with its duration.
            if (DateTime.Now < estimatedStartTime) return;
            estimatedStartTime = DateTime.Now.AddMinutes(3);
            // The new start is three minutes from now, so this exits only for a duration below -3
            // minutes.
            if (estimatedStartTime.AddMinutes(duration) < DateTime.Now) return;
            // The time-of-day terms cancel out, so the result is the duration itself, raised to at
            // least 15. For example, 2 becomes 15 and 90 stays 90.
            var correctedDuration = Convert.ToInt32(estimatedStartTime.TimeOfDay.TotalMinutes + duration - estimatedStartTime.TimeOfDay.TotalMinutes);
            duration = correctedDuration < 15 ? 15 : correctedDuration;
        }

        /// <summary>
        /// Gets iiko tables.
        /// </summary>
        public static List<ITable> GetIikoTables(ReserveFromSite reserveFromSite)
        {
            PluginLogger.GetInMethod(_source, "GetIikoTables");
            var resultTables = new List<ITable>();
            // A reserve without table numbers gets the host terminals group's default table and
            // skips the section lookup.
            if (reserveFromSite.TableNumbers.Count == 0)
            {
                ITable defaultTable = PluginContext.Operations.GetHostTerminalsGroup().DefaultTable;
                resultTables.Add(defaultTable);
                return resultTables;
            }
            ProcessTables(resultTables, reserveFromSite);
            PluginLogger.OutFromMethod(_source, "GetIikoTables");
            return resultTables;
        }

        /// <summary>
        /// Processes tables.
        /// </summary>
        private static void ProcessTables(List<ITable> resultTables, ReserveFromSite reserveFromSite)
        {
            PluginLogger.GetInMethod(_source, "ProcessTables");
            var section = GetIikoSection(reserveFromSite);
            var iikoTables = section.Tables;
            foreach (var siteTableNumber in reserveFromSite.TableNumbers)
            {
                // A name match takes precedence and adds every table with that name. A numeric
                // lookup happens only when no name matches.
                var iikoTableList = iikoTables.Where(t => t.Name == siteTableNumber).ToList();
                if (iikoTableList.Count > 0)
                {
                    resultTables.AddRange(iikoTableList);
                    continue;
                }

                // A value that matches no table name and is not an integer fails right away, and
                // it is never cached.
                if (!int.TryParse(siteTableNumber, out var tableNumberInt))
                {
                    var message = $"Unable to find table '{siteTableNumber}' by name or number in section '{section.Name}'.";
                    PluginLogger.OutFromMethod(_source, "ProcessTables");
                    throw new UserException(message);
                }

                // The missing table number is cached before the throw, so the next sync of any
                // reserve skips it. For example, with ["3", "99"] and no table 99, the first call
                // throws and later calls return just table 3.
                var iikoTable = iikoTables.FirstOrDefault(t => t.Number == tableNumberInt);
                // Once a missing table number is cached, later lookups for it skip the exception
                // and the table, while another table of the reserve exists.
                if (iikoTable == null && _cacheTables.Contains(siteTableNumber) == false)
                {
                    _cacheTables.Add(siteTableNumber);
                    var message = $"Table '{siteTableNumber}' doesn't exist in Iiko section '{section.Name}'.";
                    PluginLogger.OutFromMethod(_source, "ProcessTables");
                    throw new UserException(message);
                }

                // The loop reaches this point with a null table only when the number was already
                // cached, and then the number is skipped.
                if (iikoTable != null)
                    resultTables.Add(iikoTable);
            }

            // A reserve with none of its tables left fails as on its first sync.
            if (resultTables.Count == 0)
            {
                var message = $"Table '{string.Join("', '", reserveFromSite.TableNumbers)}' doesn't exist in Iiko section '{section.Name}'.";
                PluginLogger.OutFromMethod(_source, "ProcessTables");
                throw new UserException(message);
            }
            PluginLogger.OutFromMethod(_source, "ProcessTables");
        }

        /// <summary>
        /// Gets iiko section.
        /// </summary>
        private static IRestaurantSection GetIikoSection(ReserveFromSite reserveFromSite)
        {
            PluginLogger.GetInMethod(_source, "GetIikoSection");

            // SeatingArea must be non-null, because NormalizeString calls ToLower on it.
            string sectionName = reserveFromSite.SeatingArea;

            // Only sections whose terminals group has the same name as the host section's group
            // are searched. Names match after normalization, so "Main Hall " matches "mainhall".
            var section = PluginContext.Operations.GetRestaurantSections()
            .FirstOrDefault(s => s.TerminalsGroup.Name == _currentRestaurantSection.TerminalsGroup.Name
                            && NormalizeString(s.Name) == NormalizeString(sectionName));

            if (section == null)
            {
                PluginLogger.OutFromMethod(_source, "GetIikoSection");
                throw new UserException($"Section '{sectionName}' doesn't exist in Iiko.");
            }
            PluginLogger.OutFromMethod(_source, "GetIikoSection");

            return section;
        }

        /// <summary>
        /// Reconciles the prepayment of a plain order with the reserve's PrePaymentTotal.
        /// Unprocessed payments of the configured external type are replaced by one payment of the
        /// full amount.
        /// </summary>
        private static void ProcessPrepayInOrder(ReserveFromSite reserveFromSite, Guid orderId, ICredentials credentials)
        {
            var prepaySum = reserveFromSite.PrePaymentTotal ?? 0;
            if (prepaySum == 0)
                return;

            var paymentTypeName = PluginSettings.Current.ExtPaymentName;

            var order = PluginContext.Operations.GetOrderById(orderId);
            // Only payments of the configured type with status None are considered, and other
            // payments are left alone.
            var payments = order.Payments.Where(x => x.Type.Name == paymentTypeName && x.Status == PaymentStatus.None);
            // When the unprocessed sum already equals the prepayment, nothing changes. For
            // example, 60 + 40 against 100 is kept as is.
            if (payments.Sum(x => x.Sum) == prepaySum)
                return;

            // Otherwise, every matching payment is removed. For example, 50 + 30 against 100 are
            // both deleted and one payment of 100 is added.
            foreach (var p in payments)
            {
                PluginContext.Operations.DeleteExternalPaymentItem(p, order, credentials);
            }

            // The order is read again after the deletions so the new payment is added to its
            // current state.
            order = PluginContext.Operations.GetOrderById(orderId);
            // This throws when no payment type has the configured name.
            var prepayType = PluginContext.Operations.GetPaymentTypes().First(t => t.Name == paymentTypeName);
            PluginContext.Operations.AddExternalPaymentItem(prepaySum, true, null, null, prepayType, order, credentials);
        }

        /// <summary>
        /// Does the same reconciliation as ProcessPrepayInOrder for the order bound to a banquet,
        /// which it finds through a fresh read of the reserve.
        /// </summary>
        private static void ProcessPrepay(ReserveFromSite reserveFromSite, Guid banquetId, ICredentials credentials)
        {
            var prepaySum = reserveFromSite.PrePaymentTotal ?? 0;
            if (prepaySum == 0)
                return;

            var paymentTypeName = PluginSettings.Current.ExtPaymentName;

            var banquet = PluginContext.Operations.GetReserveById(banquetId);
            var banquetOrder = PluginContext.Operations.GetOrderById(banquet.Order.Id);
            var payments = banquetOrder.Payments.Where(x => x.Type.Name == paymentTypeName && x.Status == PaymentStatus.None);
            if (payments.Sum(x => x.Sum) == prepaySum)
                return;

            foreach (var p in payments)
            {
                PluginContext.Operations.DeleteExternalPaymentItem(p, banquetOrder, credentials);
            }

            banquetOrder = PluginContext.Operations.GetOrderById(banquet.Order.Id);
            var prepayType = PluginContext.Operations.GetPaymentTypes().First(t => t.Name == paymentTypeName);
            PluginContext.Operations.AddExternalPaymentItem(prepaySum, true, null, null, prepayType, banquetOrder, credentials);
        }

        /// <summary>
        /// Add information from SiteReserve after creation
        /// </summary>
        /// <param name="reserveFromSite">Data of SiteReserve</param>
        /// <param name="banquet">Banquet</param>
        private static void AddSiteReserveInfoToOrder(ReserveFromSite reserveFromSite, IReserve banquet, ICredentials credentials)
        {
            PluginContext.Operations.ChangeOrderOriginName(reserveFromSite.ReferenceCode, banquet.Order, credentials);

            // The order is read again after the origin change so that the external data is added
            // to its current state.
            var order = PluginContext.Operations.GetOrderById(banquet.Order.Id);
            PluginContext.Operations.AddOrderExternalData(_externalDataKey, reserveFromSite.Id, false, order, credentials);

        }

        /// <summary>
        /// Tables not changed.
        /// </summary>
        public static bool TablesNotChanged(IEnumerable<ITable> oldTables, List<ITable> newTables)
        {
            // The sets count as unchanged when the counts are equal and every new table id appears
            // among the old ones. For example, old {A, B} and new {A, A} count as unchanged.
            return oldTables.Count() == newTables.Count
                                    && newTables.All(newTable => oldTables.FirstOrDefault(
                                        oldTable =>
                                            oldTable.Id == newTable.Id) != null);
        }

        /// <summary>
        /// Builds the key used to compare section names: lower case, trimmed, with all spaces
        /// removed.
        /// </summary>
        private static string NormalizeString(string text)
        {
            return text.ToLower()
                .Trim()
                .Replace(" ", "");
        }
    }
}

/*
 * Mirrors reserves fetched from the site through ApiClient into the iiko front as orders or
 * banquets, using credentials obtained by PIN in the constructor. SyncReserves and
 * ReProcessErroneousReserves share one lock and wait on ObserversHelper first. SyncReserves then
 * routes reserves by settings to table reassignment, to SimpleMode table monitoring, or to
 * CheckReserves, which creates, updates, starts and cancels iiko entities. InProcessReservesCache
 * holds a marker for a reserve from the start of its processing until it succeeds, so failures
 * stay marked for the re-process pass. SiteReserveCache keeps the links from each site reserve to
 * its banquet and order ids.
 */
namespace LormeDor.Front.SevenRooms.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Api;
    using Api.Models;
    using Cache;
    using Exceptions;
    using Helpers;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Brd;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Organization.Sections;
    using Resto.Front.Api.Data.Security;

    public class SiteReserveService : IDisposable
    {
        /// <summary>
        /// Set once by PIN authentication in the constructor and passed to every iiko edit here and
        /// in BanquetService; if authentication throws, the exception is handled and this stays
        /// null.
        /// </summary>
        private readonly ICredentials _credentials;

        private readonly string _source = nameof(SiteReserveService);

        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        /// <summary>
        /// Held for the whole of SyncReserves and ReProcessErroneousReserves, so the two passes
        /// never overlap on one instance.
        /// </summary>
        private readonly object _lockerSync = new object();

        public SiteReserveService()
        {
            try
            {
                var userPin = PluginSettings.Current.IikoUserPIN;
                _credentials = PluginContext.Operations.AuthenticateByPin(userPin);
            }
            catch (Exception exp)
            {
                ExceptionHandler.Handle(exp);
            }
        }

        /// <summary>
        /// Only drops old entries from InProcessReservesCache; it runs without taking _lockerSync.
        /// </summary>
        public void CafeSessionClosing()
        {
            InProcessReservesCache.RemoveOldData();
        }

        public void ReProcessErroneousReserves()
        {
            lock (_lockerSync)
            {
                try
                {
                    // Wait, if other reserves are being processed.
                    ObserversHelper.WaitIfObserversRunning();

                    PluginLogger.LogInfo(_source, "Re-process of erroneous reserves ...");
                    // The date window, not the last update time: a reserve that failed earlier may
                    // not have changed on the site since.
                    var activeReservesFromSite = ApiClient.Current.GetReserves(true);
                    // Active and Started reserves both qualify; a null list from the site leaves
                    // activeReserves null and ends the pass.
                    var activeReserves = activeReservesFromSite?.Where(reserve =>
                        StatusesGroupedByType.Active.Any(status => status == reserve.Status)
                        || StatusesGroupedByType.Started.Any(status => status == reserve.Status)).ToList();
                    if (activeReserves == null)
                        return;

                    // Narrows the list to reserves that still carry an in-process marker, which
                    // ProcessActiveReserves leaves on any reserve whose processing failed.
                    activeReserves = InProcessReservesCache.GetInProcessingReserves(activeReserves);

                    if (activeReserves != null && activeReserves.Count > 0)
                    {
                        // With isReprocess the marker is not added again, only removed once the
                        // reserve succeeds.
                        ProcessActiveReserves(activeReserves, isReprocess: true);
                        PluginLogger.LogInfo(_source, $"'{activeReserves.Count}' reserves to re-process.");
                    }
                    else
                        PluginLogger.LogInfo(_source, $"No active reserves on site.");

                    PluginLogger.LogInfo(_source, "Re-process done.");
                }
                catch (Exception exp)
                {
                    ExceptionHandler.Handle(exp);
                }
            }
        }

        /// <summary>
        /// The state argument is not read; ignoreLastUpdateTime is passed straight to
        /// ApiClient.GetReserves.
        /// </summary>
        public void SyncReserves(object state, bool ignoreLastUpdateTime = false)
        {
            lock (_lockerSync)
            {
                try
                {
                    // Wait, if other reserves are being processed.
                    ObserversHelper.WaitIfObserversRunning();

                    PluginLogger.LogInfo(_source, "SyncReserves started...");
                    var syncStartTime = DateTime.Now;
                    var reservesFromSite = ApiClient.Current.GetReserves(ignoreLastUpdateTime);

                    // Table reassignment needs ChangeTablesOnTheSite here and CreateReserveOnOrder
                    // inside CheckTableAssignment; only ARRIVED reserves and those in a course
                    // status are checked.
                    if (PluginSettings.Current.ChangeTablesOnTheSite)
                    {
                        var reservesForCheckTables = reservesFromSite.Where(r =>
                                                        r.Status == SiteReserveStatuses.ARRIVED ||
                                                        StatusesGroupedByType.Courses.Contains(r.Status)).ToList();
                        CheckTableAssignment(reservesForCheckTables);
                    }

                    // SimpleMode only feeds table monitoring; the other branch creates, updates
                    // and cancels iiko entities.
                    if (PluginSettings.Current.SimpleMode)
                    {
                        CheckReservesInSimpleMode(reservesFromSite);
                    }
                    else
                    {
                        CheckReserves(reservesFromSite);
                    }

                    // Stamped with the time before the request, and only after all checks succeed;
                    // if anything throws, the next sync asks again from the previous time, and a
                    // change made on the site during this sync is asked for next time.
                    LastUpdateCache.AddOrUpdate(syncStartTime);

                    PluginLogger.LogInfo(_source, "SyncReserves done.");
                }
                catch (Exception exp)
                {
                    ExceptionHandler.Handle(exp);
                }
            }
        }

        private void CheckTableAssignment(List<ReserveFromSite> reservesFromSite)
        {
            if (!PluginSettings.Current.CreateReserveOnOrder)
                return;

            PluginLogger.GetInMethod(_source, nameof(CheckTableAssignment));
            foreach (var item in reservesFromSite)
            {
                if (SevenRoomsPlugin.ReservesFromSevenRooms.ContainsKey(item.Id))
                {
                    var order = PluginContext.Operations.TryGetOrderById(SevenRoomsPlugin.ReservesFromSevenRooms[item.Id]);
                    if (order != null)
                    {
                        var siteTables = BanquetService.GetIikoTables(item);
                        if (siteTables != null)
                        {
                            // The tables count as equal when every order table number appears
                            // among the site tables, so extra site tables cause no change: order
                            // {5} against site {5, 6} is kept, order {5} against site {6} is moved
                            // to {6}, and an order with no tables is never moved.
                            var isTablesEqual = order.Tables.All(orderTable =>
                                              siteTables.Any(reserveTable => reserveTable.Number == orderTable.Number));
                            if (!isTablesEqual)
                            {
                                // The change is staged in an edit session but submitted only if
                                // CheckCanEditOrder allows it; otherwise the session is dropped
                                // and the order keeps its tables.
                                var session = PluginContext.Operations.CreateEditSession();
                                session.ChangeOrderTables(order, siteTables);
                                if (PluginContext.Operations.CheckCanEditOrder(_credentials, order))
                                    PluginContext.Operations.SubmitChanges(_credentials, session);

                                // In SimpleMode the monitored table becomes the first site table
                                // even when the edit was not submitted.
                                if (PluginSettings.Current.SimpleMode)
                                    TableMonitoringCache.UpdateTable(item.Id, siteTables.First().Number.ToString());
                            }
                        }
                    }
                }
            }

            PluginLogger.OutFromMethod(_source, nameof(CheckTableAssignment));
        }

        private void CheckReservesInSimpleMode(List<ReserveFromSite> reservesFromSite)
        {
            var activeReserves = reservesFromSite?.
                                            Where(x => StatusesGroupedByType.Started.Any(s => s == x.Status)).ToList();

            if (activeReserves == null) return;

            foreach (var reserve in activeReserves)
            {
                // A reserve with no table numbers is given the host group's default table, by name
                // or, when the name is null, by number; the list on the reserve object itself is
                // replaced, so the cache and HandleReserves below see it.
                if (reserve.TableNumbers.Count == 0)
                {
                    var defaultHost = PluginContext.Operations.GetHostTerminalsGroup().DefaultTable;
                    reserve.TableNumbers = new List<string>() { defaultHost.Name ?? defaultHost.Number.ToString() };
                }
                // Added only when TableMonitoringCache does not already hold this table list, so a
                // second reserve on the same tables is not added.
                if (!TableMonitoringCache.Contains(reserve.TableNumbers))
                    TableMonitoringCache.Add(reserve.Id, reserve.TableNumbers);

                // HandleReserves receives only the first table number.
                if (PluginSettings.Current.CreateReserveOnOrder)
                    TableMonitoringHelper.Current.HandleReserves(reserve.Id, reserve.TableNumbers.First());
            }
        }

        private void CheckReserves(List<ReserveFromSite> reservesFromSite)
        {
            // In CreateReserveOnOrder mode only Active reserves not already marked in process are
            // handled, and the method returns before the cancel step, so cancellations are not
            // processed in that mode.
            if (PluginSettings.Current.CreateReserveOnOrder)
            {
                var activeReserves = reservesFromSite?.Where(r =>
                        StatusesGroupedByType.Active.Any(s => s == r.Status)).ToList();

                if (activeReserves == null)
                    return;

                var nonProcessingReserves = InProcessReservesCache.GetWithoutInProcessingReserves(activeReserves);

                // A null list from the cache counts as none: the null-conditional Count yields
                // null and the comparison is false.
                var hasNonProcessingReserves = nonProcessingReserves?.Count > 0;
                if (nonProcessingReserves?.Count > 0)
                {
                    ProcessActiveReserves(nonProcessingReserves);
                }

                PluginLogger.LogInfo(_source, hasNonProcessingReserves ?
                                       $"'{nonProcessingReserves.Count}' active reserves received." :
                                       $"No active reserves on site.");
                return;
            }
            else
            {
                // Without CreateReserveOnOrder, Started reserves are included and no in-process
                // filter is applied, so every active reserve is processed on each sync.
                var activeReserves = reservesFromSite?.Where(r =>
                        StatusesGroupedByType.Active.Any(s => s == r.Status) ||
                        StatusesGroupedByType.Started.Any(s => s == r.Status)).ToList();

                var hasActiveReserves = activeReserves.Count > 0;
                if (hasActiveReserves)
                {
                    ProcessActiveReserves(activeReserves);
                }

                PluginLogger.LogInfo(_source, hasActiveReserves ?
                                       $"'{activeReserves.Count}' active reserves received." :
                                       $"No active reserves on site.");
            }

            // Handling canceled reserves
            var canceledReserves = reservesFromSite.Where(r =>
                       r.Status == SiteReserveStatuses.CANCELED).ToList();

            var hasCanceledReserves = canceledReserves.Count > 0;
            if (hasCanceledReserves)
            {
                ProcessCanceledReserves(canceledReserves);
            }

            PluginLogger.LogInfo(_source, hasCanceledReserves ?
                                    $"'{canceledReserves.Count}' cancelled reserves received." :
                                    $"No cancelled reserves on site.");
        }

        /// <summary>
        /// Marks each reserve in process before its work, unless re-processing, and clears the mark
        /// only when ProcessSingleActiveReserve returns true. A failed reserve stays marked, which
        /// hides it from the CreateReserveOnOrder sync and hands it to ReProcessErroneousReserves.
        /// An exception from the cache calls reaches the catch below and stops the loop for the
        /// reserves after it.
        /// </summary>
        private void ProcessActiveReserves(List<ReserveFromSite> reservesFromSite, bool isReprocess = false)
        {
            try
            {
                var processingLabel = isReprocess ? "Re-Processing" : "Processing";
                PluginLogger.LogInfo(_source, $"{processingLabel} active reserves...");

                // Cache in processing reserves.
                foreach (var reserve in reservesFromSite)
                {
                    if (!isReprocess)
                        InProcessReservesCache.AddReserveBySevenRoomsReserveId(reserve.Id);

                    if (ProcessSingleActiveReserve(reserve))
                        InProcessReservesCache.RemoveBySevenRoomsReserveId(reserve.Id);
                }
                PluginLogger.LogInfo(_source, $"{processingLabel} active reserves done.");
            }
            catch (Exception exp)
            {
                ExceptionHandler.Handle(exp);
            }
        }

        private bool ProcessSingleActiveReserve(ReserveFromSite reserveFromSite)
        {
            try
            {
                // Reserves in NotTrackReserveTemporaryCache count as done, so their marker is
                // cleared without touching iiko.
                if (NotTrackReserveTemporaryCache.Current.Contains(reserveFromSite.Id))
                    return true;

                // A reserve without ArrivalTime is logged at its Date plus 15 hours, here and in
                // the cancel log.
                var logInfo = $"Processing active reserve: '{reserveFromSite.ReferenceCode}', " +
                    $"'{reserveFromSite.Date + (reserveFromSite.ArrivalTime?.TimeOfDay ?? TimeSpan.FromHours(15))}', " +
                    $"'{reserveFromSite.FirstName} {reserveFromSite.LastName}', Zone: {reserveFromSite.SeatingArea}, " +
                    $"reserve Id: '{reserveFromSite.Id}'...";

                PluginLogger.LogInfo(_source, logInfo);

                if (PluginSettings.Current.CreateReserveOnOrder)
                {
                    if (SevenRoomsPlugin.ReservesFromSevenRooms.ContainsKey(reserveFromSite.Id)) // Обновить заказ
                    {
                        SevenRoomsPlugin.ReservesFromSevenRooms.TryGetValue(reserveFromSite.Id, out var orderId);
                        PluginContext.Operations.TryGetOrderById(orderId);
                    }
                    else // Создать заказ
                    {
                        BanquetService.CreateOrder(reserveFromSite, _credentials);
                    }
                    PluginLogger.LogInfo(_source, $"Reserve '{reserveFromSite.ReferenceCode} processed.");
                }
                else
                {
                    // The mapped id is tried as a reserve id first, then matched against each
                    // reserve's order id; no map entry, or no match either way, leads to creating
                    // a banquet.
                    var iikoBanquet = SevenRoomsPlugin.ReservesFromSevenRooms.TryGetValue(reserveFromSite.Id,
                        out var iikoBanquetId)
                        // The map loaded at start (GetBanquetFromIiko) holds the id of the banquet's order.
                        ? PluginContext.Operations.TryGetReserveById(iikoBanquetId) ?? PluginContext.Operations.GetReserves().FirstOrDefault(r => r.Order?.Id == iikoBanquetId)
                        : null;
                    if (iikoBanquet != null) // Update banquet
                    {
                        PluginLogger.VerboseLogInfo(_source,
                            $"Banquet '{iikoBanquet.Id}' for this reserve exists in Iiko. Trying to add or update site reserve to cache...");

                        // These links are what SiteReserveCache.GetByOrderId in the kitchen
                        // observer and the cancel path below look up.
                        SiteReserveCache.AddOrUpdateReserve(reserveFromSite.Id, iikoBanquet.Id,
                            iikoBanquet.Order?.Id);
                    }
                    else // Create new banquet
                    {
                        PluginLogger.VerboseLogInfo(_source, "No banquet in iiko for this reserve.");
                        iikoBanquet = BanquetService.CreateBanquet(reserveFromSite, _credentials);
                        SiteReserveCache.AddOrUpdateReserve(reserveFromSite.Id, iikoBanquet.Id, iikoBanquet.Order?.Id);
                    }

                    // Read again by id so UpdateBanquet and the status check use the reserve as
                    // iiko returns it after the steps above, not the object obtained earlier.
                    var iikoBanquetLast = PluginContext.Operations.GetReserveById(iikoBanquet.Id);

                    BanquetService.UpdateBanquet(reserveFromSite, iikoBanquetLast, _credentials);

                    // A reserve started on the site starts its banquet only while the banquet is
                    // still New, so repeated syncs do not start it twice.
                    if (StatusesGroupedByType.Started.Contains(reserveFromSite.Status))
                    {
                        if (iikoBanquetLast.Status == ReserveStatus.New)
                            BanquetService.StartBanquet(iikoBanquetLast, _credentials);
                    }

                    PluginLogger.LogInfo(_source, $"Reserve '{reserveFromSite.ReferenceCode} processed.");
                }
                return true;
            }
            catch (Exception exp)
            {
                // Logged and swallowed so one bad reserve does not stop the rest of the batch; false
                // keeps its in-process marker for ReProcessErroneousReserves.
                PluginLogger.LogError($"{exp}");
                // Do not expose these exceptions to the user level
                return false;
            }
        }

        /// <summary>
        /// An exception rethrown for one reserve ends this loop; the reserves after it are left for
        /// a later sync and the error goes to ExceptionHandler.
        /// </summary>
        private void ProcessCanceledReserves(List<ReserveFromSite> reservesFromSite)
        {
            try
            {
                PluginLogger.LogInfo(_source, "Processing canceled reserves...");

                foreach (var reserve in reservesFromSite)
                {
                    ProcessSingleCanceledReserve(reserve);
                }
                PluginLogger.LogInfo(_source, "Processing canceled reserves done.");
            }
            catch (Exception exp)
            {
                ExceptionHandler.Handle(exp);
            }
        }

        private void ProcessSingleCanceledReserve(ReserveFromSite reserveFromSite)
        {
            try
            {
                var logInfo = $"Processing canceled reserve: '{reserveFromSite.ReferenceCode}', " +
                    $"'{reserveFromSite.Date + (reserveFromSite.ArrivalTime?.TimeOfDay ?? TimeSpan.FromHours(15))}', " +
                    $"'{reserveFromSite.FirstName} {reserveFromSite.LastName}', reserve Id: '{reserveFromSite.Id}'";
                PluginLogger.VerboseLogInfo(_source, logInfo);

                // Only reserves linked in SiteReserveCache are cancelled in iiko; others are
                // skipped.
                if (!SiteReserveCache.ContainsByReserveId(reserveFromSite.Id))
                {
                    PluginLogger.VerboseLogInfo(_source, "Cache doesn't contain this reserve. It will be passed.");
                    return;
                }

                var iikoBanquetGuid = SiteReserveCache.GetByReserveId(reserveFromSite.Id).IikoBanquetId;
                // The banquet is found by scanning all iiko reserves; a missing or Closed banquet
                // is not cancelled, but the cache link is still removed below.
                var iikoBanquet = PluginContext.Operations.GetReserves().FirstOrDefault(x => x.Id == iikoBanquetGuid);
                if (iikoBanquet != null && iikoBanquet.Status != ReserveStatus.Closed)
                {
                    PluginContext.Operations.CancelReserve(_credentials, iikoBanquet, ReserveCancelReason.Other);
                }
                else
                {
                    PluginLogger.VerboseLogInfo(_source, "Banquet doesn't exist in iiko or closed.");
                }

                SiteReserveCache.RemoveByReserveId(reserveFromSite.Id);

                PluginLogger.VerboseLogInfo(_source, $"Canceled reserve '{reserveFromSite.ReferenceCode} processed.");
            }
            catch (Exception exp)
            {
                PluginLogger.LogError(exp.Message);
                // Only errors whose message contains "Eating" are swallowed and shown to the user;
                // the cache link then stays, so a later sync that returns this reserve tries
                // again. Any other error is rethrown to ProcessCanceledReserves.
                if (exp.Message.Contains("Eating") == false)
                {
                    throw;
                }
                ExceptionHandler.Handle(new UserException(exp.Message));
            }
        }

        public void Dispose()
        {
            // Disposes each held subscription, skipping null entries.
            _subscriptions?.ForEach(s => s?.Dispose());
        }
    }
}

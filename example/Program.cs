// The host's part of a start, and no more: puts the stand-in POS host in place, points the
// configuration at the plug-in's settings, creates SevenRoomsPlugin as the POS program would, lets
// the timer's first sync run and prints what the host then holds.
using LormeDor.Front.SevenRooms;
using Resto.Front.Api.StandIn;

var pluginDirectory = AppContext.BaseDirectory;
// The stand-in host keeps its state in memory, so the plug-in's data directory starts empty too.
var dataDirectory = Path.Combine(Path.GetTempPath(), "sevenrooms-example-data");
if (Directory.Exists(dataDirectory))
    Directory.Delete(dataDirectory, true);
Directory.CreateDirectory(dataDirectory);

var host = FrontHost.Start(dataDirectory, pluginDirectory);
host.AddSection("Main Hall", Enumerable.Range(1, 10).ToArray());
host.AddUser("Manager", "1111");
host.AddUser("Anna", "2222");
host.AddPaymentType("Cash");
host.AddPaymentType("SevenRooms prepayment");

// A .NET Framework host reads a plug-in's settings from its .dll.config; here the entry program's
// configuration is pointed at that file before the plug-in reads it.
AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", Path.Combine(pluginDirectory, "LormeDor.Front.SevenRooms.dll.config"));

using (var plugin = new SevenRoomsPlugin())
{
    var waitUntil = DateTime.Now.AddSeconds(30);
    while (!host.LogLines.ToArray().Any(l => l.Contains("SyncReserves done.")) && host.ErrorMessages.Count == 0 && DateTime.Now < waitUntil)
        Thread.Sleep(200);

    Console.WriteLine();
    Console.WriteLine("Banquets in the POS:");
    foreach (var banquet in host.Reserves)
    {
        var order = banquet.BoundOrder;
        Console.WriteLine($"  {banquet.Status} at {banquet.EstimatedStartTime:g} for {banquet.Duration.TotalMinutes} min, " +
                          $"tables {string.Join(",", banquet.TableList.Select(t => t.Number))}, {banquet.GuestsCount} guests, " +
                          $"client '{banquet.Client?.Name}', comment '{banquet.Comment}'");
        if (order != null)
            Console.WriteLine($"    order {order.Number} ({order.Status}), origin '{order.OriginName}', guests {string.Join(", ", order.Guests)}, " +
                              $"external data {string.Join(", ", order.ExternalData.Select(d => $"{d.Key}={d.Value}"))}, " +
                              $"payments {string.Join(", ", order.PaymentList.Select(p => $"{p.Type.Name} {p.Sum}"))}");
    }
    Console.WriteLine("Other orders in the POS:");
    foreach (var order in host.Orders.Where(o => o.Reserve == null))
        Console.WriteLine($"  order {order.Number} ({order.Status}) on tables {string.Join(",", order.TableList.Select(t => t.Number))}, " +
                          $"external data {string.Join(", ", order.ExternalData.Select(d => $"{d.Key}={d.Value}"))}");
    Console.WriteLine($"Error messages shown to the POS user: {host.ErrorMessages.Count}");
    Console.WriteLine();
    Console.WriteLine("Press Enter to stop.");
    Console.ReadLine();
}

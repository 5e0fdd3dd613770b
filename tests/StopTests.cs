/*
 * Checks that disposing the shared plug-in removes its buttons, frees its cache file and stops it
 * acting on printed bills.
 */
using Xunit;

namespace LormeDor.Front.SevenRooms.Tests
{
    /// <summary>
    /// Runs last (see StopTestsLast): it disposes the plug-in that the other tests share.
    /// </summary>
    public class StopTests
    {
        [Fact]
        public void Job01_Stop_ClosesCacheFileAndRemovesButtonsAndSubscriptions()
        {
            var f = PluginFixture.Current;
            var cacheFile = Path.Combine(f.Host.GetDataStorageDirectoryPath(), "SevenRoomsCache.db");
            f.Plugin.Dispose();
            Assert.Empty(f.Host.Buttons);
            // Opening with FileShare.None throws if any handle is still open, so reaching the
            // empty block proves the file was closed.
            using (File.Open(cacheFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }
            f.PutReservation("R5", "CONFIRMED", "\"9\"");
            f.Host.PrintBill(f.BanquetOf("R5").BoundOrder, f.Manager);
            // The status must stay as written, since no subscription should run on PrintBill after
            // disposal.
            Assert.Equal("CONFIRMED", f.Field("R5", "status"));
        }
    }
}

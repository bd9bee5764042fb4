/*
 * Each test builds a ControlHost over its own LAN file, changes or deletes that file, waits for
 * the control's next refresh, and then checks the grid's Name, Status and StatusImage cells or the
 * events the host recorded. The library's locks and handles and the SCANPACK_LAN variable are
 * shared by the whole process, so the tests run one after another and each uses its own name
 * prefix (D-, S-, F-, L-, U-).
 */
namespace BelneDex.Tests
{
    using System.IO;
    using System.Linq;
    using System.Threading;
    using ScanPackHelper;
    using Xunit;

    /// <summary>
    /// One test a job of the control. The stand-in's state and SCANPACK_LAN are the process's,
    /// so the tests run one at a time and each has its own scanner names.
    /// </summary>
    public class LaserDiscoveryCtrlTests
    {
        [Fact]
        public void Discovery_ListsTheLanScannersSortedWithStatusAndImage_StopsPollingOnceDisposed()
        {
            // Declared outside the using so its callback count can still be read after disposal.
            ControlHost host = new ControlHost("D-c", "D-a busy", "D-b");
            using (host)
            {
                // The file lists D-c first, yet the grid shows the names in ascending order.
                Assert.Equal(new[] { "D-a", "D-b", "D-c" }, host.Names);
                Assert.Equal("busy", host.Row("D-a")["Status"]);
                Assert.Equal("available", host.Row("D-b")["Status"]);
                Assert.NotEmpty((byte[])host.Row("D-a")["StatusImage"]);
                Assert.NotEqual((byte[])host.Row("D-a")["StatusImage"], (byte[])host.Row("D-b")["StatusImage"]);
            }

            // the registration has its last callback within a period of the disposal
            Thread.Sleep(1500);
            // The count taken after the last callback must stay the same over the next 2.5 s,
            // which shows the control stops polling once disposed.
            int callbacks = host.Callbacks;
            Thread.Sleep(2500);
            Assert.Equal(callbacks, host.Callbacks);
        }

        [Fact]
        public void StatusTracking_FollowsBusyAvailableUnpluggedEmptyAndKeepsRowsOnFailedEnumeration()
        {
            using (ControlHost host = new ControlHost("S-0 busy", "S-1", "S-2", "S-3"))
            {
                // Reference images for busy and available, compared against the later states.
                byte[] busy = (byte[])host.Row("S-0")["StatusImage"];
                byte[] available = (byte[])host.Row("S-2")["StatusImage"];

                host.WriteLan("S-0 busy", "S-1 busy", "S-2", "S-3");
                host.WaitForRefresh();
                Assert.Equal("busy", host.Row("S-1")["Status"]);
                Assert.Equal(busy, host.Row("S-1")["StatusImage"]);

                // S-3 is dropped from the file: its row stays, marked unavailable with a third
                // image, while S-1 turns available again.
                host.WriteLan("S-0 busy", "S-1", "S-2");
                host.WaitForRefresh();
                Assert.Equal("available", host.Row("S-1")["Status"]);
                Assert.Equal(available, host.Row("S-1")["StatusImage"]);
                Assert.Equal("unavailable", host.Row("S-3")["Status"]);
                byte[] unavailable = (byte[])host.Row("S-3")["StatusImage"];
                Assert.NotEmpty(unavailable);
                Assert.NotEqual(available, unavailable);
                Assert.NotEqual(busy, unavailable);

                // A missing file makes the name enumeration fail, and every row keeps the status
                // it had, so S-3 stays unavailable.
                File.Delete(host.LanFile);
                host.WaitForRefresh();
                Assert.Equal(new[] { "busy", "available", "available", "unavailable" }, host.Names.Select(n => host.Row(n)["Status"]));

                // An empty file enumerates with no scanners, so every row stays but turns
                // unavailable.
                host.WriteLan();
                host.WaitForRefresh();
                Assert.All(host.Names, n => Assert.Equal(unavailable, host.Row(n)["StatusImage"]));
                Assert.All(host.Names, n => Assert.Equal("unavailable", host.Row(n)["Status"]));
            }
        }

        [Fact]
        public void FilterByName_KeepsTheRowsContainingTheTextTakenLiterally()
        {
            using (ControlHost host = new ControlHost("F-a*b", "F-axb", "F-o'x", "F-ox"))
            {
                // F-axb is excluded, so * is matched as a plain character, not a wildcard.
                host.Filter.Text = "a*b";
                Assert.Equal(new[] { "F-a*b" }, host.Names);

                // The single quote is matched literally and does not disturb the filter.
                host.Filter.Text = "o'x";
                Assert.Equal(new[] { "F-o'x" }, host.Names);

                host.Filter.Text = "";
                Assert.Equal(4, host.Names.Length);
            }
        }

        [Fact]
        public void Lock_RaisesLockedAndShowsTheLockedByThisControlImage_BusyScannerRaisesError()
        {
            using (ControlHost host = new ControlHost("L-1", "L-2 busy"))
            {
                byte[] available = (byte[])host.Row("L-1")["StatusImage"];
                // Click runs the grid's OnCellContentClick for the LockButton cell, and Single
                // requires that exactly one event, the lock, was raised.
                host.Click("L-1", "LockButton");
                EvrariaScannerLockedEventArgs locked = Assert.IsType<EvrariaScannerLockedEventArgs>(host.Events.Single());
                Assert.Equal("L-1", locked.ScannerName);
                Assert.NotEqual(0u, locked.SyncDomainHandle);
                Assert.Equal("L-1", locked.ScannerInfo.name);

                host.WaitForRefresh();
                byte[] image = (byte[])host.Row("L-1")["StatusImage"];
                Assert.NotEmpty(image);
                // After a refresh, a scanner locked by this control shows an image unlike both
                // available and busy, although the library reports it as busy.
                Assert.NotEqual(available, image);
                Assert.NotEqual((byte[])host.Row("L-2")["StatusImage"], image);

                // L-2 is busy in the file, so the library's lock fails and the error carries its
                // SPK_RC_FAIL code.
                host.Click("L-2", "LockButton");
                EvrariaScannerScanPackErrorEventArgs error = Assert.IsType<EvrariaScannerScanPackErrorEventArgs>(host.Events.Last());
                Assert.Equal("L-2", error.ScannerName);
                Assert.Equal((uint)SPK_RC.SPK_RC_FAIL, error.ScanPackError);
            }
        }

        [Fact]
        public void Unlock_RaisesUnLockedAndTurnsAvailable_NotLockedHereRaisesError9()
        {
            using (ControlHost host = new ControlHost("U-1", "U-2"))
            {
                byte[] available = (byte[])host.Row("U-2")["StatusImage"];
                host.Click("U-1", "LockButton");
                host.WaitForRefresh();

                host.Click("U-1", "UnLockButton");
                Assert.Equal("U-1", Assert.IsType<EvrariaScannerUnLockedEventArgs>(host.Events.Last()).ScannerName);
                host.WaitForRefresh();
                Assert.Equal("available", host.Row("U-1")["Status"]);
                Assert.Equal(available, host.Row("U-1")["StatusImage"]);

                // U-2 was never locked here, and the error code is 9, which the library never
                // returns since it gives only 0 or 1.
                host.Click("U-2", "UnLockButton");
                EvrariaScannerScanPackErrorEventArgs error = Assert.IsType<EvrariaScannerScanPackErrorEventArgs>(host.Events.Last());
                Assert.Equal("U-2", error.ScannerName);
                Assert.Equal(9u, error.ScanPackError);
            }
        }
    }
}

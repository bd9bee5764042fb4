/*
 * Puts a LaserDiscoveryCtrl so it fills a form, prints each lock, unlock and ScanPack error event
 * it raises to the console, and runs the form until it closes.
 */
namespace BelneDex.Example
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// Hosts one LaserDiscoveryCtrl in a form and writes every event it raises to standard output.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Form form = new Form();
            form.Text = "BelneDex laser discovery";
            LaserDiscoveryCtrl ctrl = new LaserDiscoveryCtrl();
            ctrl.Dock = DockStyle.Fill;
            form.Controls.Add(ctrl);

            ctrl.EvrariaScannerLocked += (sender, e) =>
            {
                // The direct cast throws InvalidCastException if the control passes any other
                // EventArgs type for this event.
                EvrariaScannerLockedEventArgs args = (EvrariaScannerLockedEventArgs)e;
                Console.WriteLine("locked: {0} handle {1} info {2}", args.ScannerName, args.SyncDomainHandle, args.ScannerInfo.name);
            };
            ctrl.EvrariaScannerUnLocked += (sender, e) =>
            {
                Console.WriteLine("unlocked: {0}", ((EvrariaScannerUnLockedEventArgs)e).ScannerName);
            };
            ctrl.ScanPackError += (sender, e) =>
            {
                EvrariaScannerScanPackErrorEventArgs args = (EvrariaScannerScanPackErrorEventArgs)e;
                Console.WriteLine("scanpack error: {0} code {1}", args.ScannerName, args.ScanPackError);
            };

            // Blocks until the form closes, so the handlers above must be attached before this
            // call.
            Application.Run(form);
        }
    }
}

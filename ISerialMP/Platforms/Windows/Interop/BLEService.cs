/*
 * Windows BLE service that forwards filters, advertisement timeout and running state to a
 * BLE.Scanner, and turns its broadcasts into NativeBLE.DeviceRecords raised through
 * onNewDeviceDiscovered. Handlers are attached in StartScanner and detached when the scanner
 * reports that the scan finished.
 */
using ISerialMP.Interop;

namespace ISerialMP.Platforms.Windows.Interop
{
    internal class BLEService
        :
        NativeBLE
    {
        /// <inheritdoc/>
        public override bool IsImplemented => true;

        /// <inheritdoc/>
        public BLEService()
            : base()
        {
            // The scanner field initializer has already run here, so this value goes straight to
            // the scanner.
            AdvertisementTimeout = 5000;
        }

        BLE.Scanner scanner = new BLE.Scanner();

        public override List<string> ScanFilters { get => scanner.Filters; set => scanner.Filters = value; }

        /// <inheritdoc/>
        public override int AdvertisementTimeout { get => scanner.AdvertisementTimeout; set => scanner.AdvertisementTimeout = value; }

        public override bool ScannerRunning => scanner.Scanning;

        /// <inheritdoc/>
        public override bool StartScanner()
        {
            // Handlers are added only while idle and removed again in Scanner_ScanFinished, which
            // keeps a restart from subscribing twice.
            if (!scanner.Scanning)
            {
                scanner.BroadcastEvent += Scanner_BroadcastEvent;
                scanner.ScanFinished += Scanner_ScanFinished;
                scanner.Scan();
                return true;
            }
            return false;
        }

        private void Scanner_BroadcastEvent(object? sender, BLE.BroadcastBundle e)
        {
            // Manufacturer data is copied into a new list, empty when the record has none.
            var r = new DeviceRecord(
                        e.Record,
                        [.. e.Record.ManufacturerData ?? []],
                        e.Event
                    );
            onNewDeviceDiscovered(r);
        }

        private void Scanner_ScanFinished(object? sender, EventArgs e)
        {
            scanner.BroadcastEvent -= Scanner_BroadcastEvent;
            scanner.ScanFinished -= Scanner_ScanFinished;
            onBLEScannerEnded();
        }

        /// <inheritdoc/>
        public override void StopScanner()
        {
            scanner.Stop();
        }
    }
}

/*
 * Windows HID service that drives an HIDPort.Scanner and reissues each attach or detach as a
 * DeviceRecord with the matching DevicePresence through onNewDeviceDiscovered.
 */
using ISerialMP.Interop;

namespace ISerialMP.Platforms.Windows.Interop
{
    public class HIDService 
        : NativeHID
    {
        public override bool IsImplemented => true;
        /// <summary>
        /// Returns the scanner's own Filter list, so pairs added here are the ones polled.
        /// </summary>
        public override List<VidPidPair> ScanFilters => scanner.Filter;

        public override bool Scanning => scanner.Scanning;
        HIDPort.Scanner scanner = new HIDPort.Scanner();

        public HIDService() 
        {

        }

        public override bool StartScanner()
        {
            if (!scanner.Scanning) 
            { 
                scanner.HidAttachmentEvent += Scanner_HidAttachmentEvent;
                scanner.Scan();
                return true;
            }
            return false;
        }

        public override void StopScanner()
        {
            // Unsubscribing before Stop means callbacks still waiting in UIContext find no handler
            // from this service.
            scanner.HidAttachmentEvent -= Scanner_HidAttachmentEvent;
            scanner.Stop();
        }

        private void Scanner_HidAttachmentEvent(object? sender, HIDPort.DeviceRecord hidRecord, bool attached)
        {
            var r = new DeviceRecord(
                        hidRecord,
                        attached ? DevicePresence.Attached : DevicePresence.Detached
                    );
            onNewDeviceDiscovered(r);
        }
    }
}

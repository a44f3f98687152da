/*
 * Windows serial service built on SerialPort.Scanner; attach and detach callbacks become
 * DeviceRecords with a DevicePresence and are raised through onNewDeviceDiscovered.
 */
using ISerialMP.Interop;
using System.IO.Ports;

namespace ISerialMP.Platforms.Windows.Interop
{
    public class SerialPortService : NativeSerial
    {
        public override bool IsImplemented => true;
        private SerialPort.Scanner scanner = new SerialPort.Scanner();

        public override bool Scanning => scanner.Scanning;

        public override bool StartScanner()
        {
            if (!scanner.Scanning)
            {
                scanner.SerialPortAttached += Scanner_SerialPortAttached;
                scanner.Scan();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps to the scanner's IsEnabled, checked each pass: when false the loop keeps running
        /// but skips polling and removal.
        /// </summary>
        public override bool Enabled { get => scanner.IsEnabled; set => scanner.IsEnabled = value; }

        private void Scanner_SerialPortAttached(object sender, SerialPort.DeviceRecord serialRecord, bool attached)
        {
            var r = new DeviceRecord(
                        serialRecord,
                        attached ? DevicePresence.Attached : DevicePresence.Detached
                    );
            onNewDeviceDiscovered(r);
        }

        public override void StopScanner()
        {
            // The handler is removed before Stop so later attachment callbacks do not reach this
            // service.
            scanner.SerialPortAttached -= Scanner_SerialPortAttached;
            scanner.Stop();
        }
    }
}

/*
 * Groups the BLE, HID and serial native services in one object; each IsXImplemented flag forwards
 * to its service's IsImplemented.
 */
namespace ISerialMP.Interop
{
    public class INative
    {
        public NativeBLE BLE { get; protected set; } = new NativeBLE();
        public NativeHID HID { get; set; } = new NativeHID();
        public NativeSerial Serial { get; set; } = new NativeSerial();

        public bool IsBLEImplemented => BLE.IsImplemented;
        public bool IsHIDImplemented => HID.IsImplemented;
        public bool IsSerialImplemented => Serial.IsImplemented;
    }
}

/*
 * The constructor creates the BLE, HID and serial port services this native service exposes.
 */
using ISerialMP.Platforms.Windows.Interop;

namespace ISerialMP.Interop;

public partial class NativeService : INative
{
    public NativeService()
    {
        this.BLE = new BLEService();      
        HID = new HIDService();
        Serial = new SerialPortService();
    }
}

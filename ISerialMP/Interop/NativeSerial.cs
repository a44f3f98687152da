/*
 * Base serial scanner built like the HID one: it is not implemented, Scanning stays false, and
 * StartScanner returns true without starting anything. Subclasses report devices through
 * onNewDeviceDiscovered. Each DeviceRecord wraps a native record, takes its description from it
 * and sets its baud rate to 115200 by default.
 */
using System;
using ISerialMP;

namespace ISerialMP.Interop;

public class NativeSerial : Implemented
{
    public virtual bool IsImplemented { get; } = false;

    /// <summary>
    /// A plain stored flag that this base class never reads.
    /// </summary>
    public virtual bool Enabled { get; set; }

    public virtual bool Scanning => false;

    public virtual bool StartScanner()
    {
        return true;
    }

    public virtual void StopScanner()
    {
    }

    public event EventHandler<UniversalDeviceRecord> NewDeviceDiscovered;

    protected void onNewDeviceDiscovered(DeviceRecord r)
    {
        this.NewDeviceDiscovered?.Invoke(this, r);
    }

    public class DeviceRecord : UniversalDeviceRecord
    {
        public virtual BaudRate BaudRate { get; set; } = BaudRate.b115200;

        public DeviceRecord(GenericDeviceRecord nativeRecord, DevicePresence devent) : base(nativeRecord)
        {
            this.Description = NativeRecord.ToString() ?? "Impossible description";
            base.DeviceEvent = devent;
        }
    }
}

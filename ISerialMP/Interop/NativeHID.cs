/*
 * Base HID scanner that reports no implementation and never scans, with overridable members for a
 * platform subclass. A subclass raises NewDeviceDiscovered through onNewDeviceDiscovered. The
 * DeviceRecord it passes wraps a native record, takes its description from that record's ToString,
 * and carries the presence change.
 */
using System;
using System.Collections.Generic;
using ISerialMP;
using static ISerialMP.Interop.NativeSerial;

namespace ISerialMP.Interop;

public class NativeHID : Implemented
{

    public virtual bool Scanning => false;

    public virtual bool IsImplemented { get; } = false;

    public virtual bool StartScanner()
    {
        // Returns true even though no scan starts; Scanning stays false.
        return true;
    }

    public virtual void StopScanner()
    {
    }

    public event EventHandler<UniversalDeviceRecord>? NewDeviceDiscovered;

    protected void onNewDeviceDiscovered(DeviceRecord r)
    {
        this.NewDeviceDiscovered?.Invoke(this, r);
    }

    /// <summary>
    /// Starts empty, and the base class never reads it.
    /// </summary>
    public virtual List<VidPidPair> ScanFilters { get; set; } = new List<VidPidPair>();

    public class DeviceRecord : UniversalDeviceRecord
    {

        public DeviceRecord(GenericDeviceRecord nativeRecord, DevicePresence devent) : base(nativeRecord)
        {
            this.Description = NativeRecord.ToString() ?? "Impossible description";
            base.DeviceEvent = devent;
        }

    }
}

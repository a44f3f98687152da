/*
 * Wraps a device record for data binding. It reads a beacon flag and eight tank-state values from
 * BLE manufacturer data and raises change notifications. The constructor parses the record once.
 * Update takes values from another wrapper but keeps this wrapper's own Record, which drives
 * equality and hashing.
 */
using ISerialMP;
using ISerialMP.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace G70xToolMP.AppCore
{
    public class PRecord : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        protected UniversalDeviceRecord Record { get; set; }

        protected bool beacon;

        public bool Beacon
        {
            get => beacon;
            set
            {
                // Notifies only on a real change, so repeated updates with the same flag stay
                // silent.
                if (beacon != value)
                {
                    beacon = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Description => Record.Description;

        public List<int> TankState { get; protected set; } = new();
        public PRecord(UniversalDeviceRecord record)
        {
            Record = record;
            update(record);
        }

        protected void update(UniversalDeviceRecord record)
        {
            if (record is NativeBLE.DeviceRecord bleRecord)
            {
                byte[] data = bleRecord.ManufacturerData.ToArray();
                if (data.Length > 2)
                {
                    // Bit 7 of byte 2 is the beacon flag; for example, a byte of 0x85 gives true.
                    Beacon = Convert.ToBoolean(data[2] & 0x80);
                    // Bytes 3 through 10 become the eight tank values; shorter payloads keep the
                    // previous list.
                    if (data.Length > 13)
                    {
                        var tmp = new List<int>();
                        for (int i = 0; i < 8; i++)
                        {
                            tmp.Add(data[i + 3]);
                        }
                        // A new list replaces the old one instead of being changed in place, so
                        // bound views get a new reference along with the notification.
                        TankState = tmp;
                        OnPropertyChanged("TankState");
                    }
                }
            }
        }

        public void Update(PRecord record)
        {
            // The copied flag can be overwritten straight away when the other wrapper's record
            // parses as a BLE record.
            Beacon = record.Beacon;
            update(record.Record);
        }

        public override bool Equals(object? obj)
        {
            if (obj is PRecord item)
            {
                return Record.Equals(item.Record);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return Record.GetHashCode();
        }

    }
}

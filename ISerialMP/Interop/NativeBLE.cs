/*
 * Base BLE service whose defaults do nothing: IsImplemented is false, AdvertisementTimeout reads
 * -1 and ignores sets, and StartScanner returns true without scanning. Derived services report
 * through onNewDeviceDiscovered and onBLEScannerEnded, and DeviceRecord pairs a native record with
 * its manufacturer data.
 */
namespace ISerialMP.Interop
{
    public class NativeBLE
        : Implemented
    {
        public virtual bool ScannerRunning { get; }

        public virtual int AdvertisementTimeout { get => -1; set { } }

        public virtual bool IsImplemented => false;

        public virtual bool StartScanner()
        {
            return true;
        }

        public virtual void StopScanner()
        {

        }

        public virtual List<string> ScanFilters { get; set; } = new();

        public event EventHandler<UniversalDeviceRecord>? NewDeviceDiscovered;

        protected void onNewDeviceDiscovered(NativeBLE.DeviceRecord r)
        {
            NewDeviceDiscovered?.Invoke(this, r);
        }

        public event EventHandler? BLEScanEnded;

        protected void onBLEScannerEnded()
        {
            BLEScanEnded?.Invoke(this, EventArgs.Empty);
        }

        public class DeviceRecord
            : UniversalDeviceRecord
        {

            public List<byte> ManufacturerData { get; protected set; } = new();

            public DeviceRecord(GenericDeviceRecord nativeRecord, List<byte> manufacturerData)
                :base(nativeRecord)
            {
                // Description comes from the native record's ToString; a null manufacturerData
                // becomes an empty list.
                Description = NativeRecord.ToString() ?? "Impossible description";
                ManufacturerData = manufacturerData ?? new List<byte>();
            }

            public DeviceRecord(GenericDeviceRecord nativeRecord, List<byte> manufacturerData, DevicePresence devent)
                : base(nativeRecord)
            {
                Description = NativeRecord.ToString() ?? "Impossible description";
                ManufacturerData = manufacturerData ?? new List<byte>();
                DeviceEvent = devent;
            }

            /// <summary>
            /// Copies data, native record, selection and presence from r; of these only the
            /// IsSelected setter raises PropertyChanged.
            /// </summary>
            public void Update(NativeBLE.DeviceRecord r)
            {
                ManufacturerData = r.ManufacturerData;
                NativeRecord = r.NativeRecord;
                IsSelected = r.IsSelected;
                DeviceEvent = r.DeviceEvent;
            }
        }
    }
}

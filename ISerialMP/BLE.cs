/*
 * Discovers Bluetooth LE devices from their advertisements and opens a serial-style connection to
 * a chosen one. Scanner runs an advertisement watcher and keeps one DeviceRecord per address under
 * a lock. It reports each device as New, Updated or Gone through BroadcastEvent, while a
 * background loop drops records whose last advertisement is older than AdvertisementTimeout.
 * Events are posted to ISerial.UIContext, so handlers run there rather than on the watcher or
 * timer thread. A DeviceRecord's MakePort yields a Client, whose Open resolves the device by
 * address, opens a BLEStream over it and installs that stream as the port's BaseStream.
 */
using System;
using System.Collections.Generic;


using Windows.Devices.Bluetooth;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Advertisement;
using System.Threading;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ISerialMP
{
    public class BLE
    {
        /// <summary>
        /// Call Scan to start and Stop to end; Scanning turns false only once the watcher reports
        /// that it has stopped, which also ends the expiry loop and raises ScanFinished.
        /// </summary>
        public class Scanner
        {
            /// <summary>
            /// Replaced by a new watcher on each Scan that passes the Scanning check; null until
            /// then.
            /// </summary>
            protected BluetoothLEAdvertisementWatcher? watcher;

            public event EventHandler? ScanFinished;
            /// <summary>
            /// Posting rather than invoking directly means subscribers run on the UI context, after
            /// this method has already returned.
            /// </summary>
            protected void onScanFinished()
            {
                ISerial.UIContext.Post((s) =>
                {
                    ScanFinished?.Invoke(this, EventArgs.Empty);
                }, null);
            }

            public event EventHandler<BroadcastBundle>? BroadcastEvent;
            protected void OnBroadcastEvent(BroadcastBundle event_)
            {
                ISerial.UIContext.Post(new SendOrPostCallback((s) =>
                {
                    BroadcastEvent?.Invoke(this, event_);
                }), null);
            }

            /// <summary>
            /// Set true by a Scan that started the watcher and false by one whose setup threw;
            /// false until Scan is first called.
            /// </summary>
            public bool BLESupported { get; protected set; }
            /// <summary>
            /// When true, advertisements that are not connectable are dropped before the name
            /// filters are checked.
            /// </summary>
            public bool ShowConnectableOnly { get; set; }
            public bool Scanning { get; protected set; }

            /// <summary>
            /// Substrings matched case-sensitively against a device's local name; a device is kept
            /// if any filter matches, and an empty list keeps every device.
            /// </summary>
            public List<string> Filters { get; set; } = new List<string>();
            /// <summary>
            /// Guarded by advLock, since the watcher callback and the expiry loop both read and
            /// change it from different threads.
            /// </summary>
            private List<DeviceRecord> Advertisements { get; set; } = new List<DeviceRecord>() { };
            /// <summary>
            /// Milliseconds a device may go without a new advertisement before the expiry loop
            /// reports it Gone.
            /// </summary>
            public int AdvertisementTimeout { get; set; } = 5000;

            public Scanner()
            {
                Scanning = false;
                Advertisements = new List<DeviceRecord>();
                ShowConnectableOnly = false;
            }

            private readonly object advLock = new object();
            /// <summary>
            /// Returns true only when a new scan was started; returns false if one is already
            /// running or if creating or starting the watcher threw, in which case BLESupported
            /// becomes false. Earlier records are cleared, so devices seen before are reported New
            /// again.
            /// </summary>
            public bool Scan()
            {
                if (!Scanning)
                {
                    try
                    {
                        Advertisements.Clear();
                        watcher = new BluetoothLEAdvertisementWatcher();
                        watcher.Received += Watcher_Received;
                        watcher.Stopped += Watcher_Stopped;
                        watcher.Start();

                        Scanning = true;
                        advTimeoutTracker();
                        BLESupported = true;
                        return true;
                    } catch (Exception ex)
                    {
                        BLESupported = false;
                        System.Console.WriteLine(ex.Message);
                        return false;
                    }
                }
                return false;
            }

            /// <summary>
            /// Starts a background loop that lives while Scanning is true. It wakes every 250 ms
            /// but sweeps only once more than a second has passed since the last sweep, so with the
            /// default 5000 ms timeout a silent device is reported Gone roughly 5 to 6.25 seconds
            /// after its last advertisement.
            /// </summary>
            protected void advTimeoutTracker()
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                Task.Run(() =>
                {
                    while (Scanning)
                    {
                        if (sw.ElapsedMilliseconds> 1000)
                        {
                            // Expired records are collected first and removed afterwards, because
                            // removing from the list while enumerating it would throw.
                            var toRemove = new List<DeviceRecord>();
                            lock (advLock)
                            {
                                foreach (var ad in Advertisements)
                                {
                                    if (ad.Expired(AdvertisementTimeout))
                                    {
                                        toRemove.Add(ad);
                                    }
                                }

                                foreach (var ad in toRemove)
                                {
                                    Advertisements.Remove(ad);
                                    OnBroadcastEvent(new BroadcastBundle(ad, DevicePresence.Gone));
                                }
                            }
                            sw.Restart();
                        }

                        Thread.Sleep(250);
                    }
                });
            }

            /// <summary>
            /// Only asks the watcher to stop; Scanning stays true until Watcher_Stopped runs.
            /// Received is detached first so no further advertisements are recorded in the
            /// meantime.
            /// </summary>
            public void Stop()
            {
                if (Scanning)
                {
                    if (watcher != null)
                    {
                        watcher.Received -= Watcher_Received;
                    }
                    watcher?.Stop();
                }
            }

            /// <summary>
            /// Raised by the watcher when it stops; clearing Scanning here is what lets the expiry
            /// loop exit.
            /// </summary>
            void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
            {
                watcher.Stopped -= Watcher_Stopped;
                Scanning = false;
                onScanFinished();
            }

            /// <summary>
            /// Runs for each advertisement the watcher delivers. Because DeviceRecord equality
            /// compares only the address, a repeat from a known device updates the stored record in
            /// place instead of adding a second one.
            /// </summary>
            private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
            {
                var record = new DeviceRecord(args);

                if (ShowConnectableOnly == true && args.IsConnectable == false) return;

                // Example: with Filters holding "Sensor", a device named "Sensor-12" passes and
                // one with an empty name does not.
                bool good = true;
                if (Filters.Count > 0)
                {
                    good = false;
                    foreach (var filter in Filters)
                    {
                        if (record.Name.Contains(filter))
                        {
                            good = true;
                            break;
                        }
                    }
                }
                if (!good) return;

                lock (advLock)
                {
                    if (!Advertisements.Contains(record))
                    {
                        Advertisements.Add(record);
                        OnBroadcastEvent(new BroadcastBundle(record, DevicePresence.New));
                    } else
                    {
                        var index = Advertisements.IndexOf(record);
                        if (index > -1)
                        {
                            var item = Advertisements[index];
                            item.Update(args);
                            OnBroadcastEvent(new BroadcastBundle(item, DevicePresence.Updated));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a device record with whether it has just appeared, changed or gone, as carried by
        /// BroadcastEvent.
        /// </summary>
        public class BroadcastBundle
        {
            public DeviceRecord Record { get; protected set; }
            public DevicePresence Event { get; protected set; }

            public BroadcastBundle(DeviceRecord record, DevicePresence event_)
            {
                this.Record = record;
                this.Event = event_;
            }
        }


        /// <summary>
        /// One discovered device, identified by its Bluetooth address; equality and hash use only
        /// that address, so one record stands for the device across all its advertisements.
        /// </summary>
        public class DeviceRecord : GenericDeviceRecord, System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Shared by every record; placed between the name and the bracketed address in
            /// ToString.
            /// </summary>
            public static string DescriptionDivider { get; set; } = " ";

            public ulong Address { get; protected set; }
            public BluetoothLEAdvertisement Contents { get; set; }
            public BluetoothLEAdvertisementType Type { get; set; }

            /// <summary>
            /// Read from the latest advertisement, so it can change, or be empty, between updates.
            /// </summary>
            public string Name { get => Contents.LocalName; }

            /// <summary>
            /// Appended unchanged to the end of ToString.
            /// </summary>
            public string Cursor { get; set; } = "";

            /// <summary>
            /// ManufacturerData and ScanResponse hold the first manufacturer data section of the
            /// latest ordinary advertisement and scan response respectively, or an empty array if
            /// it had none.
            /// </summary>
            public byte[] ManufacturerData { get; protected set; } = Array.Empty<byte>();
            public byte[] ScanResponse { get; protected set; } = Array.Empty<byte>();

            /// <summary>
            /// Update is called here too, so the payload fields and TimeStamp are filled from the
            /// first advertisement.
            /// </summary>
            public DeviceRecord(BluetoothLEAdvertisementReceivedEventArgs args) : base(IType.BluetoothLE)
            {
                Address = args.BluetoothAddress;
                Contents = args.Advertisement;
                Type = args.AdvertisementType;
                Update(args);
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// Compares against TimeStamp, which Update refreshes; the test is strict, so with
            /// msTimeout 5000 a record last updated 6 seconds ago is expired and one updated
            /// exactly 5 seconds ago is not.
            /// </summary>
            public bool Expired(int msTimeout)
            {
                var now = DateTime.UtcNow;
                var age = now - TimeStamp;
                TimeSpan ts = TimeSpan.FromMilliseconds(msTimeout);
                return age > ts;
            }

            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }

            /// <summary>
            /// Example: an empty local name and address 0x1A2B, with the default divider and empty
            /// Cursor, give "Unknown [001A2B]"; X6 pads to at least six hex digits, and longer
            /// addresses print in full.
            /// </summary>
            public override string ToString()
            {
                string name = Contents.LocalName.Equals(string.Empty) ? "Unknown" : Contents.LocalName;
                return $"{name}{DescriptionDivider}[{Address:X6}]{Cursor}";
            }

            /// <summary>
            /// Scan responses and ordinary advertisements arrive as separate events, so each kind
            /// fills its own field and the other keeps its earlier value.
            /// </summary>
            public void Update(BluetoothLEAdvertisementReceivedEventArgs adv)
            {
                Contents = adv.Advertisement;

                if (adv.IsScanResponse)
                {
                    ScanResponse = getDataFromAdvertisement();
                }
                else
                {
                    ManufacturerData = getDataFromAdvertisement();
                }

                TimeStamp = DateTime.UtcNow;
                OnPropertyChanged(nameof(Contents));
            }

            /// <summary>
            /// Reads from Contents, so Update must assign the new advertisement before calling
            /// this. Only the first manufacturer section is copied; any further sections are
            /// ignored.
            /// </summary>
            protected byte[] getDataFromAdvertisement()
            {
                var mfgData = Contents.ManufacturerData;
                if (mfgData.Count > 0)
                {
                    var manufacturerDataRecord = mfgData[0];

                    var data = new byte[manufacturerDataRecord.Data.Length];
                    using (var reader = DataReader.FromBuffer(manufacturerDataRecord.Data))
                    {
                        reader.ReadBytes(data);
                        return data;
                    }
                }
                return Array.Empty<byte>();
            }

            /// <summary>
            /// Besides another record, any object exposing a ulong Address property is compared by
            /// that value through reflection; anything else, including null, is unequal.
            /// </summary>
            public override bool Equals(object? obj)
            {
                if (obj is DeviceRecord b)
                {
                    return Address.Equals(b.Address);
                }

                var converted = obj?.GetType().GetProperty("Address")?.GetValue(obj);
                if (converted is ulong value)
                {
                    return Address.Equals(value);
                }
                return false;
            }
            public override int GetHashCode()
            {
                return Address.GetHashCode();
            }

            /// <summary>
            /// The new port gets a 500 ms Timeout and takes its name and address from this record.
            /// </summary>
            public override ISerial? MakePort()
            {
                ISerial? client = new Client(this);
                client.Timeout = 500;
                return client;
            }

        }

        /// <summary>
        /// Serial port over a BLE device; Open finds the device by address and layers a BLEStream
        /// on it.
        /// </summary>
        public class Client : ISerial
        {
            protected DeviceRecord? advertisement;

            public ulong? Address { get; set; }
            /// <summary>
            /// HRESULT form of the Win32 device-not-available error, used in Open to report an
            /// unsupported adapter separately from other failures.
            /// </summary>
            private readonly int E_DEVICE_NOT_AVAILABLE = unchecked((int)0x800710DF); // HRESULT_FROM_WIN32(ERROR_DEVICE_NOT_AVAILABLE)

            public override IType Type { get; protected set; } = IType.BluetoothLE;
            protected int mtu = 20;
            protected readonly int safeMtu = 20;
            protected readonly int mtuOverhead = 3;

            public string Name { get; protected set; } = string.Empty;

            public Client(DeviceRecord ad)
            {
                advertisement = ad;

                Name = advertisement?.Name;
                Address = ad?.Address;
            }

            /// <summary>
            /// A null address prints as zero, for example "[Sensor][000000]".
            /// </summary>
            protected override string getPortDescription()
            {
                var address = Address ?? 0;
                return $"[{Name}][{address:X6}]";
            }

            /// <summary>
            /// Rejects a second Open while one is in progress; each return path below clears it
            /// again.
            /// </summary>
            private volatile bool connecting = false;
            public override async Task<OperationResult> Open()
            {
                BluetoothLEDevice? device;

                if (connecting) return new OperationResult(false, "Connection attempt already in progress");
                BleStream_LogEvent(this, $"Opening Port");
                connecting = true;
                try
                {
                    // With a nullable address this comparison is false when Address is null, so
                    // both null and zero end in "BLE Device was null".
                    if (Address > 0)
                    {
                        device = await BluetoothLEDevice.FromBluetoothAddressAsync(Address ?? 0);
                    }
                    else
                    {
                        device = null;
                    }
                }
                catch (Exception ex) when (ex.HResult == E_DEVICE_NOT_AVAILABLE)
                {
                    connecting = false;
                    return new OperationResult(false, "BLE not supported");
                }
                catch (Exception ex)
                {
                    connecting = false;
                    return new OperationResult(false, ex.Message);
                }

                // The address lookup can itself yield null, which falls through to the same "BLE
                // Device was null" result.
                if (device != null)
                {
                    try
                    {
                        var bleStream = new BLEStream(device);
                        bleStream.LogEvent += BleStream_LogEvent;

                        var sw = Stopwatch.StartNew();
                        // On success the stream becomes BaseStream before readStream starts, and
                        // connecting is cleared before listeners hear of the connection.
                        var openResult = await bleStream.Open();
                        
                        if (openResult)
                        {
                            onLogEvent($"Open took {sw.ElapsedMilliseconds}ms");
                            BaseStream = bleStream;
                            readStream();
                            connecting = false;
                            OnConnectionChanged(new OperationResult(true, "BLE Virtual Serial Port Connected"));
                            return new OperationResult(true, "Connected to " + bleStream.ToString());
                        } else
                        {
                            connecting = false;
                            OnConnectionChanged(new OperationResult(false, "Error, probably unreachable"));
                            return new OperationResult(false, "Can't open BLE Device");
                        }
                    } catch (Exception ex)
                    {
                        connecting = false;
                        return new OperationResult(false, ex.Message);
                    }
                }

                connecting = false;
                return new OperationResult(false, "BLE Device was null");
            }

            /// <summary>
            /// Forwards stream log lines to the console and to this port's own log event.
            /// </summary>
            private void BleStream_LogEvent(object? sender, string text)
            {
                Console.WriteLine(text);
                onLogEvent(text);
            }
        }
    }
}

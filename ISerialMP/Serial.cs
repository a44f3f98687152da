using System.IO.Ports;

namespace ISerialMP
{
    /// <summary>
    /// UART/Serial implementation of the ISerial interface
    /// </summary>
    public class SerialPort : ISerial
    {
        /// <summary>
        /// This property is specifically for Android Serial-Bluetooth UART ports.
        /// This is set by the Scanner instance to allow or not the return of the detected devices with 'Bluetooth' on their description.
        /// It does not affect in any way iOS and MacCatalyst since the target available list of serial ports is limited just the UART/USB and Network types (vcp sim ports). No BT.
        /// This way these platforms specific projects, do not affect the main shared code that generates the general available list of ports.
        /// </summary>
        public static bool IncludeBluetoothPorts { get; set; } = false;

        /// <summary>
        /// Returns the list of available UARTs/Serial Ports on the device
        /// </summary>
        public static List<DeviceRecord> GetPortNames 
        {
            get
            {
                // A new list is built on every read, so callers may keep or change it freely.
                var l = new List<DeviceRecord>(0);
                foreach (var p in HidSharp.DeviceList.Local.GetSerialDevices())
                {
                    // The friendly name is cut at its first '(' and trimmed, e.g. "USB Serial
                    // Device (COM3)" gives "USB Serial Device".
                    var FriendlyName = p.GetFriendlyName().Split('(')[0].Trim();
                    var record = new DeviceRecord(p.GetFileSystemName(), FriendlyName);
                    // The match is case-sensitive and checks the trimmed description, so
                    // "bluetooth" in lower case is kept.
                    if (!record.Description.Contains("Bluetooth") || IncludeBluetoothPorts)
                    {
                        l.Add(record);
                    }
                }
                return l;
            }
        }

        /// <summary>
        /// Returns the Serial UART device name (COMx under windows or /dev/xxxx under Unix environments)
        /// </summary>
        public string Name => DevInfo.Name;

        /// <summary>
        /// Returns the Serial UART device description
        /// </summary>
        public string Description => DevInfo.Description;

        /// <summary>
        /// Returns the Serial UART BaudRate
        /// </summary>
        public BaudRate BaudRate => DevInfo.BaudRate;

        public DeviceRecord DevInfo { get; protected set; }

        /// <summary>
        /// On uart we can get the description to test
        /// </summary>
        protected override string getPortDescription()
        {
            return DevInfo.ToString();
        }

        /// <summary>
        /// Just detecting the type on constructor
        /// </summary>
        public override IType Type { get; protected set; } = IType.UART;

        /// <summary>
        /// Serial Device constructor
        /// </summary>
        /// <param name="name">the device name (COMx or /dev/xxxx)</param>
        /// <param name="baudRate">the serial port BaudRate. Default: 115200</param>
        public SerialPort(string name, BaudRate baudRate)
        {
            DevInfo = new DeviceRecord(name);
            DevInfo.BaudRate = baudRate;
        }

        public SerialPort(DeviceRecord devInfo)
        {
            DevInfo = devInfo;
        }

        /// <inheritdoc/>
        public override async System.Threading.Tasks.Task<OperationResult> Open()
        {
            System.IO.Ports.SerialPort? p = null;
            string exMessage;
            try
            {
                exMessage = "Generic Error";
                // A SerialPortConfig in SpecialObject overrides the record's baud rate, DTR and
                // RTS. The values are written into DevInfo, so they stay for later opens and for
                // the BaudRate property.
                var prop = DevInfo.SpecialObject as SerialPortConfig;
                if (prop != null)
                {
                    DevInfo.BaudRate = prop.BaudRate;
                    DevInfo.DTREn = prop.DTREn;
                    DevInfo.RTSEn = prop.RTSEn;
                }

                // Name and BaudRate come from DevInfo, so this must follow the copy above.
                p = new System.IO.Ports.SerialPort(Name, (int)BaudRate);
                if (prop != null)
                {
                    // The casts map by number, so Parity and StopBits must keep the same numeric
                    // values as their System.IO.Ports counterparts. NotSet leaves the
                    // System.IO.Ports default.
                    if (prop.Parity != Parity.NotSet) p.Parity = (System.IO.Ports.Parity)prop.Parity;
                    if (prop.StopBits != StopBits.NotSet) p.StopBits = (System.IO.Ports.StopBits)prop.StopBits;
                    p.DataBits = prop.DataBits;
                }
                // Open runs on a worker thread. Its exception is kept only as the message, so
                // success is decided afterwards by p.IsOpen.
                await Task.Run(() =>
                 {
                     try
                     {
                         p.Open();
                         // DTR and RTS are applied only after the port is open.
                         p.DtrEnable = DevInfo.DTREn;
                         p.RtsEnable = DevInfo.RTSEn;
                     }
                     catch (Exception e)
                     {
                         exMessage = e.Message;
                     }
                 });

                if (p.IsOpen)
                {
                    // BaseStream is assigned before the connection event and before reading
                    // starts.
                    BaseStream = p.BaseStream;
                    OnConnectionChanged(new OperationResult(true, "UART Open"));
                    readStream();
                    return new OperationResult(true, "UART Open");
                }
                return new OperationResult(false, exMessage);
            }
            catch (UnauthorizedAccessException e)
            {
                return new OperationResult(false, e.Message);
            }
            catch (Exception e)
            {
                return new OperationResult(false, e.Message);
            }
        }

        /// <summary>
        /// Describes a Serial Device to use as constructor parameter
        /// </summary>
        public class DeviceRecord : GenericDeviceRecord
        {
            public string Name { get; protected set; }

            public string Description { get; protected set; }

            public BaudRate BaudRate { get; set; } = BaudRate.b115200;
            public bool DTREn { get; set; } = true;
            public bool RTSEn { get; set; } = true;

            public DeviceRecord(string name, string description) : base(IType.UART)
            {
                Name = name;
                Description = description;
            }

            /// <summary>
            /// Records are equal when Name followed by Description gives the same string; Scanner's
            /// IndexOf relies on this to match a fresh scan with a known port.
            /// </summary>
            public override bool Equals(object? obj)
            {
                if (obj is DeviceRecord r)
                {
                    var n = r.Name + r.Description;
                    var en = Name + Description;
                    return n.Equals(en);
                }
                return false;
            }
            public override int GetHashCode()
            {
                return (Description + Name).GetHashCode();
            }

            public DeviceRecord(string name) : base(IType.UART)
            {
                Name = name;
                // A record built from a name alone can still equal a scanned one only if the
                // combined strings match.
                Description = "Maually selected UART";
            }

            public override string ToString()
            {
                return "[" + Name + "] " + Description;
            }

            public override ISerial MakePort()
            {
                return new SerialPort(this)
                { Timeout = 250 };
            }
        }

        /// <summary>
        /// Detects and informs about serial UARTs attachment or detachment (Devices conected via serial)
        /// </summary>
        public class Scanner
        {
            public delegate void AttachmentEvent(object sender, DeviceRecord record, bool attached);

            public event AttachmentEvent SerialPortAttached;

            protected void OnSerialPortAttached(DeviceRecord record, bool attached)
            {
                // Handlers run on UIContext, not on the scan thread, and in post order.
                UIContext.Post(s => SerialPortAttached?.Invoke(this, record, attached), null);
            }

            /// <summary>
            /// Informs if the scanner is running
            /// </summary>
            public bool Scanning { get; protected set; }
            public List<DeviceRecord> Devices { get; protected set; } = new List<DeviceRecord>();
            /// <summary>
            /// Will allow or not to scan and detect serial ports for this specific instance
            /// </summary>
            public bool IsEnabled { get; set; } = true;
            public Scanner() { }
            /// <summary>
            /// Scan for new UARTs infinetly
            /// </summary>
            public void Scan()
            {
                scan(0);
            }

            public void Scan(int duration)
            {
                scan(duration);
            }
            public void Stop()
            {
                // Clearing Devices means a later scan reports every present port as attached
                // again.
                lock (Devices) Devices.Clear();
                // The loop sees this only at its next check, up to about 750 ms later.
                Scanning = false;
            }

            protected List<DeviceRecord> GetSerialPorts()
            {
                return GetPortNames;
            }

            protected void scan(int duration)
            {
                // A second call while a scan runs returns without starting another loop.
                if (!Scanning)
                    Scanning = true;
                else return;

                Task.Run(() =>
                {
                    var sw = new System.Diagnostics.Stopwatch();
                    // With duration 0 the stopwatch never starts, elapsed stays 0 and 0 <= 0
                    // holds, so the loop runs until Stop. With 5000 it ends after about 5 s.
                    if (duration > 0)
                        sw.Start();

                    while (Scanning && sw.ElapsedMilliseconds <= duration)
                    {
                        // While disabled the loop keeps sleeping; known devices are neither added,
                        // updated nor removed.
                        if (IsEnabled)
                        {
                            var ll = GetSerialPorts();
                            lock (Devices) // Stop and the removals posted below change the list from other threads
                            {
                                foreach (var p in ll)
                                {
                                    // An already known port keeps its first record and only gets
                                    // Update; the fresh record is dropped.
                                    var i = Devices.IndexOf(p);
                                    if (i < 0)
                                    {
                                        Devices.Add(p);
                                        OnSerialPortAttached(p, true);
                                    }
                                    else Devices[i].Update();
                                }

                                foreach (var p in Devices)
                                {
                                    // TimeSpan(0,0,0,1,5) is 1 s 5 ms; a record with an older
                                    // TimeStamp is reported detached.
                                    if (DateTime.UtcNow - p.TimeStamp > new TimeSpan(0, 0, 0, 1, 5))
                                    {
                                        // The removal is posted rather than done here because
                                        // removing from Devices inside this foreach would throw.
                                        UIContext.Post(s =>
                                        {
                                            lock (Devices) Devices.Remove(p);
                                            OnSerialPortAttached(p, false);
                                        }, null);
                                    }
                                }
                            }
                        }
                        System.Threading.Thread.Sleep(750);
                    }

                    // Reached after Stop and after a timed scan ends, so Scanning is false in both
                    // cases.
                    Scanning = false;
                    return;
                });
            }
        }
    }
}

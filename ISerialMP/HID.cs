/*
 * Finds, opens and writes to USB HID devices through HidSharp, and tracks when they are attached
 * or removed. GetHidDevices turns the HidSharp list for a VID/PID into DeviceRecords. A record's
 * MakePort builds an HIDPort, whose Open picks the device by path or takes the first match, opens
 * its stream and hands it to the base class as BaseStream. Write splits data into reports with a
 * three-byte header, and processData reads incoming reports using the length in the same header
 * position. Scanner polls the filter pairs on a background task, keeps Devices current by
 * timestamp, and posts attach and detach events through UIContext.
 */
using System.Collections.Concurrent;
using HidSharp;

namespace ISerialMP
{
    public class HIDPort : ISerial
    {
        /// <summary>
        /// Builds a record for each HidSharp device matching vid and pid; a device whose name or
        /// serial lookup throws is left out instead of failing the whole list.
        /// </summary>
        public static List<DeviceRecord> GetHidDevices(int vid, int pid)
        {
            var l = HidSharp.DeviceList.Local.GetHidDevices(vid, pid);
            List<DeviceRecord> r = new List<DeviceRecord>();
            foreach (var p in l)
            {
                try
                {
                    r.Add(new(p.VendorID, p.ProductID, p.GetFriendlyName(), p.GetSerialNumber(), p.DevicePath));
                }
                catch { }
            }
            return r;
        }

        public HIDPort.DeviceRecord DevInfo { get; protected set; }
        protected HidSharp.HidDevice? device { get; set; }

        public override IType Type { get; protected set; } = IType.HID;

        /// <summary>
        /// Holds writes that arrive while it is non-empty; the sending loop in Write drains it
        /// after finishing the current buffer.
        /// </summary>
        protected ConcurrentQueue<byte[]> txQueue = new();
        /// <summary>
        /// Payload bytes per report; with the three-byte header each report sent is at most 65
        /// bytes.
        /// </summary>
        readonly int reportSize = 62;

        public HIDPort(DeviceRecord devInfo)
        {
            DevInfo = devInfo;
        }

        /// <summary>
        /// The record gets empty name, serial and path; the empty DevicePath makes Open take the
        /// first device matching vid and pid.
        /// </summary>
        public HIDPort(int vid, int pid)
        {
            DevInfo = new DeviceRecord(vid, pid, string.Empty, string.Empty, string.Empty);
        }

        public override async System.Threading.Tasks.Task<OperationResult> Open()
        {
            // -1 is the VendorID default of a DeviceRecord.
            if (DevInfo?.VendorID == -1)
                return new OperationResult(false, "Invalid Vendor ID");

            if (!IsOpen)
            {
                var devicesList = HidSharp.DeviceList.Local.GetHidDevices(DevInfo?.VendorID, DevInfo?.ProductID);
                HidSharp.HidDevice? d = null;
                try
                {
                    await Task.Run(() =>
                    {
                        // With a path, only the device with exactly that path is used; if none
                        // matches, device becomes null, no stream is opened and Open returns the
                        // no-stream error.
                        if (DevInfo?.DevicePath.Equals(string.Empty) != true)
                        {
                            foreach (var p in devicesList)
                            {
                                if (p.DevicePath.Equals(DevInfo?.DevicePath))
                                {
                                    d = p;
                                    break;
                                }
                            }
                            device = d;
                        }
                        else if (devicesList.Count() > 0)
                        {
                            device = devicesList.ElementAt(0);
                        }

                        // An exception thrown here surfaces through the await and is returned as a
                        // failed result carrying its message.
                        BaseStream = device?.Open();
                    });
                }
                catch (Exception e)
                {
                    return new OperationResult(false, e.Message);
                }

                if (BaseStream != null)
                {
                    // Infinite timeouts keep reads from timing out while the device is idle.
                    BaseStream.ReadTimeout = System.Threading.Timeout.Infinite;
                    BaseStream.WriteTimeout = System.Threading.Timeout.Infinite;
                    // The connection event is raised only once a stream exists, and before
                    // readStream is called.
                    OnConnectionChanged(new OperationResult(true, "HID Device Open"));
                    readStream();
                    return new OperationResult(true, "HID Device Open");
                }
                return new OperationResult(false, "Error Opening Device, no Stream");
            }
            return new OperationResult(false, "HID Device already open");
        }

        public override async Task Write(byte[] data)
        {
            await pLock.WaitAsync(); // one transfer at a time, so that the reports of two writes do not interleave
            try
            {
                // Data is sent directly only when nothing is queued; otherwise it is appended to
                // txQueue for the running loop to pick up.
                if (txQueue.Count == 0)
                    await Task.Run(async () =>
                    {
                        ByteBuffer buff = new ByteBuffer(data);
                        do
                        {
                            // Takes up to reportSize bytes from the front: 150 bytes go out as
                            // payloads of 62, 62 and 26, i.e. reports of 65, 65 and 29 bytes.
                            var b = buff.GetRange(0, buff.Count < reportSize ? buff.Count : reportSize);
                            buff.RemoveRange(0, b.Count);
                            // Header 1, 0, payload length; the third byte is the same length field
                            // processData reads on incoming reports.
                            b.InsertRange(0, new byte[] { 1, 0, (byte)b.Count });

                            await BaseStream.WriteAsync(b.ToArray(), 0, b.Count);
                            // Once the current buffer is used up, the next queued array (empty if
                            // null) is taken, so one call can send several queued writes.
                            if (buff.Count == 0 && txQueue.Count > 0)
                                if (txQueue.TryDequeue(out byte[]? b1))
                                    buff = new ByteBuffer(b1 ?? new byte[] { });
                        }
                        while (buff.Count > 0);
                    });
                else
                    txQueue.Enqueue(data);
            }
            finally
            {
                pLock.Release();
            }
        }

        /// <summary>
        /// On HID we can get the hid friendly name, nice!
        /// </summary>
        protected override string getPortDescription()
        {
            return DevInfo?.ToString() ?? "Null HID Name";
        }

        /// <summary>
        /// HID Data packet seems to have the 3rd byte indicating received data length. not standard though!
        /// </summary>
        protected override void processData(byte[] src, int count)
        {
            // Byte 2 holds the payload length and the payload starts at byte 3, matching the
            // header Write adds; count is not used.
            int len = src[2];
            buffer.Add(src, 3, len);
        }

        public class DeviceRecord : GenericDeviceRecord
        {

            public override string ToString()
            {
                return $"{FriendlyName} [{Serial}]";
            }

            public int VendorID { get; protected set; } = -1;
            public int ProductID { get; protected set; } = -1;
            public string FriendlyName { get; protected set; } = "N/A";
            public string Serial { get; protected set; } = "N/A";
            public string DevicePath { get; protected set; } = "N/A";

            public DeviceRecord(int vid, int pid, string fname, string serial, string devicePath) : base(IType.HID)
            {
                VendorID = vid;
                ProductID = pid;
                FriendlyName = fname;
                Serial = serial;
                DevicePath = devicePath;
                TimeStamp = DateTime.UtcNow;
            }

            /// <summary>
            /// Equality is by Serial only, so the Scanner's IndexOf treats two records with the
            /// same serial as one device whatever their path. Other types are compared through a
            /// string property named Serial found by reflection; anything else is unequal.
            /// </summary>
            public override bool Equals(object? obj)
            {
                if (obj is DeviceRecord h)
                {
                    return Serial.Equals(h.Serial);
                }
                var s = obj?.GetType()?.GetProperty("Serial")?.GetValue(obj);
                if (s is string ss)
                    return Serial.Equals(ss);
                else
                    return false;
            }
            public override int GetHashCode()
            {
                // Hashes Serial, consistent with Equals.
                return Serial.GetHashCode();
            }

            public override ISerial MakePort()
            {
                // Each port made from a record gets a Timeout of 250.
                return new HIDPort(this)
                { Timeout = 250 };
            }
        }

        public class Scanner
        {
            public delegate void AttachmentEvent(object sender, DeviceRecord hidRecord, bool attached);

            public event AttachmentEvent HidAttachmentEvent;

            protected void OnHidAttachmentEvent(DeviceRecord record, bool attached)
            {
                // Handlers run through UIContext.Post rather than on the scanning task.
                UIContext.Post(s => HidAttachmentEvent?.Invoke(this, record, attached), null);
            }

            public bool Scanning { get; protected set; }
            public List<DeviceRecord> Devices { get; protected set; } = new List<DeviceRecord>();
            /// <summary>
            /// The VID/PID pairs polled each pass; with an empty filter nothing is found and listed
            /// devices age out.
            /// </summary>
            public List<VidPidPair> Filter { get; protected set; } = new List<VidPidPair>();
           
            public Scanner()
            {
            }
            /// <summary>
            /// Scan for new HIDs infinetly
            /// </summary>
            public void Scan()
            {
                scan(0);
            }

            public void Scan(int duration)
            {
                scan(duration);
            }
            /// <summary>
            /// After Devices is cleared, devices still present are reported as attached again by
            /// the next Scan; the loop ends at its next Scanning check.
            /// </summary>
            public void Stop()
            {
                lock (Devices) Devices.Clear();
                Scanning = false;
            }

            protected void scan(int duration)
            {
                List<DeviceRecord> toDelete = new List<DeviceRecord>();
                // A second call while Scanning is true returns without starting another loop.
                if (!Scanning)
                    Scanning = true;
                else return;

                Task.Run(() =>
                {
                    var sw = new System.Diagnostics.Stopwatch();
                    // With duration 0 the stopwatch never starts, so ElapsedMilliseconds stays 0
                    // and the loop runs until Stop; with 3000 it ends once more than 3000 ms have
                    // elapsed.
                    if (duration > 0)
                        sw.Start();

                    while (Scanning && sw.ElapsedMilliseconds <= duration)
                    {
                        lock (Devices) // Stop clears the list from another thread
                        {
                            foreach (VidPidPair p in Filter)
                            {
                                foreach (DeviceRecord d in GetHidDevices(p.VID, p.PID))
                                {
                                    // IndexOf uses DeviceRecord.Equals, so a known serial only
                                    // refreshes the stored record's timestamp.
                                    var i = Devices.IndexOf(d);
                                    if (i < 0)
                                    {
                                        Devices.Add(d);
                                        OnHidAttachmentEvent(d, true);
                                    }
                                    else Devices[i].Update();
                                }
                            }

                            // Removals are collected in toDelete because Devices cannot be changed
                            // while it is being enumerated.
                            toDelete.Clear();
                            foreach (var p in Devices)
                            {
                                // TimeSpan(0,0,0,1,5) is 1.005 s; with passes about 750 ms apart,
                                // a device missing from one poll is usually kept and dropped on a
                                // later one.
                                if (DateTime.UtcNow - p.TimeStamp > new TimeSpan(0, 0, 0, 1, 5))
                                {
                                    toDelete.Add(p);
                                    // Posts a callback that calls OnHidAttachmentEvent, which
                                    // posts the detach event once more.
                                    UIContext.Post(s => OnHidAttachmentEvent(p, false), null);
                                }
                            }

                            if (toDelete.Count > 0)
                                foreach (DeviceRecord p in toDelete)
                                    Devices.Remove(p);
                        }

                        System.Threading.Thread.Sleep(750);
                    }

                    // Reached after Stop or when the duration runs out, so a later Scan can start
                    // again.
                    Scanning = false;
                    return;
                });
            }
        }
    }
}

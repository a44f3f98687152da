/*
 * Gathers the devices reported by the BLE, serial and HID scanners and shows the selected one's
 * levels in eight small tanks. On Connect it opens the device's port, identifies the product,
 * reads its configuration and swaps the device list for a system view. records, devices and the
 * picker's items share one index per device: a device seen again is updated in place, not added. A
 * view that reports disconnection brings the device list back.
 */
using G70xSystem;
using G70xToolMP.AppCore;
using ISerialMP;
using ISerialMP.Interop;

namespace G70xToolMP
{
    /// <summary>
    /// The device list: the displays found by the BLE, serial and HID scanners, the selected one's tank levels,
    /// Connect (the product's system in its view) and Firmware (the update popup).
    /// </summary>
    public partial class MainPage : ContentPage
    {
        private readonly NativeService native = new NativeService();
        private readonly List<PRecord> records = new List<PRecord>();
        /// <summary>
        /// Same index as records and the picker's items.
        /// </summary>
        private readonly List<UniversalDeviceRecord> devices = new List<UniversalDeviceRecord>();
        private readonly List<SmallTank> smallTanks = new List<SmallTank>();

        public MainPage()
        {
            InitializeComponent();
            // showTanks fills the slots past the record's tank count with -1.
            for (int i = 0; i < 8; i++)
            {
                smallTanks.Add(new SmallTank { ID = i });
                tankLayout.Children.Add(smallTanks[i]);
            }
            devicePicker.SelectedIndexChanged += (s, e) => showTanks();
            connectButton.Clicked += ConnectButton_Clicked;
            firmwareButton.Clicked += FirmwareButton_Clicked;

            // All three scanners share one handler, so PRecord's equality alone decides whether a
            // device is new.
            native.BLE.NewDeviceDiscovered += Device_Discovered;
            native.Serial.NewDeviceDiscovered += Device_Discovered;
            native.HID.NewDeviceDiscovered += Device_Discovered;
            native.BLE.StartScanner();
            native.Serial.StartScanner();
            native.HID.StartScanner();
        }

        private void Device_Discovered(object? sender, UniversalDeviceRecord r)
        {
            var record = new PRecord(r);
            int index = records.IndexOf(record);
            if (index < 0)
            {
                records.Add(record);
                devices.Add(r);
                devicePicker.Items.Add(record.Description);
            }
            else
            {
                // The kept record is updated, and the device record replaced, so Connect builds
                // its port from the latest sighting.
                records[index].Update(record);
                devices[index] = r;
                // The levels are redrawn only when the updated device is the one shown.
                if (index == devicePicker.SelectedIndex) showTanks();
            }
        }

        private void showTanks()
        {
            var state = records[devicePicker.SelectedIndex].TankState;
            // E.g. a state of 3 entries: slots 0 to 2 get its levels, slots 3 to 7 get -1.
            for (int i = 0; i < smallTanks.Count; i++) smallTanks[i].State = i < state.Count ? state[i] : -1;
        }

        private async void ConnectButton_Clicked(object? sender, EventArgs e)
        {
            if (devicePicker.SelectedIndex < 0) return;
            ISerial port = devices[devicePicker.SelectedIndex].MakePort;
            try
            {
                var open = await port.Open();
                // Each failure throws, so the catch closes the port and reports the message in one
                // place.
                if (!open.Result) throw new Exception(open.String);
                var sys = new G70xSys(port);
                // GetVersion supplies Product, Maj and VerStr, which choose the system class
                // below.
                if (!await sys.GetVersion()) throw new Exception("Unknown or silent device");

                G70xSys system;
                bool read;
                // Only a G709BTP7 becomes BTP7v1 and only a SOUL of major version 1 becomes
                // Soul_V1; any other device is read as Soul_V2.
                if (sys.Product == Product.G709BTP7)
                {
                    var btp7 = new BTP7v1(sys);
                    read = await btp7.GetConfiguration();
                    system = btp7;
                }
                else if (sys.Product == Product.SOUL && sys.Maj == 1)
                {
                    var v1 = new Soul_V1(sys);
                    // The && skips the tank configuration when the diagnostics fail.
                    read = await v1.GetDiagnostics() && await v1.GetTankConfig();
                    system = v1;
                }
                else
                {
                    var v2 = new Soul_V2(sys);
                    read = await v2.GetConfiguration();
                    system = v2;
                }
                if (!read) throw new Exception("No configuration from " + sys.VerStr);

                // BTP7v1 and Soul_V1 get a SystemView; Soul_V2 gets a SoulV2View around a
                // Soul2Control, whose constructor loads the settings and starts the system.
                if (system is BTP7v1 || system is Soul_V1)
                {
                    var view = new SystemView();
                    view.ConnectionChanged += View_ConnectionChanged;
                    await view.SetG70xSystem(system);
                    view.ConnectionState = ConnectionState.Connected;
                    show(view);
                }
                else
                {
                    var view = new SoulV2View(new Soul2Control(system));
                    view.ConnectionChanged += View_ConnectionChanged;
                    show(view);
                }
            }
            catch (Exception ex)
            {
                // The port is closed on any failure, also after a successful Open.
                port.Close();
                await DisplayAlert("Connection failed", ex.Message, "OK");
            }
        }

        private void show(View view)
        {
            systemArea.Content = view;
            // show(null) hides the system area and brings the device list back.
            systemArea.IsVisible = view != null;
            deviceList.IsVisible = view == null;
        }

        private void View_ConnectionChanged(object? sender, bool connected)
        {
            // Only a disconnection acts; the view is swapped on the main thread.
            if (!connected) MainThread.BeginInvokeOnMainThread(() => show(null));
        }

        private async void FirmwareButton_Clicked(object? sender, EventArgs e)
        {
            // Nothing opens while no device is selected.
            if (devicePicker.SelectedIndex > -1) await new FirmwareUpdatePopup(devices[devicePicker.SelectedIndex]).Open();
        }
    }
}

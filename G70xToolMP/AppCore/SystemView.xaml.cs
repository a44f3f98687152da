/*
 * Binds one G70xSys device to a page of eight tank controls, two alarm (warning and shutdown)
 * controls and a display panel, and lets the user edit, write, load and save its settings.
 * SetG70xSystem stops any previous system, hooks port and stop events, fills the controls through
 * populateUI, then subscribes to level updates and starts the new system. Edits stay in the
 * controls and in the display tuple until Write copies them into Sys. Comparison helpers set one
 * flag per tank plus one for the display panel in changed, and that array alone decides whether
 * the Load/Reload button reloads from Sys or opens a preset file.
 */
using ISerialMP;
using G70xSystem;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System.Text.Json;
using G70xSys = G70xSystem.G70xSys;

namespace G70xToolMP.AppCore;

public partial class SystemView : ContentView
{
    #region Fields

    public event EventHandler<bool>? ConnectionChanged;

    #endregion

    #region Properties

    /// <summary>
    /// Only Connected and Disconnected change visibility; the transitional states leave the view as
    /// it is.
    /// </summary>
    public ConnectionState ConnectionState
    {
        set
        {
            switch (value)
            {
                case ConnectionState.Connected:
                    IsVisible = true;
                    break;
                case ConnectionState.Connecting:
                    break;
                case ConnectionState.Disconnecting:
                    break;
                case ConnectionState.Disconnected:
                    IsVisible = false;
                    break;
            }
        }
    }

    /// <summary>
    /// Stays null until SetG70xSystem assigns it, so handlers that read Sys without a null check,
    /// such as selectTank and Tank_Modified, rely on that call having happened first.
    /// </summary>
    public G70xSys Sys { get; protected set; } = null!;
    #endregion

    #region Constructor
    public SystemView()
    {
        InitializeComponent();

        // List order must match the TankId values, because handlers index both tanks and Sys.Tanks
        // with (int)tank.ID and ignore the event when tanks[index] is not the sender.
        tanks.AddRange([fresh1, grey1, black1, fresh2, grey2, black2, grey3, lpg]);

        foreach (var tank in tanks) tank.Clicked += Tank_Clicked;
        foreach (var tank in tanks) tank.Modified += Tank_Modified;

        // Only the LPG control's calibration button is wired here.
        lpg.CalibrationButton.Clicked += CalibrationButton_Clicked;
        reloadButton.Clicked += ReloadButton_Clicked;
        saveButton.Clicked += SaveButton_Clicked;
        writeButtonClick.Clicked += WriteButtonClick_Clicked;
        closeButton.Clicked += CloseButton_Clicked;
        keypadButton.Clicked += KeypadButton_Clicked;
    }

    #endregion

    #region Definitions
    private GTank? focusedTank;
    /// <summary>
    /// Pending display edits: Item1 brightness (0..9), Item2 always-on display, Item3 C4P mode.
    /// They are compared against Sys, copied into Sys on Write and written into saved presets.
    /// </summary>
    protected (int, bool, bool) display;
    /// <summary>
    /// Holds 0 until the keypad returns a code; Write casts it to ushort for Sys.SaveKey.
    /// </summary>
    private int savekey;
    /// <summary>
    /// Mirrors whether any changed flag is set; true makes the shared button discard edits, false
    /// makes it open a preset file.
    /// </summary>
    private bool reload;
    private static readonly string android_file_type = "text/plain";
    private static readonly string ios_file_type = "com.pelralio.s7x";
    private static readonly string winui_file_type = ".s7x";
    /// <summary>
    /// Picker filter per platform; platforms without an entry get no type filter from this
    /// dictionary.
    /// </summary>
    private static readonly FilePickerFileType customFileType =
    new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
    {
                    { DevicePlatform.WinUI, new[] { winui_file_type } },
                    { DevicePlatform.Android, new[] { android_file_type } },
                    { DevicePlatform.iOS, new[] { ios_file_type } },
    });
    #endregion

    #region Bluetooth Connection / Status Handling
    private async void CalibrationButton_Clicked(object? sender, EventArgs e)
    {
        if (sender is Button button)
        {
            // The button stays disabled while the calibration request is awaited, so repeated taps
            // cannot start a second one.
            button.IsEnabled = false;

            if (await Sys.CalibrateLPG())
            {
                await AppX.Page.DisplayAlert("Calibration OK", this.Sys.LastResponse.String, "OK");
            }
            else
            {
                await AppX.Page.DisplayAlert("Calibration failed", this.Sys.LastResponse.String, "OK");
            }

            button.IsEnabled = true;
        }
    }
    private async void KeypadButton_Clicked(object? sender, EventArgs e)
    {
        Keypad keypad = new Keypad(AppX.Page);
        var code = await keypad.Open();
        // A negative code means nothing was entered and the previous key is kept; e.g. 4660 is
        // shown as "Key: 1234" in four hex digits.
        if (code > -1) { savekey = code; keypadButton.Text = "Key: " + savekey.ToString("X4"); }
    }
    private void CloseButton_Clicked(object? sender, EventArgs e)
    {
        Sys?.Stop();
    }
    private void Sys_Stopped(object? sender, EventArgs e)
    {
        // The port is closed and the handler removed only when the sender is a G70xSys with a
        // port; otherwise the subscription remains.
        if (sender is G70xSys sys && sys.Port != null)
        {
            sys.Port.Close();
            sys.Stopped -= Sys_Stopped;
        }
    }

    public async Task<bool> SetG70xSystem(G70xSys sys)
    {
        if (sys != null)
        {
            // Panels are shown by concrete system type: display panel and keypad only for BTP7v1,
            // shutdown control for everything except Soul_V1.
            displayPanel.IsVisible = sys is BTP7v1;
            shutdownControl.IsVisible = sys is not Soul_V1;
            keypadButton.IsVisible = sys is BTP7v1;

            // The old system's Update is detached and the system stopped before replacement, so
            // its level packets no longer reach the tank controls.
            if (Sys != null) Sys.Update -= Sys_Update;
            Sys?.Stop();

            this.Sys = sys;

            // The exception is thrown after Sys has already been replaced, so the view then holds
            // a system that was not started.
            if (Sys.Port != null)
            {
                Sys.Port.ConnectionChanged += Port_ConnectionChanged;
                Sys.Stopped += Sys_Stopped;

            }
            else
                throw new Exception("Port was null, SystemView");

            // Controls get their TankData before Update is subscribed and Start is called, so
            // level packets arrive on populated tanks.
            await populateUI(Sys);
            Sys.Update += Sys_Update;
            Sys.Start();
            return true;
        }
        else return false;
    }

    /// <summary>
    /// Only failed results are acted on. The handler removes itself from the port, so the loss is
    /// reported once, and raises ConnectionChanged on the main thread because subscribers touch the
    /// UI.
    /// </summary>
    private void Port_ConnectionChanged(object? sender, ISerialMP.OperationResult r)
    {

        if (!r.Result)
        {
            if (sender is ISerial port)
                port.ConnectionChanged -= Port_ConnectionChanged;

            MainThread.InvokeOnMainThreadAsync(() =>
            {
                ConnectionChanged?.Invoke(this, false);
            });
        }
    }

    #endregion

    #region Populate the layout according to the g70xSystem provided
    /// <summary>
    /// Change handlers are detached while values are written into the controls so these
    /// programmatic changes do not run modification checks; they are reattached at the end.
    /// </summary>
    protected async Task populateUI(G70xSys sys)
    {
        brSlider.ValueChanged -= Slider_ValueChanged;
        c4pModeCheck.CheckedChanged -= C4pModeCheck_CheckedChanged;
        alwaysonCheck.CheckedChanged -= AlwaysonCheck_CheckedChanged;
        warningControl.TankModified -= Setpoint_Tank_Modified;
        shutdownControl.TankModified -= Setpoint_Tank_Modified;

        c4pModeCheck.IsChecked = sys.C4PMode;
        alwaysonCheck.IsChecked = sys.AlwaysOnDisplay;

        // Brightness 0..9 is shown as 1..10, e.g. 4 gives slider 5 and "BR 5". slider_val is
        // synced so a ValueChanged carrying the same value is ignored.
        brSlider.Value = sys.Brightness + 1;   // 0 - 9
        brLabel.Text = "BR " + brSlider.Value.ToString();
        slider_val = (int)brSlider.Value;

        display.Item1 = sys.Brightness;
        display.Item2 = sys.AlwaysOnDisplay;
        display.Item3 = sys.C4PMode;

        var flags = sys.OutputPolarity.ToArray();
        warningControl.SetOutputArray(flags);
        shutdownControl.SetOutputArray(flags);

        // The modified flags are cleared only after this short pause, once the output arrays have
        // been applied.
        await Task.Delay(50);

        warningControl.IsModified = false;
        shutdownControl.IsModified = false;
        setDisplayPanelModified(false);

        // Sys.Tanks must hold no more entries than the eight controls, because each entry is
        // assigned by index.
        for (int i = 0; i < sys.Tanks.Count; i++)
        {
            tanks[i].TankData = sys.Tanks[i];
            tanks[i].IsModified = false;
        }

        reload = false;
        reloadButton.Text = "Load";

        // The first tank is focused so the alarm controls show its setpoints against the matching
        // Sys tank.
        selectTank(fresh1);

        brSlider.ValueChanged += Slider_ValueChanged;
        c4pModeCheck.CheckedChanged += C4pModeCheck_CheckedChanged;
        alwaysonCheck.CheckedChanged += AlwaysonCheck_CheckedChanged;
        warningControl.TankModified += Setpoint_Tank_Modified;
        shutdownControl.TankModified += Setpoint_Tank_Modified;
    }

    /// <summary>
    /// Red 2-pixel border while display edits are pending, default 1-pixel theme border otherwise.
    /// </summary>
    protected void setDisplayPanelModified(bool state)
    {
        if (state)
        {
            displayPanel.StrokeThickness = 2;
            displayPanel.Stroke = Brush.Red;
        }
        else
        {
            displayPanel.StrokeThickness = 1;
            displayPanel.Stroke = AppX.DefaultBorderStroke;  //Theme!
        }
    }

    /// <summary>
    /// Recomputes only the Enabled/StackCal comparison for the tank, marks the sending control with
    /// it and updates that tank's slot in changed.
    /// </summary>
    private void TankControl_TankModified(object? sender, GTank tank)
    {
        if (sender is TankControl tc)
        {
            int index = (int)tank.ID;           //Converting guaranteed

            if (tank == tanks[index])
            {
                var modified = checkIfTankIsModified(tank, Sys.Tanks[index]);
                tc.IsModified = modified;
                changed[index] = modified;
                defineReloadButtonVisibility();
            }
        }
    }

    /// <summary>
    /// Same comparison as above, but the control flag is set inside checkIfTankIsModified instead
    /// of here.
    /// </summary>
    private void Tank_Modified(object? sender, EventArgs e)
    {
        if (sender is GTank tank)
        {
            int index = (int)tank.ID;          //Converting guaranteed

            if (tank == tanks[index])
            {
                var modified = checkIfTankIsModified(tank, Sys.Tanks[index]);
                changed[index] = modified;

                defineReloadButtonVisibility();
            }
        }
    }

    /// <summary>
    /// Rebuilds every flag after a preset was loaded into the controls. Each tank flag combines its
    /// tank and setpoint comparisons; the alarm controls then use the focused tank (Fresh_1 when
    /// none is focused) plus their selected output's polarity.
    /// </summary>
    protected void fullModificationsCheck()
    {
        var modified = false;

        for (int i = 0; i < tanks.Count; i++)
        {
            modified = checkIfTankIsModified(tanks[i], Sys.Tanks[i]);
            modified |= checkIfSetpointIsModified(tanks[i], Sys.Tanks[i]);

            // Needed because checkIfSetpointIsModified overwrote IsModified with its own result;
            // this restores the combined value.
            tanks[i].IsModified = modified;
            changed[i] = modified;
        }

        int index = (int)(focusedTank?.ID ?? TankId.Fresh_1);

        //First the tank
        bool tankModified = checkIfTankIsModified(tanks[index], Sys.Tanks[index]);
        modified = tankModified;
        int target = warningControl.SelectedTargetIndex;
        // SelectedTargetIndex -1 means no output is selected and is skipped; e.g. target 2
        // compares OutputConfig[2] with Sys.OutputPolarity[2].
        if (target > -1 && target < Sys.OutputPolarity.Count) modified |= (warningControl.OutputConfig[target] != Sys.OutputPolarity[target]);
        warningControl.IsModified = modified;

        modified = tankModified;
        target = shutdownControl.SelectedTargetIndex;
        if (target > -1 && target < Sys.OutputPolarity.Count) modified |= (shutdownControl.OutputConfig[target] != Sys.OutputPolarity[target]);
        shutdownControl.IsModified = modified;

        checkIfDisplayPanelIsModified();
        defineReloadButtonVisibility();
    }

    /// <summary>
    /// Combines the tank's setpoint comparison with the selected output's polarity, then writes
    /// that result to the tank, the alarm control and the tank's changed slot.
    /// </summary>
    private void Setpoint_Tank_Modified(object? sender, GTank tank)
    {
        if (sender is AlarmControl ac)
        {
            int index = (int)tank.ID;          //Converting guaranteed

            if (tank == tanks[index])
            {
                var modified = checkIfSetpointIsModified(tank, Sys.Tanks[index]);
                var target = ac.SelectedTargetIndex;
                // Same bounds rule as in fullModificationsCheck: indexes outside OutputPolarity
                // are not compared.
                if (target > -1 && target < Sys.OutputPolarity.Count) modified |= (ac.OutputConfig[ac.SelectedTargetIndex] != Sys.OutputPolarity[ac.SelectedTargetIndex]);
                tank.IsModified = modified;
                ac.IsModified = modified;
                changed[index] = modified;
                defineReloadButtonVisibility();
            }
        }
    }

    /// <summary>
    /// Compares the six warning/shutdown fields and sets the tank's IsModified as a side effect,
    /// replacing whatever an earlier check had set.
    /// </summary>
    protected bool checkIfSetpointIsModified(GTank tank, Tank tank2)
    {
        bool modified = false;
        //compare
        modified |= (tank.TankData.ShutdownSetpoint != tank2.ShutdownSetpoint);
        modified |= (tank.TankData.WarningSetpoint != tank2.WarningSetpoint);
        modified |= (tank.TankData.ShutdownTarget != tank2.ShutdownTarget);
        modified |= (tank.TankData.WarningTarget != tank2.WarningTarget);
        modified |= (tank.TankData.Shutdown_Below_NC != tank2.Shutdown_Below_NC);
        modified |= (tank.TankData.Warning_Below_NC != tank2.Warning_Below_NC);
        tank.IsModified = modified;
        return modified;
    }

    /// <summary>
    /// Only Enabled and StackCal are compared here; setpoint fields belong to
    /// checkIfSetpointIsModified.
    /// </summary>
    protected bool checkIfTankIsModified(GTank tank, G70xSystem.Tank tank2)
    {
        bool modified = false;                  // Initially assume the tank values were not modified

        //perform all checks!        
        modified |= (tank.TankData.Enabled != tank2.Enabled);
        modified |= (tank.TankData.StackCal != tank2.StackCal);

        tank.IsModified = modified;            // Update the tank control indicator    
        return modified;                       // and return the result
    }


    /// <summary>
    /// The result goes into changed[8], the display panel's slot. With Sys null the slot is cleared
    /// and the border is left unchanged.
    /// </summary>
    protected bool checkIfDisplayPanelIsModified()
    {
        //compare 
        bool panelModified = false;
        if (Sys != null)
        {
            panelModified |= (Sys.Brightness != display.Item1);
            panelModified |= (Sys.AlwaysOnDisplay != display.Item2);
            panelModified |= (Sys.C4PMode != display.Item3);

            setDisplayPanelModified(panelModified);
        }

        changed[8] = panelModified;
        defineReloadButtonVisibility();
        return panelModified;
    }

    protected void defineReloadButtonVisibility()
    {
        //Check for modifications and set the load/reload button accordingly
        bool modified = false;

        // OR over all nine slots: any modified tank or the display panel switches the button to
        // Reload.
        for (int i = 0; i < changed.Length; i++) modified |= changed[i];

        reload = modified;
        reloadButton.Text = modified ? "Reload" : "Load";
    }

    private void SaveButton_Clicked(object? sender, EventArgs e)
    {
        saveSettings();
    }

    private async void WriteButtonClick_Clicked(object? sender, EventArgs e)
    {
        if (Sys != null)
        {
            // Pending values are copied into Sys before Write so the device receives the edits;
            // brightness is narrowed to byte and each tank imported by index.
            Sys.SaveKey = (ushort)savekey;
            Sys.Brightness = (byte)display.Item1;
            Sys.C4PMode = display.Item3;
            Sys.AlwaysOnDisplay = display.Item2;

            for (int i = 0; i < tanks.Count; i++)
            {
                Sys.Tanks[i].Import(tanks[i].TankData);
            }

            await Sys.Write();

            await AppX.Page.DisplayAlert("", Sys.LastResponse.String, "OK");
        }
    }

    private void AlwaysonCheck_CheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        if (Sys != null)
        {
            display.Item2 = alwaysonCheck.IsChecked;
            checkIfDisplayPanelIsModified();
        }
    }

    private void C4pModeCheck_CheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        if (Sys != null)
        {
            display.Item3 = c4pModeCheck.IsChecked;
            checkIfDisplayPanelIsModified();
        }
    }
    #endregion

    #region Reload and Save Settings to file
    private async void ReloadButton_Clicked(object? sender, EventArgs e)
    {
        // Reload discards edits by refilling the controls from Sys; Load reads a preset file
        // instead.
        if (reload)     //reset to current Sys's state
        {
            if (Sys != null)
            {
                await populateUI(Sys);
            }
        }
        else
        {
            await loadSettings();
        }
    }

    /// <summary>
    /// The file's system fills the controls, but selectTank inside populateUI still binds to the
    /// live Sys.Tanks, and fullModificationsCheck then compares everything against Sys so
    /// differences from the device are flagged.
    /// </summary>
    protected Task loadSettings() => LoadPreset(async g70 =>
    {
        await populateUI(g70);

        fullModificationsCheck();
    });

    /// <summary>Picks a .s7x preset and applies it (SystemView's and Soul2Control's Load).</summary>
    internal static async Task LoadPreset(Func<G70xSys, Task> apply)
    {
        FileResult? result = null;

        try
        {
            // DialogIsOpen brackets the picker, and the finally block resets it even when picking
            // throws; a thrown picker leaves result null, so the method returns without any
            // message.
            AppX.DialogIsOpen = true;

            result = await FilePicker.PickAsync(new PickOptions
            {
                FileTypes = customFileType,
                PickerTitle = "Select Firmware File",
            });
        }
        catch (Exception)
        {
        }
        finally
        {
            AppX.DialogIsOpen = false;
        }

        if (result == null) return;

        // The test is a substring match on the extension, so ".s7x" passes and so would any
        // extension containing those letters.
        if (Path.GetExtension(result.FileName).Contains("s7x"))
        {
            try
            {
                using Stream stream = await result.OpenReadAsync();

                using StreamReader reader = new(stream);
                string body = reader.ReadToEnd();


                // The JSON body is deserialized as a whole G70xSys; any read or parse exception is
                // shown as an alert instead of escaping the async method.
                G70xSys? g70 = JsonSerializer.Deserialize<G70xSys>(body);

                if (g70 != null)
                {
                    await apply(g70);
                }

                await AppX.Page.DisplayAlert("", "Preset Loaded", "Ok");
            }
            catch (Exception ex)
            {
                await AppX.Page.DisplayAlert("Exception", ex.Message, "Ok");
            }
        }
        else
            await AppX.Page.DisplayAlert("Error", "Invalid Preset File", "Ok");
    }

    protected Task saveSettings() => SavePreset(Sys, tanks, display);

    /// <summary>Saves the system with the tank and display edits held as a .s7x preset (SystemView's and Soul2Control's Save).</summary>
    internal static async Task SavePreset(G70xSys system, IList<GTank> tanks, (int, bool, bool) display)
    {
        // The preset copies the given system into a Soul_V2 with the pending display values, then
        // each tank's edited data is imported by index.
        var preset = new Soul_V2(system) { Brightness = (byte)display.Item1, AlwaysOnDisplay = display.Item2, C4PMode = display.Item3 };
        preset.Import(system);
        for (int i = 0; i < tanks.Count; i++) preset.Tanks[i].Import(tanks[i].TankData);     // the edits held, as Write sends them
        var status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();

        if (status == PermissionStatus.Granted)
        {

            // Saving runs only on Windows, iOS 14 or later and Android; other platforms get an
            // alert.
            if (OperatingSystem.IsWindows() || OperatingSystem.IsIOSVersionAtLeast(14, 0) || OperatingSystem.IsAndroid())
            {
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                };

                string jsonString = JsonSerializer.Serialize(preset, options);

                using MemoryStream stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(jsonString));

                // Slashes from the short date are replaced so the date can serve as a file name;
                // the WinUI extension is appended on every platform.
                string date = DateTime.Now.ToShortDateString().Replace('/', '-');

                try
                {
                    AppX.DialogIsOpen = true;
                    await CommunityToolkit.Maui.Storage.FileSaver.Default.SaveAsync(date + winui_file_type, stream);
                }
                catch (Exception ex)
                {
                    await AppX.Page.DisplayAlert("Exception", ex.Message, "Ok");
                }
                finally
                {
                    AppX.DialogIsOpen = false;
                }
            }
            else await AppX.Page.DisplayAlert("Error", "Not supported on this platform", "Ok");
        }
        else await AppX.Page.DisplayAlert("Error", "No permission to save files", "Ok");
    }
    #endregion

    #region Tank Selection and related functions.

    /// <summary>
    /// A null tank is ignored. The previous focus is cleared before the new one is marked, and both
    /// alarm controls are bound to the edited tank and its Sys counterpart.
    /// </summary>
    protected void selectTank(GTank tank)
    {
        if (tank != null)
        {
            int index = (int)tank.ID;                       // Guaranteed conversion
            G70xSystem.Tank systemTank = Sys.Tanks[index];

            if (focusedTank != null)
            {
                focusedTank.IsSelected = false;
            }

            focusedTank = tank;

            focusedTank.IsSelected = true;
            focusedTank.Opacity = 150 / 100.0;

            warningControl.SetTank(tank, systemTank);
            shutdownControl.SetTank(tank, systemTank);

            // LPG scrolls to the layout's full height, i.e. the bottom; other tanks are scrolled
            // to the centre.
            if (focusedTank.ID == TankId.LPG)
            {
                tankScroll.ScrollToAsync(0, tankLayout.Height, true);
            }
            else
            {
                tankScroll.ScrollToAsync(focusedTank, ScrollToPosition.Center, true);
            }
        }
    }
    #endregion

    #region Close / Shutdown 
    public void Stop()
    {
        Sys?.Stop();
    }

    #endregion

    #region UI Event Handlers
    private void Sys_Update(object? sender, G70xSys.UpdatePacket e)
    {
        // Levels are assigned by index, so the packet needs at least as many entries as there are
        // tank controls.
        for (int i = 0; i < tanks.Count; i++) tanks[i].Level = e.Levels[i];
    }

    private void Tank_Clicked(object? sender, EventArgs e)
    {
        if (sender is GTank tank) selectTank(tank);
    }


    /// <summary>
    /// Starts at -1 so the first slider value always differs and updates the label.
    /// </summary>
    private int slider_val = -1;
    private readonly List<GTank> tanks = new List<GTank>();

    /// <summary>
    /// Nine slots: 0..7 follow the TankId index of each tank control, 8 is the display panel.
    /// </summary>
    private readonly bool[] changed = new bool[9];

    private void Slider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        if (sender is Slider slider)
        {
            int selected = (int)slider.Value;

            // Only a change in the integer part counts, so fractional slider movement within one
            // step does nothing.
            if (selected != slider_val)
            {
                slider_val = selected;
                brLabel.Text = "BR " + slider_val.ToString();
                // Slider 1..10 maps to brightness 0..9, e.g. slider 7 stores 6.
                display.Item1 = (byte)(slider_val - 1);     //1..10 => 0..9
                checkIfDisplayPanelIsModified();
            }
        }
    }

    private void Calibrate_Button_Clicked(object? sender, EventArgs e)
    {

    }
    #endregion

}

/*
 * Hosts a Soul2Control, wires the load/reload, write and save buttons to it, and tracks whether
 * the focused tank or the display differs from the system's stored data. Tank switches, tank edits
 * and writes all run defineIfAlarmsAreDifferent, which compares the tank's alarms and data with
 * core.System.Tanks and flags the alarm controls. setReloadButton then shows "Reload" while
 * anything is modified. A port connection change stops the system, and the Stopped handler raises
 * ConnectionChanged with false and closes the port.
 */
using G70xSystem;
using ISerialMP;

namespace G70xToolMP.AppCore;

public partial class SoulV2View : ContentView
{
    Soul2Control core;
    bool displayIsModified;
    bool isModified;

    public event EventHandler<bool> ConnectionChanged;

    public SoulV2View(Soul2Control core_)
    {
        InitializeComponent();
        core = core_;
        core.TankSwitched += Core_TankSwitched;
        Loaded += SoulV2View_Loaded;
        core.System.Stopped += System_Stopped;
        core.System.Port.ConnectionChanged += Port_ConnectionChanged;
        core.TankModified += Core_TankModified;
        core.DisplayChanged += Core_DisplayChanged;
        writeButton.Clicked += WriteButton_Clicked;
        loadReloadButton.Clicked += LoadReloadButton_Clicked;
        saveButton.Clicked += SaveButton_Clicked;
    }

    private void Port_ConnectionChanged(object? sender, OperationResult e)
    {
        core.System.Stop();
    }

    private async void SaveButton_Clicked(object? sender, EventArgs e)
    {
        await core.SaveSettings();
    }

    private void Core_DisplayChanged(object? sender, bool e)
    {
        displayIsModified = e;
        setReloadButton();
    }

    private async void LoadReloadButton_Clicked(object? sender, EventArgs e)
    {
        // The same button discards pending tank or display edits when any exist, and otherwise
        // loads settings.
        bool IsModified = isModified || displayIsModified;
        if (IsModified)
        {
            core.Reload();
            warningAlarmControl.IsModified = false;
            shutdownAlarmControl.IsModified = false;
            // Re-running the switch handler rebinds both alarm controls to the focused tank and
            // recomputes the flags from the reloaded data.
            Core_TankSwitched(core, core.FocusedTank);
            isModified = false;
            displayIsModified = false;
            setReloadButton();
        }
        else
            await core.LoadSettings();
    }

    private void Core_TankModified(object? sender, GTank e)
    {
        defineIfAlarmsAreDifferent(e);
    }

    protected void defineIfAlarmsAreDifferent(GTank e)
    {
        // The tank's ID is used as an index into core.System.Tanks, so it must fall within that
        // collection's range.
        int i = (int)e.ID;
        var t = core.System.Tanks[i];
        Tank t1 = e.TankData;
        AlarmSettings warning = new AlarmSettings(t.WarningSetpoint, t.Warning_Below_NC, t.WarningTarget);
        AlarmSettings shutdown = new AlarmSettings(t.ShutdownSetpoint, t.Shutdown_Below_NC, t.ShutdownTarget);
        warningAlarmControl.IsModified = !(e.Warning.Equals(warning));
        shutdownAlarmControl.IsModified = !(e.Shutdown.Equals(shutdown));
        e.IsModified = !t.Equals(t1);
        // isModified follows only the most recently compared tank, not all tanks.
        isModified = e.IsModified;
        setReloadButton();
    }

    protected void setReloadButton()
    {
        bool IsModified = isModified || displayIsModified;
        loadReloadButton.Text = IsModified ? "Reload" : "Load";
    }

    private async void WriteButton_Clicked(object? sender, EventArgs e)
    {
        await core.WriteSettings();
        // Comparing again after the write lets the flags and button text reflect the written
        // values.
        defineIfAlarmsAreDifferent(core.FocusedTank);
    }

    private void System_Stopped(object? sender, EventArgs e)
    {
        // Unsubscribing here means a later stop will not raise ConnectionChanged again through
        // this view.
        core.System.Stopped -= System_Stopped;
        ConnectionChanged?.Invoke(this, false);
        core.System.Port?.Close();
    }

    private void Core_TankSwitched(object sender, GTank e)
    {
        warningAlarmControl.TankData = e;
        shutdownAlarmControl.TankData = e;
        warningAlarmControl.Settings = e.Warning;
        shutdownAlarmControl.Settings = e.Shutdown;
        defineIfAlarmsAreDifferent(e);
    }

    private void SoulV2View_Loaded(object? sender, EventArgs e)
    {
        deviceBorder.Content = core;
    }
}

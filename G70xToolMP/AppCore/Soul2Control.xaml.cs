/*
 * Mirrors each tank of the connected system in a GTank control and keeps the edited tank and
 * display settings apart from the system's until they are written. The constructor builds one
 * GTank per system tank, loads them from the system, focuses the first and starts live level
 * updates. load copies from a source (the system itself or a preset) and marks each tank modified
 * where it differs from the system, while WriteSettings copies the held settings back and clears
 * those marks. Selection, edits and display differences reach the hosting view through the three
 * events.
 */
using G70xSystem;

namespace G70xToolMP.AppCore;

/// <summary>
/// SoulV2View's core: the system's tanks as GTanks with its live levels, the tank in focus, and the settings held
/// (tanks and display) against the system's: reload, preset load and save, write.
/// </summary>
public partial class Soul2Control : ContentView
{
    #region Events
    public event EventHandler<GTank>? TankSwitched;
    public event EventHandler<GTank>? TankModified;
    public event EventHandler<bool>? DisplayChanged;
    #endregion

    #region Vars
    private readonly List<GTank> tanks = new();
    /// <summary>
    /// The tuple order must match (System.Brightness, System.AlwaysOnDisplay, System.C4PMode), as
    /// WriteSettings assigns it and load compares it.
    /// </summary>
    private (byte, bool, bool) display;     // brightness, always on, 4P mode
    /// <summary>
    /// Set only during load's tank loop, so that Tank_Modified drops the Modified events raised by
    /// assigning TankData.
    /// </summary>
    private bool reloading;
    public G70xSys System { get; }
    public GTank FocusedTank { get; protected set; }
    #endregion

    public Soul2Control(G70xSys sys)
    {
        InitializeComponent();
        System = sys;
        for (int i = 0; i < sys.Tanks.Count; i++)
        {
            // The list index equals the system's tank index, which load, WriteSettings and
            // System_Update rely on.
            var tank = new GTank { ID = (TankId)i };
            tank.Clicked += Tank_Clicked;
            tank.Modified += Tank_Modified;
            tanks.Add(tank);
            tankLayout.Children.Add(tank);
        }
        // Tanks get their data before focusing; tanks[0] needs the system to report at least one
        // tank.
        Reload();
        FocusedTank = tanks[0];
        FocusedTank.IsSelected = true;
        sys.Update += System_Update;
        sys.Start();
        Loaded += Soul2Control_Loaded;
    }

    #region Settings
    public void Reload()
    {
        load(System);
    }

    public Task LoadSettings()
    {
        return SystemView.LoadPreset(async preset =>
        {
            // Against a preset, load marks every tank that differs from the device as modified;
            // TankSwitched then makes the view show the focused tank's preset data.
            load(preset);
            TankSwitched?.Invoke(this, FocusedTank);
        });
    }

    public Task SaveSettings()
    {
        return SystemView.SavePreset(System, tanks, display);
    }

    public async Task WriteSettings()
    {
        for (int i = 0; i < tanks.Count; i++)
        {
            // Import copies the edited data into the system's tank, so Write sends the held
            // settings.
            System.Tanks[i].Import(tanks[i].TankData);
            tanks[i].IsModified = false;
        }
        (System.Brightness, System.AlwaysOnDisplay, System.C4PMode) = display;
        await System.Write();
        // After the write, the held display equals the system's, so there is no difference to
        // flag.
        DisplayChanged?.Invoke(this, false);
    }

    private void load(G70xSys source)
    {
        reloading = true;
        for (int i = 0; i < tanks.Count; i++)
        {
            tanks[i].TankData = source.Tanks[i];
            // A tank equal to the system's, as after Reload, ends unmodified.
            tanks[i].IsModified = !tanks[i].TankData.Equals(System.Tanks[i]);
        }
        reloading = false;
        display = (source.Brightness, source.AlwaysOnDisplay, source.C4PMode);
        // True when any of the three differs, e.g. brightness 5 held against 3 on the system.
        DisplayChanged?.Invoke(this, display != (System.Brightness, System.AlwaysOnDisplay, System.C4PMode));
    }
    #endregion

    #region EventHandles
    private void Soul2Control_Loaded(object? sender, EventArgs e)
    {
        TankSwitched?.Invoke(this, FocusedTank);     // the view shows the tank in focus from the start
    }

    private void System_Update(object? sender, G70xSys.UpdatePacket e)
    {
        for (int i = 0; i < tanks.Count; i++) tanks[i].Level = e.Levels[i];
    }

    private void Tank_Clicked(object? sender, EventArgs e)
    {
        if (sender is GTank tank)
        {
            // The old focus is cleared first, so only one GTank is selected at a time.
            FocusedTank.IsSelected = false;
            FocusedTank = tank;
            tank.IsSelected = true;
            TankSwitched?.Invoke(this, tank);
        }
    }

    private void Tank_Modified(object? sender, EventArgs e)
    {
        if (sender is GTank tank && !reloading)
        {
            TankModified?.Invoke(this, tank);
        }
    }
    #endregion
}

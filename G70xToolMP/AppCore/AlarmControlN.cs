using G70xSystem;

namespace G70xToolMP.AppCore;

/// <summary>
/// AlarmControl's editor for SoulV2View: it edits the tank of TankData, and its edits also go into Settings (the
/// GTank's Warning or Shutdown), whose handlers in GTank update the tank and raise Modified.
/// </summary>
public class AlarmControlN : AlarmControl
{
    public GTank TankData
    {
        get => TankView;
        // The tank is loaded against its own data, so IsModified always comes out false here.
        set => SetTank(value, value.TankData);
    }

    public AlarmSettings Settings { get; set; } = new AlarmSettings(-1, false, -1);

    public AlarmControlN()
    {
        TankModified += AlarmControlN_TankModified;
    }

    /// <summary>
    /// Copies the edited alarm into Settings. AlarmSettings raises PropertyChanged only for the
    /// fields whose value changed.
    /// </summary>
    private void AlarmControlN_TankModified(object? sender, GTank e)
    {
        Tank t = e.TankData;
        Settings.Threshold = IsWarning ? t.WarningSetpoint : t.ShutdownSetpoint;
        Settings.BelowNC = IsWarning ? t.Warning_Below_NC : t.Shutdown_Below_NC;
        Settings.Target = IsWarning ? t.WarningTarget : t.ShutdownTarget;
    }
}

/*
 * Edits one alarm setpoint of a GTank, either warning or shutdown as chosen by IsWarning: the
 * level comes from the slider, the level mode from the NO/NC radios, the target from the picker,
 * and the polarity from the GND/V radios. SetTank loads these controls from a GTank and compares
 * it with a Tank baseline, drawing a red border when they differ. User edits then write into
 * tankView.TankData or outputConfig and raise TankModified. Call SetOutputArray before SetTank,
 * because SetTank reads outputConfig when it sets the polarity.
 */
namespace G70xToolMP.AppCore;
using G70xSystem;
using System.Linq.Expressions;

public partial class AlarmControl : ContentView
{
    #region Modified Event
    public event EventHandler<GTank>? TankModified;
    /// <summary>
    /// Raises TankModified only while no SetTank reload is running, so control values written by
    /// code are not reported as user edits.
    /// </summary>
    protected void onTankModified(GTank modified)
    {
        if(reloading == false)
        {
            TankModified?.Invoke(this, modified);
        }
    }
    #endregion
    #region Vars
    private volatile bool reloading = false;
    public bool[] OutputConfig => outputConfig;
    /// <summary>
    /// Keeps the reference passed to SetOutputArray, so Polarity_CheckedChanged writes straight
    /// into the caller's array.
    /// </summary>
    bool[] outputConfig = [];
    GTank tankView= new GTank();
    public bool IsWarning { get; set; }
    public string SetpointID { set => idLabel.Text = value; }
    /// <summary>
    /// Write-only: true draws a red border, and false brings back the tank's own color.
    /// </summary>
    public bool IsModified
    {
        set
        {
            if (value)
            {
                mainBorder.Stroke = Brush.Red;
                mainBorder.StrokeThickness = 2.0d;
            }
            else
            {
                mainBorder.Stroke = tankView.Color;
                mainBorder.StrokeThickness = 2.0d;
            }
        }
    }
    public int SelectedTargetIndex => 0;
    public GTank TankView => tankView;
    #endregion
    
    public AlarmControl()
	{
		InitializeComponent();
        levelSlider.ValueChanged += levelSlider_ValueChanged;
    }
    public void SetOutputArray(bool[] outputs)
    {
        outputConfig = outputs;
    }
    #region Control EventHandles

    /// <summary>
    /// The slider value is cast to byte, so 42.7 is stored as 42, in the warning or the shutdown
    /// setpoint as IsWarning selects.
    /// </summary>
    private void levelSlider_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        if(sender is SetpointSlider)
        {
            if(IsWarning)
            {
                tankView.TankData.WarningSetpoint = (byte)e.NewValue;
            }
            else
            {
                tankView.TankData.ShutdownSetpoint = (byte)e.NewValue;
            }
            onTankModified(tankView);
        }
    }
    #endregion

    #region SETTANK
    public void SetTank(GTank t, Tank t0)
    {
        // Handlers are detached so the control writes below don't fire the edit handlers; they are
        // reattached at the end, and the slider handler from the constructor is removed first so
        // it is not added twice.
        targetPicker.SelectedIndexChanged -= targetPicker_SelectedIndexChanged;
        gndRadio.CheckedChanged -= Polarity_CheckedChanged;
        vRadio.CheckedChanged -= Polarity_CheckedChanged;

        noRadio.CheckedChanged -= LevelMode_CheckedChanged;
        ncRadio.CheckedChanged -= LevelMode_CheckedChanged;
        levelSlider.ValueChanged -= levelSlider_ValueChanged;

        idLabel.Text = IsWarning ? "Warning Setpoint" : "Shutdown Setpoint";

        bool isModified = false;
        reloading = true;
        tankView = t;
        var bg = tankView.Color;
        idLabel.Background = bg;
        levelModeLabel.Background = bg;
        polarityLabel.Background = bg;
        targetLabel.Background = bg;
        mainBorder.Stroke = bg;
        // A radio is checked by the inverted *_Below_NC flag, so NO is checked when that flag is
        // false. The t0 value serves only as the baseline for the modified check.
        var thisNCMode = IsWarning ? !t0.Warning_Below_NC : !t0.Shutdown_Below_NC;
        var otherNCMode = IsWarning ? !tankView.TankData.Warning_Below_NC : !tankView.TankData.Shutdown_Below_NC;
        // isModified collects any difference between t0 and tankView in this setpoint's mode,
        // level and target.
        isModified |= otherNCMode != thisNCMode;
        if (otherNCMode)
            noRadio.IsChecked = true;
        else
            ncRadio.IsChecked = true;
        int thisSetpoint = IsWarning ? t0.WarningSetpoint : t0.ShutdownSetpoint;
        int otherSetpoint = IsWarning ? tankView.TankData.WarningSetpoint : tankView.TankData.ShutdownSetpoint;
        isModified |= otherSetpoint != thisSetpoint;
        levelSlider.Value = otherSetpoint;
        int thisTarget = IsWarning ? t0.WarningTarget : t0.ShutdownTarget;
        int otherTarget = IsWarning ? tankView.TankData.WarningTarget : tankView.TankData.ShutdownTarget;
        isModified |= otherTarget != thisTarget;
        // Targets 0 and 13 disable V and force GND. Other positive targets read outputConfig at
        // target minus one, so target 3 reads outputConfig[2].
        if (otherTarget != 13)
        {
            if (otherTarget > 0)
            {
                vRadio.IsEnabled = true;
                if (outputConfig[otherTarget - 1] == true)
                {
                    vRadio.IsChecked = true;
                }
                else
                {
                    gndRadio.IsChecked = true;
                }
            }
            else
            {
                vRadio.IsEnabled = false;
                gndRadio.IsChecked = true;
            }
        }
        else
        {
            vRadio.IsEnabled = false;
            gndRadio.IsChecked = true;
        }

        // The picker is set while its handler is detached, so it writes nothing back to TankData.
        targetPicker.SelectedIndex = otherTarget;
        IsModified = isModified;
        reloading = false;
        
        targetPicker.SelectedIndexChanged += targetPicker_SelectedIndexChanged;
        gndRadio.CheckedChanged += Polarity_CheckedChanged;
        vRadio.CheckedChanged += Polarity_CheckedChanged;

        noRadio.CheckedChanged += LevelMode_CheckedChanged;
        ncRadio.CheckedChanged += LevelMode_CheckedChanged;

        levelSlider.ValueChanged += levelSlider_ValueChanged;
    }

    private void targetPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (sender is Picker p)
        {
            if (p.SelectedIndex < 14)
            {
                if (p.SelectedIndex == 0 || p.SelectedIndex == 13)
                {
                    vRadio.IsEnabled = false;
                    gndRadio.IsChecked = true;
                }
                else
                {
                    int outIndex = p.SelectedIndex - 1;
                    // The polarity radios are only updated from the array when it holds more than
                    // 11 entries; either way the target is still stored below.
                    if (outputConfig.Length > 11)
                    {
                        vRadio.IsEnabled = true;
                        if (outputConfig[outIndex] == true)
                        {
                            vRadio.IsChecked = true;
                        }
                        else
                        {
                            gndRadio.IsChecked = true;
                        }
                    }
                }

                // The picker index is stored as a byte in the warning or the shutdown target
                // field.
                if (IsWarning)
                {
                    tankView.TankData.WarningTarget = (byte)p.SelectedIndex;
                }
                else
                {
                    tankView.TankData.ShutdownTarget = (byte)p.SelectedIndex;
                }

                onTankModified(tankView);
            }
        }
    }

    private void LevelMode_CheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        // Both radios in the pair raise CheckedChanged, but only the one becoming checked passes,
        // giving one update. Below_NC takes ncRadio's state.
        if (sender is RadioButton rb && rb.IsChecked == true)
        {
            if(IsWarning)
            {
                tankView.TankData.Warning_Below_NC = ncRadio.IsChecked;
            }
            else
            {
                tankView.TankData.Shutdown_Below_NC = ncRadio.IsChecked;
            }
            onTankModified(tankView);
        }
    }

    private void Polarity_CheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        if(sender is RadioButton rb && rb.IsChecked == true)
        {
            // Polarity is stored in the output array, not in TankData, and only for targets other
            // than 0 and 13 with an array of more than 11 entries; target 5 with V checked sets
            // outputConfig[4] to true.
            if (targetPicker.SelectedIndex != 13 && targetPicker.SelectedIndex != 0 && outputConfig.Length > 11 && targetPicker.SelectedIndex > 0)
            {
                outputConfig[targetPicker.SelectedIndex - 1] = vRadio.IsChecked;
                onTankModified(tankView);
            }
        }
    }
    #endregion

}

/*
 * Shows one tank as a selectable card with its label, colour, fill-level bar, and Enabled, Stacked
 * and Alarms checkboxes, and keeps a Tank record in step with the user's edits. Setting ID picks
 * the label and brush by index into the static arrays. Assigning TankData copies a Tank in, sets
 * the checkboxes, and rebuilds the Warning and Shutdown alarm objects, whose property changes
 * write back into that Tank. Checkbox and alarm edits raise Modified, and taps raise Clicked. Set
 * ID before Level or IsSelected, because those use the current index, which starts at 0.
 */
namespace G70xToolMP.AppCore;

using G70xSystem;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.ComponentModel;

public partial class GTank : ContentView
{
    /// <summary>
    /// The whole view is dimmed to this opacity while it is not selected.
    /// </summary>
    protected readonly double opacity = 0.5;

    bool isSelected;
    bool isModified;
    bool isCollapsable = true;
    int tankid;
    int level;
    /// <summary>
    /// The TankData setter imports into this instance rather than replacing it, so the getter keeps
    /// returning the same object.
    /// </summary>
    Tank tank = new Tank();

    public AlarmSettings Warning { get; protected set; }
    public AlarmSettings Shutdown { get; protected set; }
    public event EventHandler Modified;

    /// <summary>
    /// Both arrays are indexed by the integer value of TankId and share one order of nine entries.
    /// An index past the last entry throws.
    /// </summary>
    public static string[] TankLabels = { "Fresh 1", "Grey 1", "Black 1", "Fresh 2", "Grey 2", "Black 2", "Grey 3", "LPG", "Unknown" };
    public static Brush[] TankColor = { Brush.DodgerBlue, Brush.Gray, Brush.Black, Brush.DodgerBlue, Brush.Gray, Brush.Black, Brush.Gray, Brush.SteelBlue, Brush.White };
    public Button CalibrationButton { get { return calibrateButton; } }
    public event EventHandler? Clicked;

    protected void onClicked()
    {
        Clicked?.Invoke(this, EventArgs.Empty);
    }

    public GTank()
    {
        InitializeComponent();
        // These placeholders keep Warning and Shutdown non-null, so the TankData setter can
        // unsubscribe from them the first time it runs.
        Warning = new AlarmSettings(-1, false, -1);
        Shutdown = new AlarmSettings(-1, false, -1);

        // Because IsCollapsable starts true, this hides the inner border, blocks input to the
        // controls and dims the view.
        IsSelected = false;
        Level = 0;
        enabledCheck.Checkbox.Color = Colors.LightSlateGray;
        enabledCheck.xText = "Enabled";
        enabledCheck.Checkbox.CheckedChanged += Enabled_Checkbox_CheckedChanged;
        stackCalCheck.Checkbox.Color = Colors.LightSlateGray;
        stackCalCheck.xText = "Stacked";
        stackCalCheck.Checkbox.CheckedChanged += stackCheckbox_CheckedChanged;
        alarmsCheck.Checkbox.Color = Colors.LightSlateGray;
        // The Alarms checkbox gets no handler. Its state only reflects the setpoints loaded
        // through TankData.
        alarmsCheck.xText = "Alarms";
    }

    private void stackCheckbox_CheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        tank.StackCal = e.Value;
        Modified?.Invoke(this, e);
    }

    private void Enabled_Checkbox_CheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        tank.Enabled = e.Value;
        Modified?.Invoke(this, e);
    }

    public bool IsSelected
    {
        get { return isSelected; }
        set
        {
            isSelected = value;
            // The background uses the current index, so a later change of ID does not repaint it
            // until IsSelected is set again.
            mainBorder.Background = value ? TankColor[tankid] : Brush.Transparent;
            if (IsCollapsable) { innerBorder.IsVisible = IsSelected; }

            calibrateButton.InputTransparent = !isSelected;
            enabledCheck.Checkbox.InputTransparent = !isSelected;
            stackCalCheck.Checkbox.InputTransparent = !isSelected;
            Opacity = isSelected ? 1 : opacity;
        }
    }


    public bool IsCollapsable
    {
        get { return isCollapsable; }
        set
        {
            isCollapsable = value;
            // When the card is not collapsable, the inner border stays visible whatever the
            // selection.
            innerBorder.IsVisible = !value;
        }
    }

    public bool IsModified
    {
        get { return isModified; }
        set
        {
            isModified = value;
            // A red stroke on the inner border marks unsaved edits.
            innerBorder.Stroke = value ? Brush.Red : AppX.DefaultBorderStroke;
        }
    }

    public Brush Color { get { return TankColor[tankid]; } }

    public string IdString
    {
        get { return TankLabels[tankid]; }
    }

    public TankId ID
    {
        get { return (TankId)tankid; }
        set
        {
            tankid = (int)value;
            idLabel.Text = TankLabels[tankid];
            idLabel.Background = TankColor[tankid];
            mainBorder.Stroke = TankColor[tankid];
            alarmsCheck.Checkbox.InputTransparent = true;
            // Only the LPG tank swaps the Stacked checkbox for the calibrate button. Other IDs do
            // not undo this.
            if (ID == TankId.LPG)
            {
                stackCalCheck.Checkbox.InputTransparent = true;
                stackCalCheck.xText = "Cal";
                stackCalCheck.IsVisible = false;
                calibrateButton.IsVisible = true;
            }
        }
    }

    public Tank TankData
    {
        get { return tank; }
        set
        {
            tank.Import(value);
            // Setting IsChecked to a new value runs the checkbox handlers, which can raise
            // Modified during the load.
            this.enabledCheck.Checkbox.IsChecked = tank.Enabled;
            this.stackCalCheck.Checkbox.IsChecked = tank.StackCal;
            // The Alarms box is checked if either setpoint is above zero. For example, a warning
            // of 0 and a shutdown of 20 leave it checked.
            bool a = false;
            a |= tank.WarningSetpoint > 0;
            a |= tank.ShutdownSetpoint > 0;
            alarmsCheck.Checkbox.IsChecked = a;

            // Unsubscribing first stops the replaced object from writing into the tank.
            Warning.PropertyChanged -= Warning_PropertyChanged;
            Warning = new AlarmSettings(tank.WarningSetpoint, tank.Warning_Below_NC, tank.WarningTarget);
            Warning.PropertyChanged += Warning_PropertyChanged;

            Shutdown.PropertyChanged -= Shutdown_PropertyChanged;
            Shutdown = new AlarmSettings(tank.ShutdownSetpoint, tank.Shutdown_Below_NC, tank.ShutdownTarget);
            Shutdown.PropertyChanged += Shutdown_PropertyChanged;
        }
    }

    private void Shutdown_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is AlarmSettings s)
        {
            // Any other property name changes nothing in the tank but still raises Modified.
            switch (e.PropertyName)
            {
                case "Threshold":
                    tank.ShutdownSetpoint = (byte)s.Threshold; break;
                case "BelowNC":
                    tank.Shutdown_Below_NC = s.BelowNC; break;
                case "Target":
                    tank.ShutdownTarget = (byte)s.Target; break;
            };
            Modified?.Invoke(this, e);
        }
    }

    private void Warning_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is AlarmSettings s)
        {
            switch (e.PropertyName)
            {
                case "Threshold":
                    tank.WarningSetpoint = (byte)s.Threshold; break;
                case "BelowNC":
                    tank.Warning_Below_NC = s.BelowNC; break;
                case "Target":
                    tank.WarningTarget = (byte)s.Target; break;
            };
            Modified?.Invoke(this, e);
        }
    }

    public int Level
    {
        get { return level; }

        set
        {
            // Negative input becomes 0. For example, 57 sets the bar to 0.57 and the text to "
            // Fresh 1 [57%]".
            level = value > -1 ? value : 0;     // above 100: a TankException code
            if (level < 101)
            {
                levelBar.Progress = level / 100f;
                idLabel.Text = $" {TankLabels[tankid]} [{level}%]";
            }
            else
            {
                // Codes at or above UNK show as UNK. The bar keeps its last percentage.
                TankException t = level < (int)TankException.UNK ? (TankException)level : TankException.UNK;
                idLabel.Text = $" {TankLabels[tankid]} [{t.ToString()}]";
            }
        }
    }

    /// <summary>
    /// Taps are forwarded to subscribers of Clicked.
    /// </summary>
    private void ContentViewTap(object? sender, TappedEventArgs e)
    {
        onClicked();
    }


}

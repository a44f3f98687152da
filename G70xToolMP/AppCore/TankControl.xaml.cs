/*
 * Shows one GTank as a bordered card and reports checkbox edits. Assigning TankView copies the
 * tank's colour, id and flags into the controls; the LPG tank gets the calibration button and a
 * locked "Calibrated" box. The checkbox handlers write straight into the shared TankData object
 * and raise TankModified, except while the setter is loading values.
 */
using CommunityToolkit.Maui.Layouts;
using Microsoft.Maui.Controls;
using System;

namespace G70xToolMP.AppCore;

public partial class TankControl : ContentView
{
	public event EventHandler<GTank> TankModified;
	private GTank tankView = new();
	public string IdString { set { idLabel.Text = value; }}
    /// <summary>
    /// Set only while the TankView setter runs, so CheckedChanged events caused by loading values
    /// are not reported as user edits.
    /// </summary>
    private volatile bool reloading = false;
	public GTank TankView
	{
		get => tankView;
		set 
		{
			reloading = true;
			tankView = value;
            idLabel.Background = tankView.Color;
			idLabel.Text = tankView.IdString;
			enabledCheck.Checkbox.IsChecked = tankView.TankData.Enabled;
			staCalCheck.Checkbox.IsChecked = tankView.TankData.StackCal;
            if (tankView.ID == TankId.LPG)
            {
                calButton.IsVisible = true;
                staCalCheck.xText = "Calibrated";
                staCalCheck.Checkbox.IsEnabled = false;
            }
            else
            {
                calButton.IsVisible = false;
                staCalCheck.xText = "Stacked";
                staCalCheck.Checkbox.IsEnabled=true;
            }
			IsModified = tankView.IsModified;
			reloading= false;
        }
	}
	/// <summary>
	/// A thicker red border marks a modified tank; false restores the default stroke and thickness.
	/// </summary>
	public bool IsModified { set { if(value) {mainBorder.Stroke = Brush.Red;mainBorder.StrokeThickness = 2; } else { mainBorder.Stroke = AppX.DefaultBorderStroke;mainBorder.StrokeThickness = 1; } } }
	public TankControl()
	{
		InitializeComponent();
		enabledCheck.Checkbox.CheckedChanged += enabledCheckChanged;
		staCalCheck.Checkbox.CheckedChanged += stackCheckChanged;
	}
    protected void onTankModified(GTank modified)
    {
        if (!reloading)
        {
            TankModified?.Invoke(this, modified);
        }
    }
    private void stackCheckChanged(object sender, CheckedChangedEventArgs e)
    {
        tankView.TankData.StackCal = staCalCheck.Checkbox.IsChecked;
        onTankModified(tankView);
    }

    private void enabledCheckChanged(object sender, CheckedChangedEventArgs e)
    {
        tankView.TankData.Enabled = enabledCheck.Checkbox.IsChecked;
        onTankModified(tankView);
    }
}

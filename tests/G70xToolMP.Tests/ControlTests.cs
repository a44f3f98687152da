/*
 * Drives the tank, slider, toggle and alarm controls directly, without a running app, by setting
 * properties, flipping checkboxes and radio buttons, and firing taps and clicks. Each test then
 * checks the labels, the visibility and the tank data that those edits reach. Named children are
 * found with FindByName, so renaming an element in a control's markup breaks these lookups. Edit
 * events are counted so that each single edit is pinned to exactly one notification.
 */
using G70xSystem;
using G70xToolMP.AppCore;
using Microsoft.Maui.Controls;

namespace G70xToolMP.Tests;

public class ControlTests
{
    /// <summary>A finger on the view.</summary>
    static void Tap(View view)
    {
        // Fires every tap recognizer attached to the view, as a real tap would; a view with none
        // is left untouched.
        foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>()) tap.SendTapped(view);
    }

    [Fact]
    public void GTank_ShowsItsLevel_ItsPanelWhenSelected_AndItsChecksEditTheTank()
    {
        var tank = new GTank { ID = TankId.Grey_1 };
        var idLabel = tank.FindByName<Label>("idLabel");
        tank.Level = 42;
        Assert.Equal(" Grey 1 [42%]", idLabel.Text);
        // The OPN exception code stored as a level is shown as text instead of a percentage.
        tank.Level = (int)TankException.OPN;
        Assert.Equal(" Grey 1 [OPN]", idLabel.Text);

        var panel = tank.FindByName<Border>("innerBorder");
        Assert.False(panel.IsVisible);
        tank.IsSelected = true;
        Assert.True(panel.IsVisible);

        int modified = 0;
        tank.Modified += (_, _) => modified++;
        // Each checkbox edit writes through to TankData and raises Modified once, which gives a
        // count of 2.
        tank.FindByName<MyCheckbox>("enabledCheck").Checkbox.IsChecked = true;
        tank.FindByName<MyCheckbox>("stackCalCheck").Checkbox.IsChecked = true;
        Assert.True(tank.TankData.Enabled && tank.TankData.StackCal);
        Assert.Equal(2, modified);
    }

    [Fact]
    public void SmallTank_ShowsItsIdAndState()
    {
        var tank = new SmallTank { ID = 7 };
        var label = tank.FindByName<Label>("label");
        // ID 7 is labelled LPG; with no State set yet, the label carries no reading.
        Assert.Equal("LPG", label.Text);
        tank.State = 30;
        Assert.Equal("LPG 30%", label.Text);
        // Progress is State over 100: 30 gives 0.3, compared to three decimals.
        Assert.Equal(0.3, tank.FindByName<ProgressBar>("pbar").Progress, 3);
        tank.State = (int)TankException.OPN;
        Assert.Equal("LPG OPN", label.Text);
    }

    [Fact]
    public void SetpointSlider_ButtonsMoveTheValue_AndTheLegendFollows()
    {
        var slider = new SetpointSlider();
        var changes = new List<(double, double)>();
        slider.ValueChanged += (_, e) => changes.Add((e.OldValue, e.NewValue));
        // Starting from 0, more, more and less give 1, 2 and 1, and each step raises ValueChanged
        // with its old and new value.
        slider.FindByName<Button>("moreButton").SendClicked();
        slider.FindByName<Button>("moreButton").SendClicked();
        slider.FindByName<Button>("lessButton").SendClicked();
        Assert.Equal(1, slider.Value);
        Assert.Equal("Level: 1 %", slider.Legend);
        Assert.Equal([(0d, 1d), (1d, 2d), (2d, 1d)], changes);
        // Values past the top are clamped: 150 is stored as 100.
        slider.Value = 150;
        Assert.Equal(100, slider.Value);
    }

    [Fact]
    public void ToggleButton_TapTogglesItsState()
    {
        var toggle = new ToggleButton();
        var toggled = new List<bool>();
        toggle.Toggled += (_, state) => toggled.Add(state);
        // The first tap turns the state off, so a fresh toggle starts on; Toggled reports the new
        // state each time.
        Tap(toggle.Content!);
        Assert.False(toggle.State);
        Tap(toggle.Content!);
        Assert.Equal([false, true], toggled);
    }

    [Fact]
    public void TankControl_ChecksEditTheTank_AndLpgShowsCalibrate()
    {
        var control = new TankControl();
        var tank = new GTank { ID = TankId.Fresh_1 };
        control.TankView = tank;
        var modified = new List<GTank>();
        control.TankModified += (_, t) => modified.Add(t);
        control.FindByName<MyCheckbox>("enabledCheck").Checkbox.IsChecked = true;
        control.FindByName<MyCheckbox>("staCalCheck").Checkbox.IsChecked = true;
        Assert.True(tank.TankData.Enabled && tank.TankData.StackCal);
        Assert.Equal([tank, tank], modified);

        var calibrate = control.FindByName<Button>("calButton");
        Assert.False(calibrate.IsVisible);
        // Swapping the viewed tank to LPG shows the calibrate button and relabels the stack check.
        control.TankView = new GTank { ID = TankId.LPG };
        Assert.True(calibrate.IsVisible);
        Assert.Equal("Calibrated", control.FindByName<MyCheckbox>("staCalCheck").xText);
    }

    [Fact]
    public void AlarmControl_SliderAndRadiosReachTheTank()
    {
        var control = new AlarmControl { IsWarning = true };
        control.SetOutputArray(new bool[12]);
        var tank = new GTank { ID = TankId.Black_1 };
        // The control is given the tank and a separate clone of its data.
        control.SetTank(tank, tank.TankData.Clone());
        var modified = new List<GTank>();
        control.TankModified += (_, t) => modified.Add(t);

        control.FindByName<SetpointSlider>("levelSlider").Value = 40;
        control.FindByName<RadioButton>("ncRadio").IsChecked = true;
        // With target 2 picked, the V radio sets OutputConfig[1] in the 12-entry output array.
        control.FindByName<Picker>("targetPicker").SelectedIndex = 2;
        control.FindByName<RadioButton>("vRadio").IsChecked = true;

        Assert.Equal(40, tank.TankData.WarningSetpoint);
        Assert.True(tank.TankData.Warning_Below_NC);
        // The radios form one group: checking NC unchecks noRadio.
        Assert.False(control.FindByName<RadioButton>("noRadio").IsChecked);
        Assert.Equal(2, tank.TankData.WarningTarget);
        Assert.True(control.OutputConfig[1]);
        // Each of the four edits raises TankModified once, carrying the tank.
        Assert.Equal([tank, tank, tank, tank], modified);
    }

    [Fact]
    public void AlarmControlN_EditsGoIntoSettings_AndTheGTankRaisesModified()
    {
        var tank = new GTank { ID = TankId.Fresh_2, TankData = new Tank() };
        // With IsWarning false, the control edits the shutdown settings it is handed, here the
        // tank's own Shutdown.
        var control = new AlarmControlN { IsWarning = false, TankData = tank, Settings = tank.Shutdown };
        int modified = 0;
        tank.Modified += (_, _) => modified++;

        control.FindByName<SetpointSlider>("levelSlider").Value = 25;

        // One slider move lands in both the settings record and TankData, and it raises the tank's
        // Modified once.
        Assert.Equal(new AlarmSettings(25, false, 0), tank.Shutdown);
        Assert.Equal(25, tank.TankData.ShutdownSetpoint);
        Assert.Equal(1, modified);
    }
}

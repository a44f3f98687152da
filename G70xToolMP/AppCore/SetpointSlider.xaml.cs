/*
 * A slider with plus and minus buttons and a level label: button clicks step the slider by one,
 * and each whole-number change updates the label and raises ValueChanged.
 */
using Microsoft.Maui.Controls;

namespace G70xToolMP.AppCore;

public partial class SetpointSlider : ContentView
{
    public string Legend
    {
        get { return levelLabel.Text; }
    }

    public int Value
    {
        // The cast truncates the slider's fractional value, so 42.7 reads as 42.
        get { return (int)slider.Value; }
        set { slider.Value = value; }
    }

    public bool HideLabel
    {
        get { return !levelLabel.IsVisible; }
        set { levelLabel.IsVisible = !value; }
    }

    public event EventHandler<ValueChangedEventArgs> ValueChanged;

    private void MoreButton_Clicked(object sender, EventArgs e)
    {
        this.slider.Value += 1;
    }
    private void LessButton_Clicked(object sender, EventArgs e)
    {
        this.slider.Value -= 1;
    }

    public SetpointSlider()
    {
        InitializeComponent();
        slider.ValueChanged += Slider_ValueChanged;
        moreButton.Clicked += MoreButton_Clicked;
        lessButton.Clicked += LessButton_Clicked;
    }

    /// <summary>
    /// Fires only when the truncated whole number changes, so a move from 42.2 to 42.8 leaves the
    /// label unchanged and raises no event.
    /// </summary>
    private void Slider_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        int oldValue = (int)e.OldValue;
        int newValue = (int)e.NewValue;

        if (oldValue != newValue)
        {
            levelLabel.Text = $"Level: {newValue} %";
            ValueChanged?.Invoke(this, new ValueChangedEventArgs(oldValue, newValue));
        }
    }
}

/*
 * Wraps a label and a checkbox from the XAML markup, exposing the label's text and the checkbox
 * itself.
 */
namespace G70xToolMP.AppCore;

public partial class MyCheckbox : ContentView
{
    public string xText
    {
        get { return label.Text; }
        set { label.Text = value; }
    }

    public CheckBox Checkbox
    {
        get => checkbox;
        set => checkbox = value;
    }

    public MyCheckbox()
    {
        InitializeComponent();
    }
}

// Stand-in for .NET MAUI's controls (Microsoft.Maui.Controls): they draw nothing, but keep their values, raise their
// events only on a change, as MAUI's do, and tell the text screen of Hosting.cs what they show and how a tap or a set acts.
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

#region Bindable properties and behaviors

public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);

public sealed class BindableProperty
{
    internal object? DefaultValue;
    internal BindingPropertyChangedDelegate? Changed;

    /// <summary>
    /// Only the default value and the change callback are kept; the name, types and binding mode
    /// are ignored, while MAUI records them on the property.
    /// </summary>
    public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object? defaultValue = null,
        BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate? propertyChanged = null)
        => new() { DefaultValue = defaultValue, Changed = propertyChanged };
}

public class BindableObject
{
    readonly Dictionary<BindableProperty, object?> values = [];

    public object? GetValue(BindableProperty property) => values.TryGetValue(property, out var value) ? value : property.DefaultValue;

    /// <summary>
    /// Unlike MAUI's BindableObject, no PropertyChanging or PropertyChanged event is raised and no
    /// binding is updated; only the property's own change callback runs, after the new value is
    /// stored.
    /// </summary>
    public void SetValue(BindableProperty property, object? value)
    {
        var old = GetValue(property);
        if (Equals(old, value)) return;
        values[property] = value;
        property.Changed?.Invoke(this, old!, value!);
    }
}

public abstract class Behavior : BindableObject
{
    internal abstract void AttachTo(BindableObject bindable);
}

public abstract class Behavior<T> : Behavior where T : BindableObject
{
    internal override void AttachTo(BindableObject bindable) => OnAttachedTo((T)bindable);

    protected virtual void OnAttachedTo(T bindable) { }

    protected virtual void OnDetachingFrom(T bindable) { }
}

/// <summary>A list that tells its owner of each item added (a layout's children, a view's behaviors).</summary>
sealed class Attached<T>(Action<T> added) : Collection<T>
{
    /// <summary>
    /// Only insertion is reported: a removed behavior never gets OnDetachingFrom as it would in
    /// MAUI, and an item replaced through the indexer is neither adopted nor attached.
    /// </summary>
    protected override void InsertItem(int index, T item)
    {
        base.InsertItem(index, item);
        added(item);
    }
}

#endregion

#region Elements, views and layouts

public class Element : BindableObject
{
    internal readonly Dictionary<string, object> Names = [];    // x:Name scope of a XAML root

    public Element? Parent { get; internal set; }

    public T FindByName<T>(string name) => Names.TryGetValue(name, out var found) ? (T)found : default!;
}

public class VisualElement : Element
{
    internal View? Single;      // the content of a one-child container
    bool loaded;

    public event EventHandler? Loaded;
    public event EventHandler? SizeChanged { add { } remove { } }     // nothing is laid out: never raised

    public bool IsVisible { get; set; } = true;
    public bool IsEnabled { get; set; } = true;
    public bool InputTransparent { get; set; }
    public double Opacity { get; set; } = 1;
    public double WidthRequest { get; set; } = -1;
    public double HeightRequest { get; set; } = -1;
    /// <summary>
    /// Width and Height stay -1 for good, since nothing is laid out; in MAUI -1 holds only until
    /// the first layout.
    /// </summary>
    public double Width { get; } = -1;
    public double Height { get; } = -1;
    public int ZIndex { get; set; }
    public Brush? Background { get; set; }
    public IList<Behavior> Behaviors { get; }

    public VisualElement() => Behaviors = new Attached<Behavior>(b => b.AttachTo(this));

    internal virtual IEnumerable<VisualElement> Kids => Single is null ? [] : [Single];

    internal T Adopt<T>(T child) where T : VisualElement?
    {
        if (child is not null)
        {
            child.Parent = this;
            if (loaded) child.Load();
        }
        return child;
    }

    /// <summary>Raises Loaded on this tree, when its page is shown or its popup opens.</summary>
    internal void Load()
    {
        if (loaded) return;
        loaded = true;
        Loaded?.Invoke(this, EventArgs.Empty);
        foreach (var kid in Kids.ToList()) kid.Load();
    }

    // The text screen: the line this control shows (null: none), and what `tap N` and `set N VALUE` do to it.
    internal virtual string? ScreenText => null;

    internal virtual void Tap() { }

    internal virtual void Set(string value) => throw new FormatException();

    /// <summary>Keeps the new value; true when it changed (its change event is then raised).</summary>
    internal static bool Change<T>(ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        return true;
    }
}

public class View : VisualElement
{
    public IList<IGestureRecognizer> GestureRecognizers { get; } = new List<IGestureRecognizer>();

    internal override string? ScreenText => GestureRecognizers.Count == 0 ? null : "Tap " + Owner;

    internal override void Tap()
    {
        foreach (var tap in GestureRecognizers.OfType<TapGestureRecognizer>()) tap.SendTapped(this);
    }

    /// <summary>The app's own control this view belongs to (a SmallTank for its inner border).</summary>
    string Owner
    {
        get
        {
            Element e = this;
            while (e.GetType().Assembly == typeof(View).Assembly && e.Parent != null) e = e.Parent;
            return e.GetType().Name;
        }
    }
}

public class ContentView : View
{
    public View? Content { get => Single; set => Single = Adopt(value); }
}

public class Border : View
{
    public View? Content { get => Single; set => Single = Adopt(value); }
    public Brush? Stroke { get; set; }
    public double StrokeThickness { get; set; } = 1;
}

public enum ScrollToPosition { MakeVisible, Start, Center, End }

public class ScrollView : View
{
    public View? Content { get => Single; set => Single = Adopt(value); }

    /// <summary>
    /// Both overloads complete at once and move nothing, unlike MAUI, which scrolls the content.
    /// </summary>
    public Task ScrollToAsync(Element element, ScrollToPosition position, bool animated) => Task.CompletedTask;

    public Task ScrollToAsync(double scrollX, double scrollY, bool animated) => Task.CompletedTask;
}

public class Layout : View
{
    public IList<View> Children { get; }

    public Layout() => Children = new Attached<View>(v => Adopt(v));

    internal override IEnumerable<VisualElement> Kids => Children;
}

public class Grid : Layout { }

public class StackLayout : Layout { }

public class VerticalStackLayout : Layout { }

public class HorizontalStackLayout : Layout { }

#endregion

#region Gestures and event arguments

public interface IGestureRecognizer { }

public class TapGestureRecognizer : BindableObject, IGestureRecognizer
{
    /// <summary>
    /// Tapped always gets a null parameter: this stub has no Command or CommandParameter, which
    /// MAUI's recognizer runs and passes.
    /// </summary>
    public event EventHandler<TappedEventArgs>? Tapped;

    /// <summary>The touch of a finger on the view.</summary>
    public void SendTapped(View sender) => Tapped?.Invoke(sender, new TappedEventArgs(null));
}

public class TappedEventArgs(object? parameter) : EventArgs
{
    public object? Parameter => parameter;
}

public class CheckedChangedEventArgs(bool value) : EventArgs
{
    public bool Value => value;
}

public class ValueChangedEventArgs(double oldValue, double newValue) : EventArgs
{
    public double OldValue => oldValue;
    public double NewValue => newValue;
}

public class TextChangedEventArgs(string oldTextValue, string newTextValue) : EventArgs
{
    public string OldTextValue => oldTextValue;
    public string NewTextValue => newTextValue;
}

#endregion

#region Controls

public class Label : View
{
    public string? Text { get; set; }

    internal override string? ScreenText => "Label: " + Text?.ReplaceLineEndings(" ");
}

public class Button : View
{
    public string? Text { get; set; }

    public event EventHandler? Clicked;

    public void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);

    internal override string? ScreenText => "Button: " + Text + (IsEnabled ? "" : " (disabled)");

    internal override void Tap() => SendClicked();
}

public class CheckBox : View
{
    bool isChecked;

    public Color? Color { get; set; }

    public event EventHandler<CheckedChangedEventArgs>? CheckedChanged;

    public bool IsChecked { get => isChecked; set { if (Change(ref isChecked, value)) CheckedChanged?.Invoke(this, new(value)); } }

    internal override string? ScreenText => IsChecked ? "CheckBox: [x]" : "CheckBox: [ ]";

    internal override void Tap() => IsChecked = !IsChecked;

    internal override void Set(string value) => IsChecked = bool.Parse(value);
}

public class RadioButton : View
{
    bool isChecked;

    public object? Content { get; set; }

    public event EventHandler<CheckedChangedEventArgs>? CheckedChanged;

    /// <summary>Checking one unchecks the RadioButtons that share its parent (one group), before its CheckedChanged.</summary>
    public bool IsChecked
    {
        get => isChecked;
        set
        {
            if (!Change(ref isChecked, value)) return;
            // Groups only by a Layout parent, with no GroupName as MAUI has; a RadioButton in any
            // other container unchecks nothing.
            if (value && Parent is Layout group)
            {
                foreach (var other in group.Children.OfType<RadioButton>().Where(r => r != this)) other.IsChecked = false;
            }
            CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(value));
        }
    }

    internal override string? ScreenText => (IsChecked ? "RadioButton: (o) " : "RadioButton: ( ) ") + Content;

    internal override void Tap() => IsChecked = true;
}

public class Slider : View
{
    double minimum, maximum = 1, value;

    public event EventHandler<ValueChangedEventArgs>? ValueChanged;

    public double Minimum { get => minimum; set { minimum = value; Value = this.value; } }

    public double Maximum { get => maximum; set { maximum = value; Value = this.value; } }

    /// <summary>Kept within Minimum..Maximum.</summary>
    public double Value
    {
        get => value;
        set
        {
            var kept = Math.Max(minimum, Math.Min(maximum, value));
            if (kept == this.value) return;
            var old = this.value;
            this.value = kept;
            ValueChanged?.Invoke(this, new ValueChangedEventArgs(old, kept));
        }
    }

    internal override string? ScreenText => $"Slider: {Value} ({Minimum}..{Maximum})";

    internal override void Set(string value) => Value = double.Parse(value, CultureInfo.InvariantCulture);
}

public class Picker : View
{
    int selectedIndex = -1;

    public IList? ItemsSource { get; set; }
    public IList<string> Items { get; } = new List<string>();

    public event EventHandler? SelectedIndexChanged;

    public int SelectedIndex
    {
        get => selectedIndex;
        set
        {
            // The index is kept as given, where MAUI clamps it to -1 through the last item; here
            // an out-of-range index stays and SelectedItem gives null.
            if (Change(ref selectedIndex, value)) SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    IList List => ItemsSource ?? (IList)Items;

    public object? SelectedItem => selectedIndex >= 0 && selectedIndex < List.Count ? List[selectedIndex] : null;

    internal override string? ScreenText =>
        $"Picker: {SelectedItem} [{string.Join(", ", List.Cast<object>().Select((item, i) => $"{i} {item}"))}]";

    internal override void Set(string value) => SelectedIndex = int.Parse(value, CultureInfo.InvariantCulture);
}

public class Entry : View
{
    string text = "";

    public int MaxLength { get; set; } = int.MaxValue;

    public event EventHandler<TextChangedEventArgs>? TextChanged;

    public string Text
    {
        get => text;
        set
        {
            value ??= "";
            if (value.Length > MaxLength) value = value[..MaxLength];
            if (text == value) return;
            var old = text;
            text = value;
            TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
        }
    }

    internal override string? ScreenText => $"Entry: \"{Text}\"";

    internal override void Set(string value) => Text = value;
}

public class ProgressBar : View
{
    /// <summary>
    /// Any value is kept, where MAUI clamps Progress to 0..1; so 1.5 shows as 150% here.
    /// </summary>
    public double Progress { get; set; }

    internal override string? ScreenText => $"ProgressBar: {Math.Round(Progress * 100)}%";
}

#endregion

public abstract class Brush
{
    public static SolidColorBrush Black { get; } = new(Colors.Black);
    public static SolidColorBrush DodgerBlue { get; } = new(Colors.DodgerBlue);
    public static SolidColorBrush Gray { get; } = new(Colors.Gray);
    public static SolidColorBrush Red { get; } = new(Colors.Red);
    public static SolidColorBrush SteelBlue { get; } = new(Colors.SteelBlue);
    public static SolidColorBrush Transparent { get; } = new(Colors.Transparent);
    public static SolidColorBrush White { get; } = new(Colors.White);
}

public class SolidColorBrush(Color color) : Brush
{
    public Color Color => color;
}

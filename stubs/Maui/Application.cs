// Stand-in for .NET MAUI's application, window and pages (Microsoft.Maui.Controls): the host of Hosting.cs shows them.
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.Controls;

public class Application : Element
{
    internal readonly List<Window> windows = [];

    public Application() => Current = this;

    public static Application? Current { get; set; }

    public IReadOnlyList<Window> Windows => windows;

    public AppTheme RequestedTheme => AppTheme.Light;

    protected virtual Window CreateWindow(IActivationState? activationState) => throw new NotImplementedException("the app overrides CreateWindow");

    internal Window Create() => CreateWindow(null);
}

public class Window(Page page) : Element
{
    public Page? Page { get; set; } = page;
}

public class Page : VisualElement
{
    internal Popup? Popup;                          // the open popup, shown under the page
    internal TaskCompletionSource? PopupClosed;

    /// <summary>Writes the title and message to the host's output and returns as if OK was pressed.</summary>
    public Task DisplayAlert(string title, string message, string cancel)
    {
        TextScreenHost.Out.WriteLine($"Alert: {title}: {message}".ReplaceLineEndings(" "));
        return Task.CompletedTask;
    }
}

public class ContentPage : Page
{
    public View? Content { get => Single; set => Single = Adopt(value); }
}

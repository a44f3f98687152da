// Stand-in for CommunityToolkit.Maui: Popup and the page's popup extensions, UniformItemsLayout, FileSaver and
// the builder's UseMauiCommunityToolkit.
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui
{
    public class PopupOptions
    {
        public object? Shadow { get; set; }
        public object? Shape { get; set; }
        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;
        public Color? PageOverlayColor { get; set; }
    }

    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Returns the builder unchanged; the toolkit's own method registers its handlers and
        /// services.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView { }
}

namespace CommunityToolkit.Maui.Extensions
{
    public static class PopupExtensions
    {
        /// <summary>Opens the popup over the page (its Loaded fires); completes when ClosePopupAsync closes it.</summary>
        public static Task ShowPopupAsync(this Page page, Popup popup, PopupOptions? options = null)
        {
            // The options are ignored here, while the toolkit applies them to the popup's shape,
            // overlay and tap-outside dismissal.
            page.Popup = popup;
            page.PopupClosed = new TaskCompletionSource();
            popup.Load();
            return page.PopupClosed.Task;
        }

        public static Task ClosePopupAsync(this Page page, object? result = null)
        {
            var closed = page.PopupClosed;
            page.Popup = null;
            page.PopupClosed = null;
            closed?.TrySetResult();
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Maui.Layouts
{
    public class UniformItemsLayout : Layout
    {
        public int MaxRows { get; set; } = int.MaxValue;
    }
}

namespace CommunityToolkit.Maui.Storage
{
    public sealed class FileSaver
    {
        public static FileSaver Default { get; } = new();

        /// <summary>Writes the stream to a file of that name in the current folder.</summary>
        public async Task SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
        {
            await using (var file = File.Create(fileName)) await stream.CopyToAsync(file, cancellationToken);
            TextScreenHost.Out.WriteLine("Saved: " + Path.GetFullPath(fileName));
        }
    }
}

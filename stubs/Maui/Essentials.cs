// Stand-in for .NET MAUI's essentials: the file picker (it asks the host's input for a path), storage permissions
// (granted), the main thread (the host's UI loop), the app theme and the device (a desktop).
using Microsoft.Maui.Devices;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.Storage
{
    public class FilePickerFileType
    {
        public FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes) { }
    }

    public class PickOptions
    {
        public string? PickerTitle { get; set; }
        public FilePickerFileType? FileTypes { get; set; }
    }

    public class FileResult(string fullPath)
    {
        public string FileName => Path.GetFileName(fullPath);

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(fullPath));
    }

    public static class FilePicker
    {
        /// <summary>Asks for a file's path with the picker's title as the prompt; an empty line or the end of input cancels (null).</summary>
        public static async Task<FileResult?> PickAsync(PickOptions? options = null)
        {
            var path = await TextScreenHost.Prompt(options?.PickerTitle ?? "Pick a file");
            return string.IsNullOrWhiteSpace(path) ? null : new FileResult(path.Trim());
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public enum AppTheme { Unspecified, Light, Dark }

    public enum PermissionStatus { Unknown, Denied, Granted }

    public static class Permissions
    {
        public abstract class BasePermission { }

        public class StorageWrite : BasePermission { }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
            => Task.FromResult(PermissionStatus.Granted);
    }

    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action) => InvokeOnMainThreadAsync(action);

        /// <summary>Runs the action on the host's UI loop (at once when no host runs).</summary>
        public static Task InvokeOnMainThreadAsync(Action action)
        {
            if (TextScreenHost.Current is { } host) return host.InvokeAsync(action);
            action();
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Maui.Devices
{
    public readonly record struct DevicePlatform(string Name)
    {
        public static DevicePlatform Android { get; } = new("Android");
        public static DevicePlatform iOS { get; } = new("iOS");
        public static DevicePlatform WinUI { get; } = new("WinUI");
    }

    public readonly record struct DeviceIdiom(string Name)
    {
        public static DeviceIdiom Phone { get; } = new("Phone");
        public static DeviceIdiom Desktop { get; } = new("Desktop");
    }

    public static class DeviceInfo
    {
        public static DeviceIdiom Idiom => DeviceIdiom.Desktop;
    }
}

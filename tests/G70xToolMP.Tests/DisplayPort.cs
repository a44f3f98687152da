using G70xDevice;
using ISerialMP;

namespace G70xToolMP.Tests;

/// <summary> A display stand-in served on a pseudo-terminal, and the project's serial port opened on it </summary>
static class DisplayPort
{
    /// <summary>
    /// One byte per tank, eight tanks; the last is the LPG level that the calibration tests vary.
    /// </summary>
    public static readonly byte[] Levels = [50, 25, 75, 0, 0, 0, 0, 100];

    // The library waits on pool threads (ReadLine, ReadPacket): enough of them for the tests running side by side
    static DisplayPort() => ThreadPool.SetMinThreads(64, 64);

    // Each open port keeps a poll loop running: the tests close theirs as they end
    static readonly List<SerialPort> opened = [];

    public static async Task<(Display Display, SerialPort Port)> Open(string product = "G709BTP7", string version = "2.1.0",
        byte[]? levels = null, bool calibrated = false)
    {
        // The serial "123456" is what the version and diagnostics tests expect back.
        var display = new Display(product, version, "123456", levels ?? Levels, calibrated);
        var (master, path) = Pty.Open();
        display.Start(master);
        var port = new SerialPort(path, BaudRate.b115200);
        // Registered before opening, so CloseAll also closes a port whose open fails the assert
        // below.
        lock (opened) opened.Add(port);
        var open = await port.Open();
        Assert.True(open.Result, open.String);
        return (display, port);
    }

    /// <summary> Closes the ports opened so far (the tests that open them run one at a time) </summary>
    public static void CloseAll()
    {
        lock (opened)
        {
            opened.ForEach(p => p.Close());
            opened.Clear();
        }
    }

    /// <summary> Waits for a task with a bounded timeout </summary>
    public static Task<T> Within<T>(this Task<T> task, int seconds = 10) => task.WaitAsync(TimeSpan.FromSeconds(seconds));
}

// Stand-in for the G70x tank-monitor display: the pseudo-terminal that plays its USB serial adapter.
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace G70xDevice;

public static class Pty
{
    const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0;
    static readonly object nameLock = new();     // ptsname answers in one buffer for the whole process

    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] static extern int tcsetattr(int fd, int actions, byte[] termios);

    /// <summary>
    /// Opens a pseudo-terminal in raw mode: returns the display's end and the /dev/pts path a serial port opens.
    /// The slave end stays open too, so the display's end outlives the clients that come and go.
    /// </summary>
    public static (Stream Master, string Path) Open()
    {
        int master = posix_openpt(O_RDWR | O_NOCTTY);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            throw new IOException($"No pseudo-terminal: errno {Marshal.GetLastWin32Error()}");
        string path;
        lock (nameLock) path = Marshal.PtrToStringAnsi(ptsname(master))!;
        int slave = open(path, O_RDWR | O_NOCTTY);
        var termios = new byte[256];
        tcgetattr(slave, termios);
        cfmakeraw(termios);
        tcsetattr(slave, TCSANOW, termios);
        return (new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 0), path);
    }
}

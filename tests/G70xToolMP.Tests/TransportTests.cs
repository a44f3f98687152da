/*
 * Tests the transport layer on its own: serial framing settings and timeouts on a bare
 * pseudo-terminal, line events, local close, and the HID port's report framing driven through
 * in-memory streams. HidOnStream replaces the device stream with a given one, and SlowStream
 * stretches each write so that concurrent writes would be caught overlapping.
 */
using System.Runtime.InteropServices;
using G70xDevice;
using ISerialMP;

namespace G70xToolMP.Tests;

[Collection("Display ports")]
public class TransportTests : IDisposable
{
    public void Dispose() => DisplayPort.CloseAll();

    /// <summary>
    /// These libc calls are used only to read the terminal's attributes back after the port has set
    /// them.
    /// </summary>
    [DllImport("libc")] static extern int open(string path, int flags);
    [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] static extern int close(int fd);

    [Fact]
    public async Task ReadLine_OnSilentDisplay_TimesOut()
    {
        var (_, path) = Pty.Open();
        var port = new SerialPort(path, BaudRate.b115200);
        port.DevInfo.SpecialObject = new SerialPortConfig { Parity = Parity.Even, DataBits = 7, StopBits = StopBits.Two };
        Assert.True((await port.Open()).Result);

        // the terminal got the config's framing: its c_cflag has CSTOPB (a pseudo-terminal keeps 8 bits and no parity)
        var termios = new byte[256];
        int fd = open(path, 2 | 0x100);
        tcgetattr(fd, termios);
        close(fd);
        // Bytes 8 to 11 of the buffer are read as c_cflag, the third 32-bit field of the Linux
        // termios.
        Assert.Equal(0x40u, BitConverter.ToUInt32(termios, 8) & 0x40);

        // Nothing serves the master side, so the read ends at 200 ms with no result and an empty
        // string.
        var line = await port.ReadLine("AT+SN?\r", 200);
        Assert.False(line.Result);
        Assert.Equal(string.Empty, line.String);
    }

    [Fact]
    public async Task EventNewLine_RaisesOnePerLine_And_SyncReadsThrow()
    {
        var (_, port) = await DisplayPort.Open();
        port.Mode = RxMode.Event_NewLine;
        var lines = new List<string>();
        var two = new TaskCompletionSource();
        port.DataReceived += (_, b) =>
        {
            lock (lines) { lines.Add(b.ToString()); if (lines.Count == 2) two.TrySetResult(); }
        };

        await port.Write("AT+VERSTR\r");
        await two.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(["AT+VERSTR", "G709BTP7_HW1_123456_FW_2.1.0"], lines.Order());     // the default UIContext posts to the pool, in no set order

        // Once lines are delivered as events, the reads that wait for a reply are refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => port.ReadLine(100));
        await Assert.ThrowsAsync<InvalidOperationException>(() => port.ReadPacket("AT+SN?\r", 100));
    }

    [Fact]
    public async Task Close_ReportsDisconnection()
    {
        var (_, port) = await DisplayPort.Open();
        var changed = new TaskCompletionSource<OperationResult>();
        port.ConnectionChanged += (_, r) => { if (!r.Result) changed.TrySetResult(r); };

        port.Close();
        // Only a report with a false result completes the wait, and its text starts with the close
        // reason.
        var result = await changed.Task.Within();
        Assert.StartsWith("Connection closed locally", result.String);
    }

    class HidOnStream : HIDPort
    {
        public HidOnStream(Stream s) : base(0x483, 0x5750) => BaseStream = s;
        /// <summary>
        /// Exposes the protected readStream so a test can feed one report from the stream.
        /// </summary>
        public void Receive() => readStream();
    }

    /// <summary> A link that takes a while for each report, and counts the reports written while another one was </summary>
    class SlowStream : MemoryStream
    {
        int writing;
        public int Overlaps;

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            // Counts any write that starts while another is still in its delay; the 20 ms wait
            // makes an overlap likely to show.
            if (Interlocked.Increment(ref writing) > 1) Interlocked.Increment(ref Overlaps);
            await Task.Delay(20);
            // MemoryStream is not thread-safe, so the copy itself is locked.
            lock (this) Write(buffer, offset, count);
            Interlocked.Decrement(ref writing);
        }
    }

    [Fact]
    public async Task Hid_FramesReports()
    {
        var sent = new MemoryStream();
        var data = Enumerable.Range(0, 150).Select(i => (byte)i).ToArray();
        await new HidOnStream(sent).Write(data);
        var reports = sent.ToArray();
        // The 150 bytes go out as reports of a 3-byte header plus up to 62 data bytes, carrying
        // 62, 62 and 26 bytes unpadded, for 159 bytes in all.
        Assert.Equal(3 * 3 + 150, reports.Length);
        Assert.Equal([1, 0, 62], reports[..3]);
        Assert.Equal(data[..62], reports[3..65]);
        Assert.Equal([1, 0, 26], reports[130..133]);
        Assert.Equal(data[124..], reports[133..]);

        var slow = new SlowStream();
        var hid = new HidOnStream(slow);
        // Two concurrent writes must go out whole and in call order, with the 150-byte write
        // first.
        await Task.WhenAll(hid.Write(data), hid.Write([7, 7]));
        Assert.Equal(0, slow.Overlaps);
        Assert.Equal([.. reports, 1, 0, 2, 7, 7], slow.ToArray());

        var report = new byte[64];
        report[2] = 3;
        "OK\r"u8.CopyTo(report.AsSpan(3));
        // Byte 2 gives a payload length of 3, so the X after OK and CR is ignored and nothing is
        // left buffered.
        report[6] = (byte)'X';
        var port = new HidOnStream(new MemoryStream(report));
        port.Receive();
        var line = await port.ReadLine(1000);
        Assert.True(line.Result);
        Assert.Equal("OK", line.String);
        Assert.Equal(0, port.Count);
    }
}

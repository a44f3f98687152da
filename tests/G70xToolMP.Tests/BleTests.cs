/*
 * Exercises the native BLE layer without the UI. Each test advertises a simulated display under
 * its own address and name, then scans with a NativeService until a record of that name arrives.
 * From there it checks the record's levels and identity, opens a port to read the version and
 * configuration, or removes the peripheral to see the loss reported. The last test only starts and
 * stops the serial and HID scanners.
 */
using G70xDevice;
using G70xSystem;
using G70xToolMP.AppCore;
using ISerialMP;
using ISerialMP.Interop;

namespace G70xToolMP.Tests;

public class BleTests
{
    static Display NewDisplay() => new("G709", "2.3.0", "778899", [11, 22, 33, 44, 55, 66, 77, 88], false);

    /// <summary> The first record of that name that carries manufacturer data (the level of the first tank, if given) </summary>
    static Task<NativeBLE.DeviceRecord> Discover(NativeService native, string name, byte? level = null)
    {
        var found = new TaskCompletionSource<NativeBLE.DeviceRecord>();
        // The handler is attached before the scan starts so no advertisement is missed. A record
        // must carry at least 14 bytes of manufacturer data, and byte 3 must match the expected
        // first level when one is given.
        native.BLE.NewDeviceDiscovered += (_, r) =>
        {
            if (r is NativeBLE.DeviceRecord b && b.Description!.StartsWith(name) && b.ManufacturerData.Count >= 14
                && (level == null || b.ManufacturerData[3] == level))
                found.TrySetResult(b);
        };
        native.BLE.StartScanner();
        return found.Task.Within();
    }

    [Fact]
    public async Task Scan_ReportsDisplay_FiltersNames_AndEnds()
    {
        var display = NewDisplay();
        display.Advertise(0xA10001, "G70x-Scan");
        var other = NewDisplay();
        other.Advertise(0xA10002, "Other-Scan");
        var native = new NativeService();
        // Only names on the filter list are reported, so Other-Scan never reaches the handlers.
        native.BLE.ScanFilters = ["G70x-Scan"];
        var names = new List<string>();
        int reports = 0, news = 0;
        var enough = new TaskCompletionSource();
        var first = new TaskCompletionSource();
        native.BLE.NewDeviceDiscovered += (_, r) =>
        {
            lock (names) names.Add(r.Description!);
            if (r.DeviceEvent == DevicePresence.New && Interlocked.Increment(ref news) == 1) first.TrySetResult();
            if (Interlocked.Increment(ref reports) == 6) enough.TrySetResult();
        };

        var record = new PRecord(await Discover(native, "G70x-Scan"));
        Assert.Equal([11, 22, 33, 44, 55, 66, 77, 88], record.TankState);
        Assert.True(record.Beacon);

        display.Levels = [99, 22, 33, 44, 55, 66, 77, 101];
        // This waits for an advertisement with first level 99. The new record should equal the old
        // one and hash alike, so equality ignores the levels, and Update then copies them over.
        var later = new PRecord(await Discover(native, "G70x-Scan", 99));
        Assert.Equal(record, later);
        Assert.Single(new HashSet<PRecord> { record, later });
        record.Update(later);
        Assert.Equal([99, 22, 33, 44, 55, 66, 77, 101], record.TankState);
        // Six reports, all named G70x-Scan, show that the filter holds across repeated
        // advertisements.
        await enough.Task.WaitAsync(TimeSpan.FromSeconds(10));
        lock (names) Assert.All(names, n => Assert.StartsWith("G70x-Scan", n));
        await first.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(1, news);      // the display's first advertisement; the later ones are updates

        var ended = new TaskCompletionSource();
        // The handler is subscribed before StopScanner so the end event cannot be missed.
        native.BLE.BLEScanEnded += (_, _) => ended.TrySetResult();
        native.BLE.StopScanner();
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(native.BLE.ScannerRunning);
    }

    [Fact]
    public async Task Connect_IdentifiesAndReadsConfiguration()
    {
        NewDisplay().Advertise(0xA20001, "G70x-Connect");
        var record = await Discover(new NativeService(), "G70x-Connect");

        var port = record.MakePort;
        Assert.IsType<BLE.Client>(port);
        // The port made from the record is a BLE client; once it is open, G70xSys reads the
        // product over it and Soul_V2 reads the configuration.
        Assert.True((await port.Open()).Result);
        port.BaseStream.Flush();
        var sys = new G70xSys(port);
        Assert.True(await sys.GetVersion());
        Assert.Equal(Product.G709, sys.Product);
        var v2 = new Soul_V2(sys);
        Assert.True(await v2.GetConfiguration());
        Assert.True(v2.Tanks.All(t => t.Enabled));
    }

    [Fact]
    public async Task LostDisplay_ReportsDisconnection()
    {
        var peripheral = NewDisplay().Advertise(0xA30001, "G70x-Lost");
        var port = (await Discover(new NativeService(), "G70x-Lost")).MakePort;
        var lost = new TaskCompletionSource<OperationResult>();
        // Only a change with a false result completes the task, so a success report cannot.
        port.ConnectionChanged += (_, r) => { if (!r.Result) lost.TrySetResult(r); };
        Assert.True((await port.Open()).Result);

        // Removing the peripheral ends its link, and the port should report this with "closed from
        // remote side".
        peripheral.Remove();
        Assert.Contains("closed from remote side", (await lost.Task.Within()).String);
    }

    [Fact]
    public void SerialAndHidScanners_StartAndStop()
    {
        var native = new NativeService();
        Assert.True(native.Serial.StartScanner());
        Assert.True(native.Serial.Scanning);
        Assert.True(native.HID.StartScanner());
        Assert.True(native.HID.Scanning);
        native.Serial.StopScanner();
        native.HID.StopScanner();
        Assert.False(native.Serial.Scanning);
        Assert.False(native.HID.Scanning);
    }
}

/*
 * Runs each protocol class against a simulated display on a pseudo-terminal: identifying the
 * product and version, reading, writing and reading back configuration, periodic updates, LPG
 * calibration and a firmware update through the boot loader. The display object both answers and
 * exposes what it stored, so writes are checked against its Configuration bytes and its image.
 * Each test opens its own port, and Dispose closes them all; the shared collection keeps these
 * tests from running at once. Switching the display into its boot loader with AT+BOOTL=0 is how
 * ERROR answers are forced.
 */
using G70xSystem;
using ISerialMP;

namespace G70xToolMP.Tests;

[Collection("Display ports")]
public class ProtocolTests : IDisposable
{
    public void Dispose() => DisplayPort.CloseAll();

    [Theory]
    [InlineData("SOUL", Product.SOUL)]
    [InlineData("G708", Product.G708)]
    [InlineData("G709", Product.G709)]
    [InlineData("G709BTP7", Product.G709BTP7)]
    public async Task Identify_EachProduct(string name, Product product)
    {
        // Every display here reports serial 123456, which ends up in VerStr.
        var (_, port) = await DisplayPort.Open(name, "2.4.1");
        var sys = new G70xSys(port);

        Assert.True(await sys.GetVersion());
        Assert.Equal(product, sys.Product);
        Assert.Equal((2, 4, 1), (sys.Maj, sys.Min, sys.Build));
        Assert.Equal("v2.4.1_123456", sys.VerStr);
    }

    [Fact]
    public async Task Identify_UnknownProduct_IsRefused()
    {
        // G999 matches no Product, so GetVersion fails.
        var (_, port) = await DisplayPort.Open("G999");
        Assert.False(await new G70xSys(port).GetVersion());
    }

    [Fact]
    public async Task SoulV2_ReadsAndWritesConfiguration()
    {
        // A level of 110 reads as a disabled tank, so tank 2 comes back off; calibrated comes back
        // as StackCal on tank 7.
        var (display, port) = await DisplayPort.Open("G709", levels: [50, 25, 110, 0, 0, 0, 0, 100], calibrated: true);
        var sys = new Soul_V2(port);

        Assert.True(await sys.GetConfiguration());
        Assert.Equal([true, true, false, true, true, true, true, true], sys.Tanks.Select(t => t.Enabled));
        Assert.True(sys.Tanks[7].StackCal);
        Assert.Equal(5, sys.Brightness);
        Assert.Equal(12, sys.OutputSwitchNC.Count);

        sys.Tanks[1].StackCal = true;
        sys.Tanks[0].WarningSetpoint = 30;
        sys.Tanks[0].Warning_Below_NC = true;
        sys.OutputSwitchNC[5] = true;
        sys.Brightness = 7;
        sys.AlwaysOnDisplay = true;
        sys.C4PMode = true;
        // Write sends the tank, output and display settings together, and a fresh Soul_V2 reading
        // them back must match each field.
        Assert.True(await sys.Write());

        var readBack = new Soul_V2(port);
        Assert.True(await readBack.GetConfiguration());
        Assert.Equal(sys.Tanks, readBack.Tanks);
        Assert.Equal(sys.OutputSwitchNC, readBack.OutputSwitchNC);
        Assert.Equal((7, true, true), (readBack.Brightness, readBack.AlwaysOnDisplay, readBack.C4PMode));
        // Tank 0's warning setpoint sits in the low 7 bits of configuration byte 1.
        Assert.Equal(readBack.Tanks[0].WarningSetpoint, display.Configuration[1] & 0x7F);

        // In its boot loader the display answers ERROR: the configuration is neither read nor saved
        Assert.True((await port.ReadLine("AT+BOOTL=0\r", 750)).Result);
        // Both calls fail, and LastResponse keeps the raw ERROR line.
        Assert.False(await readBack.GetConfiguration());
        Assert.False(await sys.Write());
        Assert.Equal("ERROR", sys.LastResponse.String);
    }

    [Fact]
    public async Task SoulV2_UpdatesUntilStopped()
    {
        var (display, port) = await DisplayPort.Open("SOUL", levels: [10, 20, 30, 40, 50, 60, 70, 105]);
        display.ActiveTank = 3;
        // Soul_V2 is built on a pool thread with a plain SynchronizationContext installed, so the
        // context current at its construction is that one rather than the test's.
        var sys = await Task.Run(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            return new Soul_V2(port);
        });
        var update = new TaskCompletionSource<G70xSys.UpdatePacket>();
        var stopped = new TaskCompletionSource();
        // Update fires on every poll, so only the first packet completes the source.
        sys.Update += (_, u) => update.TrySetResult(u);
        sys.Stopped += (_, _) => stopped.TrySetResult();

        Assert.True(sys.Start());
        var packet = await update.Task.Within();
        Assert.Equal(new byte[] { 10, 20, 30, 40, 50, 60, 70, 105 }, packet.Levels.Take(8));
        Assert.Equal(3, packet.ActiveTank);

        // A damaged answer is dropped and the updates go on
        var later = new TaskCompletionSource<G70xSys.UpdatePacket>();
        // Only a packet with the new first level completes this source; its ActiveTank of 3 shows
        // that polling went on past the truncated answer.
        sys.Update += (_, u) => { if (u.Levels[0] == 11) later.TrySetResult(u); };
        display.TruncateNextAnswer = true;
        display.Levels = [11, 20, 30, 40, 50, 60, 70, 105];
        Assert.Equal(3, (await later.Task.Within()).ActiveTank);

        sys.Stop();
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Theory]
    [InlineData(100, true, "Calibration OK LPG CALIBRATION OK")]
    [InlineData(110, false, "ERROR NO LPG INPUT")]
    public async Task SoulV2_CalibrateLPG(byte lpgLevel, bool expected, string response)
    {
        var (display, port) = await DisplayPort.Open("G708", levels: [50, 25, 75, 0, 0, 0, 0, lpgLevel]);
        var sys = new Soul_V2(port);

        // A level of 100 on the LPG input calibrates; 110 is answered with ERROR NO LPG INPUT and
        // leaves the display uncalibrated.
        Assert.Equal(expected, await sys.CalibrateLPG());
        Assert.Equal(response, sys.LastResponse.String);
        Assert.Equal(expected, display.LpgCalibrated);
    }

    [Fact]
    public async Task BTP7_SavesWithKey_And_CalibratesLPG()
    {
        var (display, port) = await DisplayPort.Open();
        var sys = new G70xSys(port);
        // BTP7v1 is built on a G70xSys that has already read its version.
        Assert.True(await sys.GetVersion());
        var btp7 = new BTP7v1(sys);
        Assert.True(await btp7.GetConfiguration());

        btp7.SaveKey = 0x1234;
        btp7.Tanks[2].ShutdownSetpoint = 90;
        Assert.True(await btp7.SetConfiguration());
        // The save key travels in decimal: 0x1234 is 4660.
        Assert.Equal("OK SAVE 4660", btp7.LastResponse.String);
        // Each tank takes four bytes, with the shutdown setpoint third, so tank 2's setpoint is
        // byte 10.
        Assert.Equal(90, display.Configuration[2 * 4 + 2]);

        Assert.True(await btp7.CalibrateLPG());
        Assert.Equal("LPG CALIBRATION OK", btp7.LastResponse.String);
        Assert.True(display.LpgCalibrated);

        // In its boot loader the display answers ERROR: nothing is saved
        Assert.True((await port.ReadLine("AT+BOOTL=0\r", 750)).Result);
        Assert.False(await btp7.SetConfiguration());
        Assert.Equal("ERROR", btp7.LastResponse.String);
    }

    [Fact]
    public async Task SoulV1_Diagnostics_TankConfig_Write_Calibrate()
    {
        // Levels of 110 leave tanks 1, 4 and 6 disabled.
        var (display, port) = await DisplayPort.Open("SOUL", "1.2.0", [40, 110, 60, 0, 110, 0, 110, 100]);
        var sys = new Soul_V1(port);

        Assert.True(await sys.GetDiagnostics());
        Assert.Equal("123456", sys.Serial);
        Assert.Equal("12.6", sys.Battery);
        Assert.Equal([true, false, true, true, false, true, false, true], sys.Tanks.Select(t => t.Enabled));
        Assert.False(sys.Tanks[7].StackCal);

        sys.Tanks[3].StackCal = true;
        Assert.True(await sys.Write());
        // Stack calibration of tank 3 is stored as 2 in that tank's fourth byte, index 15.
        Assert.Equal(2, display.Configuration[3 * 4 + 3]);

        var readBack = new Soul_V1(port);
        Assert.True(await readBack.GetTankConfig());
        // Read back on its own, only tank 3 among the first seven has stack calibration.
        Assert.Equal([false, false, false, true, false, false, false], readBack.Tanks.Take(7).Select(t => t.StackCal));

        Assert.True(await sys.CalibrateLPG());
        Assert.True(display.LpgCalibrated);
    }

    [Fact]
    public async Task Firmware_Update_Jump_And_DamagedImage()
    {
        var (display, port) = await DisplayPort.Open();
        var image = new byte[2048 + 600];
        new Random(3).NextBytes(image);
        var messages = new List<string>();

        // CRLF mode lets the @? query read the display's mode line: APP before AT+BOOTL=0 and BOOT
        // after it.
        port.Mode = RxMode.CRLF;
        Assert.Contains("APP", (await port.ReadLine("@?\r", 750)).String);
        Assert.True((await port.ReadLine("AT+BOOTL=0\r", 750)).Result);
        Assert.Contains("BOOT", (await port.ReadLine("@?\r", 750)).String);

        // The 2648 bytes give two sectors, one full and one of 600 bytes.
        var updater = new G709BTP7Updater(port, new G709BTP7Updater.Firmware(0x08003800, image));
        updater.Message += (_, m) => messages.Add(m);
        await updater.Update();
        Assert.True(updater.UpdateSuccessful);
        Assert.Contains("CRC Matches", messages);
        Assert.Equal(image, display.Image);

        await updater.JumpToApp();
        Assert.False(display.InBootLoader);
        Assert.Contains("Jump Successful", messages);

        Assert.True((await port.ReadLine("AT+BOOTL=0\r", 750)).Result);
        // A damaged slice makes the final CRC differ, so the update reports failure.
        display.CorruptNextSlice = true;
        messages.Clear();
        await updater.Update();
        Assert.False(updater.UpdateSuccessful);
        Assert.Contains("CRC Doesn't Match", messages);

        // A display that does not answer the setup command: the update still ends
        var (_, silentPath) = G70xDevice.Pty.Open();
        var silent = new SerialPort(silentPath, BaudRate.b115200);
        Assert.True((await silent.Open()).Result);
        var unanswered = new G709BTP7Updater(silent, new G709BTP7Updater.Firmware(0x08003800, image));
        unanswered.Message += (_, m) => messages.Add(m);
        messages.Clear();
        await unanswered.Update();
        Assert.Equal(["No response to firmware setup command", "[END]"], messages);
    }
}

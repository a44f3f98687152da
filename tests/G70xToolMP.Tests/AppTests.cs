using System.Text.Json;
using G70xDevice;
using G70xSystem;
using G70xToolMP.AppCore;
using ISerialMP;
using Microsoft.Maui.Controls;
using Windows.Devices.Bluetooth;

namespace G70xToolMP.Tests;

/// <summary> The app as MainPage joins it, on the MAUI stand-in's host, with display stand-ins on the BLE stand-in radio </summary>
[Collection("App")]
public class AppTests : IClassFixture<AppTests.Session>
{
    /// <summary>
    /// The App starts once for the whole class, so each test begins on the screen the previous one
    /// left.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public AppSession App { get; } = AppSession.Start<App>();
        public void Dispose() => App.Dispose();
    }

    /// <summary>
    /// This is incremented on each Select, so every display gets an address and name that no
    /// earlier display on the radio has; the first is C00001.
    /// </summary>
    static ulong address = 0xC00000;
    readonly AppSession app;

    public AppTests(Session session) => app = session.App;

    /// <summary>
    /// Cutting at the last MainPage render stops text from older renders or earlier tests from
    /// satisfying a check.
    /// </summary>
    string Screen => app.Text[app.Text.LastIndexOf("== MainPage ==")..];

    /// <summary> Shows the screen again until it holds the text </summary>
    void Until(string text, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // Each pass enters show first, because Screen changes only when the page is rendered
        // again, and state that arrives from the display appears only in a fresh render.
        for (app.Enter("show"); !Screen.Contains(text); app.Enter("show"))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"no \"{text}\" in:\n{Screen}");
            Thread.Sleep(100);
        }
    }

    void Tap(string text) => app.Enter($"tap {app.Line(text)}");

    /// <summary> Taps the GTank whose label holds the name (its line comes just before the label's) </summary>
    void TapTank(string name) => app.Enter($"tap {app.Line(name) - 1}");

    T OnPage<T>(Func<Page, T> func) => app.OnUi(() => func(AppX.Page)).Result;

    /// <summary> A display advertised on the radio and selected in the device list </summary>
    (Display, SimulatedPeripheral) Select(string product, string version = "2.1.0", byte lpg = 100)
    {
        // The first three levels are listed as FR1 50%, GR1 25% and BL1 DIS, and the last is LPG,
        // so 110 is shown as DIS.
        var display = new Display(product, version, "654321", [50, 25, 110, 0, 0, 0, 0, lpg], false);
        string name = $"App {product} {Interlocked.Increment(ref address):X}";
        var peripheral = display.Advertise(address, name);
        Until(name);
        // A picker item is the name followed by the address as six hex digits, e.g. "App G709
        // C00001 [C00001]"; the index found is then set on the picker's line.
        int index = OnPage(p => p.FindByName<Picker>("devicePicker").Items.IndexOf($"{name} [{address:X6}]"));
        app.Enter($"set {app.Line("Picker")} {index}");
        return (display, peripheral);
    }

    /// <summary> Connects the selected display and waits for its view </summary>
    void Connect(string shown)
    {
        Tap("Button: Connect");
        Until(shown);
    }

    /// <summary> Closes the display's view and checks that its port is closed </summary>
    void Close()
    {
        // The port is read before Close, while the SystemView still fills systemArea, and is then
        // polled for up to 5 s rather than checked once.
        var port = OnPage(p => ((SystemView)p.FindByName<ContentView>("systemArea").Content!).Sys.Port);
        Tap("Button: Close");
        Until("Button: Connect");
        Assert.True(SpinWait.SpinUntil(() => !port.IsOpen, 5000));
    }

    [Fact]
    public void StartAndDiscover_ListsTheDisplayWithItsLevels()
    {
        Select("G709");
        Until("GR1 25%");
        Assert.Contains("FR1 50%", Screen);
        Assert.Contains("BL1 DIS", Screen);
        Assert.Contains("LPG 100%", Screen);
    }

    [Fact]
    public void Connect_UnknownProduct_IsRefusedWithAnAlert()
    {
        Select("G999");
        Tap("Button: Connect");
        app.WaitFor("Alert: Connection failed: Unknown or silent device");
        Assert.Contains("Button: Connect", Screen);
    }

    [Fact]
    public void ConnectBTP7_ShowsItsConfigurationAndLevels_ThenCloses()
    {
        var (display, _) = Select("G709BTP7");
        Connect("Button: Load");
        Until(" Fresh 1 [50%]");
        foreach (var shown in new[] { " Black 1 [DIS]", "Warning Setpoint", "Shutdown Setpoint", "Slider: 6 (1..10)", "AlwaysOn" })
            Assert.Contains(shown, Screen);

        // The new level has to reach the open view without any tap.
        display.Levels = [12, 25, 110, 0, 0, 0, 0, 100];
        Until(" Fresh 1 [12%]");

        Close();
    }

    [Fact]
    public void EditInSystemView_MarksReloadsAndWritesWithTheKey()
    {
        var (display, _) = Select("G709BTP7");
        Connect("Button: Load");
        void Edit()
        {
            TapTank("Black 1");
            app.Enter($"tap {app.Line("Black 1") + 2}");     // its Enabled check box
            app.Enter($"set {app.Line("Slider: 0 (0..100)")} 40");
            Tap("RadioButton: ( ) Below");
            app.Enter($"set {app.Line("Slider: 6 (1..10)")} 8");
        }
        // Edit enables Black 1, sets its 0..100 slider to 40, picks Below and moves the 1..10
        // slider from 6 to 8; each change should turn Load into Reload and mark the tank and
        // panels red.
        Edit();
        Assert.Contains("Button: Reload", Screen);
        var view = OnPage(p => (SystemView)p.FindByName<ContentView>("systemArea").Content!);
        Assert.True(app.OnUi(() => view.FindByName<GTank>("black1").IsModified).Result);
        Assert.Equal(Brush.Red, app.OnUi(() => view.FindByName<Border>("displayPanel").Stroke).Result);
        Assert.Equal(Brush.Red, app.OnUi(() => view.FindByName<AlarmControl>("warningControl").FindByName<Border>("mainBorder").Stroke).Result);

        // Reload reads the display again and so undoes every edit: the sliders return to 0 and 6,
        // Above is chosen and Black 1 is disabled.
        Tap("Button: Reload");
        Until("Button: Load");
        Assert.Contains("Slider: 6 (1..10)", Screen);
        Assert.Contains("Slider: 0 (0..100)", Screen);
        Assert.Contains("RadioButton: (o) Above", Screen);
        Assert.False(app.OnUi(() => view.FindByName<GTank>("black1").TankData.Enabled).Result);

        Edit();
        Tap("Button: Key:000");
        app.Enter($"set {app.Line("Entry")} 1234");
        Tap("Button: OK");
        Until("Button: Key: 1234");
        Tap("Button: Write");
        // The alert's 4660 is 0x1234, the digits entered as the key.
        app.WaitFor("Alert: : OK SAVE 4660");
        var cfg = display.Configuration;
        // Offsets from 2*4 are the third tank's, Black 1's. The test expects +3 to hold 1 for
        // enabled and +1 to hold 40 with 0x80 set after Below. Byte 36 should hold 7 for the
        // slider set to 8.
        Assert.Equal((1, 0x80 | 40, 7), (cfg[2 * 4 + 3], cfg[2 * 4 + 1], cfg[36]));
        Close();
    }

    [Theory]
    [InlineData(100, "Alert: Calibration OK: LPG CALIBRATION OK")]
    [InlineData(110, "Alert: Calibration failed: ERROR NO LPG INPUT")]
    public void CalibrateLPG_ShowsTheDisplaysAnswer(byte lpg, string alert)
    {
        Select("G709BTP7", lpg: lpg);
        Connect("Button: Load");
        TapTank("LPG");
        Tap("Button: Calibrate");
        app.WaitFor(alert);
        Close();
    }

    [Fact]
    public void Presets_LoadMarksWhatDiffers_OtherFilesAndSaveAreRefused()
    {
        // The preset differs from the display: brightness 2, every tank enabled with targets 0,
        // the first tank's warning setpoint 35, and all twelve polarity and NC outputs off.
        var preset = new Soul_V2(ISerial.Dummy) { Brightness = 2 };
        preset.OutputPolarity = Enumerable.Repeat(false, 12).ToList();
        preset.OutputSwitchNC = Enumerable.Repeat(false, 12).ToList();
        preset.Tanks.ForEach(t => (t.Enabled, t.WarningTarget, t.ShutdownTarget) = (true, 0, 0));
        preset.Tanks[0].WarningSetpoint = 35;
        string file = Path.Combine(Path.GetTempPath(), $"preset{Environment.ProcessId}.s7x");
        // The preset is serialized as the base G70xSys into a temp .s7x file named by process id.
        File.WriteAllText(file, JsonSerializer.Serialize<G70xSys>(preset, new JsonSerializerOptions { WriteIndented = true }));

        Select("G709BTP7");
        Connect("Button: Load");
        Tap("Button: Load");
        app.Enter(file);
        app.WaitFor("Alert: : Preset Loaded");
        Until("Button: Reload");
        // Brightness 2 is expected on the 1..10 slider as 3, and 35 on the 0..100 slider.
        Assert.Contains("Slider: 3 (1..10)", Screen);
        Assert.Contains("Slider: 35 (0..100)", Screen);
        var view = OnPage(p => (SystemView)p.FindByName<ContentView>("systemArea").Content!);
        // Only tanks whose loaded values differ are marked, so Black 1, which is disabled on the
        // display, is marked and Grey 1 is not.
        Assert.True(app.OnUi(() => view.FindByName<GTank>("black1").IsModified).Result);
        Assert.False(app.OnUi(() => view.FindByName<GTank>("grey1").IsModified).Result);

        Tap("Button: Reload");
        Until("Button: Load");
        Tap("Button: Load");
        // The path has a .txt extension, and this test never writes that file.
        app.Enter(Path.ChangeExtension(file, ".txt"));
        app.WaitFor("Alert: Error: Invalid Preset File");
        Tap("Button: Save");
        app.WaitFor("Alert: Error: Not supported on this platform");
        Close();
    }

    [Fact]
    public void SoulV2_SwitchesTanks_MarksReloadsAndWrites_UntilTheDisplayIsLost()
    {
        var (display, lost) = Select("SOUL", "2.1.0");
        Connect("Button: Write");
        TapTank("Black 1");
        var view = OnPage(p => (SoulV2View)p.FindByName<ContentView>("systemArea").Content!);
        Assert.Equal(TankId.Black_1, app.OnUi(() => view.FindByName<AlarmControlN>("warningAlarmControl").TankData.ID).Result);

        app.Enter($"set {app.Line("Slider: 0 (0..100)")} 40");
        Assert.Contains("Button: Reload", Screen);
        Tap("Button: Reload");
        Until("Button: Load");
        Assert.DoesNotContain("Slider: 40", Screen);

        app.Enter($"set {app.Line("Slider: 0 (0..100)")} 40");
        Tap("Button: Write");
        Until("Button: Load");
        // The byte that took Black 1's 40 in the BTP7 test is polled for up to 5 s; with no Below
        // chosen it is plain 40.
        Assert.True(SpinWait.SpinUntil(() => display.Configuration[2 * 4 + 1] == 40, 5000));

        // When the peripheral is lost, the page should fall back to the device list without a tap.
        lost.Remove();
        Until("Button: Connect");
    }

    [Fact]
    public void SoulV1_HasNoShutdownAlarm_ReloadsAndWritesItsTankConfiguration_ThenCloses()
    {
        var (display, _) = Select("SOUL", "1.2.0");
        Connect("Button: Load");
        Assert.DoesNotContain("Shutdown Setpoint", Screen);
        TapTank("Black 1");
        app.Enter($"tap {app.Line("Black 1") + 2}");
        app.Enter($"set {app.Line("Slider: 0 (0..100)")} 40");
        Tap("Button: Reload");
        Until("Button: Load");
        Assert.Contains("Slider: 0 (0..100)", Screen);
        var view = OnPage(p => (SystemView)p.FindByName<ContentView>("systemArea").Content!);
        Assert.False(app.OnUi(() => view.FindByName<GTank>("black1").TankData.Enabled).Result);

        TapTank("Black 1");
        app.Enter($"tap {app.Line("Black 1") + 2}");
        Tap("Button: Write");
        // The newline makes the alert end at OK, so an earlier "OK SAVE" alert in the shared
        // output cannot match.
        app.WaitFor("Alert: : OK\n");
        Assert.Equal(1, display.Configuration[2 * 4 + 3]);
        Close();
    }

    [Fact]
    public void FirmwareUpdate_UpdatesTheDisplay_RefusesOtherFiles_AndGivesUpOnASilentDisplay()
    {
        var (display, _) = Select("G709BTP7");
        // A fixed seed gives the same 3000 bytes on each run; the test expects them to count as 2
        // sectors.
        var image = new byte[3000];
        new Random(5).NextBytes(image);
        string file = Path.Combine(Path.GetTempPath(), $"fw{Environment.ProcessId}.g709");
        File.WriteAllBytes(file, image);

        Tap("Button: Firmware");
        Tap("Button: Open File");
        app.Enter(file);
        Until("Sectors: 2");
        Tap("Button: Update");
        Until("Jump Successful");
        Assert.Contains("Firmware update successful", Screen);
        Assert.Contains("ProgressBar: 100%", Screen);
        Assert.False(display.InBootLoader);
        Assert.Equal(image, display.Image);

        Until("Button: Open File");
        Tap("Button: Open File");
        // The file is renamed to .bin, overwriting any copy left by an earlier run.
        File.Move(file, Path.ChangeExtension(file, ".bin"), true);
        app.Enter(Path.ChangeExtension(file, ".bin"));
        Until("Invalid File");

        // A silent display answers nothing, so Update aborts and offers Cancel, which leads back
        // to the device list.
        display.Silent = true;
        Tap("Button: Update");
        Until("The device didn't answer, aborting.");
        Until("Button: Cancel");
        Tap("Button: Cancel");
        Until("Button: Connect");
    }
}

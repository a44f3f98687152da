// Stand-in for the G70x tank-monitor display: its state and the commands G70xSystem sends it, answered from that state.
using System.Text;

namespace G70xDevice;

public class Display
{
    /// <summary> Flash address of the application image </summary>
    public const int AppBase = 0x08003800;
    /// <summary> Tank level meaning "disabled" (TankException.DIS): such a tank's input is off </summary>
    public const byte Disabled = 110;
    const int SliceSize = 256;
    const int LPG = 7;

    public string Product { get; }
    public string Version { get; }
    public string Serial { get; }
    public string Battery { get; set; } = "12.6";
    public bool Beacon { get; set; } = true;
    public int ActiveTank { get; set; }
    public bool LpgCalibrated { get; private set; }
    public bool InBootLoader { get; private set; }
    /// <summary> Flip one byte of the next firmware slice received, as a damaged link would </summary>
    public bool CorruptNextSlice { get; set; }
    /// <summary> Lose the last character before the line end of the next answer, as a damaged link would </summary>
    public bool TruncateNextAnswer { get; set; }
    /// <summary> Take commands in but answer none, as a display whose firmware hangs </summary>
    public bool Silent { get; set; }
    /// <summary> The flash from AppBase on, as far as it was written </summary>
    public byte[] Image => flash.ToArray();

    /// <summary> 8 tanks x 4 bytes (targets, warning, shutdown, mode), 4 output bytes, brightness, always-on, secondary display, 4P mode </summary>
    public byte[] Configuration
    {
        get
        {
            var cfg = (byte[])configuration.Clone();
            cfg[LPG * 4 + 3] = (byte)(cfg[LPG * 4 + 3] > 0 ? (LpgCalibrated ? 2 : 1) : 0);
            return cfg;
        }
    }

    /// <summary> Raised when the levels change, so a radio can advertise them </summary>
    public event Action? LevelsChanged;

    byte[] levels;
    readonly byte[] configuration = new byte[40];
    readonly List<byte> flash = new();
    readonly byte[] sector = new byte[2048];

    public Display(string product, string version, string serial, byte[] levels, bool lpgCalibrated)
    {
        Product = product;
        Version = version;
        Serial = serial;
        this.levels = levels;
        LpgCalibrated = lpgCalibrated;
        for (int t = 0; t < 8; t++)
            configuration[t * 4 + 3] = (byte)(levels[t] == Disabled ? 0 : 1);
        configuration[36] = 5;
    }

    /// <summary> Arguments: product version serial levels(8, comma separated) [calibrated] </summary>
    public static Display FromArgs(string[] args)
    {
        string Arg(int i, string fallback) => args.Length > i ? args[i] : fallback;
        var levels = Arg(3, "50,25,75,0,0,0,0,100").Split(',').Select(byte.Parse).ToArray();
        return new Display(Arg(0, "G709BTP7"), Arg(1, "2.1.0"), Arg(2, "123456"), levels, Arg(4, "") == "calibrated");
    }

    public byte[] Levels
    {
        get => (byte[])levels.Clone();
        set
        {
            levels = value;
            LevelsChanged?.Invoke();
        }
    }

    bool Enabled(int tank) => configuration[tank * 4 + 3] > 0;

    /// <summary> Answers one command line (without its terminator); every answer line ends with '\r' </summary>
    public string Answer(string line)
    {
        if (line == "@?")
            return InBootLoader ? "G70x BOOT\r" : "G70x APP\r";
        if (InBootLoader)
            return BootPacket(line);
        var (cmd, arg) = line.IndexOf('=') is int eq and > 0 ? (line[..(eq + 1)], line[(eq + 1)..]) : (line, "");
        switch (cmd)
        {
            case "AT+VERSTR":
                return $"{line}\r{Product}_HW1_{Serial}_FW_{Version}\r";
            case "AT+SN?":
                return $"AT+SN,{Serial}\r";
            case "AT+CFG?":
                return $"CFG={Convert.ToBase64String(Configuration)}\r";
            case "AT+CFG=":
                return SetConfiguration(arg) ? "OK\r" : "ERROR\r";
            case "AT+SAVE=":
                return ushort.TryParse(arg, out var key) ? $"OK SAVE {key}\r" : "ERROR\r";
            case "AT+CAL":
                LpgCalibrated |= Enabled(LPG);
                return line + (Enabled(LPG) ? "\rLPG CALIBRATION OK\r" : "\rERROR NO LPG INPUT\r");
            case "AT+LPGCAL=":
                LpgCalibrated |= Enabled(LPG) && arg == "1";
                return line + (Enabled(LPG) && arg == "1" ? "\rLPG CALIBRATED\rOK\r" : "\rERROR\r");
            case "AT+DIAG?":
                return line + "\r" + Diagnostics();
            case "AT+TKCONFIG?":
                return line + "\r" + TankConfiguration();
            case "AT+TKCONFIG=":
                return line + (SetTankConfiguration(arg) ? "\rOK\r" : "\rERROR\r");
            case "AT+BOOTL=":
                InBootLoader = true;
                return "OK\r";
        }
        if (line.StartsWith("AT+UPD?") && line.Length == 8)
        {
            var update = new byte[12];
            levels.CopyTo(update, 0);
            BitConverter.GetBytes((short)ActiveTank).CopyTo(update, 10);
            return $"AT+UPD,{Convert.ToBase64String(update)}\r";
        }
        return "ERROR\r";
    }

    bool SetConfiguration(string base64)
    {
        try
        {
            var data = Convert.FromBase64String(base64);
            if (data.Length != 42) return false;
            Array.Copy(data, 2, configuration, 0, 40);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    string Diagnostics()
    {
        var sb = new StringBuilder();
        sb.Append($"DEVICE SERIAL NUMBER {Serial}\r");
        sb.Append($"HARDWARE VERSION : HW1\r");
        sb.Append($"FIRMWARE VERSION VER{Version}\r");
        sb.Append($"BATTERY VOLTAGE : {Battery}\r");
        for (int t = 0; t < LPG; t++)
            if (Enabled(t))
                sb.Append($"SENDER ID:{t + 1} LEVEL {levels[t]} % INPUT USES {(configuration[t * 4 + 3] > 1 ? "TWO" : "ONE")} SENDERS ON BOARD {(t > 2 ? 2 : 1)}\r");
        if (Enabled(LPG))
            sb.Append($"LPG SENSOR ID:8 LEVEL {levels[LPG]} % STATUS : {(LpgCalibrated ? "In Calibration" : "Out of Calibration")}\r");
        return sb.Append("OK\r").ToString();
    }

    // The sender count stands at word 9 on the main board's tanks (ID 1..3) and at word 10 on the expansion board's
    string TankConfiguration()
    {
        var sb = new StringBuilder();
        for (int t = 0; t < LPG; t++)
            sb.Append($"TANK ID:{t + 1} {(Enabled(t) ? "ENABLED" : "DISABLED")} LEVEL INPUT ON {(t > 2 ? "EXPANSION BOARD" : "MAIN")} SENDER COUNT {(configuration[t * 4 + 3] > 1 ? "TWO" : "ONE")} END\r");
        return sb.Append("OK\r").ToString();
    }

    bool SetTankConfiguration(string arg)
    {
        var modes = arg.Split(',');
        if (modes.Length != 8 || modes.Any(m => m is not ("0" or "1" or "2")))
            return false;
        for (int t = 0; t < 8; t++)
            configuration[t * 4 + 3] = byte.Parse(modes[t]);
        return true;
    }

    string BootPacket(string line)
    {
        byte[] p;
        try { p = Convert.FromBase64String(line); }
        catch (FormatException) { return "ERROR\r"; }
        if (p.Length < 2) return "ERROR\r";
        switch (BitConverter.ToUInt16(p, 0))
        {
            case 0:
                Array.Fill(sector, (byte)0xFF);
                return "OK\r";
            case 2:
                int slice = BitConverter.ToUInt16(p, 2), length = BitConverter.ToUInt16(p, 4);
                Array.Copy(p, 6, sector, slice * SliceSize, length);
                if (CorruptNextSlice)
                {
                    sector[slice * SliceSize] ^= 0xFF;
                    CorruptNextSlice = false;
                }
                return "OK\r";
            case 3:
                int size = BitConverter.ToUInt16(p, 2), address = BitConverter.ToInt32(p, 4);
                Program(address - AppBase, sector.AsSpan(0, size));
                Array.Fill(sector, (byte)0xFF);
                return Convert.ToBase64String(BitConverter.GetBytes(Crc(flash.Skip(address - AppBase).Take(size)))) + "\r";
            case 5:
                return Convert.ToBase64String(BitConverter.GetBytes(Crc(flash.Take(BitConverter.ToInt32(p, 2))))) + "\r";
            case 10:
                InBootLoader = false;
                return "OK\r";
        }
        return "ERROR\r";
    }

    void Program(int offset, ReadOnlySpan<byte> data)
    {
        while (flash.Count < offset + data.Length) flash.Add(0xFF);
        for (int i = 0; i < data.Length; i++) flash[offset + i] = data[i];
    }

    /// <summary> CRC-32/MPEG-2, bit by bit, as the display's CRC unit computes it </summary>
    static uint Crc(IEnumerable<byte> data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
            for (int bit = 7; bit >= 0; bit--)
                crc = ((crc >> 31) ^ (uint)((b >> bit) & 1)) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
        return crc;
    }

    /// <summary> Serves the command interpreter on a byte stream until it ends: lines end with '\r' </summary>
    public void Serve(Stream stream)
    {
        var line = new StringBuilder();
        var buffer = new byte[256];
        int n;
        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < n; i++)
            {
                char c = (char)buffer[i];
                if (c == '\n') continue;
                if (c != '\r') { line.Append(c); continue; }
                if (Silent) { line.Clear(); continue; }
                string text;
                try { text = Answer(line.ToString()); }
                catch (ArgumentException) { text = "ERROR\r"; }
                if (TruncateNextAnswer)
                {
                    text = text.Remove(text.Length - 2, 1);
                    TruncateNextAnswer = false;
                }
                var answer = Encoding.ASCII.GetBytes(text);
                line.Clear();
                stream.Write(answer, 0, answer.Length);
                stream.Flush();
            }
        }
    }

    /// <summary> Serves the stream on a background thread </summary>
    public void Start(Stream stream)
    {
        new Thread(() => Serve(stream)) { IsBackground = true, Name = "G70x display" }.Start();
    }
}

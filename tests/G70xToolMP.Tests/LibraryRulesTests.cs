/*
 * Checks library parts that need no port or display: typed reads and writes and base64 on
 * ByteBuffer, CRC check values, how a firmware image is cut into sectors and slices,
 * version-string decoding, and loading settings from JSON.
 */
using System.Text;
using System.Text.Json;
using G70xSystem;
using ISerialMP;

namespace G70xToolMP.Tests;

public class LibraryRulesTests
{
    [Fact]
    public void ByteBuffer_TypedValues_PointerReads_And_Base64()
    {
        var b = new ByteBuffer();
        b.AddUInt16(0xBEEF);
        b.AddInt32(-5);
        b.AddFloat(1.5f);
        b.AddBool(true);
        b.AddString("AB");
        b.AddBool(false);

        // Reads follow a shared pointer in write order: the UInt16 takes 2 bytes, so the Int32
        // starts at offset 2.
        Assert.Equal(0xBEEF, b.GetUInt16());
        Assert.Equal(-5, b.GetInt32());
        Assert.Equal(1.5f, b.GetFloat());
        Assert.True(b.GetBool());
        Assert.Equal("AB", b.GetString(2));
        Assert.False(b.GetBool());
        // An offset argument reads at that offset directly; SetPointer moves the pointer and
        // refuses the end position, Count.
        Assert.Equal(-5, b.GetInt32(2));
        Assert.True(b.SetPointer(2));
        Assert.Equal(-5, b.GetInt32());
        Assert.False(b.SetPointer(b.Count));

        var bytes = b.ToArray();
        // ToBase64 replaces the contents with their base64 text, and FromBase64 restores the
        // bytes.
        b.ToBase64();
        Assert.Equal(Convert.ToBase64String(bytes), b.ToString());
        Assert.True(b.FromBase64());
        Assert.Equal(bytes, b.ToArray());

        var bad = new ByteBuffer("not*base64");
        // Input that is not base64 returns false and leaves the contents as they were.
        Assert.False(bad.FromBase64());
        Assert.Equal("not*base64", bad.ToString());
    }

    [Fact]
    public void Crc_CheckValues()
    {
        var check = Encoding.ASCII.GetBytes("123456789");
        Assert.Equal(0x0376E6E7u, CRC.CRC32_Ethernet(check));
        Assert.Equal(0x29B1, CRC.CRC16_CCITT(check, 0xFFFF));
    }

    [Fact]
    public void Firmware_SplitsIntoSectorsAndSlices()
    {
        var image = new byte[2 * 2048 + 300];
        new Random(7).NextBytes(image);
        // The 4396 bytes become 2048-byte sectors 0x800 apart, cut into 256-byte slices; the last
        // sector holds 300 bytes, as one 256-byte slice and one 44-byte slice.
        var fw = new G709BTP7Updater.Firmware(0x08003800, image);

        Assert.Equal(image.Length, fw.Size);
        Assert.Equal(CRC.CRC32_Ethernet(image), fw.CRC32E);
        Assert.Equal([0x08003800, 0x08004000, 0x08004800], fw.Sectors.Select(s => s.Address));
        Assert.Equal([2048, 2048, 300], fw.Sectors.Select(s => s.Size));
        Assert.Equal([8, 8, 2], fw.Sectors.Select(s => s.Slices.Count));
        Assert.Equal(44, fw.Sectors[2].Slices[1].Length);
        Assert.Equal(image[(4096 + 256)..], fw.Sectors[2].Slices[1]);
        Assert.Equal(CRC.CRC32_Ethernet(image[2048..4096]), fw.Sectors[1].CRC32E);
    }

    [Fact]
    public void DecodeVersion_And_PresetJson()
    {
        var sys = new G70xSys(ISerial.Dummy);
        Assert.True(sys.DecodeVersion("AT+VERSTR\rG709BTP7_HW1_12345_FW_2.1.3\r"));
        Assert.Equal((2, 1, 3), (sys.Maj, sys.Min, sys.Build));
        Assert.Equal("v2.1.3_12345", sys.VerStr);

        var bad = new G70xSys(ISerial.Dummy);
        // A string missing fields, or one with major version 0, is refused, and VerStr keeps
        // NoVer.
        Assert.False(bad.DecodeVersion("G709_12345_2.1"));
        Assert.False(bad.DecodeVersion("G709_HW1_12345_FW_0.1.3"));
        Assert.Equal("NoVer", bad.VerStr);

        var preset = JsonSerializer.Deserialize<G70xSys>("""{"Brightness":4,"Tanks":[{"Enabled":true,"WarningSetpoint":30}]}""");
        Assert.Equal(4, preset!.Brightness);
        Assert.True(preset.Tanks[0].Enabled);
        Assert.Equal(30, preset.Tanks[0].WarningSetpoint);
    }
}

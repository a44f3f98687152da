// Stand-in for the G70x tank-monitor display: its Bluetooth LE side, registered with the BLE stand-in radio (stubs/WinRT).
using Windows.Devices.Bluetooth;

namespace G70xDevice;

public static class Radio
{
    /// <summary>
    /// Registers the display as a peripheral of the simulated radio and serves it over the peripheral's link.
    /// Manufacturer data: company ID, byte 2 bit 7 the beacon flag, bytes 3..10 the eight tank levels, 3 spare bytes.
    /// </summary>
    public static SimulatedPeripheral Advertise(this Display display, ulong address, string localName)
    {
        byte[] ManufacturerData()
        {
            var data = new byte[14];
            data[0] = data[1] = 0xFF;
            data[2] = (byte)(display.Beacon ? 0x80 : 0);
            display.Levels.CopyTo(data, 3);
            return data;
        }
        var peripheral = SimulatedPeripheral.Register(address, localName, ManufacturerData());
        display.LevelsChanged += () => peripheral.ManufacturerData = ManufacturerData();
        display.Start(peripheral.Link);
        return peripheral;
    }
}

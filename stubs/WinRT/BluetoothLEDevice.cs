// Stand-in for Windows' Bluetooth LE API: Windows.Devices.Bluetooth, a connection to a simulated peripheral.
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth;

public enum BluetoothCacheMode
{
    Cached,
    Uncached,
}

public enum BluetoothConnectionStatus
{
    Disconnected,
    Connected,
}

public sealed class BluetoothLEDevice : IDisposable
{
    /// <summary> The simulated peripheral's only service: the ESP32 virtual COM port </summary>
    public static readonly Guid ServiceUuid = new("0000a002-0000-1000-8000-00805f9b34fb");
    public static readonly Guid WriteUuid = new("0000c303-0000-1000-8000-00805f9b34fb");
    public static readonly Guid ReadUuid = new("0000c305-0000-1000-8000-00805f9b34fb");

    private readonly SimulatedPeripheral peripheral;
    private readonly GattDeviceService service;
    private readonly GattCharacteristic read;

    public BluetoothConnectionStatus ConnectionStatus { get; private set; } = BluetoothConnectionStatus.Connected;
    public event TypedEventHandler<BluetoothLEDevice, object?>? ConnectionStatusChanged;

    private BluetoothLEDevice(SimulatedPeripheral p)
    {
        peripheral = p;
        service = new GattDeviceService(ServiceUuid);
        read = new GattCharacteristic(ReadUuid, GattCharacteristicProperties.Notify, service);
        var write = new GattCharacteristic(WriteUuid, GattCharacteristicProperties.WriteWithoutResponse, service);
        write.Written = peripheral.Write;
        service.Characteristics.AddRange([write, read]);
        peripheral.Notified += read.Notify;
        peripheral.Removed += Peripheral_Removed;
    }

    public static Task<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong address)
    {
        var p = SimulatedPeripheral.All.FirstOrDefault(x => x.Address == address);
        return Task.FromResult(p == null ? null : new BluetoothLEDevice(p));
    }

    /// <summary>
    /// The cacheMode argument is ignored in this stub, whereas on Windows Uncached reads the
    /// services from the device instead of from the system cache.
    /// </summary>
    public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
    {
        return Task.FromResult(ConnectionStatus == BluetoothConnectionStatus.Connected
            ? new GattDeviceServicesResult(GattCommunicationStatus.Success, [service])
            : new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, []));
    }

    private void Peripheral_Removed()
    {
        ConnectionStatus = BluetoothConnectionStatus.Disconnected;
        ConnectionStatusChanged?.Invoke(this, null);
    }

    /// <summary>
    /// In this stub Dispose only unhooks the peripheral's events and leaves ConnectionStatus as it
    /// was, while Windows also releases the device.
    /// </summary>
    public void Dispose()
    {
        peripheral.Notified -= read.Notify;
        peripheral.Removed -= Peripheral_Removed;
    }
}

// Stand-in for Windows' Bluetooth LE API: Windows.Devices.Bluetooth.Advertisement, reporting the simulated peripherals.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEAdvertisementType
{
    ConnectableUndirected,
    ScanResponse,
}

public sealed class BluetoothLEManufacturerData(IBuffer data)
{
    public IBuffer Data { get; } = data;
}

public sealed class BluetoothLEAdvertisement
{
    public string LocalName { get; init; } = string.Empty;
    public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs
{
    public ulong BluetoothAddress { get; init; }
    public BluetoothLEAdvertisement Advertisement { get; init; } = new();
    public BluetoothLEAdvertisementType AdvertisementType { get; init; }
    public bool IsConnectable => !IsScanResponse;
    public bool IsScanResponse => AdvertisementType == BluetoothLEAdvertisementType.ScanResponse;
}

public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs { }

public sealed class BluetoothLEAdvertisementWatcher
{
    /// <summary> Time between two rounds of advertisements </summary>
    public static int Interval { get; set; } = 200;

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;
    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

    private CancellationTokenSource? scanning;

    /// <summary>
    /// Unlike Windows, which reports advertisements as radios send them, each round here raises
    /// Received for every simulated peripheral, a connectable one with manufacturer data then a
    /// scan response with only the name, on a pool thread until Stop.
    /// </summary>
    public void Start()
    {
        scanning = new CancellationTokenSource();
        var token = scanning.Token;
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                foreach (var p in SimulatedPeripheral.All)
                {
                    var advertisement = new BluetoothLEAdvertisement { LocalName = p.LocalName };
                    advertisement.ManufacturerData.Add(new BluetoothLEManufacturerData(new ArrayBuffer(p.ManufacturerData)));
                    Received?.Invoke(this, new() { BluetoothAddress = p.Address, Advertisement = advertisement });
                    Received?.Invoke(this, new()
                    {
                        BluetoothAddress = p.Address,
                        Advertisement = new BluetoothLEAdvertisement { LocalName = p.LocalName },
                        AdvertisementType = BluetoothLEAdvertisementType.ScanResponse,
                    });
                }
                try { await Task.Delay(Interval, token); } catch (OperationCanceledException) { }
            }
            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs());
        });
    }

    public void Stop() => scanning?.Cancel();
}

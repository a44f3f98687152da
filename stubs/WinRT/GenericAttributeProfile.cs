// Stand-in for Windows' Bluetooth LE API: Windows.Devices.Bluetooth.GenericAttributeProfile, the GATT service of a simulated peripheral.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattCommunicationStatus
{
    Success,
    Unreachable,
    ProtocolError,
}

[Flags]
public enum GattCharacteristicProperties : uint
{
    None = 0,
    WriteWithoutResponse = 4,
    Notify = 16,
}

public enum GattClientCharacteristicConfigurationDescriptorValue
{
    None,
    Notify,
}

public enum GattWriteOption
{
    WriteWithResponse,
    WriteWithoutResponse,
}

public sealed class GattSession
{
    /// <summary>
    /// This is fixed at 247 here, while Windows reports the size negotiated for the session.
    /// </summary>
    public ushort MaxPduSize => 247;
}

public sealed class GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
{
    public GattCommunicationStatus Status { get; } = status;
    public IReadOnlyList<GattDeviceService> Services { get; } = services;
}

public sealed class GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
{
    public IReadOnlyList<GattCharacteristic> Characteristics { get; } = characteristics;
}

public sealed class GattDeviceService(Guid uuid) : IDisposable
{
    public Guid Uuid { get; } = uuid;
    public GattSession Session { get; } = new();
    internal List<GattCharacteristic> Characteristics { get; } = new();

    public Task<GattCharacteristicsResult> GetCharacteristicsAsync() => Task.FromResult(new GattCharacteristicsResult(Characteristics.ToArray()));

    public void Dispose() { }
}

public sealed class GattValueChangedEventArgs(IBuffer value)
{
    public IBuffer CharacteristicValue { get; } = value;
}

public sealed class GattCharacteristic(Guid uuid, GattCharacteristicProperties properties, GattDeviceService service)
{
    public Guid Uuid { get; } = uuid;
    public GattCharacteristicProperties CharacteristicProperties { get; } = properties;
    public GattDeviceService Service { get; } = service;
    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

    internal Action<byte[]>? Written;
    private bool notifying;

    public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
    {
        // Writing None gives Unreachable in this stub, as does Notify on a characteristic without
        // the Notify property; Windows accepts a None write to a reachable device.
        notifying = value == GattClientCharacteristicConfigurationDescriptorValue.Notify && CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify);
        return Task.FromResult(notifying ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable);
    }

    public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
    {
        if (Written == null) return Task.FromResult(GattCommunicationStatus.Unreachable);
        // A write without response carries at most one PDU less the 3-byte header: a longer value is refused
        if (writeOption == GattWriteOption.WriteWithoutResponse && value.Length > Service.Session.MaxPduSize - 3)
            return Task.FromResult(GattCommunicationStatus.ProtocolError);
        Written(value.ToArray());
        return Task.FromResult(GattCommunicationStatus.Success);
    }

    internal void Notify(byte[] bytes)
    {
        if (notifying) ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ArrayBuffer(bytes)));
    }
}

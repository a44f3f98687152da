// Stand-in for Windows' Bluetooth LE API: the simulated radio's peripherals. Windows has no such type; whatever
// plays a device registers one here, and the watcher and BluetoothLEDevice below find it.
using System.Collections.Concurrent;

namespace Windows.Devices.Bluetooth;

public sealed class SimulatedPeripheral
{
    private static readonly List<SimulatedPeripheral> registered = new();

    public ulong Address { get; }
    public string LocalName { get; }
    /// <summary> Advertised manufacturer data; the device may change it at any time </summary>
    public byte[] ManufacturerData { get; set; }
    /// <summary> The device's end of the byte link: it reads what centrals write and writes what they receive </summary>
    public Stream Link => link;

    private readonly LinkStream link = new();
    internal event Action<byte[]>? Notified;
    internal event Action? Removed;

    private SimulatedPeripheral(ulong address, string localName, byte[] manufacturerData)
    {
        Address = address;
        LocalName = localName;
        ManufacturerData = manufacturerData;
        link.Sent = bytes => Notified?.Invoke(bytes);
    }

    public static SimulatedPeripheral Register(ulong address, string localName, byte[] manufacturerData)
    {
        var peripheral = new SimulatedPeripheral(address, localName, manufacturerData);
        lock (registered) registered.Add(peripheral);
        return peripheral;
    }

    /// <summary> Takes the peripheral away: it stops advertising, its connections drop and its link ends </summary>
    public void Remove()
    {
        lock (registered) registered.Remove(this);
        link.End();
        Removed?.Invoke();
    }

    internal static SimulatedPeripheral[] All
    {
        get { lock (registered) return registered.ToArray(); }
    }

    internal void Write(byte[] bytes) => link.Deliver(bytes);

    private sealed class LinkStream : Stream
    {
        private readonly BlockingCollection<byte[]> incoming = new();
        private byte[] pending = [];
        private int position;
        internal Action<byte[]>? Sent;

        internal void Deliver(byte[] bytes)
        {
            if (!incoming.IsAddingCompleted) incoming.Add(bytes);
        }

        internal void End() => incoming.CompleteAdding();

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (position == pending.Length)
            {
                if (!incoming.TryTake(out var next, Timeout.Infinite)) return 0;
                pending = next;
                position = 0;
            }
            int n = Math.Min(count, pending.Length - position);
            Array.Copy(pending, position, buffer, offset, n);
            position += n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count) => Sent?.Invoke(buffer[offset..(offset + count)]);

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override void Flush() { }
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

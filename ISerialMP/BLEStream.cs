namespace ISerialMP;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

/// <summary>
/// A Stream over one GATT write/notify characteristic pair: writes go out in MTU-sized slices and
/// notifications are buffered until Read takes them.
/// </summary>
public class BLEStream : Stream
{
    protected BluetoothLEDevice BLEDevice { set; get; }
    protected GattCharacteristic writeCharacteristic { set; get; }
    protected GattCharacteristic readCharacteristic { set; get; }
    protected GattDeviceService service { set; get; }
    protected IReadOnlyList<GattDeviceService> services { set; get; }
    protected static readonly int safeMtu = 20;
    protected readonly int mtuOverhead = 3; //3byte overhead added for the GATT_WRITE_CMD
    public int MTU { protected set; get; } = BLEStream.safeMtu;
    public bool IsOpen => this.writeCharacteristic != null && this.readCharacteristic != null;
    private volatile bool connected = false;
    private readonly object closeLock = new(); // the device's status event and the reader's Close can both tear down

    // Supported BLE Devices (currently 2)

    public static readonly WBLEDevRecord[] supportedDevices =
            [
               // ESP32's defaults:
               new WBLEDevRecord("ESP32 Virtual COM Port",
                               new Guid("0000a002-0000-1000-8000-00805f9b34fb"), // service
                               new Guid("0000c303-0000-1000-8000-00805f9b34fb"), // write
                               new Guid("0000c305-0000-1000-8000-00805f9b34fb")), // read
               
                // Dometic Smart Connect temp device:
                new WBLEDevRecord("Dometic BLE Sensor",
                               new Guid("537a0400-0995-481f-926c-1604e23fd515"), // service
                               new Guid("537a0401-0995-481f-926c-1604e23fd515"), // write
                               new Guid("537a0402-0995-481f-926c-1604e23fd515")) // read
             ];

    public string? DeviceName { get; protected set; }

    public event EventHandler<string?>? LogEvent;

    protected void onLogEvent(string? msg) => this.LogEvent?.Invoke(this, msg);

    public BLEStream(BluetoothLEDevice bleDevice)
    {
        this.BLEDevice = bleDevice;
    }

    /// <summary>
    /// Asynchronously opens a Bluetooth Low Energy (BLE) connection to the device
    /// and retrieves the necessary GATT services and characteristics.
    /// </summary>
    /// <returns>A task returning true if BLE connection is opened successfully, otherwise false.</returns>
    public async Task<bool> Open()
    {
        // Subscribed before discovery, so a disconnect while services are queried still tears the
        // connection down.
        this.BLEDevice.ConnectionStatusChanged += BleDevice_ConnectionStatusChanged;
        // Uncached forces a fresh query of the device instead of the system's cached service list.
        GattDeviceServicesResult? result = await this.BLEDevice?.GetGattServicesAsync(BluetoothCacheMode.Uncached)!;
        if (result != null && result.Status == GattCommunicationStatus.Success)
        {
            this.services = result?.Services ?? [];
        }
        else
        {
            this.onLogEvent($"GATT Open Response: {result?.Status}");
            // Close disposes and clears BLEDevice, so a stream that failed to open cannot be
            // opened again; a new one is needed.
            this.Close();
            return false;
        }
        WBLEDevRecord? device = null;
        // The first service the device lists whose UUID matches an entry in supportedDevices is
        // used, so the device's order decides when several match.
        foreach (GattDeviceService service in this.services)
        {
            foreach (WBLEDevRecord candidate in supportedDevices)
            {
                if (candidate.Service.Equals(service.Uuid))
                {
                    device = candidate;
                    this.DeviceName = device.Name;
                    this.service = service;
                    break;
                }
            }
            if (device != null) break;
        }
        if (device == null) //no supported service found
        {
            this.Close();
            return false;
        }
        GattCharacteristicsResult? result_characteristics = await this.service?.GetCharacteristicsAsync()!;
        if (result_characteristics != null)
        {
            foreach (GattCharacteristic candidate in result_characteristics.Characteristics)
            {
                GattCharacteristicProperties props = candidate.CharacteristicProperties;

                if (candidate.Uuid.Equals(device.Write))
                {
                    this.writeCharacteristic = candidate;
                    onLogEvent($"Write characteristic at {candidate.Uuid.ToString()}");
                    // The payload per write is the negotiated PDU size less the 3-byte write
                    // header: 247 gives 244, the default 23 gives 20. A result of zero or less
                    // falls back to 20.
                    MTU = this.writeCharacteristic.Service.Session.MaxPduSize - mtuOverhead;
                    MTU = (MTU > 0) ? MTU : safeMtu;
                }
                else if (candidate.Uuid.Equals(device.Read) &&
                        Convert.ToBoolean(props & GattCharacteristicProperties.Notify) &&
                        this.readCharacteristic == null) //to avoid capturing read configuration descriptor
                {
                    // Only the first notifying read characteristic is kept; later ones with the
                    // same UUID are skipped.
                    this.readCharacteristic = candidate;
                    try
                    {
                        // Notifications are switched on by writing the client configuration
                        // descriptor; if that fails the characteristic is dropped and a later
                        // match can still be tried.
                        GattCommunicationStatus cccdStatus = await candidate.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                        if (cccdStatus == GattCommunicationStatus.Success)
                        {
                            onLogEvent($"Read characteristic at {candidate.Uuid.ToString()}");
                            this.readCharacteristic.ValueChanged += ReadCharacteristic_ValueChanged;
                        }
                        else
                        {
                            this.readCharacteristic = null;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        onLogEvent(ex.Message);
                        this.readCharacteristic = null;
                    }
                }
                // Returns as soon as both are found, so later characteristics are never examined.
                if (this.readCharacteristic != null && this.writeCharacteristic != null)
                {
                    this.connected = true;
                    return true;
                }
            }
        }
        // Reached when no usable write and read pair exists; the connection is torn down before
        // reporting failure.
        this.Close();
        return false;
    }

    private void BleDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object? args)
    {
        switch (sender.ConnectionStatus)
        {
            case BluetoothConnectionStatus.Disconnected:
                // Teardown clears connected, which lets a blocked Read return 0 once the buffer is
                // drained.
                this.destroyConnection();
                break;
            case BluetoothConnectionStatus.Connected:
                if (!this.connected)
                {
                    // A Connected status after Open has succeeded only logs.
                    onLogEvent("BLE Device Open");
                }
                break;
        }
    }

    private void ReadCharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        this.addToBuffer(args.CharacteristicValue.ToArray());
    }

    protected ThreadSafeBuffer buffer = new();

    private object bufferLock = new();

    /// <summary>
    /// Protected method to Add given byte array to the buffer.
    /// </summary>
    /// <param name="b">Byte array</param>
    protected void addToBuffer(byte[] b)
    {
        // Notifications arrive on a system thread while Read takes from the buffer, so both go
        // through bufferLock.
        lock (this.bufferLock)
        {
            this.buffer.AddRange(b);
        }
    }

    /// <summary>
    /// Protected method to take 'count' number of bytes from the buffer and copy them to the given
    /// destination array at the specified offset.
    /// </summary>
    /// <param name="dst">Byte array to copy the bytes to</param>
    /// <param name="offset">offset for dst to telly where to copy the bytes to</param>
    /// <param name="count">Number of bytes to copy</param>
    protected void takeFromBuffer(byte[] dst, int offset, int count)
    {
        lock (this.bufferLock)
        {
            byte[] temp = this.buffer.TakeRange(0, count);
            temp.CopyTo(dst, offset);
        }
    }

    /// <summary>
    /// Asynchronously writes a sequence of bytes to the underlying buffer with a specified offset and length.
    /// </summary>
    /// <param name="buffer">The array of bytes to write.</param>
    /// <param name="offset">The zero-based byte offset in buffer at which to begin writing.</param>
    /// <param name="count">The maximum number of bytes to write.</param>
    /// <param name="cancellationToken">A cancellation token to monitor for cancellation requests.</param>
    /// <returns>A task that represents the asynchronous write operation.</returns>
    public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        // The synchronous Write runs on a pool thread so the caller's thread is not held.
        await Task.Run(() => {
            this.Write(buffer, offset, count);
        });
    }

    /// <summary>
    /// Writes a sequence of bytes to the underlying data source.
    /// </summary>
    /// <param name="buff">The buffer containing data to write to the stream.</param>
    /// <param name="offset">The zero-based byte offset in the buffer at which to begin copying bytes to the stream.</param>
    /// <param name="count">The maximum number of bytes to write.</param>
    public override void Write(byte[] buff, int offset, int count)
    {
        // Sends the range in MTU-sized slices, each completed before the next starts so order is
        // kept: 50 bytes with an MTU of 20 go out as 20, 20 and 10. A teardown mid-loop clears the
        // characteristic and stops it early.
        for (int sent = 0; sent < count && this.writeCharacteristic != null; sent += this.MTU) // one MTU at a time
        {
            DataWriter writer = new();
            writer.WriteBytes(buff.Skip(offset + sent).Take(Math.Min(this.MTU, count - sent)).ToArray());
            try
            {
                // Write without response: the peripheral sends no acknowledgement, so completion
                // means only that the local stack accepted the slice.
                this.writeCharacteristic!.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithoutResponse).GetAwaiter().GetResult();
            }
            catch (ObjectDisposedException ex)
            {
                Console.WriteLine("Null characteristic");
                this.Close();
            }
        }
    }

    protected ConcurrentQueue<byte[]> txQueue = new ConcurrentQueue<byte[]>();
    private SemaphoreSlim txLock = new(1, 1);

    /// <summary>
    /// async void: callers cannot await it or see its errors, and get control back before the data
    /// is sent.
    /// </summary>
    public async void Write2(byte[] buff, int offset, int count)
    {
        // Copied first, so the caller may reuse its array once the call returns.
        byte[] data = new byte[count];
        Array.Copy(buff, offset, data, 0, count);

        await this.txLock.WaitAsync(); // one send at a time, in the order of the calls
        try
        {
            if (this.txQueue.Count == 0)
            {
                await Task.Run(async () =>
                 {
                     ByteBuffer txdata = new(data);
                     do
                     {
                         // Takes at most one MTU from the front of the pending data.
                         List<byte> tempList = txdata.GetRange(0, (txdata.Count < this.MTU) ? txdata.Count : this.MTU);
                         txdata.RemoveRange(0, tempList.Count);

                         DataWriter writer = new();
                         writer.WriteBytes(tempList.ToArray());
                         try
                         {
                             if (this.writeCharacteristic != null)
                             {
                                 await this.writeCharacteristic?.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithoutResponse)!;
                             }
                         }
                         catch (ObjectDisposedException ex)
                         {
                             Console.WriteLine("Null characteristic");
                             this.Close();
                             break;
                         }

                         if (txdata.Count == 0 && this.txQueue.Count > 0)
                         {
                             if (this.txQueue.TryDequeue(out byte[]? queued))
                             {
                                 txdata = new ByteBuffer(queued);
                             }
                         }
                     } while (txdata.Count > 0);
                 });
                return;
            }

            this.txQueue.Enqueue(data);
        }
        finally
        {
            this.txLock.Release();
        }
    }

    /// <summary>
    /// Reads a sequence of bytes from the current stream and advances the position
    /// within the stream by the number of bytes read.
    /// </summary>
    /// <param name="dst">An array of bytes. When this method returns, the destination array is filled with the bytes read.</param>
    /// <param name="offset">The zero-based byte offset in the destination array at which to begin storing the data read from the current stream.</param>
    /// <param name="count">The maximum number of bytes to be read from the current stream.</param>
    /// <returns>The total number of bytes read into the destination array. This can be less than the number
    /// of bytes requested if that many bytes are not currently available, or zero if the end of the stream is reached.</returns>
    public override int Read(byte[] dst, int offset, int count)
    {
        // Blocks, polling every millisecond, until data is buffered; returns 0 only after
        // disconnection with the buffer empty, which callers read as end of stream.
        while (this.connected || this.buffer.Count > 0)
        {
            if (this.buffer.Count > 0)
            {
                // Takes the smallest of the request, the buffered count and the room left in dst:
                // with 30 buffered, count 64 and 16 bytes of room, 16 are read.
                int readCount = (count > Length) ? (int)Length : count;
                readCount = (dst.Length - offset > readCount) ? readCount : (dst.Length - offset);
                this.takeFromBuffer(dst, offset, readCount);
                return readCount;
            }
            else
            {
                Thread.Sleep(1);
            }
        }
        return 0;
    }

    public override void Close()
    {
        this.destroyConnection();
    }

    protected void destroyConnection()
    {
        // After one teardown connected is false and BLEDevice is null, so a second call, from
        // either path, does nothing.
        lock (this.closeLock)
        if (this.connected || this.BLEDevice != null)
        {
            onLogEvent("Trying to destroy BLE Connection");
            // Cleared first so a waiting Read stops once the buffer is empty.
            this.connected = false;

            if (this.readCharacteristic != null)
            {
                this.readCharacteristic.ValueChanged -= ReadCharacteristic_ValueChanged;
            }
            this.readCharacteristic = null;
            this.writeCharacteristic = null;

            if (this.BLEDevice != null)
            {
                if (this.services != null)
                {
                    foreach (GattDeviceService service in this.services)
                    {
                        service?.Dispose();
                    }
                }
                // Unhooked so the disposed device sends this stream no further status events.
                this.BLEDevice.ConnectionStatusChanged -= BleDevice_ConnectionStatusChanged;
                this.BLEDevice?.Dispose();
                this.BLEDevice = null;
            }

            onLogEvent("BLE connection destroyed");
        }
    }

    /// <summary>
    /// Returns a string that represents the device name of the BLE device.
    /// </summary>
    /// <returns>A string that represents the device name of the BLE device.</returns>
    public override string ToString() => this.DeviceName ?? "Null Name BLE";

    // Useless methods override:
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }
    public override void Flush() { }
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    /// <summary>
    /// The number of bytes buffered and not yet read; it grows as notifications arrive.
    /// </summary>
    public override long Length => this.buffer.Count;
}

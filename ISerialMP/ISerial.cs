using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ISerialMP
{
    /// <summary>
    /// an helper class for serial operations
    /// </summary>
    public class ISerial
    {
        /// <summary>
        /// Connection state changed, reason inside event host
        /// </summary>
        public event EventHandler<OperationResult>? ConnectionChanged;
        /// <summary>
        /// Drives RxMode.Event_Timeout. Every received chunk restarts it, and when Timeout ms pass
        /// in silence the whole buffer is delivered.
        /// </summary>
        protected EventStopwatch sw = new();
        /// <summary>
        /// Serializes writes; derived ports take the same lock.
        /// </summary>
        protected SemaphoreSlim pLock = new(1, 1);
        protected ThreadSafeBuffer buffer = new();

        /// <summary>
        /// All events are posted through UIContext, so handlers run wherever that context
        /// dispatches them, never inside the read loop.
        /// </summary>
        protected void OnConnectionChanged(OperationResult args) => UIContext.Post(_ => ConnectionChanged?.Invoke(this, args), null);
        /// <summary>
        /// New data received, data inside event host
        /// </summary>
        public event EventHandler<ByteBuffer>? DataReceived;
        protected void OnDataReceived(ByteBuffer buf) => UIContext.Post(_ => DataReceived?.Invoke(this, buf), null);
        /// <summary>
        /// informative log event
        /// </summary>
        public event EventHandler<string>? LogEvent;
        protected void onLogEvent(string msg) => UIContext.Post(_ => LogEvent?.Invoke(this, msg), null);
        /// <summary> carachter that signals the end of a data string </summary>
        public char LineTerminator { get; set; } = '\r';
        /// <summary> timeout used in the reception engine - default 100 ms</summary>
        public int Timeout { get; set; } = 100;
        public int Count => buffer.Count;
        public byte[] ToArray() => buffer.ToArray();
        public void Clear() => buffer.Clear();
        /// <summary> the physical type of connector </summary>
        public virtual IType Type { get; protected set; }
        public Stream BaseStream { get; protected set; }
        /// <summary>
        /// indicate the reception mode defined in the <seealso cref="RxMode"/> enum type
        /// </summary>
        public RxMode Mode { get; set; }
        protected ISerial()
        {
            sw.Elapsed += Sw_Elapsed;
        }

        /// <summary>
        /// Runs on the stopwatch thread. If Mode has changed away from Event_Timeout, the stopwatch
        /// is just stopped and the buffer is kept.
        /// </summary>
        private void Sw_Elapsed(object? sender, EventArgs e)
        {
            if (Mode == RxMode.Event_Timeout)
            {
                OnDataReceived(new ByteBuffer(buffer.TakeRange(0, buffer.Count)));
            }
            else
                sw.Stop();
        }

        public void PostLogLine(string msg) => onLogEvent(msg + Environment.NewLine);
        public void PostLog(string msg) => onLogEvent(msg);
        string disconnectionMessage = string.Empty;
        public virtual bool IsOpen { get; protected set; } = false;
        public virtual async Task<OperationResult> Open()
        {
            return await Task.Run(() =>
            {
                string msg = $"Open method not implemented on ISerial";
                return new OperationResult(false, msg);
            });
        }
        public virtual void Close()
        {
            reportDisconnection($"Connection closed locally{Environment.NewLine}");
            BaseStream?.Close();
        }
        /// <summary>
        /// Only the first reason is reported per session, and readStream clears it on each open. A
        /// local close followed by the read loop ending therefore raises one ConnectionChanged.
        /// </summary>
        protected void reportDisconnection(string msg)
        {
            if (disconnectionMessage == string.Empty)
            {
                disconnectionMessage = msg;
                OnConnectionChanged(new OperationResult(false, disconnectionMessage));
            }
        }
        /// <summary>
        /// Derived ports override this to strip framing before bytes reach the buffer.
        /// </summary>
        protected virtual void processData(byte[] src, int count)
        {
            buffer.Add(src, 0, count);
        }
        protected virtual async void readStream()
        {
            // Set before the first read so synchronous callers can use the port as soon as the
            // loop starts.
            IsOpen = true; // used with Syncronous operation mode
            disconnectionMessage = string.Empty;
            try
            {
                int cnt = 0;
                while (true)
                {
                    var temp = new byte[128];
                    cnt = await BaseStream.ReadAsync(temp, 0, temp.Length);
                    // A read of 0 bytes means the remote side closed the stream.
                    if (cnt > 0)
                    {
                        int foundpos = 0;
                        processData(temp, cnt);
                        // Synchronous and CRLF modes leave data in the buffer for ReadPacket,
                        // ReadLine and ReadAll.
                        switch (Mode)
                        {
                            case RxMode.Synchronous:
                            case RxMode.CRLF:
                                break;
                            case RxMode.Event_NewLine:
                                // Delivers every complete line in the buffer without its
                                // terminator; a partial line stays until the next chunk.
                                do
                                {
                                    foundpos = buffer.IndexOf((byte)LineTerminator);
                                    if (foundpos > -1)
                                    {
                                        byte[] response = buffer.TakeRange(0, foundpos);
                                        buffer.RemoveAt(0); //remove the line terminator
                                        OnDataReceived(new ByteBuffer(response));
                                    }
                                } while (foundpos != -1);
                                break;
                            case RxMode.Event_Timeout:
                                sw.Restart(Timeout);
                                break;
                        }
                    }
                    else
                        break;
                }
                reportDisconnection($"{Type.ToString()} Connection closed from remote side");
                BaseStream?.Close();
            }
            catch (ObjectDisposedException)
            {
                // Disposing the stream through Close ends a pending read here.
                reportDisconnection($"{Type.ToString()} disconnected, object disposed");
            }
            catch (Exception ex)
            {
                reportDisconnection($"{Type.ToString()} {ex.Message}");
            }
            // Runs on every exit path, so IsOpen turns false only once the loop has stopped.
            extraCleanup();
            sw.Stop();
            IsOpen = false;
        }
        protected virtual void extraCleanup()
        {

        }
        protected virtual string getPortDescription()
        {
            return $"ISerial Pure Interface";
        }

        public override string ToString()
        {
            return getPortDescription();
        }
        public async Task Write(string data) => await Write(Encoding.ASCII.GetBytes(data));

        public virtual async Task Write(byte[] data)
        {
            await Task.Run(async () =>
            {
                try
                {
                    await pLock.WaitAsync();
                    data ??= [];
                    BaseStream?.Write(data, 0, data.Length);
                }
                finally
                {
                    pLock.Release(); //release the lock for sure
                }
            });
        }
        /// <summary>
        /// in sync mode, writes a command to the serial port and wait for a response until timeout in ms expires
        /// </summary>
        /// <param name="cmd"> the string or binary content that has to be written to the port </param>
        /// <param name="timeout"> time in ms during which data has to be received or abort the operation</param>
        public async Task<ByteBuffer> ReadPacket(string cmd, uint timeout)
        {
            // The timeout counts from the last received byte, not from the write. With timeout 50
            // and a byte every 10 ms, the wait lasts until 50 ms after the last byte.
            if (Mode == RxMode.Synchronous || Mode == RxMode.CRLF)
            {
                await Task.Run(async () =>
                {
                    await Write(cmd);
                    Stopwatch sw = new();
                    int prev_count = -1;//Forces the first time the sw to restart
                    while (sw.ElapsedMilliseconds < timeout)
                    {
                        int present_value = buffer.Count;
                        if (present_value != prev_count)
                            sw.Restart();
                        else
                            Thread.Sleep(1);
                        prev_count = present_value;
                    }
                });
                // Returns everything in the buffer, including bytes received before the command.
                return new ByteBuffer(buffer.TakeRange(0, buffer.Count));
            }
            else
                throw new InvalidOperationException("Readpacket can be used only when port is configured as Synchronous");
        }
        /// <summary>
        /// in sync mode, waits for a a response until timeout in ms expires
        /// </summary>
        /// <param name="timeout">time in ms during which data has to be received or abort the operation</param>
        public async Task<OperationResult> ReadLine(uint timeout)
        {
            if (Mode == RxMode.Synchronous || Mode == RxMode.CRLF)
            {
                string line = string.Empty;
                bool succeeded = true;
                await Task.Run(() =>
                {
                    Stopwatch sw = new();
                    sw.Restart();
                    int pos = -1;
                    // Unlike ReadPacket, the timeout counts from the call. On success, only the
                    // text before the first terminator is returned and the terminator is dropped,
                    // while later lines stay buffered. On timeout the result is false with an
                    // empty string.
                    while (((pos = buffer.IndexOf((byte)LineTerminator)) < 0) && succeeded)
                    {
                        if (sw.ElapsedMilliseconds < timeout)
                            Thread.Sleep(1);
                        else
                        {
                            sw.Reset();
                            succeeded = false;
                        }
                    }
                    if (succeeded)
                    {
                        line = Encoding.ASCII.GetString(buffer.TakeRange(0, pos));
                        buffer.RemoveAt(0);
                    }
                });
                return new OperationResult(succeeded, line);
            }
            else
                throw new InvalidOperationException("Readpacket can be used only when port is configured as Synchronous");
        }
        /// <summary>
        /// in sync mode, writes a command to the serial port and wait for a response until timeout in ms expires
        /// </summary>
        /// <param name="cmd"> the string or binary content that has to be written to the port </param>
        /// <param name="timeout"> time in ms during which data has to be received or abort the operation</param>
        public async Task<OperationResult> ReadLine(string cmd, uint timeout)
        {
            await Write(cmd);
            return await ReadLine(timeout);
        }
        /// <summary>
        /// returns the content of the buffer and clear it
        /// </summary>
        public ByteBuffer ReadAll()
        {
            return new ByteBuffer(buffer.TakeRange(0, buffer.Count));
        }
        public static ISerial Dummy { get; private set; } = new();
        public static SynchronizationContext UIContext { get; set; } = new WrongContext(nameof(ISerial));
    }
}

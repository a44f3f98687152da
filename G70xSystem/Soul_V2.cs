/*
 * Drives a second-generation device whose settings travel as one Base64 block. GetConfiguration
 * fetches the block with AT+CFG?, and reloadFromRawData decodes it into Tanks, output flags and
 * display settings. SetConfiguration encodes the current state back, sends it with AT+CFG= and
 * then asks the device to save. Start launches a background loop that polls for level updates
 * about every half second and passes each one to onUpdate, until Stop clears Online.
 * Configuration, calibration and polling each wrap one request in semaphoreWait and a finally
 * block that calls semaphoreRelease.
 */
using System;
using System.Diagnostics;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

using ISerialMP;

namespace G70xSystem
{
    public class Soul_V2 : G70xSys
    {
        /// <summary>
        /// Marked volatile so that a Stop issued from another thread is seen by the polling loop,
        /// which checks this flag on every pass.
        /// </summary>
        private volatile bool Online;
        public Soul_V2(ISerial _port)
        {
            // Keeps the constructing thread's SynchronizationContext in context; it is null when
            // the constructor runs on a thread that has none.
            context = SynchronizationContext.Current;

            Port = _port ?? ISerial.Dummy;

            createTanks();
        }
        // constructor from SoulSys object
        public Soul_V2(G70xSys _sys) 
        {
            context = SynchronizationContext.Current;

            Port = _sys.Port ?? ISerial.Dummy;

            createTanks();
            // copy in firmware version info in case, then continue
            Min = _sys.Min;
            Maj = _sys.Maj;
            Build = _sys.Build;
            // Unlike Soul_V1, this constructor also copies the version string.
            VerStr = _sys.VerStr;
        }
        /// <summary>
        /// Hides the base GetSerial that returns a string, so calls made through a G70xSys
        /// reference still reach the base method. A reply whose first comma field contains "AT+SN"
        /// supplies the serial from its second field.
        /// </summary>
        public async Task<bool> GetSerial()
        {
            int retries = 3;
            // The post-decrement test runs the body with retries at 3, 2 and 1, which gives three
            // attempts.
            while (retries-- > 0)
            {
                var result = await Port.ReadLine("AT+SN?\r", 500);
                if (result.Result)
                {
                    Util.WriteLogLine(result.String);
                    var response = result.String.Split(',');
                    if (response.Length > 1)
                    {
                        if (response[0].Contains("AT+SN"))
                        {
                            var sn = response[1];
                            if (response.Length > 1)
                            {
                                Serial = sn;
                                return true;
                            }
                        }
                        else
                            Util.WriteLogLine("Wrong response to version query");
                    }
                    else
                        Util.WriteLogLine("Wrong response to version query");
                }
                Util.WriteLogLine("Retrying Serial Number Query");

            }
            return false;
        }
        public async Task<bool> GetConfiguration()
        {
            int retries = 3;
            while (retries-- > 0)
            {
                var result = new OperationResult();
                // The semaphore is held for one attempt at a time and released in the finally
                // block, even when the method returns from inside the try.
                await semaphoreWait();
                try
                {
                    result = await Port.ReadLine("AT+CFG?\r", 500);
                    if (result.Result)
                    {
                        var rs = new string[2];
                        // PadRight stops Substring(0, 4) from throwing on replies shorter than
                        // four characters. A "CFG=" prefix leaves rs as a fresh two-element array,
                        // so the length check below passes. Any other reply is split on commas,
                        // and the Base64 data must then be the second field.
                        rs[0] = result.String.PadRight(4).Substring(0, 4);
                        if (rs[0].Equals("CFG="))
                            RawData = result.String.Substring(4);
                        else
                        {
                            rs = result.String.Split(",");
                            if (rs.Length > 1)
                                RawData = rs[1];
                        }

                        if (rs.Length > 1)
                        {
                            Util.WriteLogLine("Got configuration data");
                            return reloadFromRawData(RawData);
                        }
                    }
                    Util.WriteLogLine("Retrying Configuration Query");
                }
                finally
                {
                    semaphoreRelease();
                }

            }
            return false;
        }
        protected override bool reloadFromRawData(string data)
        {
            // Convert.FromBase64String throws FormatException on a malformed payload, and this
            // method does not catch it.
            byte[] rb = Convert.FromBase64String(data);
            return decodeConfiguration(rb);
        }
        public virtual async Task<bool> SetConfiguration()
        {
            var ba = encodeConfiguration();
            var buf = new ByteBuffer("AT+CFG=");

            // The binary configuration is Base64 encoded after the "AT+CFG=" prefix and ended with
            // a carriage return.
            buf.AddString(Convert.ToBase64String(ba));

            string cmd = buf.ToString() + '\r';
            var result = new OperationResult(false, string.Empty);
            await semaphoreWait();
            try
            {
                result = await Port.ReadLine(cmd, 500);

                if (result.Result)
                {
                    if (result.String.Contains("OK"))
                    {
                        // Only an OK reply to the configuration leads to AT+SAVE=0, and the
                        // method's result then comes from that second reply.
                        result = await Port.ReadLine("AT+SAVE=0\r", 500);
                        Util.WriteLogLine(result.String ?? "");
                    }
                    else
                    {
                        Util.WriteLogLine("Saving settings failed: " + result.String);
                        result = new OperationResult(false, result.String);
                    }
                }
                else
                {
                    result = new OperationResult(false, "No response to save command");
                    Util.WriteLogLine("Saving settings failed, no response");
                }
            }
            finally
            {
                semaphoreRelease();
            }
            // LastResponse is set after the semaphore is released, from whichever reply or failure
            // ended the exchange.
            LastResponse = result;
            return result.Result;
        }
        public override async Task<bool> CalibrateLPG()
        {
            Util.WriteLogLine("Calibrating LPG...");
            var bytes = new ByteBuffer();
            await semaphoreWait();
            try
            {
                bytes = await Port.ReadPacket("AT+CAL\r", 1000);
                if (bytes.Count > 0)
                {
                    var res = Util.CleanString(bytes.ToString());
                    var lines = Util.GetLines(res);
                    Util.WriteLogLine(res);

                    if (lines.Length > 1)
                    {
                        // CleanString drops empty lines, so lines[1] has at least one character. A
                        // second line starting with 'L' counts as success and triggers a save with
                        // SaveKey.
                        if (lines[1][0] == 'L')
                        {
                            LastResponse = new OperationResult(true, "Calibration OK " + lines[1]);
                            // The save reply is not checked; success depends only on the
                            // calibration reply.
                            await Port.ReadLine("AT+SAVE=" + SaveKey.ToString() + '\r', 150);
                            return true;
                        }
                        else
                            LastResponse = new OperationResult(false, lines.Last() ?? "Timeout");
                        return false;
                    }
                    else
                    {
                        LastResponse = new OperationResult(false, "Calibration Timeout");
                        Util.WriteLogLine("Calibration Timeout");
                    }
                    return false;
                }
                else
                    LastResponse = new OperationResult(false, "Calibration Timeout");
            }
            finally
            {
                semaphoreRelease();
            }

            return false;
        }
        public override async Task<bool> Write()
        {
            return await SetConfiguration();
        }
        /// <summary>
        /// Data shorter than 36 bytes is rejected. Tank t is read from bytes 4t+1 to 4t+3. In bytes
        /// 4t+1 and 4t+2, the low seven bits are the warning and shutdown setpoints and the top bit
        /// is the matching NC flag. Both targets are reset to 0.
        /// </summary>
        protected bool decodeConfiguration(byte[] data)
        {
            if (data.Length >= 36)
            {
                for (int t = 0; t < Tanks.Count; t++)
                {
                    int j = t * 4;
                    Tanks[t].WarningTarget = 0;
                    Tanks[t].ShutdownTarget = 0;
                    Tanks[t].WarningSetpoint = (byte)(data[j + 1] & 0x7F);
                    Tanks[t].Warning_Below_NC = Convert.ToBoolean(data[j + 1] & 0x80);
                    Tanks[t].ShutdownSetpoint = (byte)(data[j + 2] & 0x7F);
                    Tanks[t].Shutdown_Below_NC = Convert.ToBoolean(data[j + 2] & 0x80);

                    // The low two bits give the tank state: 0 disabled, 1 enabled, 2 enabled with
                    // StackCal, and 3 enabled with StackCal but not Supported.
                    var temp = data[j + 3] & 3;
                    Tanks[t].Enabled = temp > 0;
                    Tanks[t].StackCal = temp > 1;
                    Tanks[t].Supported = temp < 3;
                }

                // Bytes 32 to 35 hold the output flags; only the first three of them are read,
                // with four outputs per byte.
                var bb = new byte[4];
                Buffer.BlockCopy(data, 32, bb, 0, bb.Length);

                OutputPolarity = new List<bool>();
                OutputSwitchNC = new List<bool>();

                // Twelve outputs result. Each polarity entry is added as false, and the NC flag
                // comes from bit 2j+1, so output 6 (i=1, j=2) reads bit 5 of byte 33.
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        bool b = false;
                        OutputPolarity.Add(b);
                        b = Convert.ToBoolean(bb[i] & (1 << (j * 2 + 1)));
                        OutputSwitchNC.Add(b);
                    }
                }

                // The display settings are optional: data of 36 to 39 bytes leaves Brightness and
                // the display flags unchanged. C4PMode is on only when byte 39 equals 2.
                if (data.Length >= 40)
                {
                    Brightness = data[36];
                    AlwaysOnDisplay = Convert.ToBoolean(data[37]);
                    SecondaryDisplay = Convert.ToBoolean(data[38]);
                    C4PMode = Convert.ToBoolean(data[39] == 2);
                }
                Util.WriteLogLine("Decoded configuration");
                return true;
            }
            Util.WriteLogLine("Couldn't decode configuration");
            return false;
        }
        /// <summary>
        /// Builds SaveKey as a 16-bit value, then four bytes per tank, then four output bytes, then
        /// four display bytes.
        /// </summary>
        protected byte[] encodeConfiguration()
        {
            var ls = new ByteBuffer();
            ls.AddUInt16(SaveKey);
            foreach (var tank in Tanks)
            {
                var ba = new byte[4];
                // The warning target takes the low nibble and the shutdown target the high one, so
                // targets 3 and 2 give 0x23.
                ba[0] = (byte)(tank.WarningTarget + (tank.ShutdownTarget << 4));
                ba[1] = (byte)(tank.WarningSetpoint);
                ba[1] |= (byte)(tank.Warning_Below_NC ? 0x80 : 0);
                ba[2] = (byte)(tank.ShutdownSetpoint);
                ba[2] |= (byte)(tank.Shutdown_Below_NC ? 0x80 : 0);
                // The tank state is written only as 0, 1 or 2; Supported is not encoded.
                byte temp = 0;
                if (tank.Enabled)
                {
                    temp = 1;
                    if (tank.StackCal)
                        temp = 2;
                }
                ba[3] = temp;
                ls.AddRange(ba);
            }

            var ops = new byte[4];

            // Needs at least twelve entries in OutputPolarity and in OutputSwitchNC. Output j + 4i
            // sets bit 2j of ops[i] for polarity and bit 2j+1 for NC, and the fourth output byte
            // stays 0.
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    ops[i] |= (byte)(OutputPolarity[j + (i * 4)] ? 1 << (j * 2) : 0);
                    ops[i] |= (byte)(OutputSwitchNC[j + (i * 4)] ? 1 << ((j * 2) + 1) : 0);
                }
            }
            ls.AddRange(ops);

            // These bytes mirror decodeConfiguration's bytes 36 to 39, with C4PMode written as 2
            // or 0.
            ls.Add(Brightness);
            ls.Add((byte)(AlwaysOnDisplay ? 1 : 0));
            ls.Add((byte)(SecondaryDisplay ? 1 : 0));
            ls.Add((byte)(C4PMode ? 2 : 0));

            return ls.ToArray();
        }
        public override void Stop()
        {
            StopUpdating();
        }
        public void StopUpdating()
        {
            Online = false;
        }
        public override bool Start()
        {
            StartUpdateThread();
            return true;
        }
        public void StartUpdateThread()
        {
            Online = true;
            // The loop runs on the thread pool and is not awaited. Online is set before it starts,
            // so the first check of the loop passes.
            _ = Task.Run(async () =>
            {
                // semaphoreRelease is called once here, before polling begins.
                semaphoreRelease();
                var sw = new Stopwatch();
                sw.Start();
                while (Online)
                {
                    // Polls once more than 500 ms have passed, and otherwise sleeps 10 ms. sw
                    // restarts after every attempt, answered or not, so a failed poll also waits
                    // another half second.
                    if (sw.ElapsedMilliseconds > 500)
                    {
                        var result = new OperationResult();
                        await semaphoreWait();
                        try
                        {
                            // Brightness is sent as one character offset from '0', so a Brightness
                            // of 5 gives "AT+UPD?5\r".
                            string cmd = "AT+UPD?" + (char)(Brightness + '0');
                            cmd += '\r';

                            result = await Port?.ReadLine(cmd, 500);
                            if (result.Result)
                            {
                                var strs = result.String.Split(',');
                                if (strs.Length > 1)
                                {
                                    // The second comma field is Base64 level data, and all of its
                                    // bytes are copied into Levels.
                                    var ba = Convert.FromBase64String(strs[1]);
                                    var up = new UpdatePacket();
                                    up.Levels.AddRange(ba);

                                    // ActiveTank comes from GetInt16 at offset 10, which needs
                                    // bytes 10 and 11; a payload of 11 bytes or fewer sets it to
                                    // 0.
                                    if (ba.Length > 11)
                                    {
                                        up.ActiveTank = new ByteBuffer(ba).GetInt16(10);
                                    }
                                    else
                                        up.ActiveTank = 0;
                                    onUpdate(up);
                                }
                            }
                            sw.Restart();
                        }
                        catch (FormatException)
                        {
                            // A damaged payload is dropped like a missing one
                            sw.Restart();
                        }
                        finally
                        {
                            semaphoreRelease();
                        }
                    }
                    else
                        Thread.Sleep(10);
                }
                // onStopped runs once, after Online goes false and the current pass has finished.
                onStopped();
            });
        }
    }
}

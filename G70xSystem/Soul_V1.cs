/*
 * Drives a first-generation device over a serial port with text AT commands. Diagnostics and tank
 * configuration queries return multi-line replies, which Util.CleanString and GetLines split into
 * lines. The first line must echo the command before DecodeDiags or DecodeTKConfig update the
 * Tanks list by TankID index. GetSaveString encodes each tank's enabled and calibration state into
 * one command, which Write sends; success is judged by the last reply line. Replies are logged
 * through Util, and outcomes are kept in RawData and LastResponse.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using ISerialMP;


namespace G70xSystem
{
    /// <summary>
    /// The values double as indexes into Tanks. The seven sender tanks come first and LPG is last,
    /// so loops bounded by (int)TankID.LPG cover only the sender tanks.
    /// </summary>
    public enum TankID : int
    {
        Fresh_1,
        Grey_1,
        Black_1,
        Fresh_2,
        Grey_2,
        Black_2,
        Grey_3,
        LPG
    }

    /// <summary>
    /// Numbering starts at 100, so None is 100 and each later member counts up from there.
    /// </summary>
    public enum TankException : int
    {
        None = 100,
        SHT,
        OPN,
        BCE,
        STA,
        NTO,
        NBO,
        NCA,
        CHK,
        OUT,
        DIS,
        INI,
        BID,
        NA,
        UNK
    }

    public class Soul_V1 : G70xSys
    {
        /// <summary>
        /// Starts as "0.0v"; DecodeDiags replaces it with the bare battery token, which has no
        /// trailing v.
        /// </summary>
        public string Battery { get; protected set; } = "0.0v";

        // overloaded constructor
        public Soul_V1(ISerial _port)
        {
            // A null port falls back to ISerial.Dummy, so later Port calls always have an object
            // to use.
            Port = _port ?? ISerial.Dummy;
            createTanks();
        }
        // constructor from SoulSys object
        public Soul_V1(G70xSys _sys)
        {
            // Takes the port and the firmware version numbers from the other system object, but
            // calls createTanks rather than taking over its tanks.
            Port = _sys.Port ?? ISerial.Dummy;

            createTanks();
            // copy in firmware version info in case, then continue
            Min = _sys.Min;
            Maj = _sys.Maj;
            Build = _sys.Build;
        }
        /// <summary>
        /// Builds the same command as GetSaveString on a worker task, then only writes it to the
        /// console; nothing goes to the port and the result is false.
        /// </summary>
        public async Task<bool> SaveSettings()
        {
            var s = new StringBuilder("AT+TKCONFIG=");
            string n = "0";

            await Task.Run(() =>
            {
                for (int i = 0; i < (int)TankID.LPG; i++)
                {
                    n = "0";
                    if (Tanks[i].Enabled)
                    {
                        n = "1";
                        if (Tanks[i].StackCal)
                            n = "2";
                    }
                    s.Append(n + ",");
                }
                n = "0";
                if (Tanks[(int)TankID.LPG].Enabled)
                    n = "1";
                s.Append(n + "\r");
            });
            Console.WriteLine(s.ToString());
            return false;
        }
        /// <summary>
        /// Writes one digit per sender tank in TankID order: 0 for disabled, 1 for enabled, 2 for
        /// enabled with StackCal. It then adds one digit (0 or 1) for LPG and a carriage return.
        /// With tank 0 enabled and stacked, tank 1 enabled, the rest off and LPG on, the result is
        /// "AT+TKCONFIG=2,1,0,0,0,0,0,1\r".
        /// </summary>
        public virtual string GetSaveString()
        {
            var s = new StringBuilder("AT+TKCONFIG=");
            string n = "0";

            for (int i = 0; i < (int)TankID.LPG; i++)
            {
                n = "0";
                if (Tanks[i].Enabled)
                {
                    n = "1";
                    if (Tanks[i].StackCal)
                        n = "2";
                }
                s.Append(n + ",");
            }
            n = "0";
            if (Tanks[(int)TankID.LPG].Enabled)
                n = "1";
            s.Append(n + "\r");
            Console.WriteLine(s.ToString());
            return s.ToString();
        }
        public async Task<bool> GetDiagnostics()
        {
            // An empty packet after the 750 timeout is treated as no answer.
            var response = await Port.ReadPacket("AT+DIAG?\r", 750);
            Util.WriteLogLine(string.Empty);

            if (response.Count > 0)
            {
                var str = Util.CleanString(response.ToString());
                var lines = Util.GetLines(str);
                Util.WriteLogLine(str);

                if (lines.Length > 1)
                {
                    // The first cleaned line must echo the query; only then are the lines decoded.
                    if (lines[0].Equals("AT+DIAG?"))
                    {
                        DecodeDiags(lines);
                        // DecodeDiags only prints the firmware token, so Maj, Min and Build show
                        // whatever those fields already held.
                        VerStr = Serial + $" v{Maj}.{Min}.{Build}";
                        return true;
                    }
                    else
                        Util.WriteLogLine("Bad response to diagnostics query");
                }
            }
            else
                Util.WriteLogLine("No response to diagnostics query");
            return false;
        }
        public async Task<bool> GetTankConfig()
        {
            var response = await Port.ReadPacket("AT+TKCONFIG?\r", 750);
            Util.WriteLogLine(string.Empty);
            if (response.Count > 0)
            {
                // The cleaned reply is kept in RawData before decoding, so reloadFromRawData can
                // decode the same text again later.
                RawData = Util.CleanString(response.ToString());

                return reloadFromRawData(RawData);
            }
            else
                Util.WriteLogLine("No response to configuration query");
            return false ;
        }
        protected override bool reloadFromRawData(string data)
        {
            var lines = Util.GetLines(data);
            Util.WriteLogLine(RawData);
            if (lines.Length > 1)
            {
                if (lines[0].Equals("AT+TKCONFIG?"))
                {
                    DecodeTKConfig(lines);
                    return true;
                }
                else
                    Util.WriteLogLine("Wrong response to configuration query");
            }
            return false;
        }
        /// <summary>
        /// Each line is checked against the keywords in this order and only the first match is
        /// used, so a line containing both SENDER and LPG is handled as a sender line. Values are
        /// picked by position after splitting on single spaces, so a doubled space shifts every
        /// later token.
        /// </summary>
        public void DecodeDiags(string[] payload)
        {
            foreach (var s in payload)
            {
                if (s.Contains("DEVICE SERIAL NUMBER"))
                {
                    var pstrs = s.Split(' ');
                    if (pstrs.Length >= 4)
                    {
                        // The fourth space-separated token is taken as the serial number.
                        var sser = pstrs[3];

                        Console.WriteLine("Serial found: " + sser);
                        Serial = sser;
                    }
                }
                else if (s.Contains("HARDWARE"))
                {
                    var pstrs = s.Split(' ');
                    if (pstrs.Length >= 4)
                    {
                        var shw = pstrs[3];

                        Console.WriteLine("HW: " + shw);
                    }
                }
                else if (s.Contains("FIRMWARE"))
                {
                    var pstrs = s.Split(' ');
                    if (pstrs.Length >= 3)
                    {
                        // Drops the first three characters of the third token; the result is only
                        // printed.
                        var sfw = pstrs[2].Substring(3);

                        Console.WriteLine("FW: " + sfw);
                    }
                }
                else if (s.Contains("BATTERY"))
                {
                    var pstrs = s.Split(' ');
                    if (pstrs.Length >= 4)
                    {
                        var sbat = pstrs[3];

                        Console.WriteLine("Battery: " + sbat + "v");
                        Battery = sbat;
                    }
                }
                else if (s.Contains("SENDER"))
                {
                    var pstrs = s.Split(' ');
                    if (pstrs.Length >= 12)
                    {
                        if (pstrs[1].Substring(0, 2).Equals("ID"))
                        {
                            // The fourth character of the second token is read as one digit. IDs 1
                            // to 7 map to Tanks indexes 0 to 6, so '3' enables Black_1 and names
                            // it "Black 1". The LPG index 7 is never reached from a sender line.
                            var senID = pstrs[1][3] - '0';

                            if (senID > 0 && senID < 8)
                            {
                                senID--;
                                Tanks[senID].Name = GetIdString(senID);
                                Tanks[senID].Enabled = true;
                            }

                        }
                    }
                }
                else if (s.Contains("LPG"))
                {
                    var pstrs = s.Split(' ');
                    if (pstrs.Length >= 10)
                    {
                        // Any LPG line with at least ten tokens enables the LPG tank and marks it
                        // calibrated, unless the line contains "Out of Calibration".
                        Tanks[(int)TankID.LPG].Name = GetIdString((int)TankID.LPG);
                        Tanks[(int)TankID.LPG].Enabled = true;
                        Tanks[(int)TankID.LPG].StackCal = true;
                        if (s.Contains("Out of Calibration"))
                            Tanks[(int)TankID.LPG].StackCal = false;
                    }
                }
                else if (s.Contains("OK"))
                    Thread.Sleep(100);
                else
                    Console.WriteLine("Unsupported line " + s);
            }
        }
        public void DecodeTKConfig(string[] payload)
        {
            // Starts at 1 to skip the echoed command line.
            for (int n = 1; n < payload.Length; n++)
            {
                string s = payload[n];

                if (s.Contains("TANK"))
                {
                    var pstrs = s.Split(' ');
                    if (pstrs.Length >= 11)
                    {
                        byte senID = (byte)(pstrs[1][3] - '0');

                        if (senID > 0 && senID < 8)
                        {
                            // For IDs above 3 the sender-count token sits one position later. For
                            // example, ID 5 reads pstrs[10] and sets StackCal on Tanks[4]
                            // (Fresh_2) only when that token is "TWO".
                            var sen = pstrs[(senID > 3) ? 10 : 9];

                            int sensors = (sen.Equals("TWO")) ? 2 : 1;

                            Console.WriteLine("ID found is: " + senID + " and it uses " + sensors + " senders");

                            senID--;
                            Tanks[senID].StackCal = sensors == 2;
                        }
                    }
                }
            }
        }
        public override async Task<bool> Write()
        {
            Util.WriteLogLine(string.Empty);
            string cmd = GetSaveString();
            // The save uses a 250 timeout, shorter than the 750 used by the queries.
            var bytes = await Port?.ReadPacket(cmd, 250);
            if (bytes.Count > 0)
            {
                var res = Util.CleanString(bytes.ToString());
                // CleanString ends every line with '\r', so the last split element is empty. That
                // makes strs[Length - 2] the final reply line, which must be exactly "OK".
                var strs = res.Split('\r');
                LastResponse = new OperationResult(strs[strs.Length - 2].Equals("OK"), strs[strs.Length - 2]);
                if(LastResponse.Result)
                    Util.WriteLogLine("Saved successfully");
                else
                    Util.WriteLogLine("Save failed");
                Util.WriteLogLine(res);

                // Returns true whenever any reply arrived; whether the save itself succeeded is
                // held in LastResponse.Result.
                return true;
            }
            else
            {
                LastResponse = new OperationResult(false, "No response to save command");
                Util.WriteLogLine("No response to save command");
            }

            return false;
        }
        public override async Task<bool> CalibrateLPG()
        {
            var bytes = await Port?.ReadPacket("AT+LPGCAL=1\r", 100);
            if (bytes.Count > 0)
            {
                var resp = Util.CleanString(bytes.ToString());
                var strs = resp.Split('\r');
                // Success means the reply contains no "ERROR", and the second line becomes the
                // message. As in Write, the return value only reports that a reply arrived.
                LastResponse = new OperationResult(!resp.Contains("ERROR"), strs[1]);
                if (!LastResponse.Result)
                    Util.WriteLogLine("Calibration failed");
                else
                    Util.WriteLogLine("Calibrated LPG successfully");
                Util.WriteLogLine(resp);
                return true;
            }
            else
            {
                LastResponse = new OperationResult(false, "No calibration response");
                Util.WriteLogLine("No calibration response");
            }

            return false;
        }

        public string GetIdString(int id)
        {
            // The name is the enum member with underscores turned into spaces, so 3 gives "Fresh
            // 2"; any integer outside 0 to 7 gives "Undefined".
            if (Enum.IsDefined(typeof(TankID), id))
                return ((TankID)id).ToString().Replace('_', ' ');
            else
                return "Undefined";
        }
    }
}

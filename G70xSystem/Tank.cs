using ISerialMP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace G70xSystem
{
    /// <summary>
    /// This class encapsulate all attributes for a single tank configuration node
    /// </summary>
    public class Tank
    {
        /// <summary>
        /// Tank display Label String
        /// </summary>
        public static readonly string[] Label = { "Fresh 1", "Grey 1", "Black 1", "Fresh 2", "Grey 2", "Black 2", "Galley", "LPG" };

        /// <summary>
        /// Tanks/Output/Analog input ID
        /// </summary>
        public TankID ID { get; set; }

        /// <summary>
        /// If tank is enabled for input
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Tank is configured as a stack level indicator
        /// </summary>
        public bool StackCal {  get; set; }
        /// <summary>
        /// Shutdown threashold for output/relays
        /// </summary>
        public byte ShutdownSetpoint { get; set; }
        /// <summary>
        /// Warning threshold for output/relays
        /// </summary>
        public byte WarningSetpoint { get; set; }

        /// <summary>
        /// Warning level gauge target reference value, when the indicator reach this value the display will show 100% of the warning level.
        /// This value can be extimetad from OE pot/tank data or calibrated lowering or raising the tank input until the warning event occur (Or anything
        /// else you wish to have as 100% rappresentative)
        /// </summary>
        public byte WarningTarget { get; set; }

        /// <summary>
        /// Shutdown level gauge target reference value, when the indicator reach this value the display will show 100% of the shutdown level.
        /// This value can be extimetad from OE pot/tank data or calibrated lowering or raising the tank input until the shuttdown event occur (Or anything
        /// else you wish to have as 100% rappresentative)
        /// </summary>
        public byte ShutdownTarget { get; set; }

        /// <summary>
        /// Tank name string
        /// </summary>
        /// Set by default to a generic no name
        public string Name { get; set; } = "NoName";
        
        /// <summary>
        /// Flag used by the gui to check is the tank exist
        /// </summary>
        /// Always true because once it is instantiated it means that it can be sensibly configured
        public bool Supported { get; set; } = true;

        /// <summary>
        /// Flag used by the gui to check output polarity for hi threshold
        /// </summary>
        public bool Warning_Below_NC { get; set; }

        /// <summary>
        /// Flag used by the gui to check output polarity for low threshold
        /// </summary>
        public bool Shutdown_Below_NC { get; set; }

        //This is needed by the Set dirty checker method
        public override int GetHashCode()
        {
            // Name, ID and Supported are left out, as in Equals. Two tanks that differ only in
            // those compare equal and hash the same for the dirty check.
            return HashCode.Combine(Enabled, StackCal, ShutdownSetpoint, WarningSetpoint, WarningTarget, ShutdownTarget, Warning_Below_NC, Shutdown_Below_NC);
        }


        //This is needed by the Set dirty checker method
        public override bool Equals(object obj)
        {

            // A null or non-Tank argument compares unequal.
            Tank _obj = obj as Tank;

            return _obj != null && _obj.Enabled == this.Enabled &&
                _obj.StackCal == this.StackCal &&
                _obj.ShutdownSetpoint == this.ShutdownSetpoint &&
                _obj.WarningSetpoint == this.WarningSetpoint &&
                _obj.WarningTarget == this.WarningTarget &&
                _obj.ShutdownTarget == this.ShutdownTarget &&
                _obj.Warning_Below_NC == this.Warning_Below_NC &&
                _obj.Shutdown_Below_NC == this.Shutdown_Below_NC
                ;


        }

        /// <summary>
        /// Clone helper, you may use this to create a deep clone of this object
        /// </summary>
        /// <returns></returns>
        public Tank Clone()
        {
            // Every copied member is a value type or a string, so the clone shares no mutable
            // state with the source.
            Tank tank = new Tank();
            tank.Import(this);
            return tank;
        }

        /// <summary>
        /// Import helper, you may use this to create a clone of the source tank
        /// </summary>
        /// <param name="t"></param>
        public void Import(Tank t)
        {
            this.Name = t.Name;
            ID = t.ID;
            Supported = t.Supported;
            Enabled = t.Enabled;
            StackCal = t.StackCal;
            WarningSetpoint = t.WarningSetpoint;
            WarningTarget = t.WarningTarget;
            ShutdownSetpoint = t.ShutdownSetpoint;
            ShutdownTarget = t.ShutdownTarget;
            Warning_Below_NC = t.Warning_Below_NC;
            Shutdown_Below_NC = t.Shutdown_Below_NC;
            
            
        }
    }

    /// <summary>
    /// This is the base class that provide a generic structure for all product lines, each product will use a specialized class inheriting from this
    /// </summary>
    public partial class G70xSys
    {
        
        
        /// <summary>
        /// True while one caller owns the port. semaphoreWait sets it through Interlocked.Exchange
        /// and semaphoreRelease clears it.
        /// </summary>
        protected volatile bool portTaken;
        protected System.Threading.SynchronizationContext context;

        /// <summary>
        /// Sent as the first two bytes of the encoded configuration, and as the AT+SAVE argument
        /// after an LPG calibration.
        /// </summary>
        public ushort SaveKey { get; set; } = 0;

        /// <summary>
        /// Fired when the system has stopped
        /// </summary>
        public event EventHandler Stopped;

        protected void onStopped()
        {
            
            Stopped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Full backlight mode enable flag
        /// </summary>
        public bool AlwaysOnDisplay { get; set; }

        /// <summary>
        /// For G709BTP7 secondary display support
        /// </summary>
        public bool SecondaryDisplay { get; set; }

        /// <summary>
        /// For G709BTP7 secondary display support
        /// </summary>
        public bool C4PMode { get; set; }

        /// <summary>
        /// Holds the firmware version
        /// </summary>
        public int Maj { get; protected set;  } = 0;

        /// <summary>
        /// Holds the firmware version
        /// </summary>
        public int Min { get; protected set; } = 0;

        /// <summary>
        /// Holds the firmware version
        /// </summary>
        public int Build { get; protected set; } = 0;


        /// <summary>
        /// For what it may be worth, we kept here the former serial port status reporting
        /// </summary>
        public OperationResult LastResponse { get; set; } = new OperationResult(false, "NotInitLine");

        /// <summary>
        /// Levels holds the raw decoded bytes of one update reply. ActiveTank is 0 when the reply
        /// is too short to contain it.
        /// </summary>
        public class UpdatePacket
        {
            public int ActiveTank { get; set; }
            public List<byte> Levels { get; set; } = new List<byte>();
        }

        /// <summary>
        /// This event is fired every time a level value has to be updated
        /// </summary>
        public event EventHandler<UpdatePacket> Update;

        /// <summary>
        /// Fire the event
        /// </summary>
        /// <param name="update">Update packet</param>
        public void onUpdate(UpdatePacket update)
        {
            // Handlers run later on the captured context, possibly after further polls have
            // started. With a null context the event is never raised.
            context?.Post(delegate (object? state)
            {
                
                Update?.Invoke(this, update);
            }, null);
        }


        /// <summary>
        /// Product family of the connected device
        /// </summary>
        public Product Product { get; protected set; }


        /// <summary>
        /// This list hold all tanks features and definition for this product, inputs, outputs and thresholds storage
        /// They are prepared during product type selection and may add new entries depending on the product family member
        /// and gui/pot configuration
        /// </summary>
        public List<Tank> Tanks { get; set; } = new List<Tank>();

        /// <summary>
        /// Device level backlight brightness
        /// </summary>
        public byte Brightness { get; set; } = 1;

        /// <summary>
        /// Firmware version string and device serial number
        /// </summary>
        public string VerStr { get; protected set; } = "NoVer";

        /// <summary>
        /// DataString is here for backup/diagnostic purpouse or to send additional data to development environment
        /// </summary>
        public string RawData { get; protected set; } = "";

        /// <summary>
        /// Device serial number holder, "N/A" when not known
        /// </summary>
        public string Serial { get; set; } = "N/A";

        /// <summary>
        /// G70x output features true => Active LOW, false => Active HI
        /// </summary>
        public List<bool> OutputPolarity { get; set;} = new List<bool>(12);

        /// <summary>
        /// G70x Main relay switching polarity inversion, true is NC, false is NO
        /// </summary>
        public List<bool> OutputSwitchNC { get; set; } = new List<bool>(12);

        /// <summary>
        /// Class constructor, add port instance as parameter.
        /// </summary>
        /// <param name="_port">Communication port instance</param>
        public G70xSys(ISerialMP.ISerial _port)
        {
            context = SynchronizationContext.Current;
            // Save the passed reference
            this.Port = _port;
            

        }

        
        /// <summary>
        /// Communication port
        /// </summary>
        /// We IGNORE IT from json serialization because we don't need it and should not be present anyway
        [System.Text.Json.Serialization.JsonIgnore]
        public ISerialMP.ISerial Port { get; protected set; } = ISerialMP.ISerial.Dummy;


        /// <summary>
        /// Query the system version, the next `DecodeVersion` should be used to compile the version strings, depending on the system type
        /// </summary>
        /// <returns>Task</returns>
        async public Task<bool> GetVersion()
        {

            // Up to three attempts. Input is cleared before each query so a late reply to an
            // earlier command is not taken as the answer. Success needs a decodable version, the
            // "AT+VERSTR" echo on the first line and a recognised product on the second.
            int retries = 3;
            Util.WriteLogLine("");
            while (retries-- > 0)
            {
                this.Port?.Clear();
                // Device queried, let's access the port to check answer
                ByteBuffer answer = await this.Port.ReadPacket("AT+VERSTR\r", 1000);

                
                // We can go ahead only if we have what we expect
                Util.WriteLogLine("Querying version "+(retries+1 ));
                if (answer.Count > 0)
                {

                    string srawdata = Util.CleanString(answer.ToString());
                    string[] lines = Util.GetLines(srawdata);
                    Util.WriteLogLine(srawdata);


                    if (DecodeVersion(srawdata))
                    {

                        if (lines.Length > 1 && lines[0].Equals("AT+VERSTR"))
                        {
                            return getProductType(lines[1]);
                        }
                        else
                        {
                            Util.WriteLogLine("Wrong response to version query");
                        }
                    }
                    else
                    {
                        Util.WriteLogLine("Impossible to decode system version");
                    }
                }
            }
            return false;

        }

        /// <summary>
        /// This helper method should help you reload the configuration in `RawData` string for debuggin and development purpouses.
        /// </summary>
        /// <param name="data">DAta string to analyze</param>
        /// <returns></returns>
        virtual protected bool reloadFromRawData(string data)
        {

            // The base class decodes nothing and reports failure.
            return false;
        }


        /// <summary>
        /// Calibrate LPG sensor, run only when gas sensor is in fresh air
        /// </summary>
        /// <returns>Task</returns>
        virtual public async Task<bool> CalibrateLPG()
        {

            // Base implementations complete at once and report failure; product classes override
            // them.
            await Task.Run(() => {

            });

            return false;
        }

        /// <summary>
        /// Send configuration to G70x
        /// </summary>
        /// <returns></returns>
        virtual public async Task<bool> Write()
        {

            
            await Task.Run(() => {

            });
            
            return false;
        }

        /// <summary>
        /// Write configuration for versions that support settings store confirmation
        /// </summary>
        /// <returns></returns>
        virtual public async Task<(bool,string)> WriteWithAck()
        {


            await Task.Run(() => {

            });

            return (false,"Virtual Method, not implemented");
        }



        /// <summary>
        /// Called after a successvul version check, it check the string to get what is the product type
        /// </summary>
        /// <param name="productString">Product id string returned by the device at version check</param>
        /// <returns>True if product is compatible with the application</returns>
        protected bool getProductType(string productString)
        {

            // At least five underscore-separated fields are required, and the first must equal a
            // Product member name. With four or fewer fields Product stays unchanged and false is
            // returned.
            string[] parts = productString.Split('_');
            if (parts.Length > 4)
            {
                if (parts[0].Equals(Product.SOUL.ToString()))
                {
                    Util.WriteLogLine("Soul product detected");
                    this.Product = Product.SOUL;
                }
                else if (parts[0].Equals(Product.G709.ToString()))
                {
                    Util.WriteLogLine("G709 product detected");
                    this.Product = Product.G709;
                }
                else if (parts[0].Equals(Product.G709BTP7.ToString()))
                {
                    Util.WriteLogLine("G709BTP7 product detected");
                    this.Product = Product.G709BTP7;
                }
                else if (parts[0].Equals(Product.G708.ToString()))
                {
                    Util.WriteLogLine("Soul Plus product detected");
                    this.Product = Product.G708;
                }
                else
                {
                    Util.WriteLogLine("Couldn' match version string to any supported product");
                    return false;
                }
            }
            return parts.Length > 4;
        }

        /// <summary>
        /// Analyze firmware version string for the product type and main/min/build levels
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool DecodeVersion(string data)
        {
            
            // The reply string contain sections separated by the _ (underscore) char
            string[] parts = data.Split('_');
            if (parts.Length > 4)
            {
                // The version string is in the fifth part, the serial number in the third one
                // The version part holds major, minor and build separated by dots that we need to split too
                string[] versions = parts[4].Split('.');
                // More sanity check on the payload
                if (versions.Length > 2)
                {
                    // This is not really necessary but may help in the future when firmware vv checks will be needed...
                    Maj = versions[0][0] - '0';
                    // Only the first character of each dotted field is used, and values outside
                    // 1..9 become 0. For example, "1.12.0" gives Maj 1, Min 1, Build 0.
                    Maj = (Maj > 0 && Maj < 10) ? Maj : 0;

                    Min = versions[1][0] - '0';
                    Min = (Min > 0 && Min < 10) ? Min : 0;

                    Build = versions[2][0] - '0';
                    Build = (Build > 0 && Build < 10) ? Build : 0;

                    // A version counts as decoded only when the major digit is 1..9; minor and
                    // build may be 0.
                    if (Maj > 0)
                    {
                        // Cleanup and valorize the version string
                        VerStr = "v" + parts[4].Replace("\r", "") + "_" + parts[2].Replace("\r", "");
                        Console.WriteLine(VerStr);
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Import calibration/device share values from source class instance
        /// </summary>
        /// <param name="s">Source instance</param>
        public void Import(G70xSys s)
        {
            // For now they are not so many...
            OutputPolarity = s.OutputPolarity;

            // The lists are shared with the source, not copied. A later decodeConfiguration on
            // either instance assigns new lists and ends the sharing.
            OutputSwitchNC = s.OutputSwitchNC;
        }

        /// <summary>
        /// JSON autoconstructor
        /// </summary>
        [System.Text.Json.Serialization.JsonConstructor]
        protected G70xSys() { }

        /// <summary>
        /// Creates default values for tanks to be used in the UI for a singlepot single pass system
        /// </summary>
        protected void createTanks()
        {

            // Appends one null slot per label, so Tanks grows by eight on every call; the loop
            // then replaces each slot.
            Tanks.AddRange(new Tank[Tank.Label.Length]);

            
            for (int i = 0; i < Tanks.Count; i++)
            {
                Tanks[i] = new Tank();
                Tanks[i].Name = Tank.Label[i];
                // TankID values follow label order: index i becomes (TankID)i.
                Tanks[i].ID = (TankID)i;
                Tanks[i].ShutdownSetpoint = 0;
                Tanks[i].WarningSetpoint = 0;
                // 13 fits the four-bit target fields packed by encodeConfiguration.
                Tanks[i].ShutdownTarget = 13;
                Tanks[i].WarningTarget = 13;
            }
         
        }


        /// <summary>
        /// Starts the serial read task
        /// </summary>
        virtual public bool Start()
        {
            // The base class starts no update loop.
            return false;
        }


        /// <summary>
        /// Stops the serial read task
        /// </summary>
        virtual public void Stop()
        {
            // With no update loop to wait for, Stopped is raised right away.
            onStopped();
        }

        #region Port Control

        /// <summary>
        /// Gets exclusive port access
        /// </summary>
        /// <returns></returns>
        protected async Task semaphoreWait()
        {
            await Task.Run(() =>
            {
                // Exchange returns the previous value, so only the caller that changed it from
                // false to true leaves the loop. Waiting spins on a pool thread with 1 ms sleeps
                // and has no timeout.
                while (Interlocked.Exchange(ref portTaken, true))
                {
                    Thread.Sleep(1);
                }
                // Discards input left over from the previous owner's exchange before this one
                // starts.
                this.Port?.Clear();
            });
        }

        /// <summary>
        /// Releases port exlusive access
        /// </summary>
        protected void semaphoreRelease()
        {
            // A plain write; the volatile field makes it visible to threads spinning in
            // semaphoreWait.
            portTaken = false;
        }

        #endregion
    }
}

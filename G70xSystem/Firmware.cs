using ISerialMP;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace G70xSystem
{
    /// <summary>
    /// This class holds data necessary to handle a firmware, this is the base class needed to build a specific product firmware class.
    /// </summary>
    public abstract class GenericFirmware
    {
        /// <summary>
        /// Staring memory address of this firmware
        /// This prevents mismatching slots overwrite
        /// </summary>
        public int Address { get; protected set; }

        /// <summary>
        /// CRC32E Value of this firmware
        /// Used by boot-loader devices to check firmware update status
        /// </summary>
        public uint CRC32E { get; protected set; }

        /// <summary>
        /// List of sector which compose this firmware
        /// </summary>
        public List<Sector> Sectors {  get; protected set; }

        /// <summary>
        /// Data sub-packet size, depend on the disply hardware receive buffer size
        /// </summary>
        public int SliceSize { get; protected set; }
        /// <summary>
        /// Total bytes over all sectors, equal to the image length. It is sent to the device for
        /// the final whole-image CRC check.
        /// </summary>
        public int Size { get; protected set; }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="baseAddress">Base memory address</param>
        /// <param name="binaryData">Firmware binary data</param>
        /// <param name="sliceSize">Data sub-packet size</param>
        public GenericFirmware(int baseAddress, byte[] binaryData, int sliceSize)
        {
            // CRC of the whole image, compared with the device's answer after every sector has
            // been sent.
            CRC32E = CRC.CRC32_Ethernet(binaryData);
            Address = baseAddress;
            SliceSize = sliceSize;
            Size = 0;
            // The image is cut into 2048-byte sectors, and each sector into sliceSize slices.
            // Example: 5000 bytes gives sectors of 2048, 2048 and 904; with 256-byte slices the
            // last one becomes 3 slices of 256 and one of 136.
            List<byte[]> sectors = Sector.diceAndSlice(binaryData, 2048);
            Sectors= new List<Sector>();
            for (int i = 0; i < sectors.Count; i++)
            {
                Sectors.Add(new Sector(baseAddress, sectors[i], sliceSize));
                // Each sector starts where the previous one ended. Base 0x8000 gives sectors at
                // 0x8000, 0x8800 and 0x9000.
                baseAddress += sectors[i].Length;
                // The chunks cover every byte exactly once, so Size ends equal to
                // binaryData.Length.
                Size += sectors[i].Length;
            }
        }

        /// <summary>
        /// This method split up a byte array in a list of small array to make easier deliver payload chunks or sub-packets
        /// </summary>
        /// <param name="array">Array to be process</param>
        /// <param name="sliceSize">Length of each result array, last one can be smaller</param>
        /// <returns>List of array</returns>
        public static List<byte[]> SplitIntoChunks(byte[] array, int sliceSize)
        {
            // With a non-empty array and sliceSize zero, the division below throws
            // DivideByZeroException.
            List<byte[]> chunks = new List<byte[]>();
            // Array is to bit compared to receive buffer...
            if (sliceSize < array.Length)
            {
                
                // Calculate length and how many items we need
                int length = array.Length / sliceSize;
                // Example: 600 bytes with slice 256 gives two full slices and a reminder of 88.
                int reminder = array.Length % sliceSize;
                // Add "chunks", each one will be split to "sector" at a later time
                for (int i = 0; i < length; i++)
                {
                    byte[] slice = new byte[sliceSize];
                    Buffer.BlockCopy(array, i * sliceSize, slice, 0, slice.Length);
                    chunks.Add(slice);

                }
                // Pad it out...
                if (reminder > 0)
                {
                    byte[] slice = new byte[reminder];
                    // Here chunks.Count equals length, so the offset is just past the last full
                    // slice.
                    Buffer.BlockCopy(array, chunks.Count * sliceSize, slice, 0, reminder);
                    chunks.Add(slice);
                }
            }
            else
            {
                // Small enough to be sent as a single chunk
                chunks.Add(array);
            }

            return chunks;
        }

    }

    /// <summary>
    /// This class is generic sector contains a list of array/slices
    /// </summary>
    public class Sector
    {
        /// <summary>
        /// Sector slices/payload chunks
        /// </summary>
        public List<byte[]> Slices { get; protected set; }

        private int sliceSize;

        /// <summary>
        /// Get slector size
        /// </summary>
        public int Size
        {
            // Recomputed on every read; equals the length of the bytes the sector was built from.
            get
            {
                int length = 0;
                for (int i = 0; i < Slices.Count; i++)
                {
                    length += Slices[i].Length;
                }
                return length;
            }
        }

        /// <summary>
        /// Sector starting address
        /// </summary>
        public int Address { get; protected set; }
        /// <summary>
        /// Sector CRC code
        /// </summary>
        public uint CRC32E { get; protected set; }

        /// <summary>
        /// Sector class constructor
        /// </summary>
        /// <param name="address">Sector starting address</param>
        /// <param name="bytes">Data for this sector</param>
        /// <param name="sliceSize_">PAyload chunks/slices size</param>
        public Sector(int address, byte[] bytes, int sliceSize_)
        {
            sliceSize = sliceSize_;
            Address = address;
            // Relies on sliceSize being set first.
            Slices = diceAndSlice(bytes, sliceSize);
            // This sector CRC is only reported in sendSector's diagnostic message.
            CRC32E = CRC.CRC32_Ethernet(bytes);

            

        }

        /// <summary>
        /// This method split up a byte array in a list of small array to make easier deliver payload chunks or sub-packets
        /// </summary>
        /// <param name="array">Array to be process</param>
        /// <param name="sliceSize">Length of each result array, last one can be smaller</param>
        /// <returns>List of array</returns>
        public static List<byte[]> diceAndSlice(byte[] array, int sliceSize)
        {
            List<byte[]> chunks = new List<byte[]>();
            // Array is to bit compared to receive buffer...
            if (sliceSize < array.Length)
            {
                int length = array.Length / sliceSize;
                int reminder = array.Length % sliceSize;
                for (int i = 0; i < length; i++)
                {
                    byte[] slice = new byte[sliceSize];
                    Buffer.BlockCopy(array, i * sliceSize, slice, 0, slice.Length);
                    chunks.Add(slice);
                    
                }

                if (reminder > 0)
                {
                    byte[] slice = new byte[reminder];
                    Buffer.BlockCopy(array, chunks.Count * sliceSize, slice, 0, reminder);
                    chunks.Add(slice);
                }
            }
            else
            {
                // An array that fits in one slice, including an empty one, is returned as is
                // rather than copied. Every other slice is a fresh array.
                chunks.Add(array);
            }

            return chunks;
        }

    }

    /// <summary>
    /// This class implement the 709BTP7 auth firmware updater
    /// Should be functional on most device equipped with compatible loader.
    /// </summary>
    public class G709BTP7Updater: FirmwareUpdater
    {
        /// <summary>
        /// Subclass items to hold data in loader friendly aranged fashion to ease loader implementation
        /// </summary>
        public class Firmware : GenericFirmware
        {
            /// <summary>
            /// 256-byte slices, so each full 2048-byte sector travels as 8 slices.
            /// </summary>
            public Firmware(int baseAddress, byte[] binaryData) : base(baseAddress, binaryData, 256)
            {

            }

        }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="port">A connection port valid instance</param>
        /// <param name="firmware">A valid fimware instance</param>
        /// <exception cref="NullReferenceException"></exception>
        public G709BTP7Updater(ISerial port, GenericFirmware firmware)
        {
            // Both are checked before anything is assigned, so a failed construction sets no
            // state.
            if ((port != null) && (firmware != null))
            {
                Port = port;
                UpdatePayload = firmware;
            }
            else
            {
                throw new NullReferenceException("Updater neither port or firmware can be null");
            }
        }

        /// <summary>
        /// Launch the firmware update
        /// </summary>
        /// <returns></returns>
        public async override Task Update()
        {
            GenericFirmware firmware = UpdatePayload;
            bool updateResult = false;
            UpdateSuccessful = false;
            // If setup gets no reply, no sector is sent, UpdateSuccessful stays false and only
            // "[END]" is reported.
            bool result = await this.setupFirmwareUpdate();
            if (result)
            {
                // Sector 0, at the base address, is written last.
                updateResult = false;
                // We send the sectors in reverse order because we need the last one first
                for (int i = firmware.Sectors.Count - 1; i > -1; i--)
                {
                    // Just supply some debug
                    onMessage("Sending Sector: " + i.ToString() + " Address: " + firmware.Sectors[i].Address.ToString("X8"));
                    // Try send a sector, these methods are tailored for the G709BTP7 but a different update procedure
                    // should work with this implementation just inheriting it and modifying as needed.
                    updateResult =  await this.sendSector(firmware.Sectors[i]);
                    // The first failed sector stops the loop, and the false result also skips the
                    // final CRC check.
                    if (updateResult == false)
                    {
                        // If something went wrong something is wrong so exit
                        break;
                    }
                    
                }

                // If everything before was good...
                if (updateResult )
                {
                    // Create a command packet that will check the firmware in the G709BTP7 firemware
                    ByteBuffer bfs = new ByteBuffer() ;
                    // Int16 command code plus Int32 size is 6 bytes, which encodes to 8 base64
                    // characters.
                    bfs.AddInt16(5);                                //Pack the command for crc calculation after firmware upload
                    bfs.AddInt32(firmware.Size);                    //Paack the firmware size 
                    bfs.ToBase64('\r');                             //Encode
                    OperationResult OR = await this.Port.ReadLine(bfs.ToString(), 1000);
                    updateResult = OR.Result;
                    if (OR.Result)
                    {
                        // The device return something, lets see if it is what we wanted
                        bfs = new ByteBuffer(OR.String);
                        // The reply is base64; the device CRC is read from its first four bytes.
                        bfs.FromBase64();

                        // We check the returned CRC with the one we calculated here before..
                        uint remoteCRC = bfs.GetUInt32(0);

                        onMessage(firmware.CRC32E.ToString("X8") + " " + remoteCRC.ToString("X8"));

                        // Compared with the whole-image CRC computed in the GenericFirmware
                        // constructor.
                        updateResult = firmware.CRC32E == remoteCRC;
                        onMessage(updateResult ? "CRC Matches" : "CRC Doesn't Match");
                    }

                }
                if (updateResult)
                {
                    onMessage("Firmware update successful");
                    UpdateSuccessful = true;
                }
                else
                {
                    UpdateSuccessful = false;
                    onMessage("Firmware update failed, please try again, this unit no longer holds a valid program");
                }
            }
            // Sent on every path, including a failed setup, so listeners can treat it as the end
            // of the procedure.
            onMessage("[END]");

        }

        /// <summary>
        /// Try to lauch the main application in the device
        /// </summary>
        /// <returns></returns>
        public override async Task JumpToApp()
        {

            // Up to three attempts of 750 each, with a 500 ms pause after every failure including
            // the last; that is 3 × 750 + 3 × 500 = 3750 at worst. Thread.Sleep blocks the running
            // thread.
            int retries = 3;
            bool retry = true;
            onMessage("Jumping to main App");
            while (retry)
            {
                // This command is already base64 text, so only the CR is added.
                OperationResult OR = await Port.ReadLine("CgA=\r", 750);
                if (OR.Result)
                {
                    onMessage("Jump Successful");
                    retry = false;
                }
                else
                {
                    onMessage("Retrying...");
                    retries--;
                    if (retries < 1)
                    {
                        onMessage("Jump Failed");
                        onMessage("Please cycle power the display");
                        retry = false;
                    }
                    Thread.Sleep(500);
                }
            }
        }


        /// <summary>
        /// Sends the firmware setup command carrying the number of sectors to be uploaded
        /// </summary>
        /// <returns></returns>
        async protected Task<bool> setupFirmwareUpdate()
        {

            GenericFirmware firmware = UpdatePayload;
            ByteBuffer bfs = new ByteBuffer();
            bfs.AddUInt16(0);
            // Cast to 16 bits, so a count above 65535 wraps. Together with the leading 0 this is 4
            // bytes, or 8 base64 characters.
            bfs.AddUInt16((ushort)firmware.Sectors.Count);
            bfs.ToBase64();
            bfs.Add((byte)'\r');
            OperationResult OR = await this.Port.ReadLine(bfs.ToString(), 500);
            if (OR.Result)
            {
                onMessage(OR.String + " Setup Command");
                return true;
            }
            else
            {
                onMessage("No response to firmware setup command");
                return false;
            }
            
        }

        /// <summary>
        /// Returns the slice outcome only. The sector CRC exchange below runs even after a failed
        /// slice, and its reply is only reported.
        /// </summary>
        async protected Task<bool> sendSector(Sector sector)
        {
            bool result = false;
            // Send the payload as chunks
            for (int i = 0; i < sector.Slices.Count; i++)
            {
                result = await this.sendSectorSlice(sector.Slices[i], i);
                if (result == false)
                {
                    break;
                }
            }

            // Now we can calculate a check on the sector
            ByteBuffer bfs = new ByteBuffer();
            bfs.AddInt16(3);
            // A sector is at most 2048 bytes, so its size always fits the UInt16.
            bfs.AddUInt16((ushort)sector.Size );
            bfs.AddInt32(sector.Address);
            bfs.ToBase64();
            bfs.Add((byte)'\r');

            OperationResult OR = await this.Port.ReadLine(bfs.ToString(), 500);
            
            if (OR.Result)
            {
                // The device will return a CRC that we can check..
                bfs = new ByteBuffer(OR.String);
                if (bfs.FromBase64())
                {
                    // Read as signed for display; X8 formatting shows the same bits as the
                    // unsigned local CRC.
                    int crcResult = bfs.GetInt32(0);
                    onMessage("Local CRC: " + sector.CRC32E.ToString("X8") + " Remote CRC: " + crcResult.ToString("X8") + "\r");
                }
            }
            else
            {
                onMessage("No response to CRC32 request.");
            }
            
            
            return result;
        }


        async protected Task<bool> sendSectorSlice(byte[] slice, int sliceNumber)
        {
            
            ByteBuffer bfs = new ByteBuffer();
            // Command 2 carries the slice index within the sector, which restarts at 0 for every
            // sector. A 256-byte slice makes 262 bytes, or 352 base64 characters.
            bfs.AddUInt16(2);
            bfs.AddUInt16((ushort)sliceNumber);
            bfs.AddUInt16((ushort)slice.Length);
            bfs.AddRange(slice);
            bfs.ToBase64();
            bfs.Add((byte)'\r');

            OperationResult OR = await this.Port.ReadLine(bfs.ToString(), 1000);
            if (OR.Result)
            {
                // These don't actually matter but may help diagnostic or add nice visual feedback about what the software is doing
                onMessage( OR.String + " Sector slice " + sliceNumber.ToString());
                // One tick per acknowledged slice. A 5000-byte image sends 8 + 8 + 4 = 20 ticks.
                onMessage("[TICK]");
                return true;
            }
            else
            {
                onMessage("No response to sector setup command");
                return false;
            }

        }
    }


    /// <summary>
    /// This clas provides a transparent firmware update mechanism for the G70x family of products.
    /// Update procedure is obliviously specific to the device but the underlying Firmware class is usefull in object oriented inheritance from
    /// a base class to provide a generic firmware with product or update specialized branch inheriting the base class but varying in implementations
    /// </summary>
    public abstract class FirmwareUpdater
    {

        /// <summary>
        /// Fired when a message should be presented to the user interface
        /// </summary>
        public event EventHandler<string> Message;


        /// <summary>
        /// Check if the update procedure was succesfull
        /// </summary>
        public bool UpdateSuccessful { get; set; }

        /// <summary>
        /// Fired whrn a message should be presented to the user interface
        /// </summary>
        /// <param name="msg"></param>
        protected void onMessage(string msg)
        {
            // With no subscriber the message is dropped.
            Message?.Invoke(this, msg);
        }

        /// <summary>
        /// Communication port
        /// </summary>
        public ISerial Port { get; protected set; } = ISerial.Dummy;


        /// <summary>
        /// Firmware data and support method and attributes are here
        /// </summary>
        public GenericFirmware UpdatePayload { get; protected set; }

        /// <summary>
        /// Port stays ISerial.Dummy until a subclass assigns a real one.
        /// </summary>
        protected FirmwareUpdater()
        {

        }
        /// <summary>
        /// Run the update procedure
        /// </summary>
        /// <returns>Task</returns>
        public virtual Task Update()
        {
            // The base implementation completes without doing anything; subclasses supply the
            // procedure.
            return Task.Run(() =>
            {
                
            });
        }

        /// <summary>
        /// Instruct the device to jump to its running application
        /// </summary>
        /// <returns>Task</returns>
        public virtual Task JumpToApp()
        {

            return Task.Run(() =>
            {

            });

        }


    }
}

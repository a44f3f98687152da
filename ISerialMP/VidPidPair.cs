namespace ISerialMP
{
    /// <summary>
    /// Vendor ID and Product Id pair struct that holds a family of VID(Vendor ID) and PID(Product ID) to filter the scanner instance. 
    /// Since VIDs are uniques in world wide level and the PIDs are a combination of Vendor Product, a device can be collected by tuple VID and PID.
    /// This object comes here by series of simplification. For example. Ethernet MAC is a group of:
    /// Vendor ID + Serial Hardware ID and HS.
    /// So what we actually care to identify uniquely the prodct type is just the Vendor ID and the Product ID
    /// </summary>
    public class VidPidPair
    {
        /// <summary>
        /// Vendor ID
        /// </summary>
        public int VID { get; protected set; }
        /// <summary>
        /// Product ID
        /// </summary>
        public int PID { get; protected set; }

        /// <summary>
        /// Tuple description
        /// </summary>
        public string Description { get; protected set; }

        /// <summary>
        /// Without a description, Description is the empty string rather than null.
        /// </summary>
        public VidPidPair(int vID, int pID)
        {
            // Any int is kept; nothing limits VID or PID to the 16 bits USB uses.
            VID = vID;
            PID = pID;
            Description = string.Empty;
        }
        public VidPidPair(int vID, int pID, string description)
        {
            VID = vID;
            PID = pID;
            Description = description;
        }

        /// <summary>
        /// A list of default Vendor ID and Product ID for cube from ST, which is the most successful sample of developer to use here.
        /// </summary>
        public static readonly VidPidPair STM_HID_CubeMX = new VidPidPair(0x0483, 0x5750);

        /// <summary>
        /// Currently the only known sample of
        /// </summary>
        public static readonly VidPidPair[] KnownDevices = new VidPidPair[] { VidPidPair.STM_HID_CubeMX };
    }
}

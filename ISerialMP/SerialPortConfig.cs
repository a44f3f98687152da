using System.IO.Ports;

namespace ISerialMP
{
    /// <summary>
    /// Serial Port config just for specific interop instance without too much effort
    /// </summary>
    public class SerialPortConfig
    {
        /// <summary>
        /// UART Parity
        /// </summary>
        public Parity Parity { get; set; }
        /// <summary>
        /// Downstream Data Terminal Reset Enable
        /// </summary>
        public bool DTREn { get; set; }

        /// <summary>
        /// Serial Port BaudRate (normal for micro-controllers is 115200)
        /// </summary>
        public BaudRate BaudRate { get; set; } = BaudRate.b115200;

        /// <summary>
        /// Serial Stop Bit
        /// </summary>
        public StopBits StopBits { get; set; } = ISerialMP.StopBits.One;

        /// <summary>
        /// Serial Data Bit Length.
        /// </summary>
        public int DataBits { get; set; } = 8;
        /// <summary>
        /// Downstream Reset Enabled
        /// </summary>
        public bool RTSEn { get; set; } = true;

        /// <summary>
        /// Default Empty Constructor
        /// </summary>
        public SerialPortConfig() { }
    }
}

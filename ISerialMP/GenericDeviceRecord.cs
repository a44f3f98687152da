namespace ISerialMP
{
    /// <summary>
    /// Base record describing a detected device
    /// </summary>
    public abstract class GenericDeviceRecord
    {
        /// <summary>
        /// Creating the ISerial port based on the device record. This implements the device to still have types as its origin and then be able to provide the port instance of the same type.
        /// </summary>
        public abstract ISerial MakePort();

        protected GenericDeviceRecord(IType type)
        {
            IType = type;
        }

        /// <summary>
        /// This property may be refilled with any object so the user may retrieve any useful information as a constructor parameter with this if needed
        /// </summary>
        public object? SpecialObject { get; set; }

        public IType IType { get; protected set; }

        /// <summary>
        /// Stamped in UTC when the record is built; Update moves it to the current UTC time, so the
        /// age of a record can be taken from it.
        /// </summary>
        public DateTime TimeStamp { get; protected set; } = DateTime.UtcNow;

        /// <summary>
        /// Updates the timestamp of the scanner
        /// </summary>
        public virtual void Update()
        {
            TimeStamp = DateTime.UtcNow;
        }
    }
}

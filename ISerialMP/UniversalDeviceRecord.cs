using System.ComponentModel;

namespace ISerialMP
{
    /// <summary>
    /// Base class for unified Serial sources. It has all the requirements to MAUI development.
    /// On xamarin, it's advised to create a platform specific object based on this class to use input parameters propertylly, since the bind must be in the same project (not shared)
    /// so just select the options for the bind properties and implement in its specific class. See platfom specific examples on Maui application sample
    /// Easy to implement, easy of use.
    /// This class is a cointainer of instances, since there's many possibilities about the origin (native type), so it also has a reference
    /// to it's original type created by its respective device scanner. There's not a cast to the raw device type because it's a scanner 
    /// that creates it (so it's immutable)
    /// </summary>
    public abstract class UniversalDeviceRecord : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Port type, port creation, special object, text, equality and hash all delegate to this
        /// record.
        /// </summary>
        public GenericDeviceRecord NativeRecord { get; protected set; }

        public IType PortType
        {
            get => NativeRecord.IType;
        }

        /// <summary>
        /// Each read creates a new port.
        /// </summary>
        public ISerial MakePort => NativeRecord.MakePort();

        /// <summary>
        /// This object is will be transferred to the instance of the scanner for initialization parameters.
        /// It can be a ISerial or the config object if desired 
        /// because the scanner will receive it as suggested parameter upon openning the respective devive that this object represents)
        /// It may be any object like a specific parameter configuartion for the scanner, for instance:
        /// SerialPortConfig could be a input for a SerialPort Open operation. 
        /// </summary>
        public object? SpecialObject { get => NativeRecord.SpecialObject; set => NativeRecord.SpecialObject = value; }

        /// <summary>
        /// Records the event of the device so the use may output this device in a list or log it into history, completly optional.
        /// </summary>
        public DevicePresence DeviceEvent { get; protected set; }

        protected UniversalDeviceRecord(GenericDeviceRecord record)
        {
            NativeRecord = record;
        }

        public string? Description { get; protected set; } = "";

        protected bool selected = false;
        public bool IsSelected
        {
            get { return selected; }
            set
            {
                selected = value;
                // Raised on every set, even when the value is unchanged.
                OnPropertyChanged("IsSelected");
            }
        }

        public override string? ToString()
        {
            // "No Record" appears only when the native ToString returns null.
            return NativeRecord.ToString() ?? "No Record";
        }

        public override bool Equals(object? obj)
        {
            if (obj is UniversalDeviceRecord u)
            {
                // Two wrappers of equal native records are equal; IsSelected, Description and
                // DeviceEvent are ignored, and GetHashCode below stays consistent with this.
                return NativeRecord.Equals(u.NativeRecord);
            }
            else
                return false;
        }

        public override int GetHashCode()
        {
            return NativeRecord.GetHashCode();
        }
    }
}

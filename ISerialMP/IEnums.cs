/*
 * Shared enumerations for receive modes, connection kinds, serial line settings, baud rates and
 * the presence changes carried by device records.
 */
namespace ISerialMP;

public enum RxMode
{
    Synchronous,
    Event_NewLine,
    Event_Timeout,
    CRLF,
}

public enum IType
{
    ISerial,
    UART,
    Pipe_Client,
    Pipe_Server,
    TCP_CLient,
    TCP_Server,
    Bluetooth,
    UDP,
    BluetoothLE,
    HID,
}

public enum Parity
{
    None,
    Odd,
    Even,
    Mark,
    Space,
    /// <summary>
    /// NotSet is -1 so it cannot collide with the other values, which start at 0.
    /// </summary>
    NotSet = -1,
}

public enum StopBits
{
    One = 1,
    OnePointFive = 3,
    Two = 2,
    NotSet = -1,
}

public enum BaudRate
{
    /// <summary>
    /// Each value equals its bit rate, so casting b115200 to int gives 115200.
    /// </summary>
    b9600 = 9600,
    b19200 = 19200,
    b38400 = 38400,
    b57600 = 57600,
    b115200 = 115200,
    b230400 = 230400,
    b460800 = 460800,
    b921600 = 921600,
}

public enum DevicePresence
{
    New,
    Updated,
    Gone,
    Attached,
    Detached
}

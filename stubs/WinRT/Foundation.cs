// Stand-in for Windows' Bluetooth LE API: Windows.Foundation's typed event handler.
namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

// The host's part of the app start: a display stand-in (arguments as stubs/G70xDevice's: product version serial
// levels [calibrated]) registered with the BLE stand-in radio, then the app on the MAUI stand-in's host loop.
using G70xDevice;
using G70xToolMP;
using Microsoft.Maui.Hosting;

var display = Display.FromArgs(args);
display.Advertise(0xA0B0C0D0E0, "G70x " + display.Product);
new TextScreenHost(Console.In, Console.Out).Run(MauiProgram.CreateMauiApp());

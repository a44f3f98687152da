// Stand-in for the G70x tank-monitor display: serves one display on a pseudo-terminal until the program is stopped.
// Arguments: product version serial levels [calibrated], e.g. G709BTP7 2.1.0 123456 50,25,75,0,0,0,0,100 calibrated
using G70xDevice;

var display = Display.FromArgs(args);
var (master, path) = Pty.Open();
Console.WriteLine(path);
display.Serve(master);

// net48 lacks Application.SetHighDpiMode and HighDpiMode, which ApplicationConfiguration.g.cs calls;
// this gives the net48 build those two, and the call does nothing there.
namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

internal static class HighDpiModeExtensions
{
    extension(System.Windows.Forms.Application)
    {
        public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode highDpiMode) => false;
    }
}

namespace Polyfills;

// Polyfill's net48 Environment.ProcessPath reads the process's main module, which under Mono is the
// mono binary; the setup program's own path is its entry assembly's location (the same file on Windows).
static partial class Polyfill
{
    static Polyfill() => processPath = System.Reflection.Assembly.GetEntryAssembly()?.Location;
}

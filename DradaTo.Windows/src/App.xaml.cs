/*
 * Initializes the theme before base startup and turns unhandled UI-thread exceptions into error
 * message boxes instead of crashing.
 */
using System.Text.Json;
using System.Windows;
namespace DradaTo.Windows;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e) { ThemeManager.Initialize(); base.OnStartup(e); DispatcherUnhandledException += (_, args) => { MessageBox.Show(args.Exception.Message, "DradaTo", MessageBoxButton.OK, MessageBoxImage.Error); args.Handled = true; }; }
}

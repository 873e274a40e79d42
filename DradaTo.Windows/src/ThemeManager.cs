using System.Windows;
using System.Windows.Media;
namespace DradaTo.Windows;

/// <summary>
/// Puts the installer's palette into the application resources as InkBrush, CanvasBrush,
/// AccentBrush and MutedBrush, which MainWindow uses.
/// </summary>
public static class ThemeManager
{
    public static void Initialize()
    {
        var resources = Application.Current.Resources;
        resources["InkBrush"] = Solid(23, 34, 45);
        resources["CanvasBrush"] = Solid(244, 247, 246);
        resources["AccentBrush"] = Solid(10, 166, 110);
        resources["MutedBrush"] = Solid(96, 112, 121);
    }

    private static SolidColorBrush Solid(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }
}

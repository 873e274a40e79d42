/*
 * Fills a rectangle whose four corners are quarter-circle arcs, used to paint rounded shapes such
 * as the installer's brand mark.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DradaTo.Installer;

internal static class GraphicsExtensions
{
    public static void FillRoundedRectangle(this Graphics graphics, Brush brush, Rectangle bounds, int radius)
    {
        using var path = new GraphicsPath();
        int diameter = radius * 2;
        // Arcs run clockwise from the top-left corner, each spanning 90 degrees; a 54-pixel square
        // with radius 13 gets 26-pixel arc boxes, leaving straight edges 28 pixels long.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        graphics.FillPath(brush, path);
    }
}

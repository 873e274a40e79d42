/*
 * Shows the installer window: a painted brand panel on the left, and on the right a fixed layout
 * of labels, a read-only path box, a desktop-shortcut option, a progress bar, status text and two
 * buttons. Clicking Install disables input and awaits InstallService.InstallAsync, routing its
 * progress messages into the status label. On success the Install button becomes Finish and the
 * app is launched; on failure the error text is shown and inputs come back for another try. The
 * Install button's enabled state doubles as the "install running" flag that OnFormClosing reads.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DradaTo.Installer;

internal sealed class InstallerForm : Form
{
    /// <summary>
    /// Shared palette: Ink for the side panel and body text, Green for accents and the Install
    /// button, Muted for secondary text.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(23, 34, 45);
    private static readonly Color Canvas = Color.FromArgb(244, 247, 246);
    private static readonly Color Green = Color.FromArgb(10, 166, 110);
    private static readonly Color Muted = Color.FromArgb(96, 112, 121);

    private readonly Button _install = new();
    private readonly Button _cancel = new();
    private readonly CheckBox _desktopShortcut = new();
    private readonly ProgressBar _progress = new();
    private readonly Label _status = new();

    public InstallerForm()
    {
        Text = "DradaTo for Windows";
        ClientSize = new Size(720, 470);
        MinimumSize = new Size(680, 450);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Canvas;
        ForeColor = Ink;
        Font = new Font("Segoe UI Variable Text", 10F, FontStyle.Regular, GraphicsUnit.Point);
        // Takes the icon embedded in the running setup executable, the same file later copied in
        // as the uninstaller.
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        // Holds no child controls; everything on it is drawn by PaintBrand.
        var side = new Panel { Dock = DockStyle.Left, Width = 212, BackColor = Ink };
        side.Paint += PaintBrand;
        Controls.Add(side);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(42, 38, 42, 30) };
        Controls.Add(body); body.BringToFront(); // the front control docks last, so Fill takes what the side panel leaves

        var eyebrow = Label("NATIVE WINDOWS APP", 9F, FontStyle.Bold, Green);
        eyebrow.AutoSize = true;
        eyebrow.Location = new Point(42, 38);
        body.Controls.Add(eyebrow);

        var heading = Label("Install DradaTo", 24F, FontStyle.Bold, Ink);
        heading.AutoSize = true;
        heading.Location = new Point(38, 68);
        body.Controls.Add(heading);

        var text = Label("A focused developer workbench with 315 local tools,\naccount sync and a native Windows interface.", 11F, FontStyle.Regular, Muted);
        text.AutoSize = true;
        text.Location = new Point(42, 120);
        body.Controls.Add(text);

        var pathLabel = Label("INSTALL LOCATION", 8.5F, FontStyle.Bold, Muted);
        pathLabel.AutoSize = true;
        pathLabel.Location = new Point(42, 187);
        body.Controls.Add(pathLabel);

        // The box is read-only because InstallService installs only to its computed path and takes
        // no location argument.
        TextBox pathBox = new()
        {
            Location = new Point(42, 211), Width = 412, Height = 36, ReadOnly = true,
            Text = InstallService.InstallPath, BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle, ForeColor = Ink,
            Font = new Font("Cascadia Mono", 9F)
        };
        body.Controls.Add(pathBox);

        _desktopShortcut.Text = "Create a desktop shortcut";
        // Checked by default; its value is read once, when the install starts.
        _desktopShortcut.Checked = true;
        _desktopShortcut.AutoSize = true;
        _desktopShortcut.Location = new Point(42, 266);
        body.Controls.Add(_desktopShortcut);

        _progress.Location = new Point(42, 308);
        _progress.Size = new Size(412, 6);
        _progress.Style = ProgressBarStyle.Continuous;
        // Hidden until an install starts, and hidden again if it fails.
        _progress.Visible = false;
        body.Controls.Add(_progress);

        _status.AutoSize = false;
        _status.Location = new Point(42, 325);
        _status.Size = new Size(412, 40);
        _status.ForeColor = Muted;
        _status.Text = "No administrator access required.";
        body.Controls.Add(_status);

        _cancel.Text = "Cancel";
        _cancel.Location = new Point(256, 384);
        _cancel.Size = new Size(92, 38);
        _cancel.FlatStyle = FlatStyle.Flat;
        _cancel.FlatAppearance.BorderColor = Color.FromArgb(203, 214, 210);
        _cancel.Click += (_, _) => Close();
        body.Controls.Add(_cancel);

        _install.Text = "Install";
        _install.Location = new Point(358, 384);
        _install.Size = new Size(96, 38);
        _install.FlatStyle = FlatStyle.Flat;
        _install.FlatAppearance.BorderSize = 0;
        _install.BackColor = Green;
        _install.ForeColor = Color.White;
        _install.Font = new Font(Font, FontStyle.Bold);
        _install.Click += InstallClicked;
        body.Controls.Add(_install);

        // Enter triggers Install and Escape triggers Cancel.
        AcceptButton = _install;
        CancelButton = _cancel;
    }

    /// <summary>
    /// async void event handler: the try/catch is what keeps an install failure from escaping.
    /// Every input is disabled first so a second click or Cancel cannot start or abandon a run
    /// midway; OnFormClosing keeps the window's own close button from doing so too.
    /// </summary>
    private async void InstallClicked(object? sender, EventArgs e)
    {
        _install.Enabled = false;
        _cancel.Enabled = false;
        _desktopShortcut.Enabled = false;
        _progress.Visible = true;
        _progress.Style = ProgressBarStyle.Marquee;
        _status.Text = "Installing the native application…";
        try
        {
            // Invoke runs each status change on the UI thread, at once when called there, so the
            // callback works no matter which thread calls it and none lands after the final status.
            await InstallService.InstallAsync(_desktopShortcut.Checked, message =>
                Invoke(() => _status.Text = message));
            // Marquee showed indeterminate progress during the run; switching back to Continuous
            // lets Value display a full bar.
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = 100;
            _status.Text = "DradaTo is ready. Opening the app…";
            _install.Text = "Finish";
            _install.Enabled = true;
            // Swapping handlers turns the same button into Finish; without the removal a click
            // would start a second install. Re-enabling it also lets OnFormClosing allow the
            // window to close, since Cancel stays disabled.
            _install.Click -= InstallClicked;
            _install.Click += (_, _) => Close();
            InstallService.LaunchApplication();
        }
        catch (Exception ex)
        {
            _progress.Visible = false;
            // Messages from InstallService, such as a missing payload or an unsafe zip path, are
            // shown as they are.
            _status.Text = ex.Message;
            _status.ForeColor = Color.FromArgb(176, 52, 52);
            _install.Enabled = true;
            _cancel.Enabled = true;
            _desktopShortcut.Enabled = true;
        }
    }

    /// <summary>
    /// The Install button is disabled only while an install runs, so a close asked for by the user
    /// then is refused.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_install.Enabled && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
        // Calling base afterwards still raises FormClosing, so any subscribers see Cancel already
        // set.
        base.OnFormClosing(e);
    }

    /// <summary>
    /// A static helper that shares the Label type's name; calls with these four arguments resolve
    /// to it. The transparent background lets the body panel's color show through.
    /// </summary>
    private static Label Label(string text, float size, FontStyle style, Color color) => new()
    {
        Text = text,
        Font = new Font("Segoe UI Variable Display", size, style),
        ForeColor = color,
        BackColor = Color.Transparent
    };

    /// <summary>
    /// Redraws the whole brand panel at fixed coordinates on every Paint event, creating and
    /// disposing its brushes, pens and fonts each time.
    /// </summary>
    private static void PaintBrand(object? sender, PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var accent = new SolidBrush(Green);
        // A 54-pixel accent square with 13-pixel corners, at the same left margin of 42 that the
        // text below uses.
        e.Graphics.FillRoundedRectangle(accent, new Rectangle(42, 46, 54, 54), 13);
        using var strokePen = new Pen(Color.White, 5) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        e.Graphics.DrawLine(strokePen, 57, 83, 82, 58);
        e.Graphics.DrawLine(strokePen, 63, 58, 82, 77);
        using var title = new Font("Segoe UI Variable Display", 20F, FontStyle.Bold);
        using var white = new SolidBrush(Color.White);
        e.Graphics.DrawString("DradaTo", title, white, 38, 125);
        using var small = new Font("Segoe UI Variable Text", 9.5F);
        using var muted = new SolidBrush(Color.FromArgb(175, 194, 201));
        e.Graphics.DrawString("Developer tools.\nNative, local, focused.", small, muted, new RectangleF(42, 170, 145, 60));
        using var divider = new Pen(Color.FromArgb(52, 70, 81));
        // The divider sits at y 385, level with the top of the buttons at 384 in the body panel.
        e.Graphics.DrawLine(divider, 42, 385, 170, 385);
        e.Graphics.DrawString("Windows 10 / 11", small, muted, 42, 402);
    }
}

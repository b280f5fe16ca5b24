/*
 * Starts the tray app once per session, protects secret strings with machine-scoped DPAPI and
 * provides a borderless settings dialog. Main takes a named mutex before running
 * TrayApplicationContext. SetupDialog fills its fields from an AgentConfig, shows placeholder text
 * where values are blank, and exposes the trimmed field text through read-only properties. Save
 * sets DialogResult.OK, while Cancel and the close button set Cancel.
 */
using Microsoft.Win32;
using SybeLio.Core.Configuration;
using SybeLio.Core.Ipc;
using System.Text.Json;

namespace SybeLio.Tray;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // When isNew is false, another instance in the same Local session already holds the mutex,
        // so this one exits at once. The using keeps the mutex held until Run returns.
        using var mutex = new Mutex(true, @"Local\SybeLio.BleAgent.Tray", out var isNew);
        if (!isNew)
            return;

        // Must run before the first control is created, so it comes before the context is built.
        ApplicationConfiguration.Initialize();
        using var context = new TrayApplicationContext();
        Application.Run(context);
    }
}

/// <summary>
/// Round-trips strings through Base64-encoded DPAPI blobs. LocalMachine scope lets any user on this
/// machine unprotect them, but not another machine. The fixed entropy must match on both calls.
/// </summary>
internal sealed class LocalMachineDpapiProtector : ISecretProtector
{
    /// <summary>
    /// Changing these bytes makes every value protected earlier unreadable.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("SybeLio.WindowsBleAgent.DPAPI.v1");
    public string Protect(string plaintext)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(plaintext);
        var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
            bytes,
            Entropy,
            System.Security.Cryptography.DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(protectedBytes);
    }

    public string Unprotect(string protectedText)
    {
        // Non-Base64 input throws here, and nothing in this class catches it.
        var bytes = Convert.FromBase64String(protectedText);
        var plainBytes = System.Security.Cryptography.ProtectedData.Unprotect(
            bytes,
            Entropy,
            System.Security.Cryptography.DataProtectionScope.LocalMachine);
        return System.Text.Encoding.UTF8.GetString(plainBytes);
    }
}

/// <summary>
/// Positions in the constructor are computed from Width and Height, so the size is set first.
/// Because the form is borderless, its backdrop, header and input frames are drawn in OnPaint.
/// </summary>
internal sealed class SetupDialog : Form
{
    private readonly TextBox _serverUrlBox;
    private readonly TextBox _schoolIdBox;
    private readonly TextBox _roomBox;
    private readonly TextBox _enrollmentKeyBox;
    private readonly CheckBox _includeNamesBox;

    public SetupDialog(AgentConfig current)
    {
        Text = "SybeLio — Settings";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(464, 444);
        MaximizeBox = false;
        MinimizeBox = false;
        DoubleBuffered = true;
        BackColor = GlassTheme.BgBottom;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);

        // With the 464 px width set above, the button sits at x = 414.
        var closeBtn = new GlassButton("✕", false)
        {
            Size = new Size(32, 32),
            CornerRadius = 16,
            Font = GlassTheme.FontRegular(9.2f),
            Location = new Point(Width - 50, 18),
        };
        closeBtn.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        Controls.Add(closeBtn);

        // Rows are 66 px apart, at 84, 150, 216 and 282. Each box sits 26 px below its label, so
        // the first box is at 110.
        _serverUrlBox = AddField("School Server URL",
            string.IsNullOrWhiteSpace(current.ServerUrl)
                ? "https://school-server.example"
                : current.ServerUrl,
            84);
        _schoolIdBox = AddField("School Code",
            string.IsNullOrWhiteSpace(current.SchoolId) ? "school-default" : current.SchoolId,
            150);
        _roomBox = AddField("Classroom / Room Name",
            string.IsNullOrWhiteSpace(current.RoomOrZone) ? "Unassigned" : current.RoomOrZone,
            216);
        // Always starts empty and masked, so a blank EnrollmentKey means no key was typed.
        _enrollmentKeyBox = AddField("School Enrollment Key (optional if already connected)", "", 282);
        _enrollmentKeyBox.UseSystemPasswordChar = true;

        _includeNamesBox = new CheckBox
        {
            Text = "Include friendly device names (optional)",
            Checked = current.IncludePlaintextDeviceNames,
            AutoSize = true,
            ForeColor = GlassTheme.TextSecondary,
            BackColor = Color.Transparent,
            Font = GlassTheme.FontRegular(8.6f),
            Location = new Point(28, 346),
        };
        Controls.Add(_includeNamesBox);

        // With the 464×444 size, Cancel sits at (194, 380) and Save at (308, 380).
        var cancel = new GlassButton("Cancel", false) { Size = new Size(105, 38), Location = new Point(Width - 270, Height - 64) };
        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        Controls.Add(cancel);

        var save = new GlassButton("Save & Connect", primary: true)
        {
            Size = new Size(134, 38),
            Location = new Point(Width - 156, Height - 64),
        };
        save.Click += (_, _) =>
        {
            DialogResult = DialogResult.OK;
            Close();
        };
        Controls.Add(save);
        // There is no title bar, so a left-button press on the form's own surface starts a window
        // drag.
        MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) GlassTheme.BeginDragWindow(this);
        };
    }

    /// <summary>
    /// Placeholders shown for blank config values come back just as if they had been typed.
    /// </summary>
    public string ServerUrl => _serverUrlBox.Text.Trim();
    public string SchoolId => _schoolIdBox.Text.Trim();
    public string RoomOrZone => _roomBox.Text.Trim();
    public string EnrollmentKey => _enrollmentKeyBox.Text.Trim();
    public bool IncludePlaintextNames => _includeNamesBox.Checked;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs after the base call so the window handle already exists.
        GlassTheme.ApplyModernWindowChrome(this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        GlassTheme.PaintGlassBackdrop(g, ClientRectangle);

        var icon = new Rectangle(24, 17, 38, 38);
        GlassTheme.DrawShieldSquircle(g, icon);

        using var title = GlassTheme.FontBold(13.5f);
        using var sub = GlassTheme.FontRegular(8.4f);
        using var tb = new SolidBrush(GlassTheme.TextPrimary);
        using var smb = new SolidBrush(GlassTheme.TextMuted);
        g.DrawString("SybeLio Settings", title, tb, 72, 16);
        g.DrawString("School connection & classroom assignment", sub, smb, 73, 40);

        // The text boxes have no border, so each one gets a rounded frame painted behind it, 10 px
        // wider and 7 px taller on every side. The frame of the focused box uses the brand colour.
        foreach (var c in Controls)
        {
            if (c is TextBox tx)
            {
                using var path = GlassTheme.RoundedRect(new Rectangle(tx.Left - 10, tx.Top - 7, tx.Width + 20, tx.Height + 14), 10);
                using var fill = new SolidBrush(GlassTheme.InputBg);
                using var pen = new Pen(tx.Focused ? GlassTheme.BrandBlue : GlassTheme.InputBorder, 1.25f);
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
            }
        }
        using var foot = GlassTheme.FontMedium(7.8f);
        g.DrawString("Powered by BelbeVex", foot, smb, 26, Height - 48);
    }

    /// <summary>
    /// Adds a label at topY and a borderless box 26 px lower and 10 px further right. The box width
    /// is Width − 72 (392 px), which leaves 36 px on each side.
    /// </summary>
    private TextBox AddField(string labelText, string initialValue, int topY)
    {
        var label = new Label
        {
            Text = labelText,
            AutoSize = true,
            ForeColor = GlassTheme.TextSecondary,
            BackColor = Color.Transparent,
            Font = GlassTheme.FontSemiBold(8.6f),
            Location = new Point(26, topY),
        };
        Controls.Add(label);

        var box = new TextBox
        {
            Text = initialValue,
            BorderStyle = BorderStyle.None,
            BackColor = GlassTheme.InputBg,
            ForeColor = GlassTheme.TextPrimary,
            Font = GlassTheme.FontRegular(9.6f),
            Location = new Point(36, topY + 26),
            Width = Width - 72,
        };
        // Repaints the form so the frame colour drawn in OnPaint follows focus.
        box.GotFocus += (_, _) => Invalidate();
        box.LostFocus += (_, _) => Invalidate();
        Controls.Add(box);
        return box;
    }
}

/*
 * Shows a borderless, always-on-top modal notice whose title, accent divider and message are
 * painted in OnPaint rather than held in label controls. ShowNotice builds the dialog, blocks in
 * ShowDialog until Done closes it, then disposes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SybeLio.Tray;

internal sealed class GlassMessageDialog : Form
{
    private readonly string _title;
    private readonly string _message;
    private readonly Color _accent;

    private GlassMessageDialog(string title, string message, Color accent)
    {
        _title = title;
        _message = message;
        _accent = accent;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(416, 218);
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        BackColor = GlassTheme.BgBottom;

        // Placement depends on the 416x218 Size set above: x = 416 - 128 = 288, y = 218 - 56 =
        // 162.
        GlassButton done = new("Done", primary: true)
        {
            Size = new Size(106, 36),
            Location = new Point(Width - 128, Height - 56)
        };
        done.Click += (_, _) =>
        {
            // Setting DialogResult before Close makes ShowDialog return OK.
            DialogResult = DialogResult.OK;
            Close();
        };
        Controls.Add(done);

        MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                GlassTheme.BeginDragWindow(this);
        };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs after the base call, once the window handle exists.
        GlassTheme.ApplyModernWindowChrome(this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        GlassTheme.PaintGlassBackdrop(g, ClientRectangle);
        GlassTheme.DrawShieldSquircle(g, new Rectangle(22, 20, 34, 34));
        using Font titleFont = GlassTheme.FontSemiBold(12.5f);
        using var titleBrush = new SolidBrush(GlassTheme.TextPrimary);
        // Text rectangles track Width, keeping roughly 22 to 24 pixel side margins.
        g.DrawString(_title, titleFont, titleBrush, new RectangleF(66, 24, Width - 88, 28));

        using Pen accentPen = new(Color.FromArgb(90, _accent), 1f);
        g.DrawLine(accentPen, 22, 66, Width - 22, 66);

        using Font subFont = GlassTheme.FontRegular(9.5f);
        using var subBrush = new SolidBrush(GlassTheme.TextSecondary);
        g.DrawString(_message, subFont, subBrush, new RectangleF(24, 80, Width - 48, 72));
    }

    public static void ShowNotice(string title, string message, Color? accent = null)
    {
        using GlassMessageDialog dialog = new(title, message, accent ?? GlassTheme.BrandBlue);
        dialog.ShowDialog();
    }
}

using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace SybeLio.Tray;

/// <summary>
/// A rounded button that paints itself in the glass look. Plain buttons are white with a pale
/// border; <c>primary</c> is filled brand blue with white text; <c>glow</c> is pale blue with a blue
/// ring around it. Hovering lightens, pressing darkens, and a disabled button is washed out and
/// takes no clicks. Changing Text or Enabled repaints it.
/// </summary>
internal sealed class GlassButton : Button
{
    private readonly bool _primary;
    private readonly bool _glow;
    private int _cornerRadius = 10;
    private bool _hover;
    private bool _pressed;

    public GlassButton(string text, bool primary = false, bool glow = false)
    {
        _primary = primary;
        _glow = glow;
        Text = text;
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor,
            true);
        // The corners outside the rounded shape show whatever the parent painted there.
        BackColor = Color.Transparent;
        Font = GlassTheme.FontSemiBold(9.2f);
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Corner radius in pixels; half the height gives a round button. Setting it repaints.
    /// </summary>
    public int CornerRadius
    {
        get => _cornerRadius;
        set
        {
            _cornerRadius = value;
            Invalidate();
        }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    /// <summary>
    /// A disabled button also drops its hover and pressed looks, so it comes back plain when
    /// enabled again.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        if (!Enabled)
        {
            _hover = false;
            _pressed = false;
        }
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        _pressed = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs mevent)
    {
        base.OnMouseDown(mevent);
        if (mevent.Button == MouseButtons.Left)
        {
            _pressed = true;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs mevent)
    {
        base.OnMouseUp(mevent);
        _pressed = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        var g = pevent.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        var (top, bottom, border, text) = ResolveColors();

        // The glow ring takes the outer 2 pixels, so a glowing button's body is a little smaller.
        var inset = _glow ? 2 : 0;
        var body = new Rectangle(inset, inset, Width - 1 - inset * 2, Height - 1 - inset * 2);
        if (body.Width <= 0 || body.Height <= 0)
            return;

        if (_glow && Enabled)
        {
            using var ringPath = GlassTheme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), _cornerRadius + inset);
            using var ring = new Pen(Color.FromArgb(_hover ? 120 : 80, GlassTheme.BrandBlue), 2f);
            g.DrawPath(ring, ringPath);
        }

        using (var path = GlassTheme.RoundedRect(body, _cornerRadius))
        {
            using (var fill = new LinearGradientBrush(new Rectangle(body.Left, body.Top - 1, body.Width, body.Height + 2), top, bottom, LinearGradientMode.Vertical))
                g.FillPath(fill, path);
            using var pen = new Pen(border, 1f);
            g.DrawPath(pen, path);
        }

        using var brush = new SolidBrush(text);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap
        };
        // Pressing nudges the label down a pixel.
        var textRect = new RectangleF(body.Left, body.Top + (_pressed ? 1 : 0), body.Width, body.Height);
        g.DrawString(Text, Font, brush, textRect, format);
    }

    /// <summary>
    /// Gradient top and bottom, border and text colours for the kind of button and its state.
    /// Disabled wins over pressed, and pressed over hover.
    /// </summary>
    private (Color Top, Color Bottom, Color Border, Color Text) ResolveColors()
    {
        if (_primary)
        {
            if (!Enabled)
                return (Color.FromArgb(165, 190, 235), Color.FromArgb(150, 178, 228), Color.FromArgb(150, 178, 228), Color.FromArgb(235, 241, 252));
            if (_pressed)
                return (Color.FromArgb(29, 78, 216), Color.FromArgb(30, 64, 175), Color.FromArgb(30, 58, 160), Color.White);
            if (_hover)
                return (Color.FromArgb(76, 141, 246), Color.FromArgb(45, 108, 238), Color.FromArgb(37, 99, 235), Color.White);
            return (Color.FromArgb(59, 130, 246), GlassTheme.BrandBlue, Color.FromArgb(29, 78, 216), Color.White);
        }

        if (!Enabled)
            return (Color.FromArgb(241, 244, 249), Color.FromArgb(234, 238, 245), Color.FromArgb(214, 222, 233), Color.FromArgb(148, 163, 184));

        if (_glow)
        {
            if (_pressed)
                return (Color.FromArgb(207, 225, 252), Color.FromArgb(191, 215, 251), Color.FromArgb(96, 150, 240), GlassTheme.BrandBlueText);
            if (_hover)
                return (Color.FromArgb(239, 246, 255), Color.FromArgb(219, 234, 254), Color.FromArgb(96, 150, 240), GlassTheme.BrandBlueText);
            return (Color.FromArgb(245, 249, 255), Color.FromArgb(224, 236, 254), Color.FromArgb(147, 187, 248), GlassTheme.BrandBlueText);
        }

        if (_pressed)
            return (Color.FromArgb(226, 234, 246), Color.FromArgb(216, 227, 243), Color.FromArgb(170, 190, 220), GlassTheme.TextPrimary);
        if (_hover)
            return (Color.White, Color.FromArgb(236, 243, 253), Color.FromArgb(170, 196, 235), GlassTheme.TextPrimary);
        return (Color.White, Color.FromArgb(245, 248, 253), GlassTheme.InputBorder, GlassTheme.TextPrimary);
    }
}

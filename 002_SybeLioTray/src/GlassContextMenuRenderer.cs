using System.Drawing.Drawing2D;

namespace SybeLio.Tray;

/// <summary>
/// Paints the tray menu in the glass look: a near-white menu with rounded corners and a pale blue
/// frame, the item under the pointer on a rounded pale-blue pill with brand-blue text, disabled
/// items muted, and separators as a thin inset line.
/// </summary>
internal sealed class GlassContextMenuRenderer : ToolStripRenderer
{
    private const int MenuRadius = 10;
    private static readonly Color MenuBg = Color.FromArgb(250, 252, 255);
    private static readonly Color MenuBorder = Color.FromArgb(200, 214, 234);
    private static readonly Color HighlightBg = Color.FromArgb(225, 236, 253);
    private static readonly Color HighlightBorder = Color.FromArgb(191, 212, 245);

    /// <summary>
    /// Drop-downs get a rounded window shape that follows their size, so the corners outside the
    /// painted frame are cut away rather than left square.
    /// </summary>
    protected override void Initialize(ToolStrip toolStrip)
    {
        base.Initialize(toolStrip);
        toolStrip.BackColor = MenuBg;
        toolStrip.ForeColor = GlassTheme.TextPrimary;
        if (toolStrip is ToolStripDropDown dropDown)
        {
            dropDown.SizeChanged += (_, _) => ShapeDropDown(dropDown);
            ShapeDropDown(dropDown);
        }
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        var g = e.Graphics;
        var oldSmoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var clear = new SolidBrush(MenuBg))
            g.FillRectangle(clear, e.AffectedBounds);
        using (var path = GlassTheme.RoundedRect(new Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1), MenuRadius))
        using (var fill = new LinearGradientBrush(new Rectangle(0, -1, e.ToolStrip.Width, e.ToolStrip.Height + 2), Color.White, Color.FromArgb(240, 246, 254), LinearGradientMode.Vertical))
            g.FillPath(fill, path);
        g.SmoothingMode = oldSmoothing;
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        var g = e.Graphics;
        var oldSmoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = GlassTheme.RoundedRect(new Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1), MenuRadius))
        using (var pen = new Pen(MenuBorder, 1f))
            g.DrawPath(pen, path);
        g.SmoothingMode = oldSmoothing;
    }

    /// <summary>
    /// Only an enabled item under the pointer (or chosen with the keyboard) gets the pill; other
    /// items show the menu background.
    /// </summary>
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        if (!e.Item.Selected || !e.Item.Enabled)
            return;

        var g = e.Graphics;
        var oldSmoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new Rectangle(2, 1, e.Item.Width - 5, e.Item.Height - 3);
        using (var path = GlassTheme.RoundedRect(rect, 7))
        using (var fill = new SolidBrush(HighlightBg))
        using (var pen = new Pen(HighlightBorder, 1f))
        {
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
        }
        g.SmoothingMode = oldSmoothing;
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = !e.Item.Enabled
            ? GlassTheme.TextMuted
            : e.Item.Selected ? GlassTheme.BrandBlueText : GlassTheme.TextPrimary;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        var y = e.Item.Height / 2;
        using var pen = new Pen(Color.FromArgb(214, 226, 242), 1f);
        e.Graphics.DrawLine(pen, 10, y, e.Item.Width - 10, y);
    }

    private static void ShapeDropDown(ToolStripDropDown dropDown)
    {
        if (dropDown.Width <= 0 || dropDown.Height <= 0)
            return;

        using var path = GlassTheme.RoundedRect(new Rectangle(0, 0, dropDown.Width, dropDown.Height), MenuRadius);
        var old = dropDown.Region;
        dropDown.Region = new Region(path);
        old?.Dispose();
    }
}

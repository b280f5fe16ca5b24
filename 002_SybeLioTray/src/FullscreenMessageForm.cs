using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using SybeLio.Core.Models;

namespace SybeLio.Tray;

/// <summary>
/// A full-screen admin message on one screen: topmost, out of the taskbar, a glass card with the
/// sender, subject, body, time and room. Only the primary screen's form has the reply box and the
/// Dismiss and Reply &amp; Close buttons; the others point to it. The form never closes itself:
/// the tray closes every overlay after a dismiss or a successful reply.
/// </summary>
internal sealed class FullscreenMessageForm : Form
{
    private readonly HostActiveMessageThreadDto _thread;
    private readonly HostMessageItemDto _message;
    private readonly string _roomCaption;
    private readonly Action<string, string> _onDismiss;
    private readonly Func<string, string, string, Task<(bool Ok, string Error)>> _onReplyAndDismiss;
    private readonly TextBox? _replyBox;
    private readonly GlassButton? _dismissBtn;
    private readonly GlassButton? _replyBtn;
    private readonly Label? _errorLabel;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    public FullscreenMessageForm(
        HostActiveMessageThreadDto thread,
        HostMessageItemDto message,
        string roomCaption,
        Screen screen,
        bool isPrimary,
        Action<string, string> onDismiss,
        Func<string, string, string, Task<(bool Ok, string Error)>> onReplyAndDismiss)
    {
        _thread = thread;
        _message = message;
        _roomCaption = roomCaption;
        _onDismiss = onDismiss;
        _onReplyAndDismiss = onReplyAndDismiss;

        Text = "SybeLio — Message";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Bounds are set before the controls, whose places are computed from the card layout.
        Bounds = screen.Bounds;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        BackColor = GlassTheme.BgBottom;
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);

        if (!isPrimary)
            return;

        var (card, scale, pad) = CardLayout(new Rectangle(Point.Empty, Size));
        var buttonH = (int)(52f * scale);
        var buttonTop = card.Bottom - pad - buttonH;
        var replyH = (int)(84f * scale);
        var replyTop = buttonTop - (int)(22f * scale) - replyH;

        _replyBox = new TextBox
        {
            Name = "replyBox",
            Multiline = true,
            BorderStyle = BorderStyle.None,
            BackColor = GlassTheme.InputBg,
            ForeColor = GlassTheme.TextPrimary,
            Font = GlassTheme.FontRegular(12f * scale),
            Location = new Point(card.Left + pad + 12, replyTop),
            Size = new Size(card.Width - pad * 2 - 24, replyH),
        };
        _replyBox.GotFocus += (_, _) => Invalidate();
        _replyBox.LostFocus += (_, _) => Invalidate();
        Controls.Add(_replyBox);

        _replyBtn = new GlassButton("Reply & Close", primary: true, glow: true)
        {
            Size = new Size((int)(190f * scale), buttonH),
            CornerRadius = (int)(14f * scale),
            Font = GlassTheme.FontSemiBold(11f * scale),
        };
        _replyBtn.Location = new Point(card.Right - pad - _replyBtn.Width, buttonTop);
        _replyBtn.Click += async (_, _) => await ReplyAndDismissAsync();
        Controls.Add(_replyBtn);

        _dismissBtn = new GlassButton("Dismiss")
        {
            Size = new Size((int)(150f * scale), buttonH),
            CornerRadius = (int)(14f * scale),
            Font = GlassTheme.FontSemiBold(11f * scale),
        };
        _dismissBtn.Location = new Point(_replyBtn.Left - (int)(14f * scale) - _dismissBtn.Width, buttonTop);
        _dismissBtn.Click += (_, _) => _onDismiss(_thread.ThreadId, _message.Id);
        Controls.Add(_dismissBtn);

        _errorLabel = new Label
        {
            Name = "errorLabel",
            AutoSize = false,
            ForeColor = GlassTheme.StatusRedText,
            BackColor = Color.Transparent,
            Font = GlassTheme.FontMedium(10f * scale),
            TextAlign = ContentAlignment.MiddleLeft,
            Location = new Point(card.Left + pad, buttonTop),
            Size = new Size(Math.Max(0, _dismissBtn.Left - card.Left - pad - 12), buttonH),
        };
        Controls.Add(_errorLabel);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        GlassTheme.ApplyModernWindowChrome(this);
    }

    /// <summary>
    /// Raises and activates the form and, on the primary screen, puts the caret in the reply box.
    /// Any exception is swallowed, so calls from event handlers never throw.
    /// </summary>
    public void FocusOverlay()
    {
        try
        {
            TopMost = true;
            BringToFront();
            Activate();
            _replyBox?.Focus();
            SetForegroundWindow(Handle);
        }
        catch
        {
        }
    }

    /// <summary>
    /// An empty reply is refused with a note. Otherwise both buttons are disabled while the
    /// reply is sent; on failure the error is shown and the buttons come back, on success the
    /// tray has already closed this form.
    /// </summary>
    private async Task ReplyAndDismissAsync()
    {
        var body = _replyBox!.Text.Trim();
        if (body.Length == 0)
        {
            _errorLabel!.Text = "Type a reply before sending, or choose Dismiss.";
            return;
        }

        _errorLabel!.Text = "";
        _replyBtn!.Enabled = false;
        _dismissBtn!.Enabled = false;
        var (ok, error) = await _onReplyAndDismiss(_thread.ThreadId, _message.Id, body);
        if (IsDisposed)
            return;
        _replyBtn.Enabled = true;
        _dismissBtn.Enabled = true;
        if (!ok)
            _errorLabel.Text = error;
    }

    /// <summary>
    /// The card layout, designed at 1920×1080 and scaled by the tighter axis, clamped to
    /// 0.55–1.8 as the emergency alert is. The card is centred, at most 72% of the width and 78%
    /// of the height.
    /// </summary>
    private static (Rectangle Card, float Scale, int Pad) CardLayout(Rectangle rect)
    {
        var scale = Math.Clamp(Math.Min(rect.Width / 1920f, rect.Height / 1080f), 0.55f, 1.8f);
        var width = (int)Math.Min(rect.Width * 0.72f, 1180f * scale);
        var height = (int)Math.Min(rect.Height * 0.78f, 720f * scale);
        var card = new Rectangle(rect.Left + (rect.Width - width) / 2, rect.Top + (rect.Height - height) / 2, width, height);
        return (card, scale, (int)(40f * scale));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        GlassTheme.PaintGlassBackdrop(g, ClientRectangle);

        var (card, scale, pad) = CardLayout(ClientRectangle);
        GlassTheme.FillGlassCard(g, card, (int)(26f * scale), highlight: true);

        var sender = !string.IsNullOrWhiteSpace(_message.SenderName) ? _message.SenderName!
            : !string.IsNullOrWhiteSpace(_thread.AdminName) ? _thread.AdminName
            : "School office";
        var subject = string.IsNullOrWhiteSpace(_thread.Subject) ? "Message from " + sender : _thread.Subject;
        var time = DateTimeOffset.TryParse(_message.CreatedAt, out var created) ? created.ToLocalTime().ToString("g") : _message.CreatedAt;
        var textLeft = card.Left + pad;
        var textWidth = card.Width - pad * 2;

        var icon = (int)(52f * scale);
        GlassTheme.DrawShieldSquircle(g, new Rectangle(textLeft, card.Top + pad, icon, icon));
        using var noWrap = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        using (var labelFont = GlassTheme.FontSemiBold(10f * scale))
        using (var metaFont = GlassTheme.FontRegular(10f * scale))
        using (var labelBrush = new SolidBrush(GlassTheme.BrandBlueText))
        using (var metaBrush = new SolidBrush(GlassTheme.TextMuted))
        {
            var x = textLeft + icon + (int)(16f * scale);
            g.DrawString("MESSAGE FROM " + sender.ToUpperInvariant(), labelFont, labelBrush, new RectangleF(x, card.Top + pad + 2f * scale, card.Right - pad - x, 24f * scale), noWrap);
            g.DrawString(time + "  ·  " + _roomCaption, metaFont, metaBrush, new RectangleF(x, card.Top + pad + 28f * scale, card.Right - pad - x, 24f * scale), noWrap);
        }

        var y = card.Top + pad + icon + 26f * scale;
        using (var subjectFont = GlassTheme.FontBold(24f * scale))
        using (var subjectBrush = new SolidBrush(GlassTheme.TextPrimary))
        using (var trimmed = new StringFormat { Trimming = StringTrimming.Word })
        {
            // The subject gets at most two lines; the body takes the space down to the reply
            // area, or to the hint on the other screens.
            var subjectRect = new RectangleF(textLeft, y, textWidth, 96f * scale);
            var measured = g.MeasureString(subject, subjectFont, textWidth, trimmed);
            g.DrawString(subject, subjectFont, subjectBrush, subjectRect, trimmed);
            y += Math.Min(measured.Height, subjectRect.Height) + 14f * scale;

            var bottom = _replyBox is not null ? _replyBox.Top - 7 - 24f * scale : card.Bottom - pad - 34f * scale;
            using var bodyFont = GlassTheme.FontRegular(15f * scale);
            using var bodyBrush = new SolidBrush(GlassTheme.TextSecondary);
            g.DrawString(_message.Body, bodyFont, bodyBrush, new RectangleF(textLeft, y, textWidth, Math.Max(0, bottom - y)), trimmed);
        }

        if (_replyBox is not null)
        {
            using var path = GlassTheme.RoundedRect(new Rectangle(_replyBox.Left - 12, _replyBox.Top - 8, _replyBox.Width + 24, _replyBox.Height + 16), (int)(12f * scale));
            using var fill = new SolidBrush(GlassTheme.InputBg);
            using var pen = new Pen(_replyBox.Focused ? GlassTheme.BrandBlue : GlassTheme.InputBorder, 1.5f);
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
        }
        else
        {
            using var hintFont = GlassTheme.FontMedium(10f * scale);
            using var hintBrush = new SolidBrush(GlassTheme.TextMuted);
            g.DrawString("Reply or dismiss on the main screen.", hintFont, hintBrush, new RectangleF(textLeft, card.Bottom - pad - 24f * scale, textWidth, 24f * scale), noWrap);
        }
    }
}

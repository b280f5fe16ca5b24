/*
 * Shows one active emergency alert as a borderless, topmost window covering a whole screen, with
 * everything drawn by hand in OnPaint. A 50 ms UI timer moves a pulse phase that drives the alpha
 * of glows and outlines. The same tick hides the Escape prompt once its window has passed, then
 * repaints. OnPaint uses the alert type to pick a backdrop and emblem: "threat",
 * "opiate_awareness", or the tornado style for anything else. It then stacks badge, title,
 * subtitle, message card and chips downward using a running y, and draws the watermark and footer
 * on top. Two separate Escape presses within 800 ms pass the alert id to the dismiss callback; the
 * form never closes itself.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SybeLio.Core.Models;

namespace SybeLio.Tray;

/// <summary>
/// Full-screen emergency takeover: cinematic backdrop + bold typography.
/// </summary>
internal sealed class EmergencyAlertForm : Form
{
    /// <summary>
    /// Longest gap allowed between two separate Escape presses for them to count as a double press.
    /// It is also how long the "press again" prompt stays up, because the timer tick clears the
    /// prompt after this span.
    /// </summary>
    private static readonly TimeSpan DoubleEscWindow = TimeSpan.FromMilliseconds(800);

    private readonly ActiveEmergencyAlertDto _alert;
    private readonly string _hostFooter;
    /// <summary>
    /// Receives the alert id on a valid double Escape. Nothing here closes the form, so closing is
    /// up to whoever supplies the callback.
    /// </summary>
    private readonly Action<string> _onDoubleEscDismiss;
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so the tick handler can change fields and call
    /// Invalidate without locking.
    /// </summary>
    private readonly System.Windows.Forms.Timer _animTimer;

    /// <summary>
    /// Time of the first press of a pending pair; MinValue means no press is pending.
    /// </summary>
    private DateTimeOffset _firstEscAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Set on key down and cleared on key up. Auto-repeat while Escape is held therefore counts as
    /// a single press.
    /// </summary>
    private bool _escIsHeldDown;
    private bool _showEscPrompt;
    /// <summary>
    /// Radians kept in [0, 2π). OnPaint turns it into a 0..1 pulse with a sine.
    /// </summary>
    private float _pulsePhase;

    /// <summary>
    /// Win32 call, used as the last step of FocusForKeyboard, that asks the OS to bring this window
    /// to the foreground.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// Lets callers match an open form to the alert it shows.
    /// </summary>
    public string AlertId => _alert.AlertId;

    public EmergencyAlertForm(ActiveEmergencyAlertDto alert, string hostFooter, Screen targetScreen, Action<string> onDoubleEscDismiss)
    {
        _alert = alert;
        _hostFooter = hostFooter;
        _onDoubleEscDismiss = onDoubleEscDismiss;

        // No border, manual placement and bounds equal to the full screen bounds make the form
        // cover the whole target monitor.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = targetScreen.Bounds;
        TopMost = true;
        ShowInTaskbar = false;
        // Key events reach the form before any child control, so OnKeyUp sees the Escape release
        // at form level.
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = Color.Black;
        // Fully user-painted and double-buffered, so a repaint on every tick does not flicker.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);

        // 50 ms gives about 20 repaints per second.
        _animTimer = new System.Windows.Forms.Timer { Interval = 50 };
        _animTimer.Tick += (_, _) =>
        {
            // 0.14 rad per tick makes one pulse cycle about 2π/0.14 ≈ 45 ticks, about 2.2 s. The
            // modulo keeps the phase from growing without bound.
            _pulsePhase = (_pulsePhase + 0.14f) % (MathF.PI * 2f);
            // Only the prompt is cleared here; _firstEscAt stays set. A later press compares
            // against it, falls outside the window, and starts a new pair.
            if (_showEscPrompt && DateTimeOffset.UtcNow - _firstEscAt > DoubleEscWindow)
            {
                _showEscPrompt = false;
            }

            // Repaints every tick because the pulse changes every tick.
            Invalidate();
        };
        _animTimer.Start();

        // A click anywhere takes focus back, so Escape reaches this form again after another
        // window has taken focus.
        MouseDown += (_, _) => FocusForKeyboard();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Keyboard dismissal needs focus, so focus is requested as soon as the form is visible.
        FocusForKeyboard();
    }

    /// <summary>
    /// Public so owners can take focus back later. Any exception from these calls is swallowed, so
    /// a failed focus attempt leaves the form as it is and does not reach the caller.
    /// </summary>
    public void FocusForKeyboard()
    {
        try
        {
            // Setting TopMost again re-asserts the z-order in case another topmost window has
            // covered this one.
            TopMost = true;
            BringToFront();
            Activate();
            Focus();
            SetForegroundWindow(Handle);
        }
        catch
        {
        }
    }

    /// <summary>
    /// ProcessCmdKey runs before normal key dispatch. Masking with Keys.KeyCode drops modifiers, so
    /// Shift+Esc also counts. Returning true marks the key as handled.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if ((keyData & Keys.KeyCode) == Keys.Escape)
        {
            HandleEscapeKeyDown();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Releasing Escape re-arms HandleEscapeKeyDown for the next real press.
        if (e.KeyCode == Keys.Escape)
        {
            _escIsHeldDown = false;
            e.Handled = true;
        }

        base.OnKeyUp(e);
    }

    /// <summary>
    /// Example: a press at t=0 records the time and shows the prompt. After release, a press at
    /// t=500 ms is within 800 ms, so state is reset and the callback fires. A second press at t=900
    /// ms would instead start a new pair.
    /// </summary>
    private void HandleEscapeKeyDown()
    {
        // Auto-repeat key-downs arrive while the key stays down; ignoring them means holding
        // Escape alone can never dismiss.
        if (_escIsHeldDown)
        {
            return;
        }

        _escIsHeldDown = true;
        var now = DateTimeOffset.UtcNow;
        if (_firstEscAt != DateTimeOffset.MinValue && now - _firstEscAt <= DoubleEscWindow)
        {
            // Reset before the callback runs, so if the form stays open the next press starts a
            // fresh pair.
            _firstEscAt = DateTimeOffset.MinValue;
            _showEscPrompt = false;
            _onDoubleEscDismiss(_alert.AlertId);
        }
        else
        {
            _firstEscAt = now;
            _showEscPrompt = true;
            // Repaint now so the prompt appears without waiting for the next tick.
            Invalidate();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Stopping and disposing the timer means no tick calls Invalidate on a form that is
        // closing.
        _animTimer.Stop();
        _animTimer.Dispose();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Paint order matters: backdrop first, then content, then watermark and footer drawn over it.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;

        var rect = ClientRectangle;
        // Skips client areas too small for the scaled layout, such as a zero-sized one.
        if (rect.Width < 100 || rect.Height < 100)
        {
            return;
        }

        // Scale is relative to 1920×1080, using the smaller axis ratio. Examples: 2560×1440 gives
        // 1.333; 1280×1024 gives min(0.667, 0.948) = 0.667; 800×600 gives 0.417, clamped up to
        // 0.55.
        var scale = Math.Clamp(MathF.Min(rect.Width / 1920f, rect.Height / 1080f), 0.55f, 1.8f);
        // Maps the phase to a 0..1 value that each painter multiplies into an alpha range.
        var pulse = 0.5f + 0.5f * MathF.Sin(_pulsePhase);

        // A null type defaults to tornado. Lowercasing makes the matches case-insensitive, and
        // unrecognised types also fall through to the tornado branches.
        var kind = (_alert.AlertType ?? "tornado").ToLowerInvariant();
        if (kind == "threat")
        {
            PaintThreatBackdrop(g, rect, scale, pulse);
        }
        else if (kind == "opiate_awareness")
        {
            PaintOpiateBackdrop(g, rect, scale, pulse);
        }
        else
        {
            PaintTornadoBackdrop(g, rect, scale, pulse);
        }

        PaintContent(g, rect, scale, pulse, kind);
        PaintBrandWatermark(g, rect, scale);
        PaintFooter(g, rect, scale);
    }

    private static void PaintBrandWatermark(Graphics g, Rectangle rect, float scale)
    {
        var logo = GlassTheme.ShieldImage;
        if (logo is null)
        {
            return;
        }

        // At scale 1 the pill is 178×44 at (36, 40) in the top-left corner.
        var pad = (int)(36f * scale);
        var padTop = (int)(40f * scale);
        var pillH = (int)(44f * scale);
        var pillW = (int)(178f * scale);
        var pill = new Rectangle(pad, padTop, pillW, pillH);
        // A radius of half the height gives fully round ends.
        using var pillPath = RoundedRect(pill, pillH / 2);
        using var pillFill = new SolidBrush(Color.FromArgb(115, 8, 22, 48));
        using var pillBorder = new Pen(Color.FromArgb(75, 186, 230, 253), 1.3f * scale);
        g.FillPath(pillFill, pillPath);
        g.DrawPath(pillBorder, pillPath);

        var icon = (int)(26f * scale);
        // The icon is centred vertically: at scale 1 its top is pill.Top + (44 − 26) / 2 =
        // pill.Top + 9.
        g.DrawImage(logo, new Rectangle(pill.Left + (int)(12f * scale), pill.Top + (pillH - icon) / 2, icon, icon));

        using var brandFont = new Font("Segoe UI Semibold", 15f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brandBrush = new SolidBrush(Color.FromArgb(235, 248, 250, 252));
        using var brandFmt = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
        // The text box starts just after the icon plus a 20*scale gap and is left-aligned and
        // vertically centred in the pill.
        g.DrawString(
            "SybeLio",
            brandFont,
            brandBrush,
            new RectangleF(pill.Left + icon + 20f * scale, pill.Top, pillW - icon, pillH),
            brandFmt);
    }

    /// <summary>
    /// Tornado style: dark vertical gradient, a pulsing amber glow ellipse near the top, and
    /// hazard-stripe bars along the top and bottom edges.
    /// </summary>
    private static void PaintTornadoBackdrop(Graphics g, Rectangle rect, float scale, float pulse)
    {
        using var bg = new LinearGradientBrush(rect, Color.FromArgb(42, 18, 6), Color.FromArgb(17, 12, 18), LinearGradientMode.Vertical);
        g.FillRectangle(bg, rect);

        var glowR = (int)(360f * scale);
        // The ellipse is 2·glowR wide and glowR tall, centred horizontally and at 24% of the
        // height. At 1920×1080, scale 1, it spans 720×360 from (600, 79).
        var center = new Rectangle(rect.Width / 2 - glowR, (int)(rect.Height * 0.24f) - glowR / 2, glowR * 2, glowR);
        using var glow = new GraphicsPath();
        glow.AddEllipse(center);
        // Centre alpha moves from 55 to 100 with the pulse. The surround colour has alpha 0, so
        // the glow fades out at the ellipse edge.
        using var glowBrush = new PathGradientBrush(glow)
        {
            CenterColor = Color.FromArgb((int)(55 + 45 * pulse), 245, 158, 11),
            SurroundColors = new[] { Color.FromArgb(0, 245, 158, 11) }
        };
        g.FillPath(glowBrush, glow);

        var stripH = (int)(26f * scale);
        // At scale 1 each bar is 26 px tall and spans the full width.
        DrawHazardStripeBar(g, new Rectangle(0, 0, rect.Width, stripH), Color.FromArgb(245, 158, 11), Color.FromArgb(28, 25, 23));
        DrawHazardStripeBar(g, new Rectangle(0, rect.Height - stripH, rect.Width, stripH), Color.FromArgb(245, 158, 11), Color.FromArgb(28, 25, 23));
    }

    /// <summary>
    /// Threat style: red gradient, a stronger glow with alpha 70..125, and solid red edge bars
    /// whose alpha pulses.
    /// </summary>
    private static void PaintThreatBackdrop(Graphics g, Rectangle rect, float scale, float pulse)
    {
        using var bg = new LinearGradientBrush(rect, Color.FromArgb(62, 10, 14), Color.FromArgb(14, 10, 16), LinearGradientMode.Vertical);
        g.FillRectangle(bg, rect);

        var glowR = (int)(380f * scale);
        var center = new Rectangle(rect.Width / 2 - glowR, (int)(rect.Height * 0.23f) - glowR / 2, glowR * 2, glowR);
        using var glow = new GraphicsPath();
        glow.AddEllipse(center);
        using var glowBrush = new PathGradientBrush(glow)
        {
            CenterColor = Color.FromArgb((int)(70 + 55 * pulse), 239, 68, 68),
            SurroundColors = new[] { Color.FromArgb(0, 239, 68, 68) }
        };
        g.FillPath(glowBrush, glow);

        var stripH = (int)(24f * scale);
        // Alpha runs 195..255, reaching exactly the 255 limit when pulse is 1.
        using var redBrush = new SolidBrush(Color.FromArgb((int)(195 + 60 * pulse), 220, 38, 38));
        g.FillRectangle(redBrush, 0, 0, rect.Width, stripH);
        g.FillRectangle(redBrush, 0, rect.Height - stripH, rect.Width, stripH);
    }

    /// <summary>
    /// Opiate-awareness style: diagonal gradient, a softer glow with alpha 50..75, and gradient
    /// edge bars that do not pulse.
    /// </summary>
    private static void PaintOpiateBackdrop(Graphics g, Rectangle rect, float scale, float pulse)
    {
        using var bg = new LinearGradientBrush(rect, Color.FromArgb(25, 16, 56), Color.FromArgb(10, 34, 46), LinearGradientMode.ForwardDiagonal);
        g.FillRectangle(bg, rect);

        var glowR = (int)(380f * scale);
        var center = new Rectangle(rect.Width / 2 - glowR, (int)(rect.Height * 0.24f) - glowR / 2, glowR * 2, glowR);
        using var glow = new GraphicsPath();
        glow.AddEllipse(center);
        using var glowBrush = new PathGradientBrush(glow)
        {
            CenterColor = Color.FromArgb((int)(50 + 25 * pulse), 167, 139, 250),
            SurroundColors = new[] { Color.FromArgb(0, 167, 139, 250) }
        };
        g.FillPath(glowBrush, glow);

        var stripH = (int)(16f * scale);
        // The brush is set up on the top bar's rectangle. A horizontal gradient varies only with
        // x, so the same brush also fits the bottom bar.
        using var bar = new LinearGradientBrush(new Rectangle(0, 0, rect.Width, stripH), Color.FromArgb(139, 92, 246), Color.FromArgb(20, 184, 166), LinearGradientMode.Horizontal);
        g.FillRectangle(bar, 0, 0, rect.Width, stripH);
        g.FillRectangle(bar, 0, rect.Height - stripH, rect.Width, stripH);
    }

    /// <summary>
    /// Fills the bar with the dark colour, then draws slanted parallelograms in the primary colour,
    /// each leaning right by the bar height.
    /// </summary>
    private static void DrawHazardStripeBar(Graphics g, Rectangle bar, Color primary, Color dark)
    {
        using var darkBrush = new SolidBrush(dark);
        g.FillRectangle(darkBrush, bar);

        using var stripeBrush = new SolidBrush(primary);
        // Stripe width is twice the bar height but at least 20. Stepping by twice that width
        // leaves dark gaps as wide as the stripes. Example: height 26 gives stripes 52 wide at x =
        // −52, 52, 156 and so on.
        var stripW = Math.Max(20, bar.Height * 2);
        // The clip keeps the slanted overhang inside the bar; Save/Restore puts back the caller's
        // clip afterwards.
        var state = g.Save();
        g.SetClip(bar);
        // Starting at −2·height draws the partly visible stripe at the left edge; the end bound
        // does the same on the right.
        for (var x = -bar.Height * 2; x < bar.Width + bar.Height * 2; x += stripW * 2)
        {
            var points = new[]
            {
                new Point(x, bar.Bottom),
                new Point(x + bar.Height, bar.Top),
                new Point(x + bar.Height + stripW, bar.Top),
                new Point(x + stripW, bar.Bottom)
            };
            g.FillPolygon(stripeBrush, points);
        }

        g.Restore(state);
    }

    /// <summary>
    /// Stacks the blocks down the centre line. Each block moves y by its drawn height plus a scaled
    /// gap, so a taller title or message pushes everything below it down.
    /// </summary>
    private void PaintContent(Graphics g, Rectangle rect, float scale, float pulse, string kind)
    {
        var cx = rect.Width / 2;
        // The emblem top sits at 9% of the height.
        var topY = rect.Height * 0.09f;

        var emblemSize = (int)(170f * scale);
        var emblemRect = new Rectangle(cx - emblemSize / 2, (int)topY, emblemSize, emblemSize);
        if (kind == "threat")
        {
            DrawThreatEmblem(g, emblemRect, scale, pulse);
        }
        else if (kind == "opiate_awareness")
        {
            DrawOpiateEmblem(g, emblemRect, scale);
        }
        else
        {
            DrawTornadoEmblem(g, emblemRect, scale, pulse);
        }

        var badge = kind == "threat"
            ? "ACTIVE SECURITY LOCKDOWN"
            : kind == "opiate_awareness"
                ? "SYBELIO CAMPUS AWARENESS"
                : "EMERGENCY WEATHER ALERT";
        var badgeColor = kind == "threat"
            ? Color.FromArgb(239, 68, 68)
            : kind == "opiate_awareness"
                ? Color.FromArgb(167, 139, 250)
                : Color.FromArgb(245, 158, 11);
        var titleColor = kind == "threat"
            ? Color.FromArgb(254, 202, 202)
            : kind == "opiate_awareness"
                ? Color.FromArgb(153, 246, 228)
                : Color.FromArgb(253, 230, 138);
        var y = emblemRect.Bottom + 24f * scale;

        using (var badgeFont = new Font("Segoe UI", 16f * scale, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            // The badge size comes from the measured text: 26*scale padding on each side and
            // 10*scale above and below.
            var badgeSize = g.MeasureString(badge, badgeFont);
            var badgePad = (int)(26f * scale);
            var badgeRect = new Rectangle(
                cx - (int)(badgeSize.Width / 2f) - badgePad,
                (int)y,
                (int)badgeSize.Width + badgePad * 2,
                (int)badgeSize.Height + (int)(10f * scale) * 2);
            // Half-height radius turns the badge into a pill.
            using (var badgePath = RoundedRect(badgeRect, badgeRect.Height / 2))
            using (var badgeFill = new SolidBrush(Color.FromArgb(55, badgeColor)))
            using (var badgeBorder = new Pen(badgeColor, 2f * scale))
            {
                g.FillPath(badgeFill, badgePath);
                g.DrawPath(badgeBorder, badgePath);
                using var badgeText = new SolidBrush(Color.White);
                using var badgeFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(badge, badgeFont, badgeText, badgeRect, badgeFmt);
                y = badgeRect.Bottom + 22f * scale;
            }
        }

        // Title and subtitle wrap within 82% of the screen width.
        var innerW = (int)(rect.Width * 0.82f);
        // Word trimming cuts text that overflows its box at a word boundary.
        using var centeredFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near, Trimming = StringTrimming.Word };

        using (var titleFont = new Font("Segoe UI", 74f * scale, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var titleColorBrush = new SolidBrush(Color.White))
        {
            // The title box is capped at 160*scale high; longer titles are trimmed to it.
            var titleRect = new RectangleF(cx - innerW / 2f, y, innerW, 160f * scale);
            var titleMeasure = g.MeasureString(_alert.Title.ToUpperInvariant(), titleFont, innerW, centeredFmt);
            g.DrawString(_alert.Title.ToUpperInvariant(), titleFont, titleColorBrush, titleRect, centeredFmt);
            // y advances by the measured height, capped at the same 160*scale. This keeps the next
            // block just below the text and never lower than the box.
            y += Math.Min(titleMeasure.Height, 160f * scale) + 12f * scale;
        }

        using (var subtitleFont = new Font("Segoe UI", 34f * scale, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var subtitleBrush = new SolidBrush(titleColor))
        {
            // Same pattern as the title, with a 90*scale cap for the subtitle.
            var subtitleRect = new RectangleF(cx - innerW / 2f, y, innerW, 90f * scale);
            var subMeasure = g.MeasureString(_alert.Subtitle, subtitleFont, innerW, centeredFmt);
            g.DrawString(_alert.Subtitle, subtitleFont, subtitleBrush, subtitleRect, centeredFmt);
            y += Math.Min(subMeasure.Height, 90f * scale) + 26f * scale;
        }

        // Card width is 78% of the screen, capped at 1340*scale. At 1920 wide and scale 1 that
        // gives min(1497.6, 1340) = 1340.
        var cardW = (int)Math.Min(rect.Width * 0.78f, 1340f * scale);
        var cardPad = (int)(34f * scale);
        using (var messageFont = new Font("Segoe UI", 27f * scale, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            var textSize = g.MeasureString(_alert.Message, messageFont, cardW - cardPad * 2, centeredFmt);
            // Card height is the wrapped text height plus padding, kept between 130*scale and 28%
            // of the screen height. Longer messages are trimmed inside the card.
            var cardH = (int)Math.Clamp(textSize.Height + cardPad * 2, 130f * scale, rect.Height * 0.28f);
            var cardRect = new Rectangle(cx - cardW / 2, (int)y, cardW, cardH);
            using (var cardPath = RoundedRect(cardRect, (int)(20f * scale)))
            using (var cardFill = new SolidBrush(Color.FromArgb(165, 15, 23, 42)))
            using (var cardBorder = new Pen(Color.FromArgb(140, badgeColor), 2.5f * scale))
            {
                g.FillPath(cardFill, cardPath);
                g.DrawPath(cardBorder, cardPath);

                var textRect = new RectangleF(cardRect.Left + cardPad, cardRect.Top + cardPad, cardRect.Width - cardPad * 2, cardRect.Height - cardPad * 2);
                using var messageBrush = new SolidBrush(Color.FromArgb(241, 245, 249));
                g.DrawString(_alert.Message, messageFont, messageBrush, textRect, centeredFmt);
                y = cardRect.Bottom + 26f * scale;
            }
        }

        // Each alert type shows exactly three action chips, tinted with its badge colour.
        var chips = kind == "threat"
            ? new[] { "LOCK & BARRICADE DOORS", "LIGHTS OFF · STAY SILENT", "OUT OF SIGHT OF WINDOWS" }
            : kind == "opiate_awareness"
                ? new[] { "EMERGENCY: CALL 911", "FREE HELP: CALL OR TEXT 988", "NEVER TAKE UNPRESCRIBED PILLS" }
                : new[] { "MOVE TO LOWEST FLOOR", "INTERIOR ROOM OR HALLWAY", "STAY AWAY FROM WINDOWS" };

        using var chipFont = new Font("Segoe UI", 18f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
        var chipGap = (int)(18f * scale);
        var chipH = (int)(48f * scale);
        var chipSizes = chips.Select(c => g.MeasureString(c, chipFont)).ToArray();
        var chipPad = (int)(22f * scale);
        // Total row width is every chip's text width plus 22*scale padding on each side, plus gaps
        // between chips. Centring on cx uses this sum.
        var totalWidth = chipSizes.Sum(s => (int)s.Width + chipPad * 2) + chipGap * (chips.Length - 1);
        var chipX = cx - totalWidth / 2;
        var chipY = (int)y;
        // The chips are drawn only if they end more than 95*scale above the bottom, leaving room
        // for the footer. If they would not fit, the whole row is left out.
        if (y + chipH < rect.Height - 95f * scale)
        {
            for (var i = 0; i < chips.Length; i++)
            {
                var chipW = (int)chipSizes[i].Width + chipPad * 2;
                var chipRect = new Rectangle(chipX, chipY, chipW, chipH);
                using var path = RoundedRect(chipRect, (int)(12f * scale));
                using var fill = new SolidBrush(Color.FromArgb(45, badgeColor));
                using var border = new Pen(Color.FromArgb(170, badgeColor), 1.8f * scale);
                g.FillPath(fill, path);
                g.DrawPath(border, path);
                using var textBrush = new SolidBrush(Color.White);
                using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(chips[i], chipFont, textBrush, chipRect, fmt);
                // Moves right by this chip's width plus the gap, so chips of different widths
                // still sit side by side.
                chipX += chipW + chipGap;
            }
        }
    }

    /// <summary>
    /// The footer bar is 62*scale tall, 32*scale above the bottom and inset 40*scale on each side.
    /// The host footer text is left-aligned and the Escape pill is right-aligned in the same bar.
    /// </summary>
    private void PaintFooter(Graphics g, Rectangle rect, float scale)
    {
        var barH = (int)(62f * scale);
        var barTop = rect.Height - barH - (int)(32f * scale);
        var footerRect = new Rectangle((int)(40f * scale), barTop, rect.Width - (int)(80f * scale), barH);

        using var font = new Font("Segoe UI", 16f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        using var fontBrush = new SolidBrush(Color.FromArgb(180, 203, 213, 225));
        using var left = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
        g.DrawString(_hostFooter, font, fontBrush, footerRect, left);

        // While a first press is pending, the pill switches to bold dark text on a bright amber
        // fill to ask for the second press.
        var escText = _showEscPrompt ? "PRESS ESC AGAIN QUICKLY TO CLOSE" : "Press ESC twice quickly to dismiss to tray";
        var escColor = _showEscPrompt
            ? Color.FromArgb(24, 24, 27)
            : Color.FromArgb(226, 232, 240);
        var escFill = _showEscPrompt
            ? Color.FromArgb(230, 245, 158, 11)
            : Color.FromArgb(110, 15, 23, 42);
        var escBorder = _showEscPrompt
            ? Color.FromArgb(254, 243, 199)
            : Color.FromArgb(110, 148, 163, 184);
        using var escFont = new Font("Segoe UI", 16f * scale, _showEscPrompt ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        var escSize = g.MeasureString(escText, escFont);
        var escPadX = (int)(20f * scale);
        var escH = (int)(40f * scale);
        // The pill's right edge lines up with the footer's right edge, and it is centred
        // vertically in the bar.
        var escRect = new Rectangle(footerRect.Right - (int)escSize.Width - escPadX * 2, footerRect.Top + (footerRect.Height - escH) / 2, (int)escSize.Width + escPadX * 2, escH);
        using var escPath = RoundedRect(escRect, escH / 2);
        using var escFillBrush = new SolidBrush(escFill);
        using var escBorderPen = new Pen(escBorder, 1.5f * scale);
        g.FillPath(escFillBrush, escPath);
        g.DrawPath(escBorderPen, escPath);
        using var escBrush = new SolidBrush(escColor);
        using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(escText, escFont, escBrush, escRect, center);
    }

    /// <summary>
    /// A rounded-corner warning triangle with five horizontal strokes inside that narrow and shift
    /// sideways as they go down.
    /// </summary>
    private static void DrawTornadoEmblem(Graphics g, Rectangle r, float scale, float pulse)
    {
        var triTop = new PointF(r.Left + r.Width * 0.5f, r.Top + r.Height * 0.06f);
        var triRight = new PointF(r.Right - r.Width * 0.05f, r.Bottom - r.Height * 0.08f);
        var triLeft = new PointF(r.Left + r.Width * 0.05f, r.Bottom - r.Height * 0.08f);
        var tri = new[] { triTop, triRight, triLeft };

        using var triFill = new SolidBrush(Color.FromArgb(45, 245, 158, 11));
        // Outline alpha pulses between 200 and 255.
        using var triBorder = new Pen(Color.FromArgb((int)(200 + 55 * pulse), 251, 191, 36), 8f * scale) { LineJoin = LineJoin.Round };
        g.FillPolygon(triFill, tri);
        g.DrawPolygon(triBorder, tri);

        using var pen = new Pen(Color.FromArgb(254, 243, 199), 8f * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        var cx = r.Left + r.Width * 0.5f;
        var rows = new[] { 0.40f, 0.30f, 0.21f, 0.13f, 0.06f };
        var offsets = new[] { -0.02f, 0.03f, -0.02f, 0.02f, 0f };
        for (var i = 0; i < rows.Length; i++)
        {
            // Rows sit at 42%, 52.5%, 63%, 73.5% and 84% of the emblem height. At a 170 px emblem
            // their widths are 68, 51, 35.7, 22.1 and 10.2 px.
            var y = r.Top + r.Height * (0.42f + i * 0.105f);
            var halfW = r.Width * rows[i] * 0.5f;
            var off = r.Width * offsets[i];
            g.DrawLine(pen, cx - halfW + off, y, cx + halfW + off, y);
        }
    }

    /// <summary>
    /// A shield outline made of straight upper edges and two Bézier curves meeting at a bottom
    /// point, with a pulsing outline and a white exclamation mark inside.
    /// </summary>
    private static void DrawThreatEmblem(Graphics g, Rectangle r, float scale, float pulse)
    {
        using var shield = new GraphicsPath();
        var cx = r.Left + r.Width * 0.5f;
        shield.AddLines(new[]
        {
            new PointF(cx, r.Top + r.Height * 0.05f),
            new PointF(r.Right - r.Width * 0.12f, r.Top + r.Height * 0.20f),
            new PointF(r.Right - r.Width * 0.12f, r.Top + r.Height * 0.52f)
        });
        shield.AddBezier(
            new PointF(r.Right - r.Width * 0.12f, r.Top + r.Height * 0.52f),
            new PointF(r.Right - r.Width * 0.14f, r.Top + r.Height * 0.78f),
            new PointF(cx + r.Width * 0.16f, r.Bottom - r.Height * 0.10f),
            new PointF(cx, r.Bottom - r.Height * 0.05f));
        shield.AddBezier(
            new PointF(cx, r.Bottom - r.Height * 0.05f),
            new PointF(cx - r.Width * 0.16f, r.Bottom - r.Height * 0.10f),
            new PointF(r.Left + r.Width * 0.14f, r.Top + r.Height * 0.78f),
            new PointF(r.Left + r.Width * 0.12f, r.Top + r.Height * 0.52f));
        shield.AddLine(new PointF(r.Left + r.Width * 0.12f, r.Top + r.Height * 0.52f),
            new PointF(r.Left + r.Width * 0.12f, r.Top + r.Height * 0.20f));
        shield.CloseFigure();

        using var fill = new SolidBrush(Color.FromArgb(65, 220, 38, 38));
        using var outline = new Pen(Color.FromArgb((int)(205 + 50 * pulse), 248, 113, 113), 8f * scale)
        {
            LineJoin = LineJoin.Round
        };
        g.FillPath(fill, shield);
        g.DrawPath(outline, shield);

        using var exclamation = new Pen(Color.White, 12f * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The exclamation bar runs from 28% to 58% of the emblem height; the dot is centred at
        // 70%.
        g.DrawLine(exclamation, cx, r.Top + r.Height * 0.28f, cx, r.Top + r.Height * 0.58f);
        var dotR = 8f * scale;
        using var dot = new SolidBrush(Color.White);
        g.FillEllipse(dot, cx - dotR, r.Top + r.Height * 0.70f - dotR, dotR * 2f, dotR * 2f);
    }

    /// <summary>
    /// Uses the same shield outline as the threat emblem, without the pulse, filled with a closed
    /// two-curve shape that is symmetric about cx.
    /// </summary>
    private static void DrawOpiateEmblem(Graphics g, Rectangle r, float scale)
    {
        var cx = r.Left + r.Width * 0.5f;
        using var shield = new GraphicsPath();
        shield.AddLines(new[]
        {
            new PointF(cx, r.Top + r.Height * 0.06f),
            new PointF(r.Right - r.Width * 0.12f, r.Top + r.Height * 0.2f),
            new PointF(r.Right - r.Width * 0.12f, r.Top + r.Height * 0.52f)
        });
        shield.AddBezier(
            new PointF(r.Right - r.Width * 0.12f, r.Top + r.Height * 0.52f),
            new PointF(r.Right - r.Width * 0.14f, r.Top + r.Height * 0.78f),
            new PointF(cx + r.Width * 0.16f, r.Bottom - r.Height * 0.10f),
            new PointF(cx, r.Bottom - r.Height * 0.05f));
        shield.AddBezier(
            new PointF(cx, r.Bottom - r.Height * 0.05f),
            new PointF(cx - r.Width * 0.16f, r.Bottom - r.Height * 0.10f),
            new PointF(r.Left + r.Width * 0.14f, r.Top + r.Height * 0.78f),
            new PointF(r.Left + r.Width * 0.12f, r.Top + r.Height * 0.52f));
        shield.AddLine(new PointF(r.Left + r.Width * 0.12f, r.Top + r.Height * 0.52f),
            new PointF(r.Left + r.Width * 0.12f, r.Top + r.Height * 0.2f));
        shield.CloseFigure();

        using var fill = new SolidBrush(Color.FromArgb(55, 139, 92, 246));
        using var outline = new Pen(Color.FromArgb(196, 181, 253), 7f * scale) { LineJoin = LineJoin.Round };
        g.FillPath(fill, shield);
        g.DrawPath(outline, shield);

        using var pillPath = new GraphicsPath();
        var pillTop = r.Top + r.Height * 0.42f;
        var pillBottom = r.Top + r.Height * 0.74f;
        var left = r.Width * 0.24f;

        // The two Béziers mirror each other about cx and share their end points at pillTop and
        // pillBottom, so the closed figure has no seam.
        pillPath.AddBezier(new PointF(cx, pillTop), new PointF(cx - left * 0.4f, pillTop - r.Height * 0.16f), new PointF(cx - left * 1.3f, pillTop + r.Height * 0.02f), new PointF(cx, pillBottom));
        pillPath.AddBezier(new PointF(cx, pillBottom), new PointF(cx + left * 1.3f, pillTop + r.Height * 0.02f), new PointF(cx + left * 0.4f, pillTop - r.Height * 0.16f), new PointF(cx, pillTop));
        pillPath.CloseFigure();

        // The gradient spans the whole emblem rectangle, so the shape between 42% and 74% shows
        // only the middle of the gradient.
        using var purpleBrush = new LinearGradientBrush(r, Color.FromArgb(216, 180, 254), Color.FromArgb(94, 234, 212), LinearGradientMode.Vertical);
        g.FillPath(purpleBrush, pillPath);
    }

    /// <summary>
    /// Builds a rounded rectangle from four 90° corner arcs traced clockwise from the top-left;
    /// CloseFigure joins them with straight edges. Callers own the returned path and dispose it.
    /// </summary>
    private static GraphicsPath RoundedRect(Rectangle bounds, int radius)
    {
        // Diameter is at least 2, so a radius of zero or less still gives a valid arc.
        var diameter = Math.Max(2, radius * 2);
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}

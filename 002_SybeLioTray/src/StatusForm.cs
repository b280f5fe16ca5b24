/*
 * Shows a borderless, hand-painted status window for a tray agent, built from the latest status
 * snapshot and the last emergency notice it was given. Callers push state in through
 * UpdateSnapshot and RecordNotice. Both store it in fields and repaint only while the window is
 * visible, and OnPaint reads those fields to draw a status card, a notices card and a footer. The
 * constructor takes callbacks for syncing, settings, messages and reopening the active alert, and
 * the buttons and clicks on the notices card invoke them. A user close only hides the window, so
 * one instance is reused.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SybeLio.Core.Models;

namespace SybeLio.Tray
{
    /// <summary>
    /// Holds no timer or polling of its own; everything it draws changes only when a caller pushes
    /// new state or a button handler finishes.
    /// </summary>
    internal sealed class StatusForm : Form
    {
        /// <summary>
        /// Awaited by the Check Status button; any exception it throws is swallowed there, so the
        /// button never reports why a sync failed.
        /// </summary>
        private readonly Func<Task> _onSyncNow;
        private readonly Action _onConfigure;
        /// <summary>
        /// The two optional callbacks are invoked with ?.Invoke, so leaving them null makes the
        /// Messages button and notice clicks silently do nothing.
        /// </summary>
        private readonly Action? _onOpenMessages;
        private readonly Action? _onReopenActiveAlert;
        private readonly GlassButton _messagesBtn;
        private readonly GlassButton _checkBtn;
        private readonly GlassButton _settingsBtn;
        private readonly GlassButton _closeBtn;

        /// <summary>
        /// Stays null until the first UpdateSnapshot, and ResolveTeacherFriendlyState treats null
        /// as the "Offline" starting-up state.
        /// </summary>
        private AgentStatusSnapshot? _snapshot;
        /// <summary>
        /// Survives after the alert that set it ends; OnPaint then shows it as a recent notice
        /// instead of an active alert, because its AlertId no longer matches the snapshot's.
        /// </summary>
        private ActiveEmergencyAlertDto? _lastNotice;
        /// <summary>
        /// Records when this window received or refreshed the notice, in UTC, not any time carried
        /// by the notice itself.
        /// </summary>
        private DateTimeOffset? _lastNoticeAt;
        /// <summary>
        /// Footer feedback text, shown only while UtcNow is before _feedbackUntil; MinValue makes
        /// it expired from the start.
        /// </summary>
        private string? _inlineFeedback;
        /// <summary>
        /// No timer clears the feedback, so it disappears only on the first repaint that happens
        /// after the deadline.
        /// </summary>
        private DateTimeOffset _feedbackUntil = DateTimeOffset.MinValue;

        public StatusForm(
            Func<Task> onSyncNow,
            Action onConfigure,
            Action? onOpenMessages = null,
            Action? onReopenActiveAlert = null)
        {
            _onSyncNow = onSyncNow;
            _onConfigure = onConfigure;
            _onOpenMessages = onOpenMessages;
            _onReopenActiveAlert = onReopenActiveAlert;

            Text = "SybeLio";
            // With no system border, dragging is handled by the MouseDown handler and the window
            // frame by ApplyModernWindowChrome.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(438, 532);
            MaximizeBox = false;
            MinimizeBox = false;

            DoubleBuffered = true;
            BackColor = GlassTheme.BgBottom;
            // UserPaint with AllPaintingInWmPaint means OnPaint must draw the whole surface,
            // background included; ResizeRedraw repaints on any size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);

            // Button locations are computed from Width and Height, so they depend on Size having
            // been set above: the close button lands at x 438 - 52 = 386 and the bottom row at y
            // 532 - 76 = 456.
            _closeBtn = new GlassButton("✕", glow: false)
            {
                Size = new Size(34, 34),
                CornerRadius = 17,
                Font = GlassTheme.FontRegular(9.5f),
                Location = new Point(Width - 52, 18)
            };
            // Hiding instead of closing keeps the form and its state alive for the next time the
            // tray shows it.
            _closeBtn.Click += (_, _) => Hide();
            Controls.Add(_closeBtn);

            _messagesBtn = new GlassButton("Messages", glow: true)
            {
                Size = new Size(148, 42),
                CornerRadius = 13,
                Location = new Point(24, Height - 76)
            };
            // The button is shown even when no messages callback was supplied; clicking it then
            // does nothing.
            _messagesBtn.Click += (_, _) => _onOpenMessages?.Invoke();
            Controls.Add(_messagesBtn);

            _checkBtn = new GlassButton("Check Status", glow: false)
            {
                Size = new Size(128, 42),
                CornerRadius = 13,
                Location = new Point(180, Height - 76)
            };
            // Success feedback is set only after the sync completes without throwing; a failure is
            // caught here and not rethrown on the UI thread. The finally block restores and
            // re-enables the button either way, so it cannot stay stuck on "Checking...".
            _checkBtn.Click += async (_, _) =>
            {
                // Disabling first stops a second click from starting another sync while this one
                // is still awaited.
                _checkBtn.Enabled = false;
                _checkBtn.Text = "Checking...";
                try
                {
                    await _onSyncNow();
                    _inlineFeedback = "Connected & up to date";
                    _feedbackUntil = DateTimeOffset.UtcNow.AddSeconds(4);
                }
                catch (Exception)
                {
                    // A failed check shows no feedback; the next refresh shows the service's state.
                }
                finally
                {
                    _checkBtn.Text = "Check Status";
                    _checkBtn.Enabled = true;
                    Invalidate();
                }
            };
            Controls.Add(_checkBtn);

            _settingsBtn = new GlassButton("Settings", glow: false)
            {
                Size = new Size(98, 42),
                CornerRadius = 13,
                Location = new Point(316, Height - 76)
            };
            _settingsBtn.Click += (_, _) => _onConfigure();
            Controls.Add(_settingsBtn);

            // This handler only sees clicks on the form surface itself; clicks on the child
            // buttons go to those buttons instead.
            MouseDown += (_, e) =>
            {
                if (e.Button != MouseButtons.Left)
                    return;

                // Click handling for the notices card
                if (e.Y >= 275 && e.Y <= 425)
                {
                    if (_snapshot?.ActiveAlert != null)
                    {
                        _onReopenActiveAlert?.Invoke();
                        return;
                    }
                    if (_snapshot?.ActiveMessageThreads?.Count > 0)
                    {
                        _onOpenMessages?.Invoke();
                        return;
                    }
                }

                // Any other left press on the surface starts a window drag, which stands in for
                // the missing title bar.
                GlassTheme.BeginDragWindow(this);
            };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs after base creation because the chrome is applied to the native window handle,
            // which exists only from this point.
            GlassTheme.ApplyModernWindowChrome(this);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only closes started by the user are turned into a hide; other close reasons, such as
            // application exit or system shutdown, reach the base handler and close normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Overwrites any earlier notice, so only the most recent one is ever displayed.
        /// </summary>
        public void RecordNotice(ActiveEmergencyAlertDto notice)
        {
            _lastNotice = notice;
            _lastNoticeAt = DateTimeOffset.UtcNow;
            if (Visible) Invalidate();
        }

        public void UpdateSnapshot(AgentStatusSnapshot snapshot)
        {
            _snapshot = snapshot;
            // Every snapshot that carries an alert replaces the last notice and resets its time,
            // so while an alert stays active the time shown follows the latest update.
            if (snapshot?.ActiveAlert != null)
            {
                _lastNotice = snapshot.ActiveAlert;
                _lastNoticeAt = DateTimeOffset.UtcNow;
            }

            // Unread counts are summed across all threads, so threads with 2 and 3 unread give
            // "Messages (5)"; a null snapshot or thread list counts as 0.
            var unread = snapshot?.ActiveMessageThreads?.Sum(t => t.UnreadCount) ?? 0;
            // The button text is updated even while the window is hidden, so it is already correct
            // when the window is shown.
            _messagesBtn.Text = unread > 0 ? $"Messages ({unread})" : "Messages";
            if (Visible) Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;

            // Background
            GlassTheme.PaintGlassBackdrop(g, ClientRectangle);

            // Squircle Logo Badge at top-left
            GlassTheme.DrawShieldSquircle(g, new Rectangle(24, 18, 42, 42));

            using (var titleBrush = new SolidBrush(GlassTheme.TextPrimary))
            using (var fontTitle = GlassTheme.FontBold(15.5f))
            using (var fontSubtitle = GlassTheme.FontRegular(8.5f))
            using (var subtitleBrush = new SolidBrush(GlassTheme.TextMuted))
            {
                g.DrawString("SybeLio", fontTitle, titleBrush, 76, 17);
                g.DrawString("Campus Safety Companion", fontSubtitle, subtitleBrush, 77, 42);
            }

            // Dynamic status header for teachers
            var (statusText, statusColor, badgeBg, badgeBorder, badgeText, headline, sub) = ResolveTeacherFriendlyState();

            // Glass Status Card
            var cardRect = new Rectangle(24, 78, Width - 48, 176);
            // The status card spans x 24 to 414 and y 78 to 254 at the default size; the offsets
            // below are measured from its corner.
            GlassTheme.FillGlassCard(g, cardRect, 18, highlight: true);

            using (var fontMiniLabel = GlassTheme.FontSemiBold(7.8f))
            using (var brushMiniLabel = new SolidBrush(GlassTheme.BrandBlueText))
            {
                g.DrawString("CLASSROOM & WORKSTATION", fontMiniLabel, brushMiniLabel, cardRect.Left + 20, cardRect.Top + 18);
            }

            // Draw high-end capsule pill badge
            DrawStatusPill(g, statusText, statusColor, badgeBg, badgeBorder, badgeText, cardRect.Right - 18, cardRect.Top + 14);

            // Prefers the room or zone name unless it is blank or "Unassigned" in any letter case,
            // then the snapshot's computer name, then this machine's own name.
            var primaryName = !string.IsNullOrWhiteSpace(_snapshot?.RoomOrZone) && !string.Equals(_snapshot.RoomOrZone, "Unassigned", StringComparison.OrdinalIgnoreCase)
                ? _snapshot.RoomOrZone
                : _snapshot?.ComputerName ?? Environment.MachineName;

            using (var fontName = GlassTheme.FontBold(20f))
            using (var brushName = new SolidBrush(GlassTheme.TextPrimary))
            using (var sfName = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                // NoWrap with ellipsis trimming keeps a long room name on one line inside the
                // 38-pixel-high box.
                g.DrawString(primaryName, fontName, brushName, new RectangleF(cardRect.Left + 20, cardRect.Top + 44, cardRect.Width - 40, 38), sfName);
            }

            // Friendly user status
            var userDisplay = FormatFriendlyUser(_snapshot?.LoggedInUser);
            using (var fontUser = GlassTheme.FontRegular(9.6f))
            using (var brushUser = new SolidBrush(GlassTheme.TextSecondary))
            using (var sfUser = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                g.DrawString(userDisplay, fontUser, brushUser, new RectangleF(cardRect.Left + 20, cardRect.Top + 86, cardRect.Width - 40, 22), sfUser);
            }

            // Glass separator line inside card
            using (var pen = new Pen(Color.FromArgb(212, 228, 246), 1))
            {
                g.DrawLine(pen, cardRect.Left + 20, cardRect.Top + 118, cardRect.Right - 20, cardRect.Top + 118);
            }

            // Teacher Status Details
            using (var fontHead = GlassTheme.FontSemiBold(9.5f))
            using (var fontSub = GlassTheme.FontRegular(8.5f))
            using (var brushDot = new SolidBrush(statusColor))
            using (var brushHead = new SolidBrush(GlassTheme.TextPrimary))
            using (var brushSub = new SolidBrush(GlassTheme.TextSecondary))
            {
                // The dot uses the same status colour as the pill, so the headline and the badge
                // always agree.
                g.FillEllipse(brushDot, cardRect.Left + 20, cardRect.Top + 132, 9, 9);
                g.DrawString(headline, fontHead, brushHead, cardRect.Left + 36, cardRect.Top + 127);

                // The second line is skipped when the state has no sub text.
                if (!string.IsNullOrWhiteSpace(sub))
                {
                    using var sfSub = new StringFormat { Trimming = StringTrimming.EllipsisCharacter };
                    g.DrawString(sub, fontSub, brushSub, new RectangleF(cardRect.Left + 36, cardRect.Top + 146, cardRect.Width - 54, 22), sfSub);
                }
            }

            // Glass Alerts Card
            var alertRect = new Rectangle(24, 270, Width - 48, 150);
            // The notices card occupies y 270 to 420, the same band the MouseDown handler uses for
            // its click test.
            GlassTheme.FillGlassCard(g, alertRect, 18, highlight: false);

            using (var fontAlertTitle = GlassTheme.FontSemiBold(7.8f))
            using (var brushAlertTitle = new SolidBrush(GlassTheme.TextMuted))
            {
                g.DrawString("CAMPUS NOTICES & ALERTS", fontAlertTitle, brushAlertTitle, alertRect.Left + 20, alertRect.Top + 16);
            }

            // At the default size the inner notice box is 358 by 92 pixels, starting at x 40 and y
            // 310.
            var noticeRect = new Rectangle(alertRect.Left + 16, alertRect.Top + 40, alertRect.Width - 32, 92);
            using (var notePath = GlassTheme.RoundedRect(noticeRect, 12))
            using (var noteFill = new SolidBrush(_snapshot?.ActiveAlert != null ? Color.FromArgb(254, 242, 242) : GlassTheme.SurfaceSoft))
            using (var notePen = new Pen(_snapshot?.ActiveAlert != null ? GlassTheme.StatusRedBorder : Color.FromArgb(218, 230, 244), 1))
            {
                g.FillPath(noteFill, notePath);
                g.DrawPath(notePen, notePath);
            }

            // Content priority is last notice, then message threads, then All Clear. _lastNotice
            // is never cleared in this class, so once any notice arrives, message threads stop
            // appearing here.
            if (_lastNotice != null)
            {
                // True only while the snapshot's active alert has the same AlertId as the stored
                // notice; once the alert leaves the snapshot, the same notice is labelled "RECENT
                // NOTICE".
                bool isAlert = _snapshot?.ActiveAlert?.AlertId == _lastNotice.AlertId;

                string subtag = isAlert ? "ACTIVE ALERT" : "RECENT NOTICE";
                Color tagColor = isAlert ? GlassTheme.StatusRedText : GlassTheme.BrandBlueText;

                // "t" is the short time pattern of the current culture, for example "2:05 PM" or
                // "14:05".
                string timeStr = _lastNoticeAt.HasValue ? _lastNoticeAt.Value.ToLocalTime().ToString("t") : "";

                using var fontTag = GlassTheme.FontSemiBold(7.6f);
                using var fontNoticeTitle = GlassTheme.FontSemiBold(10.2f);
                using var fontNoticeSub = GlassTheme.FontRegular(8.7f);

                using var brushTag = new SolidBrush(tagColor);
                using var brushNoticeTitle = new SolidBrush(GlassTheme.TextPrimary);
                using var brushNoticeSub = new SolidBrush(GlassTheme.TextSecondary);
                using var brushTime = new SolidBrush(GlassTheme.TextMuted);

                g.DrawString(subtag, fontTag, brushTag, noticeRect.Left + 14, noticeRect.Top + 10);
                using var sfTimeNotice = new StringFormat { Alignment = StringAlignment.Far };
                // The time shares the tag's rectangle but is right-aligned, so both sit on one
                // row.
                g.DrawString(timeStr, fontTag, brushTime, new RectangleF(noticeRect.Left + 14, noticeRect.Top + 10, noticeRect.Width - 28, 16), sfTimeNotice);

                using var sfTitleNotice = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                g.DrawString(_lastNotice.Title, fontNoticeTitle, brushNoticeTitle, new RectangleF(noticeRect.Left + 14, noticeRect.Top + 29, noticeRect.Width - 28, 22), sfTitleNotice);

                using var sfSubNotice = new StringFormat { Trimming = StringTrimming.EllipsisCharacter };
                g.DrawString(_lastNotice.Subtitle, fontNoticeSub, brushNoticeSub, new RectangleF(noticeRect.Left + 14, noticeRect.Top + 53, noticeRect.Width - 28, 30), sfSubNotice);
            }
            else if (_snapshot?.ActiveMessageThreads?.Count > 0)
            {
                // Only the first thread's subject and last message are shown, while the unread
                // total below covers every thread.
                var activeThread = _snapshot.ActiveMessageThreads[0];
                var latestMsg = activeThread.Messages.LastOrDefault();
                var unreadCount = _snapshot.ActiveMessageThreads.Sum(t => t.UnreadCount);

                // Pluralises the tag, so 1 gives "1 UNREAD MESSAGE" and 3 gives "3 UNREAD
                // MESSAGES"; with nothing unread, a neutral label is shown in a muted colour.
                string subtag = unreadCount > 0 ? $"{unreadCount} UNREAD MESSAGE{(unreadCount == 1 ? "" : "S")}" : "CLASSROOM MESSAGE";
                Color tagColor = unreadCount > 0 ? GlassTheme.BrandBlueText : GlassTheme.TextMuted;

                string timeStr = "";
                // CreatedAt is a string, so a value that does not parse simply leaves the time
                // blank.
                if (latestMsg != null && DateTimeOffset.TryParse(latestMsg.CreatedAt, out var dt))
                {
                    timeStr = dt.ToLocalTime().ToString("t");
                }

                using var fontTag = GlassTheme.FontSemiBold(7.6f);
                using var fontNoticeTitle = GlassTheme.FontSemiBold(10.0f);
                using var fontNoticeSub = GlassTheme.FontRegular(8.7f);

                using var brushTag = new SolidBrush(tagColor);
                using var brushNoticeTitle = new SolidBrush(GlassTheme.TextPrimary);
                using var brushNoticeSub = new SolidBrush(GlassTheme.TextSecondary);
                using var brushTime = new SolidBrush(GlassTheme.TextMuted);

                g.DrawString(subtag, fontTag, brushTag, noticeRect.Left + 14, noticeRect.Top + 10);
                using var sfTimeMsg = new StringFormat { Alignment = StringAlignment.Far };
                g.DrawString(timeStr, fontTag, brushTime, new RectangleF(noticeRect.Left + 14, noticeRect.Top + 10, noticeRect.Width - 28, 16), sfTimeMsg);

                using var sfTitleMsg = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                // A thread with a blank subject is titled by its sender instead.
                var msgTitle = string.IsNullOrWhiteSpace(activeThread.Subject) ? "From " + activeThread.AdminName : activeThread.Subject;
                g.DrawString(msgTitle, fontNoticeTitle, brushNoticeTitle, new RectangleF(noticeRect.Left + 14, noticeRect.Top + 29, noticeRect.Width - 28, 22), sfTitleMsg);

                using var sfSubMsg = new StringFormat { Trimming = StringTrimming.EllipsisCharacter };
                // A thread with no messages shows a prompt to open the conversation.
                g.DrawString(latestMsg?.Body ?? "Click to open conversation", fontNoticeSub, brushNoticeSub, new RectangleF(noticeRect.Left + 14, noticeRect.Top + 53, noticeRect.Width - 28, 30), sfSubMsg);
            }
            else
            {
                using var fontNoticeTitle = GlassTheme.FontSemiBold(10.2f);
                using var fontNoticeSub = GlassTheme.FontRegular(8.8f);

                using var brushDot = new SolidBrush(GlassTheme.StatusGreen);
                using var brushNoticeTitle = new SolidBrush(GlassTheme.TextPrimary);
                using var brushNoticeSub = new SolidBrush(GlassTheme.TextSecondary);

                g.FillEllipse(brushDot, noticeRect.Left + 16, noticeRect.Top + 23, 9, 9);
                g.DrawString("All Clear", fontNoticeTitle, brushNoticeTitle, noticeRect.Left + 32, noticeRect.Top + 17);
                g.DrawString("No active campus alerts. School notices and emergency messages appear here automatically.", fontNoticeSub, brushNoticeSub, new RectangleF(noticeRect.Left + 16, noticeRect.Top + 42, noticeRect.Width - 32, 38));
            }

            // Last Check footer
            string footerTime;
            // Feedback wins only while it is unexpired and non-empty; otherwise the last upload
            // time is shown, and failing that a generic line.
            if (DateTimeOffset.UtcNow < _feedbackUntil && !string.IsNullOrEmpty(_inlineFeedback))
            {
                footerTime = "✓ " + _inlineFeedback;
            }
            else if (_snapshot?.LastUploadAt is { } lastUpload)
            {
                footerTime = $"Quietly protecting in background · Checked {lastUpload.ToLocalTime():t}";
            }
            else
            {
                footerTime = "Running quietly in your system tray";
            }

            using (var fontFooter = GlassTheme.FontRegular(8.3f))
            using (var brushFooter = new SolidBrush(DateTimeOffset.UtcNow < _feedbackUntil ? GlassTheme.StatusGreenText : GlassTheme.TextMuted))
            {
                using var sfFooter = new StringFormat { Alignment = StringAlignment.Center };
                // Drawn at y 432, just above the button row that starts at 456.
                g.DrawString(footerTime, fontFooter, brushFooter, new RectangleF(24, Height - 100, Width - 48, 18), sfFooter);
            }

            using (var brushCredit = new SolidBrush(GlassTheme.TextMuted))
            using (var fontCredit = GlassTheme.FontMedium(7.8f))
            {
                using var sfCredit = new StringFormat { Alignment = StringAlignment.Center };
                g.DrawString("Powered by BelbeVex", fontCredit, brushCredit, new RectangleF(24, Height - 24, Width - 48, 16), sfCredit);
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins, so an active alert outranks setup
        /// and Bluetooth problems. For example, a configured, enrolled snapshot whose
        /// BluetoothStatus is "Active" reads as Protected, while a null or unknown status reads as
        /// Connecting.
        /// </summary>
        private (string Text, Color Color, Color Bg, Color Border, Color Fg, string Headline, string Sub) ResolveTeacherFriendlyState()
        {
            if (_snapshot == null)
                return ("Offline", GlassTheme.StatusRed, GlassTheme.StatusRedBg, GlassTheme.StatusRedBorder, GlassTheme.StatusRedText, "SybeLio is starting up", "Background protection will connect automatically.");

            if (_snapshot.ActiveAlert is not null)
                return ("Alert Active", GlassTheme.StatusRed, GlassTheme.StatusRedBg, GlassTheme.StatusRedBorder, GlassTheme.StatusRedText, _snapshot.ActiveAlert.Title, "Click the notice below to view full-screen.");

            if (!_snapshot.IsConfigured || !_snapshot.IsEnrolled)
                return ("Setup Needed", GlassTheme.StatusAmber, GlassTheme.StatusAmberBg, GlassTheme.StatusAmberBorder, GlassTheme.StatusAmberText, "Ready for school setup", "Open Settings to connect this workstation.");

            if (string.Equals(_snapshot.BluetoothStatus, "disabled", StringComparison.OrdinalIgnoreCase))
                return ("Bluetooth Off", GlassTheme.StatusAmber, GlassTheme.StatusAmberBg, GlassTheme.StatusAmberBorder, GlassTheme.StatusAmberText, "Bluetooth is currently turned off", "Turn on Bluetooth in Windows Settings to stay active.");

            // Any value other than "active" or "disabled", null included, is treated as still
            // connecting.
            if (!string.Equals(_snapshot.BluetoothStatus, "active", StringComparison.OrdinalIgnoreCase))
                return ("Connecting", GlassTheme.StatusAmber, GlassTheme.StatusAmberBg, GlassTheme.StatusAmberBorder, GlassTheme.StatusAmberText, "Connecting to campus safety...", "This normally takes just a few moments.");

            return ("Protected", GlassTheme.StatusGreen, GlassTheme.StatusGreenBg, GlassTheme.StatusGreenBorder, GlassTheme.StatusGreenText, "Active & Protected", "Campus alerts and safety monitoring are ready.");
        }

        /// <summary>
        /// Prefers the display name, then the username, and otherwise falls back to naming the
        /// workstation, including when both names are blank.
        /// </summary>
        private static string FormatFriendlyUser(LoggedInUserDto? user)
        {
            if (user is null)
                return "Workstation · " + Environment.MachineName;

            if (!string.IsNullOrWhiteSpace(user.DisplayName))
                return "Signed in as " + user.DisplayName;

            if (!string.IsNullOrWhiteSpace(user.Username))
                return "Signed in as " + user.Username;

            return "Workstation · " + Environment.MachineName;
        }

        /// <summary>
        /// The pill is anchored at its right edge and grows left. For example, text measuring 60
        /// pixels gives a width of 88, so the rect starts 88 pixels left of rightX.
        /// </summary>
        private static void DrawStatusPill(Graphics g, string text, Color dot, Color bg, Color border, Color fg, int rightX, int topY)
        {
            using var font = GlassTheme.FontSemiBold(8.2f);
            var measured = g.MeasureString(text, font);
            var w = (int)measured.Width + 28;
            var h = 24;
            var rect = new Rectangle(rightX - w, topY, w, h);

            // A radius of half the 24-pixel height gives fully rounded ends.
            using (var path = GlassTheme.RoundedRect(rect, h / 2))
            using (var backBrush = new SolidBrush(bg))
            using (var borderPen = new Pen(border, 1))
            {
                g.FillPath(backBrush, path);
                g.DrawPath(borderPen, path);
            }

            using (var dotBrush = new SolidBrush(dot))
            {
                g.FillEllipse(dotBrush, rect.Left + 9, rect.Top + 8, 7, 7);
            }

            using (var textBrush = new SolidBrush(fg))
            {
                // The text starts 20 pixels in, clear of the 7-pixel dot drawn at offset 9.
                g.DrawString(text, font, textBrush, rect.Left + 20, rect.Top + 4);
            }
        }
    }
}

/*
 * Tests the tray's classroom message windows on a real WinForms UI thread, fed by a fake service
 * pipe that serves a status snapshot with message threads and records every command the tray
 * sends. Normal admin messages open KioskMessageForm at the bottom right of the primary screen and
 * acknowledge the shown thread; fullscreen-priority messages open a FullscreenMessageForm on each
 * screen. Replies, acknowledgements and dismissals go back as pipe requests, and the pipe's Answer
 * hook lets a test fail or hold a command. Controls are found by name or text and touched only
 * through tray.Invoke.
 */
using SybeLio.Core.Ipc;
using SybeLio.Core.Models;

namespace SybeLio.Tray.Tests.Messages;

public sealed class ClassroomMessageTests
{
    private static AgentStatusSnapshot Snapshot(params HostActiveMessageThreadDto[] threads) => new()
    {
        IsConfigured = true,
        IsEnrolled = true,
        BluetoothStatus = "active",
        RoomOrZone = "Room 12",
        ActiveMessageThreads = threads.ToList(),
    };

    private static HostActiveMessageThreadDto MessageThread(string id, int unread, params HostMessageItemDto[] messages) => new()
    {
        ThreadId = id,
        Subject = "Subject " + id,
        AdminName = "Office",
        UnreadCount = unread,
        Messages = messages.ToList(),
    };

    private static HostMessageItemDto Admin(string id, string priority = "normal") => new()
    {
        Id = id,
        SenderType = "admin",
        SenderName = "Ms. Reed",
        Body = "Body of " + id,
        Priority = priority,
        CreatedAt = "2025-03-04T10:15:00Z",
    };

    /// <summary>
    /// Looks among the direct children of type T first and only then descends into each child's own
    /// controls, in order.
    /// </summary>
    private static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.Controls.OfType<T>().FirstOrDefault(match)
        ?? root.Controls.Cast<Control>().Select(c => Find(c, match)).First(c => c is not null);

    /// <summary>
    /// Fails only send_message_reply, with the error text the tests expect the forms to show; every
    /// other command gets null.
    /// </summary>
    private static PipeResponse? FailReplies(PipeRequest request) =>
        request.Command == "send_message_reply" ? new PipeResponse { Ok = false, Message = "Server offline" } : null;

    [Fact]
    public void An_admin_message_pops_the_inbox_at_bottom_right_reading_acks_and_a_reply_reaches_the_service()
    {
        using var pipe = new FakeServicePipe(Snapshot(MessageThread("t1", 1, Admin("m1"))));
        using var tray = new TrayUiThread();

        // The inbox is the first visible KioskMessageForm; showing it with an unread thread sends
        // ack_message_thread for that thread.
        var inbox = tray.WaitFor(() => Application.OpenForms.OfType<KioskMessageForm>().FirstOrDefault(f => f.Visible), "the inbox");
        Assert.Equal("t1", pipe.WaitForRequest("ack_message_thread").ThreadId);
        var (bounds, area) = tray.Invoke(() => (inbox.Bounds, Screen.PrimaryScreen.WorkingArea));
        // Inside the working area and less than 40 pixels from its right and bottom edges counts
        // as bottom right; the bounds go into the failure message to show where the form landed.
        Assert.True(area.Contains(bounds) && area.Right - bounds.Right < 40 && area.Bottom - bounds.Bottom < 40, bounds + " in " + area);

        var replyBox = tray.Invoke(() => Find<TextBox>(inbox, b => b.Name == "replyBox"));
        tray.Invoke(() =>
        {
            replyBox.Text = "On our way";
            Find<GlassButton>(inbox, b => b.Text == "Send").PerformClick();
        });

        var reply = pipe.WaitForRequest("send_message_reply");
        Assert.Equal(("t1", "On our way"), (reply.ThreadId, reply.MessageBody));
        // A successful reply clears the reply box.
        tray.WaitUntil(() => replyBox.Text == "", "the reply box to clear");
    }

    [Fact]
    public void Inbox_reply_refuses_empty_text_disables_Send_while_running_and_shows_a_failure_keeping_the_text()
    {
        // The failure answer waits for the test to look at Send while the reply is in flight.
        using var replyHeld = new ManualResetEventSlim();
        using var pipe = new FakeServicePipe(Snapshot(MessageThread("t1", 1, Admin("m1"))))
        {
            Answer = r =>
            {
                // The wait is capped at 5000 ms, so the pipe is not held forever if the test stops
                // before calling Set.
                if (r.Command == "send_message_reply")
                    replyHeld.Wait(5000);
                return FailReplies(r);
            },
        };
        using var tray = new TrayUiThread();
        var inbox = tray.WaitFor(() => Application.OpenForms.OfType<KioskMessageForm>().FirstOrDefault(f => f.Visible), "the inbox");
        var replyBox = tray.Invoke(() => Find<TextBox>(inbox, b => b.Name == "replyBox"));
        var send = tray.Invoke(() => Find<GlassButton>(inbox, b => b.Text == "Send"));
        var status = tray.Invoke(() => Find<Label>(inbox, l => l.Name == "statusLabel"));

        tray.Invoke(() =>
        {
            replyBox.Text = "   ";
            send.PerformClick();
        });
        // Whitespace-only text counts as empty and sends nothing, as the final check of exactly
        // one reply shows.
        Assert.Equal("Type a reply before sending.", tray.Invoke(() => status.Text));

        // Enabled is read in the same UI callback as the click, so it shows the state while the
        // reply is still pending.
        var enabledWhileSending = tray.Invoke(() =>
        {
            replyBox.Text = "Hello";
            send.PerformClick();
            return send.Enabled;
        });
        Assert.False(enabledWhileSending);
        replyHeld.Set();
        tray.WaitUntil(() => status.Text == "Server offline" && send.Enabled, "the error");
        // After a failure the typed text stays in the box for another try.
        Assert.Equal("Hello", tray.Invoke(() => replyBox.Text));
        Assert.Equal(new[] { "Hello" }, pipe.Requests("send_message_reply").Select(r => r.MessageBody));
    }

    [Fact]
    public void UpdateThreads_keeps_the_selection_unless_another_is_preferred_and_acks_a_shown_unread_thread_once()
    {
        using var pipe = new FakeServicePipe(Snapshot());
        using var tray = new TrayUiThread();
        var acks = new List<string>();
        var a = MessageThread("a", 0, Admin("a1"));
        var b = MessageThread("b", 2, Admin("b1"), Admin("b2"));

        var selected = tray.Invoke(() =>
        {
            // The form is built directly, with a reply delegate that always succeeds and an ack
            // callback that records thread ids, so UpdateThreads can be driven without the pipe.
            var form = new KioskMessageForm((_, _) => Task.FromResult((true, "")), acks.Add);
            var list = Find<ListBox>(form, _ => true);
            string? Selected() => (list.SelectedItem as HostActiveMessageThreadDto)?.ThreadId;
            var seen = new List<string?>();

            // The third argument is the preferred thread id; b has unread messages, but the form
            // is still hidden, so nothing is acknowledged yet.
            form.UpdateThreads([a, b], "Room 12", "b");
            seen.Add(Selected() + ":" + acks.Count);     // hidden: selected but not acknowledged
            form.ShowBottomRight(activate: false);
            seen.Add(Selected() + ":" + acks.Count);     // shown: acknowledged
            form.UpdateThreads([a, b], "Room 12", null);
            seen.Add(Selected() + ":" + acks.Count);     // kept, not acknowledged again
            form.UpdateThreads([a, b], "Room 12", "a");
            seen.Add(Selected() + ":" + acks.Count);     // preferred wins; nothing unread
            form.UpdateThreads([b], "Room 12", "gone");
            seen.Add(Selected() + ":" + acks.Count);     // current gone, unknown preferred: first
            return seen;
        });

        // Trace: b is preferred (b:0), acknowledged once when shown (b:1), kept with no preference
        // (b:1), replaced by the preferred a, which has nothing unread (a:1), then a is gone and
        // "gone" is unknown, so the first remaining thread b is chosen and not acknowledged again
        // (b:1).
        Assert.Equal(new[] { "b:0", "b:1", "b:1", "a:1", "b:1" }, selected);
        Assert.Equal(new[] { "b" }, acks);
    }

    [Fact]
    public void A_fullscreen_message_covers_every_screen_and_Dismiss_reports_and_closes_it()
    {
        using var pipe = new FakeServicePipe(Snapshot(MessageThread("t9", 1, Admin("m9", "fullscreen"))));
        using var tray = new TrayUiThread();

        // Waits for at least one overlay; the list is then compared in order with the bounds of
        // Screen.AllScreens.
        var forms = tray.WaitFor(() => Application.OpenForms.OfType<FullscreenMessageForm>().ToList() is { Count: > 0 } f ? f : null, "the overlay");
        var screens = tray.Invoke(() => Screen.AllScreens.Select(s => s.Bounds).ToList());
        Assert.Equal(screens, tray.Invoke(() => forms.Select(f => f.Bounds).ToList()));
        Assert.All(forms, f => Assert.True(tray.Invoke(() => f.TopMost && !f.ShowInTaskbar && f.Visible)));

        // Exactly one overlay carries a Dismiss button; Single fails if none or several do.
        tray.Invoke(() => forms.Select(f => f.Controls.OfType<GlassButton>().FirstOrDefault(b => b.Text == "Dismiss")).Single(b => b is not null)!.PerformClick());

        var dismiss = pipe.WaitForRequest("dismiss_message");
        Assert.Equal(("t9", "m9"), (dismiss.ThreadId, dismiss.MessageId));
        // Every overlay closes, not only the one whose button was clicked.
        tray.WaitUntil(() => forms.All(f => f.IsDisposed), "the overlay to close");
    }

    [Fact]
    public void Reply_and_Close_refuses_empty_text_shows_a_failure_and_on_success_replies_dismisses_and_closes()
    {
        using var pipe = new FakeServicePipe(Snapshot(MessageThread("t9", 1, Admin("m9", "fullscreen")))) { Answer = FailReplies };
        using var tray = new TrayUiThread();
        // Controls.Count > 0 picks an overlay that carries controls, where the reply box and error
        // label are looked up.
        var overlay = tray.WaitFor(() => Application.OpenForms.OfType<FullscreenMessageForm>().FirstOrDefault(f => f.Controls.Count > 0), "the overlay");
        var replyBox = tray.Invoke(() => Find<TextBox>(overlay, b => b.Name == "replyBox"));
        var error = tray.Invoke(() => Find<Label>(overlay, l => l.Name == "errorLabel"));
        void ReplyWith(string text) => tray.Invoke(() =>
        {
            replyBox.Text = text;
            Find<GlassButton>(overlay, b => b.Text == "Reply & Close").PerformClick();
        });

        ReplyWith("");
        Assert.StartsWith("Type a reply", tray.Invoke(() => error.Text));

        // A failed reply shows the pipe's message and leaves the overlay open.
        ReplyWith("Understood");
        tray.WaitUntil(() => error.Text == "Server offline", "the error");
        Assert.False(tray.Invoke(() => overlay.IsDisposed));

        // With Answer cleared the reply succeeds, after which the overlay sends dismiss_message
        // and closes.
        pipe.Answer = null;
        ReplyWith("Understood");
        tray.WaitUntil(() => overlay.IsDisposed, "the overlay to close");
        var dismiss = pipe.WaitForRequest("dismiss_message");
        Assert.Equal(("t9", "m9"), (dismiss.ThreadId, dismiss.MessageId));
        // Both non-empty attempts reach the pipe; the empty one never does.
        Assert.Equal(new[] { "Understood", "Understood" }, pipe.Requests("send_message_reply").Select(r => r.MessageBody));
    }
}

using SybeLio.Core.Ipc;
using SybeLio.Core.Models;

namespace SybeLio.Tray.Tests.Tray;

/// <summary>The full-screen emergency alert, from a snapshot to its dismissal, reopening and clearing.</summary>
public sealed class EmergencyAlertTests
{
    /// <summary>
    /// One press of Escape as the message loop delivers it: the key-down is pre-processed, which
    /// is where the form's command keys are handled, and the key-up goes to the window procedure
    /// of a form still open.
    /// </summary>
    private static void PressEscape(Form form)
    {
        var down = Message.Create(form.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero);
        var up = Message.Create(form.Handle, 0x101, (IntPtr)Keys.Escape, IntPtr.Zero);
        form.PreProcessMessage(ref down);
        if (!form.IsDisposed)
            form.WindowTarget.OnMessage(ref up);
    }

    [Fact]
    public void An_alert_covers_every_screen_Esc_twice_dismisses_it_the_status_window_reopens_it_and_the_admin_clears_it()
    {
        var alert = new ActiveEmergencyAlertDto { AlertId = "a1", AlertType = "threat", Title = "Lockdown", Subtitle = "Stay inside", IssuedAt = "2025-03-04T10:15:00Z" };
        var withAlert = new AgentStatusSnapshot { IsConfigured = true, IsEnrolled = true, BluetoothStatus = "active", ActiveAlert = alert };
        using var pipe = new FakeServicePipe(withAlert);
        using var tray = new TrayUiThread();
        int Reported(string status) => pipe.Requests("alert_status").Count(r => r.AlertId == "a1" && r.AlertStatus == status);
        List<EmergencyAlertForm>? OpenAlerts() => Application.OpenForms.OfType<EmergencyAlertForm>().ToList() is { Count: > 0 } f ? f : null;

        var forms = tray.WaitFor(OpenAlerts, "the alert");
        Assert.Equal(tray.Invoke(() => Screen.AllScreens.Select(s => s.Bounds).ToList()), tray.Invoke(() => forms.Select(f => f.Bounds).ToList()));
        Assert.All(forms, f => Assert.True(tray.Invoke(() => f.TopMost && f.Visible && f.AlertId == "a1")));
        tray.WaitUntil(() => Reported("displaying") == 1, "displaying");

        tray.Invoke(() => PressEscape(forms[0]));
        Assert.False(tray.Invoke(() => forms[0].IsDisposed), "One press closed the alert.");
        tray.Invoke(() => PressEscape(forms[0]));
        tray.WaitUntil(() => forms.All(f => f.IsDisposed) && Reported("dismissed_by_user") == 1, "the dismissal");

        // The service still reports the alert; it stays dismissed on the next ticks.
        var ticks = pipe.Requests("ingest_packets").Length;
        tray.WaitUntil(() => pipe.Requests("ingest_packets").Length >= ticks + 2, "two more ticks");
        Assert.Null(tray.Invoke(OpenAlerts));

        tray.ClickMenu("Open SybeLio");
        var status = tray.WaitFor(() => Application.OpenForms.OfType<StatusForm>().FirstOrDefault(f => f.Visible), "the status window");
        tray.Invoke(() =>
        {
            // A left click on the notices card.
            var click = Message.Create(status.Handle, 0x201, (IntPtr)1, (IntPtr)((340 << 16) | 200));
            status.WindowTarget.OnMessage(ref click);
        });
        forms = tray.WaitFor(OpenAlerts, "the reopened alert");
        tray.WaitUntil(() => Reported("displaying") == 2, "displaying again");

        // Ticks that get no status from the service leave the alert on screen.
        pipe.Answer = r => r.Command == "ingest_packets" ? new PipeResponse { Ok = false } : null;
        ticks = pipe.Requests("ingest_packets").Length;
        tray.WaitUntil(() => pipe.Requests("ingest_packets").Length >= ticks + 2, "two ticks without a status");
        pipe.Answer = null;
        tray.WaitUntil(() => pipe.Requests("ingest_packets").Length >= ticks + 3, "a tick with a status");
        Assert.False(forms.Any(f => f.IsDisposed), "A tick without a status closed the alert.");
        Assert.Equal(0, Reported("closed_by_admin"));

        pipe.Snapshot = withAlert with { ActiveAlert = null };
        tray.WaitUntil(() => forms.All(f => f.IsDisposed) && Reported("closed_by_admin") == 1, "the admin's close");
        Assert.Equal(2, Reported("displaying"));
    }
}

using System.Collections.Concurrent;
using SybeLio.Core.Configuration;

namespace SybeLio.Tray.Tests.Forms;

/// <summary>
/// The Settings dialog, the status window and the notice dialog, shown and painted on an STA
/// thread of their own, and driven through their glass buttons as a user clicks them.
/// </summary>
public sealed class GlassFormsTests
{
    private static readonly Lazy<bool> Initialized = new(() =>
    {
        ApplicationConfiguration.Initialize();
        return true;
    });

    /// <summary>
    /// Runs body on a new STA thread and returns the exceptions the message loop reported there;
    /// an exception thrown by body itself, or a body still running after 30 s, fails the test.
    /// </summary>
    private static List<Exception> OnUiThread(Action body)
    {
        var loopErrors = new ConcurrentQueue<Exception>();
        Exception? thrown = null;
        var thread = new Thread(() =>
        {
            _ = Initialized.Value;
            ThreadExceptionEventHandler record = (_, e) => loopErrors.Enqueue(e.Exception);
            Application.ThreadException += record;
            try
            {
                body();
            }
            catch (Exception ex)
            {
                thrown = ex;
            }
            finally
            {
                Application.ThreadException -= record;
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(30)), "The UI thread did not finish.");
        if (thrown is not null)
            throw new InvalidOperationException("The UI thread failed.", thrown);
        return loopErrors.ToList();
    }

    private static void PumpUntil(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static GlassButton Button(Control form, string text) =>
        form.Controls.OfType<GlassButton>().Single(b => b.Text == text);

    /// <summary>
    /// Shows dialog modally, lets act run once it is on screen and painted, and closes it with Abort
    /// if it is still open 5 s later, so a button that fails to close it fails the test instead of
    /// hanging it.
    /// </summary>
    private static DialogResult ShowAndAct(Form dialog, Action act)
    {
        dialog.Shown += (_, _) =>
        {
            dialog.Refresh();
            act();
        };
        var guard = new System.Windows.Forms.Timer { Interval = 5000 };
        guard.Tick += (_, _) =>
        {
            guard.Stop();
            dialog.DialogResult = DialogResult.Abort;
        };
        guard.Start();
        var result = dialog.ShowDialog();
        guard.Dispose();
        return result;
    }

    [Fact]
    public void Settings_dialog_saves_with_OK_and_hands_back_trimmed_values_and_defaults()
    {
        var result = DialogResult.None;
        string[] values = [];
        var includeNames = false;
        var errors = OnUiThread(() =>
        {
            var current = new AgentConfig { ServerUrl = "", SchoolId = " ", RoomOrZone = "Lab 3", IncludePlaintextDeviceNames = true };
            using var dialog = new SetupDialog(current);
            result = ShowAndAct(dialog, () =>
            {
                var boxes = dialog.Controls.OfType<TextBox>().ToArray();
                boxes[0].Text = "  https://school.test:8443 ";
                boxes[2].Text = "\tRoom 12  ";
                boxes[3].Text = "  KEY-42  ";
                Button(dialog, "Save & Connect").PerformClick();
            });
            values = [dialog.ServerUrl, dialog.SchoolId, dialog.RoomOrZone, dialog.EnrollmentKey];
            includeNames = dialog.IncludePlaintextNames;
        });

        Assert.Empty(errors);
        Assert.Equal(DialogResult.OK, result);
        Assert.Equal(["https://school.test:8443", "school-default", "Room 12", "KEY-42"], values);
        Assert.True(includeNames);
    }

    [Theory]
    [InlineData("Cancel")]
    [InlineData("✕")]
    public void Settings_dialog_cancel_and_close_return_Cancel(string button)
    {
        var result = DialogResult.None;
        var errors = OnUiThread(() =>
        {
            using var dialog = new SetupDialog(new AgentConfig());
            result = ShowAndAct(dialog, () => Button(dialog, button).PerformClick());
        });

        Assert.Empty(errors);
        Assert.Equal(DialogResult.Cancel, result);
    }

    /// <summary>
    /// The button is disabled and reads "Checking..." while the sync runs, and comes back enabled
    /// as "Check Status" when it ends.
    /// </summary>
    [Fact]
    public void Check_Status_runs_the_sync_and_comes_back_enabled()
    {
        var calls = 0;
        bool? disabledWhileRunning = null;
        string? textWhileRunning = null, textAfter = null;
        var enabledAfter = false;
        var errors = OnUiThread(() =>
        {
            var sync = new TaskCompletionSource<bool>();
            using var form = new StatusForm(() =>
            {
                calls++;
                return sync.Task;
            }, () => { });
            form.Show();
            form.Refresh();
            var check = Button(form, "Check Status");

            check.PerformClick();
            disabledWhileRunning = !check.Enabled;
            textWhileRunning = check.Text;
            form.Refresh();

            sync.SetResult(true);
            PumpUntil(() => check.Enabled);
            enabledAfter = check.Enabled;
            textAfter = check.Text;
            form.Refresh();
            Application.DoEvents();
        });

        Assert.Equal(1, calls);
        Assert.True(disabledWhileRunning);
        Assert.Equal("Checking...", textWhileRunning);
        Assert.True(enabledAfter);
        Assert.Equal("Check Status", textAfter);
        Assert.Empty(errors);
    }

    [Fact]
    public void Notice_dialog_closes_on_Done()
    {
        var found = false;
        var errors = OnUiThread(() =>
        {
            var click = new System.Windows.Forms.Timer { Interval = 100 };
            var guard = new System.Windows.Forms.Timer { Interval = 5000 };
            click.Tick += (_, _) =>
            {
                if (Application.OpenForms.OfType<GlassMessageDialog>().FirstOrDefault() is not { } dialog)
                    return;
                click.Stop();
                found = true;
                dialog.Refresh();
                Button(dialog, "Done").PerformClick();
            };
            // Closes a dialog that Done failed to close, so the test fails instead of hanging.
            guard.Tick += (_, _) =>
            {
                guard.Stop();
                foreach (var open in Application.OpenForms.OfType<GlassMessageDialog>().ToArray())
                    open.DialogResult = DialogResult.Abort;
            };
            click.Start();
            guard.Start();

            var started = DateTime.UtcNow;
            GlassMessageDialog.ShowNotice("Settings Saved", "Your settings have been updated.", GlassTheme.StatusGreen);
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(4), "Done did not close the dialog.");
            click.Dispose();
            guard.Dispose();
        });

        Assert.True(found);
        Assert.Empty(errors);
    }
}

/*
 * Runs the tray's Settings menu item against the real machine config file and checks the outcome
 * on disk and over the fake service pipe. The constructor snapshots the file's bytes, or notes
 * which directories it lacks, so that Dispose can put the machine back exactly as it was.
 * CloseNotice finds the notice dialog, clicks its Done button on the tray's UI thread and reads
 * back the notice's title. Each test checks what Settings writes only after the notice is closed
 * and the menu action has returned.
 */
using System.Reflection;
using SybeLio.Core.Configuration;
using SybeLio.Service.Security;

namespace SybeLio.Tray.Tests.Tray;

/// <summary>
/// Settings from the tray menu, against the machine's config file (ConfigStore.DefaultConfigPath),
/// which each test backs up and restores.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    private readonly string _path = ConfigStore.DefaultConfigPath;
    private readonly byte[]? _saved;
    private readonly string? _createdDirectory;
    /// <summary>
    /// Uses the same path and protector as the tray, so the test can seed the config, load it and
    /// decrypt it.
    /// </summary>
    private readonly ConfigStore _store = new(ConfigStore.DefaultConfigPath, new DpapiSecretProtector());

    public SettingsTests()
    {
        _saved = File.Exists(_path) ? File.ReadAllBytes(_path) : null;
        // Walks up from the config's folder and stops at the first folder that exists, keeping the
        // topmost missing one. For a\b\c where only a exists, this records a\b, so Dispose removes
        // every folder the tests caused to be created.
        for (var dir = Path.GetDirectoryName(_path); dir is not null && !Directory.Exists(dir); dir = Path.GetDirectoryName(dir))
            _createdDirectory = dir;
    }

    public void Dispose()
    {
        // Restoring the saved bytes takes priority, then removing created folders, and only then
        // deleting a file written into folders that already existed.
        if (_saved is not null)
            File.WriteAllBytes(_path, _saved);
        else if (_createdDirectory is not null)
            Directory.Delete(_createdDirectory, recursive: true);
        else
            File.Delete(_path);
    }

    /// <summary>
    /// The title is kept only in a private field, so reflection reads it.
    /// </summary>
    private static string NoticeTitle(GlassMessageDialog notice) =>
        (string)typeof(GlassMessageDialog).GetField("_title", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(notice);

    /// <summary>Waits for the notice dialog, closes it with Done and returns its title.</summary>
    private static string CloseNotice(TrayUiThread tray)
    {
        var notice = tray.WaitFor(() => Application.OpenForms.OfType<GlassMessageDialog>().FirstOrDefault(), "the notice");
        // The click and the read both run on the UI thread that owns the dialog.
        return tray.Invoke(() =>
        {
            notice.Controls.OfType<GlassButton>().Single(b => b.Text == "Done").PerformClick();
            return NoticeTitle(notice);
        });
    }

    [Fact]
    public void Settings_saves_the_config_with_the_key_protected_and_the_host_id_cleared_and_asks_the_service_to_reload()
    {
        // Seeds a host id and an API token so the test can prove that Settings clears them.
        _store.Save(new AgentConfig
        {
            ServerUrl = "https://old.school.test",
            SchoolId = "north",
            RoomOrZone = "Room 1",
            HostId = "host-1",
            ProtectedHostApiToken = "token",
            ProtectedFingerprintKey = "fingerprint",
        });
        using var pipe = new FakeServicePipe();
        using var tray = new TrayUiThread();

        using var settings = tray.ClickMenu("Settings...");
        var dialog = tray.WaitFor(() => Application.OpenForms.OfType<SetupDialog>().FirstOrDefault(), "the settings dialog");
        var shown = tray.Invoke(() =>
        {
            // Box order follows the shown values: URL, school, room, then an enrollment key that
            // is never prefilled.
            var boxes = dialog.Controls.OfType<TextBox>().ToArray();
            var values = boxes.Select(b => b.Text).ToArray();
            boxes[0].Text = "https://new.school.test";
            // A room that is only whitespace must be saved as "Unassigned".
            boxes[2].Text = " ";
            boxes[3].Text = "KEY-9";
            dialog.Controls.OfType<GlassButton>().Single(b => b.Text == "Save & Connect").PerformClick();
            return values;
        });

        Assert.Equal(["https://old.school.test", "north", "Room 1", ""], shown);
        Assert.Equal("Settings Saved", CloseNotice(tray));
        Assert.True(settings.Wait(10000), "Settings did not return.");
        pipe.WaitForRequest("reload_config");
        // The key may only reach the file in its protected form.
        Assert.DoesNotContain("KEY-9", File.ReadAllText(_path));
        var saved = _store.Load();
        Assert.Equal(("https://new.school.test", "north", "Unassigned"), (saved.ServerUrl, saved.SchoolId, saved.RoomOrZone));
        // Re-enrolling drops the host identity but keeps the fingerprint key.
        Assert.Equal((null, null, "fingerprint"), (saved.HostId, saved.ProtectedHostApiToken, saved.ProtectedFingerprintKey));
        Assert.Equal("KEY-9", _store.ReadEnrollmentKey(saved));
    }

    [Fact]
    public void An_unreadable_config_shows_the_error_notice_and_saves_nothing()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Malformed JSON makes loading fail before the dialog can open.
        File.WriteAllText(_path, "{ not json");
        using var pipe = new FakeServicePipe();
        using var tray = new TrayUiThread();

        using var settings = tray.ClickMenu("Settings...");

        Assert.Equal("Could Not Save Settings", CloseNotice(tray));
        Assert.True(settings.Wait(10000), "Settings did not return.");
        // The file is left byte-for-byte untouched, and no reload is requested.
        Assert.Equal("{ not json", File.ReadAllText(_path));
        Assert.Empty(pipe.Requests("reload_config"));
    }
}

/*
 * Runs the service's own entry point with --configure against the real config path, then reads the
 * result back through a ConfigStore that uses the same DPAPI protector. Every test starts with no
 * config file because the constructor deletes it. Dispose restores the bytes that were there
 * before, or deletes the file if there were none. The tests share that path with every other test
 * that touches the default data directory, so they live in a collection that runs alone.
 */
using SybeLio.Core.Configuration;
using SybeLio.Service.Security;
using SybeLio.Service.Workers;

namespace SybeLio.Tests.Configuration;

/// <summary>
/// Tests that use files under ConfigStore.DefaultDataDirectory, which the program uses whatever a
/// test asks (config.json for --configure, updates/ for remote updates), run in this collection, alone.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DefaultDataDirectoryCollection
{
    public const string Name = "DefaultDataDirectory";
}

/// <summary>
/// "--configure" run through the service's own entry point on the real config path; the file found
/// there is put back afterwards.
/// </summary>
[Collection(DefaultDataDirectoryCollection.Name)]
public sealed class ConfigureCommandTests : IDisposable
{
    private static readonly string ConfigPath = ConfigStore.DefaultConfigPath;
    /// <summary>
    /// The file is captured at construction, before the constructor deletes it.
    /// </summary>
    private readonly byte[]? _saved = File.Exists(ConfigPath) ? File.ReadAllBytes(ConfigPath) : null;
    private readonly ConfigStore _store = new(ConfigPath, new DpapiSecretProtector());

    public ConfigureCommandTests()
    {
        // The directory is created so the config file can be written even on a machine where the
        // service has never run.
        Directory.CreateDirectory(ConfigStore.DefaultDataDirectory);
        File.Delete(ConfigPath);
    }

    public void Dispose()
    {
        if (_saved is null)
        {
            File.Delete(ConfigPath);
        }
        else
        {
            File.WriteAllBytes(ConfigPath, _saved);
        }
    }

    /// <summary>
    /// Finds the service assembly through one of its types, invokes its entry point by reflection
    /// and returns the exit code; the cast requires Main to return int.
    /// </summary>
    private static int Configure(params string[] options) =>
        (int)typeof(BlePollingWorker).Assembly.EntryPoint!.Invoke(null, [new[] { "--configure" }.Concat(options).ToArray()])!;

    [Fact]
    public void Options_are_stored_the_interval_clamped_and_a_new_key_clears_host_id_and_token()
    {
        var enrolled = new AgentConfig();
        // The test starts from an enrolled config so it can show that a new enrollment key clears
        // the host id and the token.
        _store.SetEnrolledCredentials(enrolled, "host-1", "token-1", "fp-1");
        _store.Save(enrolled);

        // The server URL and key are passed with spaces to show they are trimmed, and the poll
        // interval of 5 is raised to the 10 asserted below.
        Assert.Equal(0, Configure("--server-url", " http://127.0.0.1:5000 ", "--school-id", "school-9", "--room-zone", "Room 3",
            "--poll-interval", "5", "--include-device-names", "--enrollment-key", " key-1 "));

        var config = _store.Load();
        Assert.Equal("http://127.0.0.1:5000", config.ServerUrl);
        Assert.Equal("school-9", config.SchoolId);
        Assert.Equal("Room 3", config.RoomOrZone);
        Assert.Equal(10, config.PollIntervalSeconds);
        Assert.True(config.IncludePlaintextDeviceNames);
        // The key is stored protected, so it is read back through the store rather than compared
        // with a field.
        Assert.Equal("key-1", _store.ReadEnrollmentKey(config));
        Assert.Null(config.HostId);
        Assert.Null(config.ProtectedHostApiToken);
    }

    [Fact]
    public void A_later_run_keeps_saved_values_and_its_defaults_do_not_overwrite_real_ones()
    {
        Assert.Equal(0, Configure("--server-url", "http://127.0.0.1:5000", "--school-id", "school-9", "--room-zone", "Room 3",
            "--poll-interval", "45", "--include-device-names", "--enrollment-key", "key-1"));

        // A repair run with the installer's defaults.
        Assert.Equal(0, Configure("--school-id", "school-default", "--room-zone", "Unassigned"));

        // school-default and Unassigned leave the saved school and room in place, and options the
        // run leaves out keep their saved values.
        var config = _store.Load();
        Assert.Equal("http://127.0.0.1:5000", config.ServerUrl);
        Assert.Equal("school-9", config.SchoolId);
        Assert.Equal("Room 3", config.RoomOrZone);
        Assert.Equal(45, config.PollIntervalSeconds);
        Assert.True(config.IncludePlaintextDeviceNames);
        Assert.Equal("key-1", _store.ReadEnrollmentKey(config));
    }

    [Fact]
    public void A_failure_exits_1_with_its_message()
    {
        // Unreadable JSON makes the run fail, and the file is checked afterwards to make sure it
        // was left as it was.
        File.WriteAllText(ConfigPath, "{ not json");
        var error = new StringWriter();
        var console = Console.Error;
        // Console.Error is swapped to capture the message and is put back in finally, so later
        // tests write to the real stream.
        Console.SetError(error);
        try
        {
            Assert.Equal(1, Configure("--room-zone", "Room 3"));
        }
        finally
        {
            Console.SetError(console);
        }

        Assert.StartsWith("SybeLio configuration failed: ", error.ToString());
        Assert.Equal("{ not json", File.ReadAllText(ConfigPath));
    }
}

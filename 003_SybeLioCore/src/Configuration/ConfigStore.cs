/*
 * Reads and writes AgentConfig as indented JSON at one path, and passes each secret through an
 * ISecretProtector. Load and Save share a lock, and both write through SaveInternal. Load also
 * turns a plaintext bootstrap enrollment key into its protected form and saves at once. The Set*
 * methods change only the in-memory object, so callers must call Save to persist them. The Read*
 * methods unprotect on demand and return null for blank fields. With PassThroughSecretProtector,
 * the protected fields hold plaintext.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SybeLio.Core.Configuration;

/// <summary>No-op protector (stores plaintext).</summary>
public sealed class PassThroughSecretProtector : ISecretProtector
{
    public string Protect(string plaintext) => plaintext;

    public string Unprotect(string protectedText) => protectedText;
}

public sealed class ConfigStore
{
    /// <summary>
    /// Case-insensitive names let keys such as "ServerUrl" still bind to "serverUrl" when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _configPath;
    private readonly ISecretProtector _protector;
    /// <summary>
    /// The lock serializes Load and Save within this instance only. The Read* and Set* methods do
    /// not take it.
    /// </summary>
    private readonly object _sync = new();

    public ConfigStore(string configPath, ISecretProtector protector)
    {
        _configPath = configPath;
        _protector = protector;
    }

    public static string DefaultDataDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SybeLio",
            "BleAgent");

    public static string DefaultConfigPath =>
        Path.Combine(DefaultDataDirectory, "config.json");

    public string ConfigPath => _configPath;

    public AgentConfig Load()
    {
        lock (_sync)
        {
            // A missing file yields defaults and is not created here.
            if (!File.Exists(_configPath))
                return new AgentConfig();

            var json = File.ReadAllText(_configPath);
            // A file whose content is the JSON literal null also falls back to defaults.
            var config = JsonSerializer.Deserialize<AgentConfig>(json, JsonOptions) ?? new AgentConfig();

            // The key is trimmed, protected and cleared, then the file is rewritten so the
            // plaintext no longer stays on disk. Later loads find the field null and skip this
            // step.
            if (!string.IsNullOrWhiteSpace(config.BootstrapEnrollmentKey))
            {
                config.ProtectedEnrollmentKey = _protector.Protect(config.BootstrapEnrollmentKey.Trim());
                config.BootstrapEnrollmentKey = null;
                SaveInternal(config);
            }

            return config;
        }
    }

    public void Save(AgentConfig config)
    {
        lock (_sync)
        {
            SaveInternal(config);
        }
    }

    public string? ReadEnrollmentKey(AgentConfig config)
    {
        // A plaintext bootstrap key wins over the protected one. This matters for configs that did
        // not pass through Load.
        if (!string.IsNullOrWhiteSpace(config.BootstrapEnrollmentKey))
            return config.BootstrapEnrollmentKey.Trim();

        if (string.IsNullOrWhiteSpace(config.ProtectedEnrollmentKey))
            return null;

        return _protector.Unprotect(config.ProtectedEnrollmentKey);
    }

    public string? ReadHostApiToken(AgentConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.ProtectedHostApiToken))
            return null;

        return _protector.Unprotect(config.ProtectedHostApiToken);
    }

    public string? ReadFingerprintKey(AgentConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.ProtectedFingerprintKey))
            return null;

        return _protector.Unprotect(config.ProtectedFingerprintKey);
    }

    public void SetEnrollmentKey(AgentConfig config, string plaintextKey)
    {
        config.ProtectedEnrollmentKey = _protector.Protect(plaintextKey.Trim());
        config.BootstrapEnrollmentKey = null;
    }

    /// <summary>
    /// After enrollment, both forms of the enrollment key are dropped. IsEnrolled then holds if the
    /// three values given are non-blank.
    /// </summary>
    public void SetEnrolledCredentials(
        AgentConfig config,
        string hostId,
        string hostApiToken,
        string fingerprintKey)
    {
        config.HostId = hostId;
        config.ProtectedHostApiToken = _protector.Protect(hostApiToken);
        config.ProtectedFingerprintKey = _protector.Protect(fingerprintKey);
        config.ProtectedEnrollmentKey = null;
        config.BootstrapEnrollmentKey = null;
    }

    private void SaveInternal(AgentConfig config)
    {
        var dir = Path.GetDirectoryName(_configPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // The JSON is written to a sibling temp file and then moved over the target. Readers see
        // the whole old file or the whole new one, never a partial write.
        var tempPath = _configPath + ".tmp";
        var json = JsonSerializer.Serialize(config, JsonOptions);
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, _configPath, overwrite: true);
    }
}

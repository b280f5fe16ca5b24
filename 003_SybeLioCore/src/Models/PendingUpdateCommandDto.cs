/*
 * Holds the update job the server sends as JSON: the version to install, the file name and size,
 * where to download it, the Sha256 text to check it against and an optional installer type.
 * Strings the JSON omits stay empty, and SizeBytes stays 0.
 */
using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

/// <summary>
/// An update job the server asks this host to run.
/// </summary>
public sealed record PendingUpdateCommandDto
{
    [JsonPropertyName("jobId")]
    public string JobId { get; init; } = "";

    [JsonPropertyName("targetVersion")]
    public string TargetVersion { get; init; } = "";

    [JsonPropertyName("filename")]
    public string Filename { get; init; } = "";

    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; init; }

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; init; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    [JsonPropertyName("installerType")]
    public string? InstallerType { get; init; }
}

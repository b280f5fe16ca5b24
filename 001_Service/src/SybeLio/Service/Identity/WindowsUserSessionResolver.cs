/*
 * Finds the Windows user signed in to the interactive session from a service process, and produces
 * a hashed machine identifier. GetCurrentLoggedInUser picks a session id (console session first,
 * then WTS enumeration) and reads user name and domain through WTS queries. It gets the session
 * state from QuerySessionState, then display name and UPN from ResolveDisplayNameAndUpn. That
 * method checks a 15-minute in-memory cache, then the IdentityStore registry cache, then directory
 * lookups. Each buffer returned by a successful WTS call is released in a finally block, and
 * failures become "unknown"/"none" states or nulls rather than exceptions.
 */
using Microsoft.Win32;
using Microsoft.Extensions.Logging;
using SybeLio.Core.Models;
using System.Collections.Concurrent;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SybeLio.Service.Identity;

public sealed class WindowsUserSessionResolver
{
/// <summary>
/// Sentinel returned by WTSGetActiveConsoleSessionId when no session is attached to the console;
/// FindFirstActiveSessionId reuses it to mean "no active session found".
/// </summary>
private const uint InvalidSessionId = unchecked((uint)-1);
/// <summary>
/// WTS_INFO_CLASS values passed as the infoClass argument of WTSQuerySessionInformationW.
/// </summary>
private const int WtsUserName = 5;
private const int WtsDomainName = 7;
private const int WtsConnectState = 8;
private const int WtsSessionInfoEx = 25;
private const int WtsSessionStateLock = 0;

private readonly ILogger<WindowsUserSessionResolver> _logger;
private readonly ConcurrentDictionary<string, (string? DisplayName, string? Upn, DateTimeOffset CachedAt)> _profileCache = new(StringComparer.OrdinalIgnoreCase);

public WindowsUserSessionResolver(ILogger<WindowsUserSessionResolver> logger)
=> _logger = logger;

public LoggedInUserDto GetCurrentLoggedInUser()
{
try
{
    // GetCurrentProcessId()'s session reports Session 0 to a LocalSystem service,
    // so active session discovery uses the active console session plus WTS enumeration.
    uint sessionId = WTSGetActiveConsoleSessionId();
    if (sessionId == InvalidSessionId)
    {
        sessionId = FindFirstActiveSessionId();
    }

    if (sessionId == InvalidSessionId)
    {
        return new LoggedInUserDto { SessionState = "none" };
    }

    var username = QuerySessionString(sessionId, WtsUserName);
    // An empty name means the chosen session has no signed-in user, so the search retries over all
    // sessions.
    if (string.IsNullOrWhiteSpace(username))
    {
        // The console may sit at the sign-in screen while a user works in a remote session.
        sessionId = FindFirstActiveSessionId();
        // If enumeration finds nothing, username stays null and the check below returns "none".
        username = sessionId == InvalidSessionId ? null : QuerySessionString(sessionId, WtsUserName);
    }

    var domain = QuerySessionString(sessionId, WtsDomainName);
    // Returns "none" when neither the console session nor any enumerated session yields a user
    // name.
    if (string.IsNullOrWhiteSpace(username))
    {
        return new LoggedInUserDto { SessionState = "none" };
    }

    var sessionState = QuerySessionState(sessionId);
    var profile = ResolveDisplayNameAndUpn(domain, username);

    return new LoggedInUserDto
    {
        DisplayName = profile.DisplayName ?? username,
        Username = username,
        Domain = string.IsNullOrWhiteSpace(domain) ? null : domain,
        UserPrincipalName = profile.Upn,
        SessionState = sessionState,
    };
}
catch (Exception ex)
{
    // Any exception is reported as "unknown", which lets callers tell a failure apart from "none"
    // (no user signed in).
    _logger.LogWarning(ex, "Failed to resolve logged-in Windows user session.");
    return new LoggedInUserDto { SessionState = "unknown" };
}
}

public string? GetMachineGuidHash()
{
try
{
    using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
    var machineGuid = key?.GetValue("MachineGuid")?.ToString();
    if (string.IsNullOrWhiteSpace(machineGuid))
    {
        return null;
    }

    // Keep the raw MachineGuid local; only the salted hash crosses the API boundary.
    var salted = $"SybeLio.MachineGuid.v1:{machineGuid.Trim().ToLowerInvariant()}";
    // SHA-256 gives 32 bytes, so the result is always 64 lowercase hex characters.
    return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salted))).ToLowerInvariant();
}
catch
{
    // Any failure, such as a missing or unreadable registry key, yields null just as a blank value
    // does.
    return null;
}
}

private (string? DisplayName, string? Upn) ResolveDisplayNameAndUpn(string? domain, string username)
{
// A null domain gives a key such as "\alice".
var cacheKey = $"{domain}\\{username}";
// Entries older than 15 minutes are ignored here and replaced at the store below.
if (_profileCache.TryGetValue(cacheKey, out var cached)
    && DateTimeOffset.UtcNow - cached.CachedAt < TimeSpan.FromMinutes(15))
{
    return (cached.DisplayName, cached.Upn);
}

string? displayName = null;
string? upn = null;

// UPN cannot be reliably derived from DOMAIN\user alone in standalone domains.
TryReadIdentityStoreCache(username, out displayName, out upn);

// The directory lookup runs only to fill gaps; passing by ref keeps any value the registry cache
// already supplied.
if (string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(upn))
{
    TryReadPrincipalContext(domain, username, ref displayName, ref upn);
}

// Null results are cached too, so a user with no resolvable profile is not looked up again for 15
// minutes.
_profileCache[cacheKey] = (displayName, upn, DateTimeOffset.UtcNow);
return (displayName, upn);
}

private static void TryReadPrincipalContext(string? domain, string username, ref string? displayName, ref string? upn)
{
// Domain users eventually authenticate against the domain; local users against the machine.
var useDomainContext = !string.IsNullOrWhiteSpace(domain)
    && !string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

if (useDomainContext)
{
    try
    {
        using var context = new PrincipalContext(ContextType.Domain, domain);
        using var principal = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, username);
        if (principal is not null)
        {
            // ??= fills only values still missing and never overwrites a registry-cache result.
            displayName ??= NullIfBlank(principal.DisplayName) ?? NullIfBlank(principal.Name);
            // Only the domain path falls back to the email address when no UPN is set.
            upn ??= NullIfBlank(principal.UserPrincipalName) ?? NullIfBlank(principal.EmailAddress);
            // A domain hit skips the machine lookup; a miss or an exception falls through to it.
            return;
        }
    }
    catch
    {
        // Continue to local machine context.
    }
}

try
{
    using var machineContext = new PrincipalContext(ContextType.Machine);
    using var principal = UserPrincipal.FindByIdentity(machineContext, IdentityType.SamAccountName, username);
    if (principal is not null)
    {
        displayName ??= NullIfBlank(principal.DisplayName) ?? NullIfBlank(principal.Name);
        upn ??= NullIfBlank(principal.UserPrincipalName);
    }
}
catch
{
    // Best effort only.
}
}

private static void TryReadIdentityStoreCache(string username, out string? displayName, out string? upn)
{
displayName = null;
upn = null;

try
{
    using var cacheRoot = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\IdentityStore\Cache");
    if (cacheRoot is null)
    {
        return;
    }

    foreach (var accountId in cacheRoot.GetSubKeyNames())
    {
        using var identityKey = cacheRoot.OpenSubKey($@"{accountId}\IdentityCache\{accountId}");
        if (identityKey is null)
        {
            continue;
        }

        var cachedUserName = identityKey.GetValue("UserName")?.ToString();
        var cachedDisplayName = identityKey.GetValue("DisplayName")?.ToString();
        if (string.IsNullOrWhiteSpace(cachedUserName))
        {
            continue;
        }

        var shortName = cachedUserName.Contains('@')
            ? cachedUserName.Split('@')[0]
            : cachedUserName;

        if (!string.Equals(shortName, username, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(cachedUserName, username, StringComparison.OrdinalIgnoreCase))
        {
            continue;
        }

        // On a match the scan ends even if DisplayName is blank, leaving displayName null for the
        // directory lookup to fill.
        displayName = NullIfBlank(cachedDisplayName);
        // Only names containing '@' are treated as a UPN; a plain cached name leaves upn null.
        upn = cachedUserName.Contains('@') ? cachedUserName : null;
        return;
    }
}
catch
{
    // Best effort only.
}
}

private static string? NullIfBlank(string? value)
=> string.IsNullOrWhiteSpace(value) ? null : value.Trim();

#region Windows Identity & Session Interop

private static uint FindFirstActiveSessionId()
{
// IntPtr.Zero targets the local server; the reserved argument must be 0 and the version 1.
if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var pSessionInfo, out var count))
{
    return InvalidSessionId;
}

try
{
    // Records are laid out back to back, so record i starts at i times the struct size.
    var dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
    for (var i = 0; i < count; i++)
    {
        var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(pSessionInfo + i * dataSize);
        // Session 0 is skipped because it hosts services rather than a user; the first active
        // session in enumeration order wins.
        if (info.State == WTS_CONNECTSTATE_CLASS.WTSActive && info.SessionID != 0)
        {
            return (uint)info.SessionID;
        }
    }
}
finally
{
    WTSFreeMemory(pSessionInfo);
}

return InvalidSessionId;
}

private static string? QuerySessionString(uint sessionId, int infoClass)
{
if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, infoClass, out var buffer, out var bytesReturned))
{
    return null;
}

try
{
    // A UTF-16 terminator alone is 2 bytes, so 2 or fewer bytes means an empty string, reported as
    // null.
    if (buffer == IntPtr.Zero || bytesReturned <= 2) return null;
    return Marshal.PtrToStringUni(buffer)?.Trim();
}
finally
{
    WTSFreeMemory(buffer);
}
}

private static string QuerySessionState(uint sessionId)
{
// WTSSessionInfoEx reliably reports disconnected and locked states.
// WTSConnectState remains the fallback if that query is unavailable.
if (WTSQuerySessionInformationW(IntPtr.Zero, sessionId, WtsSessionInfoEx, out var ptr, out var bytesReturned))
{
    try
    {
        // The size check guards the struct read against a buffer shorter than the managed layout
        // expects.
        if (ptr != IntPtr.Zero && bytesReturned >= Marshal.SizeOf<WTSINFOEX>())
        {
            var info = Marshal.PtrToStructure<WTSINFOEX>(ptr);
            // Any other level, or a failed query, falls through to the WTSConnectState query
            // below.
            if (info.Level == 1)
            {
                var level1 = info.Data;
                if (level1.SessionState == WTS_CONNECTSTATE_CLASS.WTSDisconnected)
                {
                    return "disconnected";
                }

                // SessionFlags is WTS_SESSIONSTATE_LOCK (0) or unlock (1).
                if (level1.SessionFlags == WtsSessionStateLock)
                {
                    return "locked";
                }

                return "active";
            }
        }
    }
    finally
    {
        WTSFreeMemory(ptr);
    }
}

if (WTSQuerySessionInformationW(IntPtr.Zero, sessionId, WtsConnectState, out var stateBuffer, out _))
{
    try
    {
        // That info class returns a single int, read directly as the enum.
        var state = (WTS_CONNECTSTATE_CLASS)Marshal.ReadInt32(stateBuffer);
        // Only active and disconnected are mapped; connected, idle and all other states report
        // "unknown", and this path cannot detect "locked".
        return state switch
        {
            WTS_CONNECTSTATE_CLASS.WTSActive => "active",
            WTS_CONNECTSTATE_CLASS.WTSDisconnected => "disconnected",
            _ => "unknown",
        };
    }
    finally
    {
        WTSFreeMemory(stateBuffer);
    }
}

return "unknown";
}

/// <summary>
/// Field order and sizes must mirror the native structure, because Marshal.SizeOf of this type is
/// the minimum accepted in QuerySessionState.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
private struct WTSINFOEX
{
    public uint Level;
    public WTSINFOEX_LEVEL1_W Data;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
private struct WTSINFOEX_LEVEL1_W
{
    public uint SessionId;
    public WTS_CONNECTSTATE_CLASS SessionState;
    public int SessionFlags;

    /// <summary>
    /// Fixed-length inline character arrays; changing any SizeConst shifts every later field and
    /// the struct size.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
    public string WinStationName;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
    public string UserName;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)]
    public string DomainName;

    public long LogonTime;
    public long ConnectTime;
    public long DisconnectTime;
    public long LastInputTime;
    public long CurrentTime;
    public uint IncomingBytes;
    public uint OutgoingBytes;
    public uint IncomingFrames;
    public uint OutgoingFrames;
    public uint IncomingCompressedBytes;
    public uint OutgoingCompressedBytes;
}

[DllImport("kernel32.dll")]
private static extern uint WTSGetActiveConsoleSessionId();

[DllImport("wtsapi32.dll", SetLastError = true)]
private static extern bool WTSEnumerateSessions(
    IntPtr hServer,
    [MarshalAs(UnmanagedType.U4)]
    int reserved,
    [MarshalAs(UnmanagedType.U4)]
    int version,
    out IntPtr ppSessionInfo,
    [MarshalAs(UnmanagedType.U4)]
    out int pCount);

[DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
private static extern bool WTSQuerySessionInformationW(
    IntPtr hServer,
    uint sessionId,
    int wtsInfoClass,
    out IntPtr ppBuffer,
    out int pBytesReturned);

[DllImport("wtsapi32.dll")]
private static extern void WTSFreeMemory(IntPtr pMemory);

/// <summary>
/// Members rely on their default ordinals (WTSActive = 0, WTSDisconnected = 4) because raw ints
/// from native memory are cast to this enum.
/// </summary>
private enum WTS_CONNECTSTATE_CLASS
{
    WTSActive,
    WTSConnected,
    WTSConnectQuery,
    WTSShadow,
    WTSDisconnected,
    WTSIdle,
    WTSListen,
    WTSReset,
    WTSDown,
    WTSInit,
}

/// <summary>
/// Field order sets the per-record stride used when walking the enumeration buffer.
/// </summary>
private struct WTS_SESSION_INFO
{
    public int SessionID;
    public IntPtr pWinStationName;
    public WTS_CONNECTSTATE_CLASS State;
}

#endregion
}

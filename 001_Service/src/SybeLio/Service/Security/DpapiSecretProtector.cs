using SybeLio.Core.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace SybeLio.Service.Security;

/// <summary>
/// Windows implementation of the secret-protection contract. Values are bound to the local
/// machine security context and avoid storing API keys or GPS secrets in plain JSON.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// These bytes must stay identical: changing the string makes every previously protected value
    /// fail to unprotect.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SybeLio.WindowsBleAgent.DPAPI.v1");

    public string Protect(string plaintext)
    {
        // Null and empty both map to an empty string, which is stored as-is rather than encrypted.
        if (string.IsNullOrEmpty(plaintext))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetBytes(plaintext);
        // LocalMachine scope: any process on this machine can unprotect the value, but it cannot
        // be unprotected on another machine.
        var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(protectedBytes);
    }

    public string Unprotect(string protectedText)
    {
        if (string.IsNullOrEmpty(protectedText))
        {
            return string.Empty;
        }

        var bytes = Convert.FromBase64String(protectedText);
        var plainBytes = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(plainBytes);
    }
}

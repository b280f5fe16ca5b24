/*
 * Checks DpapiSecretProtector: a protected string round-trips, its Base64 form does not contain
 * the plain text, empty strings pass through unchanged, and a blob that Windows DPAPI made with
 * different entropy is rejected.
 */
using System.Security.Cryptography;
using System.Text;
using SybeLio.Service.Security;

namespace SybeLio.Tests.Security;

public sealed class DpapiSecretProtectorTests
{
    [Fact]
    public void A_protected_value_round_trips_and_is_not_stored_in_plain_text()
    {
        var protector = new DpapiSecretProtector();

        var stored = protector.Protect("enroll-key-123");

        Assert.DoesNotContain("enroll-key-123", Encoding.UTF8.GetString(Convert.FromBase64String(stored)));
        Assert.Equal("enroll-key-123", protector.Unprotect(stored));
        Assert.Equal("", protector.Protect(""));
        Assert.Equal("", protector.Unprotect(""));
    }

    [Fact]
    public void A_value_protected_with_other_entropy_fails()
    {
        // The blob is protected at machine scope with foreign entropy, so the protector's
        // Unprotect must fail on entropy alone and throw CryptographicException.
        var other = ProtectedData.Protect(Encoding.UTF8.GetBytes("enroll-key-123"), Encoding.UTF8.GetBytes("other entropy"), DataProtectionScope.LocalMachine);

        Assert.Throws<CryptographicException>(() => new DpapiSecretProtector().Unprotect(Convert.ToBase64String(other)));
    }
}

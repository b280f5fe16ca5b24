/*
 * Contract for turning plaintext secrets into protected text and back.
 */
namespace SybeLio.Core.Configuration;

public interface ISecretProtector
{
    string Protect(string plaintext);

    string Unprotect(string protectedText);
}

// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData and DataProtectionScope,
// CryptProtectData/CryptUnprotectData), which .NET and Mono off Windows do not provide in a form both
// programs can share. It is compiled from this one source into the service and the tray, so a value
// protected by one is unprotected by the other on the same machine.
using System;
using System.IO;
using System.Text;

namespace System.Security.Cryptography;

/// <summary>
/// The scope of the protection. Only machine scope exists here: every value is bound to this
/// machine's key file.
/// </summary>
public enum DataProtectionScope
{
    LocalMachine = 1,
}

/// <summary>
/// Encrypts with AES-256-CBC and authenticates with HMAC-SHA256 (encrypt-then-MAC). Both keys are
/// derived from a 32-byte per-machine key and the caller's entropy, so other entropy yields other
/// keys. The machine key lives in CommonApplicationData/SybeLio/dpapi-machine.key, created on first
/// use and readable by its owner only.
/// Layout of a protected value: version byte, 16-byte IV, ciphertext, 32-byte MAC over all before it.
/// </summary>
public static class ProtectedData
{
    private const byte FormatVersion = 1;
    private const int IvLength = 16;
    private const int MacLength = 32;

    /// <summary>Path of the per-machine key file.</summary>
    private static string MachineKeyPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SybeLio",
            "dpapi-machine.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        DeriveKeys(optionalEntropy, out var encKey, out var macKey);

        using var aes = Aes.Create();
        aes.Key = encKey;
        aes.GenerateIV();
        byte[] cipher;
        using (var encryptor = aes.CreateEncryptor())
            cipher = encryptor.TransformFinalBlock(userData, 0, userData.Length);

        var result = new byte[1 + IvLength + cipher.Length + MacLength];
        result[0] = FormatVersion;
        Buffer.BlockCopy(aes.IV, 0, result, 1, IvLength);
        Buffer.BlockCopy(cipher, 0, result, 1 + IvLength, cipher.Length);
        using var hmac = new HMACSHA256(macKey);
        var mac = hmac.ComputeHash(result, 0, result.Length - MacLength);
        Buffer.BlockCopy(mac, 0, result, result.Length - MacLength, MacLength);
        return result;
    }

    /// <summary>
    /// Throws <see cref="CryptographicException"/> when the data is not in this format, was
    /// changed, or was protected with other entropy or on another machine.
    /// </summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 1 + IvLength + MacLength || encryptedData[0] != FormatVersion)
            throw new CryptographicException("The data is not a protected value.");
        DeriveKeys(optionalEntropy, out var encKey, out var macKey);

        using (var hmac = new HMACSHA256(macKey))
        {
            var expected = hmac.ComputeHash(encryptedData, 0, encryptedData.Length - MacLength);
            int diff = 0;
            for (int i = 0; i < MacLength; i++)
                diff |= expected[i] ^ encryptedData[encryptedData.Length - MacLength + i];
            if (diff != 0)
                throw new CryptographicException("The data is invalid: it was changed, or protected with other entropy or on another machine.");
        }

        using var aes = Aes.Create();
        aes.Key = encKey;
        var iv = new byte[IvLength];
        Buffer.BlockCopy(encryptedData, 1, iv, 0, IvLength);
        aes.IV = iv;
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(encryptedData, 1 + IvLength, encryptedData.Length - 1 - IvLength - MacLength);
    }

    /// <summary>
    /// Each key is HMAC-SHA256 under the machine key of a purpose label followed by the entropy.
    /// </summary>
    private static void DeriveKeys(byte[]? entropy, out byte[] encKey, out byte[] macKey)
    {
        var machineKey = LoadOrCreateMachineKey();
        using var hmac = new HMACSHA256(machineKey);
        encKey = hmac.ComputeHash(Concat(Encoding.ASCII.GetBytes("enc\0"), entropy));
        macKey = hmac.ComputeHash(Concat(Encoding.ASCII.GetBytes("mac\0"), entropy));
    }

    private static byte[] Concat(byte[] label, byte[]? entropy)
    {
        var all = new byte[label.Length + (entropy?.Length ?? 0)];
        Buffer.BlockCopy(label, 0, all, 0, label.Length);
        if (entropy is not null) Buffer.BlockCopy(entropy, 0, all, label.Length, entropy.Length);
        return all;
    }

    /// <summary>
    /// Reads the machine key, or creates it: a temporary file is restricted to its owner before the
    /// key is written, then moved into place without overwriting, so two processes starting at once
    /// end up with the same key.
    /// </summary>
    private static byte[] LoadOrCreateMachineKey()
    {
        var path = MachineKeyPath;
        if (File.Exists(path))
            return ReadMachineKey(path);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (File.Create(temp)) { }
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(key);
            File.WriteAllBytes(temp, key);
            File.Move(temp, path);
            return key;
        }
        catch (IOException) when (File.Exists(path))
        {
            return ReadMachineKey(path);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static byte[] ReadMachineKey(string path)
    {
        var key = File.ReadAllBytes(path);
        if (key.Length != 32)
            throw new CryptographicException($"The machine key file {path} is damaged.");
        return key;
    }
}

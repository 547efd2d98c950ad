// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only when not
// building on Windows. AES-GCM under a random per-user key kept in a 0600 file in the user's home;
// the entropy is the associated data, so a wrong key, wrong entropy or changed bytes throw
// CryptographicException like the real one.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(ReadOrCreateKey(), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is not protected data.");
        }

        var plaintext = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(ReadOrCreateKey(), TagSize);
        aes.Decrypt(
            encryptedData.AsSpan(0, NonceSize),
            encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize),
            plaintext,
            optionalEntropy);
        return plaintext;
    }

    private static byte[] ReadOrCreateKey()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".wechatgateway-dataprotection.key");
        if (!File.Exists(path))
        {
            try
            {
                using var stream = new FileStream(path, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                });
                stream.Write(RandomNumberGenerator.GetBytes(32));
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another process created the key first.
            }
        }

        for (var attempt = 0; ; attempt++)
        {
            var key = File.ReadAllBytes(path);
            if (key.Length == 32 || attempt == 50)
            {
                return key;
            }

            Thread.Sleep(10);
        }
    }
}

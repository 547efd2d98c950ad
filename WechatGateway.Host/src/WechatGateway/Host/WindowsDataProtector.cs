using System.Security.Cryptography;
using System.Text;
using WechatGateway.Core;

namespace WechatGateway.Host;

/// <summary>
/// Protects the Host's secrets with DPAPI for the current Windows user and a fixed entropy.
/// </summary>
public sealed class WindowsDataProtector : ISecretProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WechatGateway.Host.v1");

    public byte[] Protect(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] ciphertext) =>
        ProtectedData.Unprotect(ciphertext, Entropy, DataProtectionScope.CurrentUser);
}

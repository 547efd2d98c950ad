/*
 * Converts secret bytes to protected bytes and back, as raw arrays.
 */
namespace WechatGateway.Core;

public interface ISecretProtector
{
    byte[] Protect(byte[] plaintext);

    byte[] Unprotect(byte[] ciphertext);
}

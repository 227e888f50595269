using System.Security.Cryptography;
using System.Text;

namespace OtrosHimnarios.Core;

/// <summary>
/// Seals the app's token for the <c>appKeySecure</c> form field the servers ask for.
/// </summary>
public static class SecretBox
{
    /// <summary>The key shared with the servers; the real one is not in the sources.</summary>
    private const string Key = "YOUR_SECRET_BOX_KEY";

    /// <summary>
    /// AES with a fresh random IV on each call; returns base64 of the IV followed by the ciphertext.
    /// </summary>
    public static string EncryptDataToSend(string data)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Key));
        aes.GenerateIV();
        var sealedBytes = aes.EncryptCbc(Encoding.UTF8.GetBytes(data ?? ""), aes.IV);
        return Convert.ToBase64String([.. aes.IV, .. sealedBytes]);
    }
}

using System;
using System.Security.Cryptography;
using System.Text;

namespace WiMeCo.Desktop.Services;

public static class CryptoService
{
    /// <summary>
    /// AES-256 key shared with the phone app, which decrypts the pairing QR code with it.
    /// </summary>
    internal static readonly byte[] QrPayloadKey = Convert.FromBase64String("5yEslvaK9StzXfkHSKEeRli8Mo7HAp6ooVixw3hdAuo=");

    /// <summary>
    /// P-256 public key (SubjectPublicKeyInfo) that verifies the Pro tokens signed for the phone.
    /// Only the public half exists here; the private key is kept nowhere in this project.
    /// </summary>
    private const string ProPublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkR+FvTWLdCLLAjOG6oeOr8/o5qum3XYJmeO4fA4E2nEC3TgChScC7IpNxcVreyFuZGPGNDyH3oV69FQJnvzX+A==";

    /// <summary>
    /// AES-256-CBC with PKCS7 padding. A fresh random IV goes in front of the ciphertext, and the
    /// whole is returned as Base64.
    /// </summary>
    public static string EncryptQrPayload(string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = QrPayloadKey;
        aes.GenerateIV();
        byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV, PaddingMode.PKCS7);
        byte[] result = new byte[aes.IV.Length + cipher.Length];
        aes.IV.CopyTo(result, 0);
        cipher.CopyTo(result, aes.IV.Length);
        return Convert.ToBase64String(result);
    }

    /// <summary>
    /// True only when the token is a Base64 ECDSA P-256 / SHA-256 signature (DER-encoded, as the
    /// phone's signer writes it) of the UTF-8 pairing code. The legacy flag never unlocks on its
    /// own. Malformed input returns false.
    /// </summary>
    public static bool VerifyProHandshake(string legacyMachinePro, string cryptoToken, string pairingCode)
    {
        if (string.IsNullOrWhiteSpace(cryptoToken) || string.IsNullOrEmpty(pairingCode)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ProPublicKeyBase64), out _);
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(pairingCode), Convert.FromBase64String(cryptoToken),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { return false; }
    }
}

/*
 * Tests the QR payload encryption and the check of pro handshake signatures. ForgeToken builds a
 * correctly formatted signature with a key it generates on the spot, and the connection tests
 * reuse it to show that only the embedded key is accepted.
 */
using System.Security.Cryptography;
using System.Text;
using WiMeCo.Desktop.Services;
using Xunit;

namespace WiMeCo.Desktop.Tests;

public class CryptoServiceTests
{
    /// <summary>
    /// A well-formed signature of the PIN, made by a key that the test generates itself.
    /// </summary>
    public static string ForgeToken(string pin)
    {
        // A fresh P-256 key on each call, so the token is well formed but never made by the
        // embedded key.
        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return Convert.ToBase64String(foreignKey.SignData(Encoding.UTF8.GetBytes(pin), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    [Fact]
    public void QrPayloadDecryptsBackToTheUrlWithAFreshIv()
    {
        const string url = "ws://192.0.2.10:8930/?p=1234&n=";
        string first = CryptoService.EncryptQrPayload(url);
        // Two encryptions of the same URL differ, which shows that a new IV is used each time.
        Assert.NotEqual(first, CryptoService.EncryptQrPayload(url));

        byte[] data = Convert.FromBase64String(first);
        using var aes = Aes.Create();
        aes.Key = CryptoService.QrPayloadKey;
        // Layout assumed: the first 16 bytes are the IV and the rest is CBC ciphertext with PKCS7
        // padding under QrPayloadKey.
        byte[] plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16), PaddingMode.PKCS7);
        Assert.Equal(url, Encoding.UTF8.GetString(plain));
    }

    [Fact]
    public void ProHandshakeRefusesEverythingButTheEmbeddedKeysSignature()
    {
        // Covers an empty token, a token that is too short, a token that is not base64, and a
        // well-formed signature from a foreign key; every one must be refused.
        Assert.False(CryptoService.VerifyProHandshake("1", "", "1234"));
        Assert.False(CryptoService.VerifyProHandshake("1", "1", "1234"));
        Assert.False(CryptoService.VerifyProHandshake("0", "not base64 at all!", "1234"));
        Assert.False(CryptoService.VerifyProHandshake("1", ForgeToken("1234"), "1234"));
    }
}

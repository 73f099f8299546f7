/*
 * Verifies ECDSA signatures over a canonical license string. BuildCanonical joins the license
 * fields into that string, and Verify checks a Base64 DER signature over its UTF-8 bytes using
 * SHA-256.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PriveTro.Pro.Core.Services;

// ECDSA (P-256) license signature verifier; pins only this product's public key.
public static class LicenseSigning
{
    const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEaMx1DcOVIrg9drNlUiQW8TVITYPI\nODJQwIErEgQFm3N1YGq/y/ac04yDaJt1amMvQX+mqmJvG/zImcXvEfHGaA==\n-----END PUBLIC KEY-----";

    /// <summary>
    /// The field order and the parameters.ik pieces between the fields must match what the signer
    /// produced byte for byte. A null expires contributes nothing, so null and empty produce the
    /// same string.
    /// </summary>
    public static string BuildCanonical(string licenseKey, string machineId, string expires, int productId)
        => $"{parameters.ik.Cl()}{licenseKey}{parameters.ik.au()}{machineId}{parameters.ik.au()}{expires ?? string.Empty}{parameters.ik.au()}{productId}";

    public static bool Verify(string canonical, string signatureBase64)
    {
        try
        {
            using var ed = ECDsa.Create();
            // The key comes from parameters.ik.CM(). Any import failure lands in the catch and
            // reports the signature as invalid.
            ed.ImportFromPem(
parameters.ik.CM()
);
            return Verify(canonical, signatureBase64, ed);
        }
        catch
        {
            return false;
        }
    }

    internal static bool Verify(string canonical, string signatureBase64, ECDsa ecdsa)
    {
        try
        {
            if (string.IsNullOrEmpty(canonical) || string.IsNullOrEmpty(signatureBase64))
                return false;
            // Malformed Base64 throws here, and the catch turns that into false.
            var sig = Convert.FromBase64String(signatureBase64);
            var bytes = Encoding.UTF8.GetBytes(canonical);
            return ecdsa.VerifyData(bytes, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            return false;
        }
    }
}

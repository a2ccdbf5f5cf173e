/*
 * Checks a release's SHA-256 digest against a base64 signature using the ECDSA public key embedded
 * below as PEM. It returns false rather than throwing on bad input or any verification failure.
 */
using System.Security.Cryptography;

namespace Ixroto.Admin.WinUI;

internal static class ReleaseSignatureVerifier
{
    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmjzMAlUjKiW56D4is+XFmDsjQ1j3\n" +
        "ivMPTwo1TRVR53+YyYvJHGTGCuMx+et3n/lS054naDO6OFe2/Nxh3AwwnA==\n" +
        "-----END PUBLIC KEY-----";

    public static bool Verify(byte[] sha256Digest, string signatureBase64)
    {
        // Rejects a null digest, a digest that is not exactly 32 bytes, or a blank signature
        // before any parsing.
        if (sha256Digest == null || sha256Digest.Length != SHA256.HashSizeInBytes || string.IsNullOrWhiteSpace(signatureBase64))
            return false;
        try
        {
            var signature = Convert.FromBase64String(signatureBase64.Trim());
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            // The signature must be a DER-encoded sequence; a raw fixed-width r-and-s
            // concatenation will not verify.
            return ecdsa.VerifyHash(sha256Digest, signature, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            return false; // Never crash admin app or let untrusted signature passed.
        }
    }
}

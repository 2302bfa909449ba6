using System.Security.Cryptography;

namespace TelveTor.Core.Updates;

/// <summary>
/// Signing and checking the feed: an ECDSA P-256 signature over the exact bytes the
/// release service published, carried beside it.
/// </summary>
/// <remarks>
/// The shipped build holds only the *public* half — a key that can check a feed cannot
/// be turned around and forge one, so nothing in the installed client authorises an
/// update on its own.
/// </remarks>
public static class FeedSignature
{
    /// <summary>What a published signature is stored beside.</summary>
    public const string Extension = ".sig";

    /// <summary>
    /// The public half of the key that releases are signed with — compiled into the client,
    /// so the client only ever holds the part that can CHECK a feed. It must stay in step
    /// with the private key that signs the feed: a mismatch makes every installed client
    /// refuse every update.
    /// </summary>
    public const string OfficialPublicKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYxCrChDtYoDG0EfdRP0u+d0+i72c\n" +
        "j5PpcMvVepX8xghfUkUl12/E01ju/8UJ8cC8MIRsap6VRfJ2TB6FUQDzLg==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// The signature for these feed bytes, in the form the server publishes.
    /// </summary>
    public static string Sign(byte[] feed, string privateKeyPem)
    {
        // The curve is taken from the PEM imported next; Create only supplies an instance to
        // import into.
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        // This is Base64 of a DER-sequence signature, the same format Verify reads. Changing it
        // here means changing it there too.
        return Convert.ToBase64String(
            key.SignData(feed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    /// <summary>
    /// True when [signature] shows [feed] was signed by the holder of this key.
    /// A malformed key or signature is a refusal, not an error: the offer is either
    /// genuine or it is not offered at all.
    /// </summary>
    public static bool Verify(byte[] feed, string signature, string publicKeyPem = OfficialPublicKey)
    {
        // An empty or missing signature is refused before any key work is done.
        if (string.IsNullOrWhiteSpace(signature)) return false;
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            // Trim lets surrounding whitespace through, such as the trailing newline of a .sig
            // file.
            return key.VerifyData(feed, Convert.FromBase64String(signature.Trim()),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            // Bad Base64, a PEM with no usable key, or a key of the wrong kind all end here as a
            // refusal. Any other exception still propagates.
            return false;
        }
    }

    /// <summary>
    /// A fresh key pair — for standing up a feed of its own.
    /// </summary>
    /// <remarks>
    /// The <em>private</em> half goes in the step that <em>publishes</em>, where it signs
    /// the feed; the <em>public</em> half is compiled into the client so it can check that
    /// feed.
    /// </remarks>
    public static (string PrivatePem, string PublicPem) CreateKeyPair()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The private half is PKCS#8 and the public half is SubjectPublicKeyInfo. The public form
        // is the BEGIN PUBLIC KEY text that OfficialPublicKey is written in.
        return (key.ExportPkcs8PrivateKeyPem(), key.ExportSubjectPublicKeyInfoPem());
    }
}

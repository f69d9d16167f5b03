/*
 * Signs JSON payloads with a P-256 key made for each test run and checks SignedDocument.Open and
 * RequireNotOlder. A signed document is a JSON object holding the base64 payload and a base64
 * signature over those exact payload bytes. Open is expected to return the payload when a listed
 * key verifies it, passing over an unusable entry in the list. It must throw TrustException with
 * Untrusted for a changed payload, another key's signature, missing fields or non-JSON input.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evnomex.Security;
using Xunit;

namespace Evnomex.Tests.Security;

public class SignedDocumentTests
{
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The trusted-key list takes base64 SubjectPublicKeyInfo, the form exported here.
    /// </summary>
    private static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// The signature covers the UTF-8 payload bytes before base64. IeeeP1363 gives fixed-length r
    /// and s, 64 bytes on P-256, rather than DER.
    /// </summary>
    private static byte[] Sign(string payload, ECDsa key) { var bytes = Encoding.UTF8.GetBytes(payload); return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) }); }

    [Fact]
    public void AcceptsTrustedSignature() => Assert.Equal("""{"serial":3}""", Encoding.UTF8.GetString(SignedDocument.Open(Sign("""{"serial":3}""", Key), ["not a key", PublicKey])));

    [Fact]
    public void RejectsTamperedForeignOrMalformed()
    {
        var signed = JsonSerializer.Deserialize<Dictionary<string, string>>(Sign("""{"serial":3}""", Key))!;
        // Keeps the real signature but swaps in a payload with serial 4, so only the signature
        // check can reject it.
        var tampered = JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"serial":4}""")), signature = signed["signature"] });
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        foreach (var document in new[] { tampered, Sign("""{"serial":3}""", other), "{}"u8.ToArray(), "not json"u8.ToArray() })
            Assert.Equal(TrustFailure.Untrusted, Assert.Throws<TrustException>(() => SignedDocument.Open(document, [PublicKey])).Failure);
    }

    [Fact]
    public void RejectsRollback()
    {
        // Only a second argument below the first throws, with Rollback as the failure.
        SignedDocument.RequireNotOlder(5, 5);
        SignedDocument.RequireNotOlder(5, 6);
        Assert.Equal(TrustFailure.Rollback, Assert.Throws<TrustException>(() => SignedDocument.RequireNotOlder(5, 4)).Failure);
    }
}

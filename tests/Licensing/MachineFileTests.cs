/*
 * Builds a signed machine file inside the test and checks that MachineFile.Verify reads the
 * policy, machine id, fingerprint and expiry from it, and that it throws LicenseFileException for
 * a payload that differs from the signed one, for another key, and for malformed text. Enc makes
 * the base64 payload and Armour signs it with a key made at startup, then wraps payload, signature
 * and algorithm in a base64 JSON block between BEGIN and END lines. Armour takes the shipped and
 * the signed payload apart, so a test can sign one and ship another.
 */
using System.Text;
using System.Text.Json.Nodes;
using MelriFen.Licensing;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace MelriFen.Tests.Licensing;

public class MachineFileTests
{
    // A key made for this test only; the product's verify key stays the placeholder.
    private static readonly Ed25519PrivateKeyParameters Key = new(new SecureRandom());
    /// <summary>
    /// Hex of the public half of Key, passed to Verify as the key string.
    /// </summary>
    private static readonly string PublicHex = Convert.ToHexString(Key.GeneratePublicKey().GetEncoded());

    /// <summary>
    /// The payload holds one machine in data and one license in included, with the policy id as
    /// given; the license's expiry of 1 July 2025, not meta's, is what the test expects back as
    /// Expiry.
    /// </summary>
    private static string Enc(string policy) => Convert.ToBase64String(Encoding.UTF8.GetBytes(new JsonObject
    {
        ["data"] = new JsonObject { ["id"] = "m1", ["type"] = "machines", ["attributes"] = new JsonObject { ["fingerprint"] = "FP" } },
        ["included"] = new JsonArray(new JsonObject
        {
            ["id"] = "l1", ["type"] = "licenses",
            ["attributes"] = new JsonObject { ["status"] = "ACTIVE", ["suspended"] = false, ["expiry"] = "2025-07-01T00:00:00Z" },
            ["relationships"] = new JsonObject { ["policy"] = new JsonObject { ["data"] = new JsonObject { ["id"] = policy } } },
        }),
        ["meta"] = new JsonObject { ["issued"] = "2025-06-01T00:00:00Z", ["expiry"] = "2026-06-01T00:00:00Z" },
    }.ToJsonString()));

    private static string Armour(string enc, string signedEnc)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, Key);
        // Only signedEnc is signed, prefixed with "machine/", while enc is shipped as is, so the
        // two can be made to disagree.
        var data = Encoding.UTF8.GetBytes("machine/" + signedEnc);
        signer.BlockUpdate(data, 0, data.Length);
        var outer = new JsonObject { ["enc"] = enc, ["sig"] = Convert.ToBase64String(signer.GenerateSignature()), ["alg"] = "base64+ed25519" };
        return "-----BEGIN MACHINE FILE-----\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(outer.ToJsonString()))
            + "\n-----END MACHINE FILE-----\n";
    }

    [Fact]
    public void Reads_a_signed_file_and_refuses_it_tampered_or_under_another_key()
    {
        // Shipped and signed payloads match, so this call must succeed.
        var snapshot = MachineFile.Verify(Armour(Enc("trial-policy"), Enc("trial-policy")), PublicHex);
        Assert.Equal(("trial-policy", "m1", "FP"), (snapshot.PolicyId, snapshot.MachineId, snapshot.Fingerprint));
        Assert.Equal(new DateTimeOffset(2025, 7, 1, 0, 0, 0, TimeSpan.Zero), snapshot.Expiry);

        // The policy swapped after signing: the signature no longer matches.
        Assert.Throws<LicenseFileException>(() => MachineFile.Verify(Armour(Enc("paid-policy"), Enc("trial-policy")), PublicHex));
        // The shipped placeholder key verifies nothing.
        Assert.Throws<LicenseFileException>(() => MachineFile.Verify(Armour(Enc("trial-policy"), Enc("trial-policy")),
            LicensingConfig.NorbedexDefaults("", "").PublicKeyHex));
    }

    /// <summary>
    /// Text with no armour lines, armour around text that is not base64, and armour around base64
    /// text must all be refused.
    /// </summary>
    [Theory]
    [InlineData("not a machine file")]
    [InlineData("-----BEGIN MACHINE FILE-----\n@@not base64@@\n-----END MACHINE FILE-----")]
    [InlineData("-----BEGIN MACHINE FILE-----\neyJhbGciOiJub25lIn0=\n-----END MACHINE FILE-----")]
    public void Refuses_a_malformed_file(string certificate)
        => Assert.Throws<LicenseFileException>(() => MachineFile.Verify(certificate, PublicHex));
}

using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace MelriFen.Licensing;

/// <summary>Thrown when a machine file can't be read or its signature doesn't verify.</summary>
public sealed class LicenseFileException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>What a verified machine file says about this machine and its licence.</summary>
public sealed record LicenseSnapshot(
    string? PolicyId,
    DateTimeOffset FileIssued,
    DateTimeOffset? FileExpiry,
    bool Suspended,
    string? Status,
    DateTimeOffset? Expiry,
    string? Name,
    string? Email,
    string? MachineId,
    string? Fingerprint);

/// <summary>
/// Reads a Keygen machine file: armoured base64 of {enc, sig, alg}, where sig is an Ed25519
/// signature over "machine/" + enc and enc is the base64 of the machine document with its
/// licence included.
/// </summary>
public static class MachineFile
{
    private const string Header = "-----BEGIN MACHINE FILE-----";
    private const string Footer = "-----END MACHINE FILE-----";

    /// <exception cref="LicenseFileException">The file is malformed, unsigned, or signed by another key.</exception>
    public static LicenseSnapshot Verify(string certificate, string publicKeyHex)
    {
        JsonNode? document;
        try
        {
            var body = certificate.Trim();
            if (!body.StartsWith(Header, StringComparison.Ordinal) || !body.EndsWith(Footer, StringComparison.Ordinal))
                throw new LicenseFileException("This isn't a machine file.");
            body = body[Header.Length..^Footer.Length];
            var outer = JsonNode.Parse(Convert.FromBase64String(body))!;
            var enc = outer["enc"]!.GetValue<string>();
            // Only the unencrypted form is read; an encrypted file needs a secret this app doesn't hold.
            if (outer["alg"]?.GetValue<string>() != "base64+ed25519")
                throw new LicenseFileException("The machine file uses an unsupported algorithm.");

            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(Convert.FromHexString(publicKeyHex), 0));
            var signed = Encoding.UTF8.GetBytes("machine/" + enc);
            signer.BlockUpdate(signed, 0, signed.Length);
            if (!signer.VerifySignature(Convert.FromBase64String(outer["sig"]!.GetValue<string>())))
                throw new LicenseFileException("The machine file's signature doesn't match.");
            document = JsonNode.Parse(Convert.FromBase64String(enc));
        }
        catch (Exception e) when (e is not LicenseFileException)
        {
            // A bad hex key, bad base64 or broken JSON all mean the same to the caller: not verified.
            throw new LicenseFileException("The machine file couldn't be read.", e);
        }
        return Read(document);
    }

    /// <summary>Maps the signed document; only reached after the signature verified.</summary>
    private static LicenseSnapshot Read(JsonNode? document)
    {
        try
        {
            var machine = document!["data"]!;
            var license = (document["included"] as JsonArray)?
                .FirstOrDefault(n => n?["type"]?.GetValue<string>() == "licenses")
                ?? throw new LicenseFileException("The machine file doesn't include its license.");
            var attributes = license["attributes"];
            return new LicenseSnapshot(
                PolicyId: license["relationships"]?["policy"]?["data"]?["id"]?.GetValue<string>(),
                FileIssued: document["meta"]!["issued"]!.GetValue<DateTimeOffset>(),
                FileExpiry: document["meta"]!["expiry"]?.GetValue<DateTimeOffset>(),
                Suspended: attributes?["suspended"]?.GetValue<bool>() ?? false,
                Status: attributes?["status"]?.GetValue<string>(),
                Expiry: attributes?["expiry"]?.GetValue<DateTimeOffset>(),
                Name: attributes?["name"]?.GetValue<string>(),
                Email: attributes?["metadata"]?["email"]?.GetValue<string>(),
                MachineId: machine["id"]?.GetValue<string>(),
                Fingerprint: machine["attributes"]?["fingerprint"]?.GetValue<string>());
        }
        catch (Exception e) when (e is not LicenseFileException)
        {
            throw new LicenseFileException("The machine file is missing what it should hold.", e);
        }
    }
}

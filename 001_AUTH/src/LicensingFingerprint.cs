using System.Security.Cryptography;
using System.Text;

namespace AUTH;

/// <summary>
/// Machine fingerprints and the ids and hashes derived from them. Only hashes of hub credentials
/// and grant secrets are stored.
/// </summary>
public static class LicensingFingerprint
{
    /// <summary>Throws a 400 LicensingException for a fingerprint that can't identify a machine.</summary>
    public static void ValidateFingerprint(MachineFingerprintDto? fingerprint)
    {
        if (fingerprint is null)
            throw new LicensingException("fingerprint is required.", 400);
        if (fingerprint.SchemaVersion != 1)
            throw new LicensingException("fingerprint.schemaVersion must be 1.", 400);
        if (fingerprint.Kind != "hub" && fingerprint.Kind != "client")
            throw new LicensingException("fingerprint.kind must be hub or client.", 400);
        if (string.IsNullOrWhiteSpace(fingerprint.Platform))
            throw new LicensingException("fingerprint.platform is required.", 400);
        if (string.IsNullOrWhiteSpace(fingerprint.ProductInstanceId))
            throw new LicensingException("fingerprint.productInstanceId is required.", 400);
        if (fingerprint.HostnameHash is not { Length: 64 } || !fingerprint.HostnameHash.All(Uri.IsHexDigit))
            throw new LicensingException("fingerprint.hostnameHash must be a SHA-256 hex digest.", 400);
    }

    /// <summary>
    /// Derived from the subscription, install id and hostname hash only, the fields that the
    /// entitlements query always carries, so a bound hub is recognised there.
    /// </summary>
    public static string DeriveHubInstanceId(MachineFingerprintDto fingerprint, Guid idSubscription) =>
        "hub-" + Sha256Hex($"hub|{idSubscription:D}|{Identity(fingerprint)}")[..32];

    /// <summary>Derived per subscription from the machine's identity fields.</summary>
    public static string DeriveMachineId(MachineFingerprintDto fingerprint, Guid idSubscription) =>
        Sha256Hex($"machine|{idSubscription:D}|{Identity(fingerprint)}|{fingerprint.CpuIdHash}|{fingerprint.BoardIdHash}");

    public static string HashHubCredential(string hubCredential) => Sha256Hex("hub-credential|" + hubCredential);

    public static string HashGrantSecret(string secret) => Sha256Hex("grant-secret|" + secret);

    private static string Identity(MachineFingerprintDto fingerprint) =>
        $"{fingerprint.ProductInstanceId.Trim().ToLowerInvariant()}|{fingerprint.HostnameHash.Trim().ToLowerInvariant()}";

    private static string Sha256Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}

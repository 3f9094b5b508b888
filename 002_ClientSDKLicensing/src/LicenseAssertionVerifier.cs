/*
 * Verify rebuilds the signing payload with LicensingAssertionJsonSerializer and computes its
 * HMAC-SHA256 under the Base64 key from the options. It compares that to the assertion's Signature
 * in fixed time, and only a match goes on to the ValidFrom/ValidUntil check. VerifyOrThrow turns a
 * false into a 422 LicensingClientException.
 */
using System.Security.Cryptography;
using System.Text;
using ClientSDK.Licensing.Models;
using Microsoft.Extensions.Options;

namespace ClientSDK.Licensing;

/// <summary>
/// Checks a license assertion's HMAC with the key the service signs with, then its validity
/// window.
/// </summary>
public sealed class LicenseAssertionVerifier : ILicenseAssertionVerifier
{
    private readonly LicensingClientOptions _options;

    public LicenseAssertionVerifier(IOptions<LicensingClientOptions> options)
    {
        _options = options.Value;
    }

    public bool Verify(LicenseAssertionDto assertion, DateTime? utcNow = null)
    {
        // A missing assertion, signature or key yields false rather than an exception.
        if (assertion is null || string.IsNullOrWhiteSpace(assertion.Signature) ||
            string.IsNullOrWhiteSpace(_options.LicenseAssertionKey))
            return false;

        var payload = LicensingAssertionJsonSerializer.SerializeForSigning(assertion);
        // A key that is not valid Base64 makes FromBase64String throw FormatException here,
        // instead of returning false.
        var expected = HMACSHA256.HashData(
            Convert.FromBase64String(_options.LicenseAssertionKey),
            Encoding.UTF8.GetBytes(payload));
        // The buffer is exactly the HMAC length of 32 bytes: a longer decoded signature makes
        // TryFromBase64String fail, and a shorter one fails the written check.
        var presented = new byte[expected.Length];
        if (!Convert.TryFromBase64String(assertion.Signature, presented, out var written) ||
            written != expected.Length ||
            !CryptographicOperations.FixedTimeEquals(expected, presented))
            return false;

        // Both bounds are inclusive, and a null ValidUntil means no end. For example, with
        // ValidFrom 09:00 and ValidUntil 10:00, a now of exactly 10:00 passes but 10:01 fails.
        var now = utcNow ?? DateTime.UtcNow;
        return now >= assertion.ValidFrom && (!assertion.ValidUntil.HasValue || now <= assertion.ValidUntil.Value);
    }

    public void VerifyOrThrow(LicenseAssertionDto assertion, DateTime? utcNow = null)
    {
        if (!Verify(assertion, utcNow))
            throw new LicensingClientException("License assertion is not valid.", 422);
    }
}

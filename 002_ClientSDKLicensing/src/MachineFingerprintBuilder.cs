/*
 * Builds machine fingerprint DTOs for hubs and clients that differ only in their kind tag. The
 * hostname is SHA-256 hashed into the DTO, while CPU and board values are stored exactly as
 * passed, with no hashing here.
 */
using System.Security.Cryptography;
using System.Text;
using ClientSDK.Licensing.Models;

namespace ClientSDK.Licensing;

public static class MachineFingerprintBuilder
{
    public static MachineFingerprintDto ForHub(
        string platform,
        string productInstanceId,
        string hostname,
        string osVersion,
        string? cpuIdHash = null,
        string? boardIdHash = null) =>
        Build(platform, productInstanceId, hostname, osVersion, "hub", cpuIdHash, boardIdHash);

    public static MachineFingerprintDto ForClient(
        string platform,
        string productInstanceId,
        string hostname,
        string osVersion,
        string? cpuIdHash = null,
        string? boardIdHash = null) =>
        Build(platform, productInstanceId, hostname, osVersion, "client", cpuIdHash, boardIdHash);

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters, so equal input always yields
    /// the same string.
    /// </summary>
    public static string Sha256Hex(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static MachineFingerprintDto Build(
        string platform,
        string productInstanceId,
        string hostname,
        string osVersion,
        string kind,
        string? cpuIdHash,
        string? boardIdHash)
    {
        // SchemaVersion is fixed at 1 for every fingerprint built here.
        return new MachineFingerprintDto
        {
            SchemaVersion = 1,
            Platform = platform,
            ProductInstanceId = productInstanceId,
            HostnameHash = Sha256Hex(hostname),
            OsVersion = osVersion,
            Kind = kind,
            CpuIdHash = cpuIdHash,
            BoardIdHash = boardIdHash,
        };
    }
}

using System.Security.Cryptography;
using System.Text;
using Utils;

namespace AUTH;

/// <summary>
/// Keys derived from the master secret: HMAC-SHA256 keyed with the secret over each key's label,
/// so a client can derive the license assertion key from the same secret (see README).
/// </summary>
public static class AuthKeyDerivation
{
    public static byte[] LicenseAssertionKey => Derive("license-assertion");

    public static byte[] UserTokenKey => Derive("user-token");

    public static byte[] MachineTokenKey => Derive("machine-token");

    private static byte[] Derive(string label) =>
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(MasterSecretConfiguration.Read()), Encoding.UTF8.GetBytes(label));
}

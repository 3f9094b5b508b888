using System.Security.Cryptography;

namespace Utils;

public static class PasswordGenerator
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>A random string of letters and digits from a cryptographic source.</summary>
    public static string GenerateRandomPassword(int length) => RandomNumberGenerator.GetString(Alphabet, length);
}

namespace Utils;

/// <summary>
/// The master secret that every signing key derives from, read from AUTH_MASTER_SECRET.
/// </summary>
public static class MasterSecretConfiguration
{
    public const string VariableName = "AUTH_MASTER_SECRET";

    /// <summary>Production unless ASPNETCORE_ENVIRONMENT names another environment.</summary>
    public static bool IsProduction() =>
        string.Equals(
            Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production",
            "Production",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Stops the process, naming the variable, when the secret is missing.</summary>
    public static string Require(bool isProduction) =>
        RequiredEnvironmentConfiguration.Require(VariableName, isProduction);

    /// <exception cref="InvalidOperationException">The secret is missing.</exception>
    public static string Read() =>
        Environment.GetEnvironmentVariable(VariableName) is { Length: > 0 } secret
            ? secret
            : throw new InvalidOperationException($"{VariableName} is not set.");
}

/*
 * Reads required environment variables at startup. A variable that is unset or only whitespace
 * gets its name written to standard error, and the process ends with exit code 1.
 */
namespace Utils;

public static class RequiredEnvironmentConfiguration
{
    /// <summary>
    /// Postgres connection strings get the same presence check and nothing more; their format is
    /// not inspected.
    /// </summary>
    public static string RequirePostgresConnection(string name, bool isProduction) => Require(name, isProduction);

    /// <summary>Returns the variable's value, or stops the process with exit code 1, naming it.</summary>
    public static string Require(string name, bool isProduction)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (!string.IsNullOrWhiteSpace(value))
            return value;

        var environment = isProduction ? "Production" : "non-Production";
        Console.Error.WriteLine($"[AUTH] Missing environment variable {name} ({environment}); startup stops.");
        Environment.Exit(1);
        // Environment.Exit does not return, so this line only gives the method a value on every
        // path.
        return string.Empty;
    }
}

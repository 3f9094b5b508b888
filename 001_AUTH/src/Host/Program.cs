/*
 * Starts the AUTH host. It logs process details, requires the master-secret and PostgreSQL
 * configuration (strictly in production), opens the shared database connection and then runs the
 * web application until it stops. The static DBAccess instance is the connection every request
 * handler authenticates against.
 */
using DBMS;
using Models;
using Utils;

namespace AUTH.Host;

public class AuthProgram
{
    public static void Main(string[] args)
    {
        Console.WriteLine($"[AUTH] Startup {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        Console.WriteLine($"[AUTH] PID {Environment.ProcessId} | cwd {Directory.GetCurrentDirectory()}");
        Console.WriteLine("[AUTH] BaseDirectory " + AppContext.BaseDirectory);

        // The production flag is computed once and passed to both configuration checks, so they
        // agree on which rules apply.
        bool isProduction = MasterSecretConfiguration.IsProduction();
        MasterSecretConfiguration.Require(isProduction);
        // Reads the connection string from the DBMS_CONNECTION environment variable.
        var dbConnection = RequiredEnvironmentConfiguration.RequirePostgresConnection("DBMS_CONNECTION", isProduction);
        Console.WriteLine("[AUTH] Opening PostgreSQL…");
        // Opened before the web app is built, so handlers that use AuthProgram.DBAccess never see
        // a closed connection.
        DBAccess.OpenConnection(dbConnection);
        Console.WriteLine("[AUTH] PostgreSQL schema ready");

        // Used only for the log line. The value is not passed to Build, and it falls back to
        // localhost:5002 when the variable is unset.
        string url = Environment.GetEnvironmentVariable("ASPNETCORE_URLS") ?? "http://localhost:5002";
        Console.WriteLine("[AUTH] Kestrel starting on " + url);
        // Blocks until the host shuts down, after which the final log line runs.
        AuthWebApplication.Build(args).Run();
        Console.WriteLine("[AUTH] Kestrel stopped");
    }

    /// <summary>
    /// A single static instance shared by every endpoint through AuthProgram.DBAccess.
    /// </summary>
    public static DBAccess DBAccess = new DBAccess();
}

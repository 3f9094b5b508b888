/*
 * Two startup and login checks. One runs the built host as a separate dotnet process without
 * AUTH_MASTER_SECRET and expects it to exit before reaching the database. The other logs in a
 * fresh account, uses its token on the entitlements route, and expects 401 for a wrong password or
 * a missing token.
 */
using System.Diagnostics;
using AUTH.Host;

namespace Security.Tests;

/// <summary>
/// This class sits outside the "service" collection, as it starts its own process rather than using
/// the fixture.
/// </summary>
public class StartTests
{
    [Fact]
    public async Task Start_without_master_secret_stops_before_the_database_naming_the_variable()
    {
        var start = new ProcessStartInfo("dotnet", [typeof(AuthProgram).Assembly.Location])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.Environment.Remove("AUTH_MASTER_SECRET");
        // Points at a database named "none", so an attempt to open it would show in the output.
        start.Environment["DBMS_CONNECTION"] = "Host=127.0.0.1;Database=none";
        using var process = Process.Start(start)!;
        // Reading stdout starts before stderr is awaited, so neither pipe can fill and stall the
        // child process.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        // The wait is capped at 30 seconds.
        await process.WaitForExitAsync(new CancellationTokenSource(30_000).Token);

        Assert.Equal(1, process.ExitCode);
        Assert.Contains("AUTH_MASTER_SECRET", error);
        Assert.Contains("[AUTH] Startup", await output);
        Assert.DoesNotContain("Opening PostgreSQL", await output);
    }
}

[Collection("service")]
public class LoginTests(ServiceFixture service)
{
    [Fact]
    public async Task Login_gives_the_token_user_routes_take_and_a_wrong_password_answers_401()
    {
        var account = await service.NewAccount(hubLicenses: 2);

        var entitlements = await service.Client.ListEntitlementsAsync(ServiceFixture.Product, account.Token);
        var entitlement = Assert.Single(entitlements);
        Assert.Equal(account.IdSubscription, entitlement.IdSubscription);
        Assert.True(entitlement.CanBind);
        // The account was created with two hub licenses and none is bound yet, so both slots
        // remain.
        Assert.Equal(2, entitlement.RemainingHubSlots);

        var wrong = await ServiceFixture.Fails(401, () => service.Client.LoginUserAsync(account.Email, "wrong"));
        Assert.Equal("Unauthorized Access", wrong.Message);
        // Without a bearer token the user route answers 401, with success false and errorData code
        // -1.
        var (status, body) = await service.Raw(HttpMethod.Get, "licensing/entitlements?productType=7");
        Assert.Equal(401, status);
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Equal(-1, body.GetProperty("errorData").GetProperty("code").GetInt32());
    }
}

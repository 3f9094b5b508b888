/*
 * Shared setup for the "service" collection. InitializeAsync makes sure a master secret is set,
 * opens the database, starts the web app on a free local port and only then builds the SDK client
 * and verifier, because both need BaseUrl. The helpers create accounts directly in the database
 * and log them in through the SDK, build hub and machine fingerprints from names, bind and attach,
 * make raw HTTP calls, and assert failures by status code. Database rows persist between tests.
 * Tests stay apart through fresh accounts and distinct names, and the rate-limit table is cleared
 * on each new account.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AUTH.Host;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Security.Tests;

/// <summary>
/// Being a record, Account allows the `with` copy the bind refusal test uses.
/// </summary>
public sealed record Account(Guid IdSubscription, string Email, string Token);

/// <summary>
/// The service as AuthWebApplication builds it, on the README's test database, and an SDK client
/// made by AddLicensingClient against it.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public const string Password = "test-password";
    /// <summary>
    /// Every account's subscription is created with this product. Raw queries pass the same value
    /// as productType=7.
    /// </summary>
    public static readonly ProductTypeEnum Product = (ProductTypeEnum)7;
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = string.Empty;
    public ILicensingClient Client { get; private set; } = null!;
    public ILicenseAssertionVerifier Verifier { get; private set; } = null!;
    /// <summary>
    /// One HttpClient serves every Raw call.
    /// </summary>
    public HttpClient Http { get; } = new();

    public async Task InitializeAsync()
    {
        // An externally set secret is kept; only an empty or missing one gets the test value. It
        // is set before the app is built, and AssertionKey reads the same variable.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AUTH_MASTER_SECRET")))
            Environment.SetEnvironmentVariable("AUTH_MASTER_SECRET", "test-master-secret");
        // DBMS_CONNECTION overrides the local default connection string.
        AuthProgram.DBAccess.OpenConnection(Environment.GetEnvironmentVariable("DBMS_CONNECTION")
            ?? "Host=127.0.0.1;Username=postgres;Password=postgres;Database=security_test");
        // Port 0 lets the system pick a free port. The real address is only known after
        // StartAsync, so BaseUrl is read then.
        _app = AuthWebApplication.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
        // Built after BaseUrl is set, because NewServices copies it into the client options.
        var services = NewServices(AssertionKey()).BuildServiceProvider();
        Client = services.GetRequiredService<ILicensingClient>();
        Verifier = services.GetRequiredService<ILicenseAssertionVerifier>();
    }

    /// <summary>
    /// The `!` relies on InitializeAsync having run before disposal.
    /// </summary>
    public async Task DisposeAsync() => await _app!.DisposeAsync();

    /// <summary>The assertion key as the README derives it from the master secret.</summary>
    public static string AssertionKey(string? secret = null) => Convert.ToBase64String(HMACSHA256.HashData(
        Encoding.UTF8.GetBytes(secret ?? Environment.GetEnvironmentVariable("AUTH_MASTER_SECRET")!),
        Encoding.UTF8.GetBytes("license-assertion")));

    /// <summary>
    /// Returns a fresh collection on each call, so each provider gets its own client configured
    /// with the given assertion key.
    /// </summary>
    public ServiceCollection NewServices(string assertionKey)
    {
        var services = new ServiceCollection();
        services.AddLicensingClient(o =>
        {
            o.BaseUrl = BaseUrl;
            o.LicenseAssertionKey = assertionKey;
        });
        return services;
    }

    /// <summary>A user with one subscription, logged in. Every test attaches from 127.0.0.1, so each
    /// starts here with that address's attach bucket empty.</summary>
    public async Task<Account> NewAccount(int hubLicenses = 1, int deviceLicenses = 5, DateTime? licenseEnd = null)
    {
        var db = AuthProgram.DBAccess;
        // Clears the buckets of every address, not only 127.0.0.1.
        db.Execute("DELETE FROM licensing_attach_rate_limits");
        // A new GUID in "N" form makes each email unique. Its first 8 hex characters also feed the
        // subscription code.
        var email = $"{Guid.NewGuid():N}@example.com";
        // crypt with gen_salt('bf', 4) stores a bcrypt hash at cost 4, which keeps account
        // creation fast.
        var userId = db.Scalar<Guid>(
            "INSERT INTO users (email, password_hash) VALUES (@email, crypt(@password, gen_salt('bf', 4))) RETURNING id",
            ("email", email), ("password", Password));
        // A null licenseEnd stores a NULL end date.
        var idSubscription = db.Scalar<Guid>(
            """
            INSERT INTO subscriptions (product_type, subscription_code, hub_licenses, device_licenses, license_end_date)
            VALUES (@product, @code, @hubs, @devices, @end) RETURNING id
            """,
            ("product", (int)Product), ("code", "SUB-" + email[..8]), ("hubs", hubLicenses),
            ("devices", deviceLicenses), ("end", licenseEnd));
        // Without this access row the user's token is refused for the subscription, as the
        // stranger bind in HubBindingTests shows.
        db.Execute("INSERT INTO user_access (id_user, id_subscription) VALUES (@user, @subscription)",
            ("user", userId), ("subscription", idSubscription));
        var login = await Client.LoginUserAsync(email, Password);
        return new Account(idSubscription, email, login.Token);
    }

    /// <summary>
    /// Sets suspension_status to 1, which the tests read as suspended: bind and refresh answer 403,
    /// and status reports the subscription as not valid.
    /// </summary>
    public static void Suspend(Account account) => AuthProgram.DBAccess.Execute(
        "UPDATE subscriptions SET suspension_status = 1 WHERE id = @id", ("id", account.IdSubscription));

    /// <summary>
    /// The same name always gives the same fingerprint, so binding a name twice means the same hub.
    /// </summary>
    public static MachineFingerprintDto Hub(string name) =>
        MachineFingerprintBuilder.ForHub("linux", "install-" + name, "host-" + name, "debian 12");

    public static MachineFingerprintDto Machine(string name) =>
        MachineFingerprintBuilder.ForClient("linux", "install-" + name, "host-" + name, "debian 12");

    public Task<BindLicenseResponse> Bind(Account account, string hub) => Client.BindHubAsync(
        new BindLicenseRequest { IdSubscription = account.IdSubscription, HubFingerprint = Hub(hub) }, account.Token);

    /// <summary>
    /// Only the credential the caller passes is filled; the other stays null.
    /// </summary>
    public Task<AttachClientResponse> Attach(string machine, string? licenseAttachToken = null, string? registrationKey = null) =>
        Client.AttachClientAsync(new AttachClientRequest
        {
            Fingerprint = Machine(machine),
            LicenseAttachToken = licenseAttachToken,
            RegistrationKey = registrationKey
        });

    /// <summary>A call outside the SDK's signatures: status and the parsed Response body.</summary>
    public async Task<(int Status, JsonElement Body)> Raw(HttpMethod method, string path, object? body = null, string? token = null)
    {
        // Paths are given without a leading slash, and the slash is added here.
        using var request = new HttpRequestMessage(method, $"{BaseUrl}/{path}");
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: new(JsonSerializerDefaults.Web));
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request);
        // The body is parsed as JSON whatever the status, so error answers can be inspected too.
        return ((int)response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    public static async Task<LicensingClientException> Fails(int status, Func<Task> call)
    {
        // Fails the test if no LicensingClientException is thrown, or if its status code differs.
        // Otherwise it returns the exception for message checks.
        var ex = await Assert.ThrowsAsync<LicensingClientException>(call);
        Assert.Equal(status, ex.StatusCode);
        return ex;
    }
}

/// <summary>
/// Binds the collection name "service" to one shared ServiceFixture instance.
/// </summary>
[CollectionDefinition("service")]
public sealed class ServiceCollectionDefinition : ICollectionFixture<ServiceFixture>;

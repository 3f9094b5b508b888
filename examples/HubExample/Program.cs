// A hub's walk through the SDK against a running service: log in, list entitlements, bind this
// hub, complete the binding, admit one client with a registration key, read its verified status,
// then release the binding. Settings come from the environment variables the README names.
using ClientSDK.Licensing;
using ClientSDK.Licensing.Models;
using Microsoft.Extensions.DependencyInjection;

// Returns the variable or the given default, and throws naming the variable when both are missing.
// A variable set to an empty string is returned as is, since ?? only replaces null.
static string Setting(string name, string? fallback = null) =>
    Environment.GetEnvironmentVariable(name) ?? fallback ?? throw new InvalidOperationException($"Set {name}.");

// LICENSE_ASSERTION_KEY has no default, so the example stops here, before any call, when it is
// unset.
var services = new ServiceCollection()
    .AddLicensingClient(o =>
    {
        o.BaseUrl = Setting("AUTH_URL", "http://localhost:5002");
        o.LicenseAssertionKey = Setting("LICENSE_ASSERTION_KEY");
    })
    .BuildServiceProvider();
var client = services.GetRequiredService<ILicensingClient>();
// The product type is given as a number, 1 when unset, and cast to the enum.
var productType = (ProductTypeEnum)int.Parse(Setting("AUTH_PRODUCT_TYPE", "1"));

var login = await client.LoginUserAsync(Setting("AUTH_EMAIL"), Setting("AUTH_PASSWORD"));
Console.WriteLine($"login: token until {login.ExpiresAt:u}");

var entitlements = await client.ListEntitlementsAsync(productType, login.Token);
foreach (var e in entitlements)
    Console.WriteLine($"entitlement: {e.SubscriptionCode} canBind={e.CanBind} hubs {e.ActiveHubCount}/{e.HubLicenses} " +
                      $"devices {e.AttachedClientCount}/{e.DeviceLicenses} {e.DenialReason}");
// First throws InvalidOperationException when no subscription can bind, which ends the run.
var subscription = entitlements.First(e => e.CanBind);

// A new Guid as install id on each run gives a different derived hub instance id each time.
var bind = await client.BindHubAsync(new BindLicenseRequest
{
    IdSubscription = subscription.IdSubscription,
    ProductType = productType,
    HubFingerprint = MachineFingerprintBuilder.ForHub("linux", Guid.NewGuid().ToString(), Environment.MachineName, Environment.OSVersion.VersionString)
}, login.Token);
Console.WriteLine($"bind: hub {bind.HubInstanceId}, hubs {bind.ActiveHubCount}/{bind.HubLicenses}");

// The in-memory repository means the hub's local binding is lost when the process ends.
var hub = new LicensingHubService(client, new InMemoryHubBindingRepository());
// Takes the bind answer, so it can only follow BindHubAsync.
var state = await hub.CompleteBindingAsync(bind);
Console.WriteLine($"complete: confirmed, local binding {state.Id}, licensed={hub.IsLicensed(productType, await hub.GetActiveProductTypesAsync())}");

// Issued under the user's token for the hub bound above.
var key = await client.CreateClientRegistrationKeyAsync(new CreateClientRegistrationKeyRequest
{
    IdSubscription = subscription.IdSubscription,
    HubInstanceId = bind.HubInstanceId,
    Label = "example client"
}, login.Token);
Console.WriteLine($"registration key: grant {key.GrantId} until {key.ExpiresAt:u}");

// No user token is passed; the registration key from the previous step is the only credential.
var attach = await client.AttachClientAsync(new AttachClientRequest
{
    Fingerprint = MachineFingerprintBuilder.ForClient("linux", Guid.NewGuid().ToString(), "example-client", Environment.OSVersion.VersionString),
    RegistrationKey = key.RegistrationKey
});
Console.WriteLine($"attach: endpoint {attach.IdEndpoint}, machine {attach.MachineId}");

// The verifier comes from the same provider, so it uses the LICENSE_ASSERTION_KEY configured
// above.
var session = new LicensingSessionStore(client, services.GetRequiredService<ILicenseAssertionVerifier>());
session.Load(attach);
var status = await session.GetStatusAsync();
Console.WriteLine($"status: verified, subscriptionValid={status.SubscriptionValid}, refresh by {status.RefreshBy:u}");

// Uses the same user token as the bind, and runs only after the client attach above.
await hub.ReleaseBindingAsync(subscription.IdSubscription, login.Token);
Console.WriteLine($"release: hub {bind.HubInstanceId} released");

/// <summary>The caller's part: where a hub keeps its bindings, here only in memory.</summary>
sealed class InMemoryHubBindingRepository : ILicensingHubBindingRepository
{
    /// <summary>
    /// Keyed by subscription id, so the hub holds at most one active binding per subscription and
    /// an upsert replaces the previous one.
    /// </summary>
    private readonly Dictionary<Guid, HubBindingState> _active = new();

    public Task<IReadOnlyList<HubBindingState>> ListActiveAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<HubBindingState>>(_active.Values.ToList());

    /// <summary>
    /// GetValueOrDefault gives null for a subscription with no active binding.
    /// </summary>
    public Task<HubBindingState?> FindActiveBySubscriptionAsync(Guid idSubscription, CancellationToken cancellationToken = default) =>
        Task.FromResult(_active.GetValueOrDefault(idSubscription));

    public Task UpsertAsync(HubBindingState binding, CancellationToken cancellationToken = default)
    {
        _active[binding.IdSubscription] = binding;
        return Task.CompletedTask;
    }

    public Task SoftDeleteAsync(Guid idSubscription, CancellationToken cancellationToken = default)
    {
        // Removing a subscription that is not present does nothing.
        _active.Remove(idSubscription);
        return Task.CompletedTask;
    }
}

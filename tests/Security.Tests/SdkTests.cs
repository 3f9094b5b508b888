/*
 * Tests the SDK pieces that work beside ILicensingClient: LicensingHubService with a binding
 * repository, LicensingSessionStore, the assertion verifier, and LicensingEmbedProtocol's parsing
 * of "bound" messages. Calls go to the shared live service. A verifier for a different key is
 * built from a fresh service collection, so a wrong key can be shown to refuse the service's own
 * assertions.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Security.Tests;

[Collection("service")]
public class SdkTests(ServiceFixture service)
{
    /// <summary>
    /// Keeps active bindings in memory, keyed by subscription id, so there is at most one per
    /// subscription and an upsert replaces the previous one. Active is public so tests can see what
    /// LicensingHubService stored or removed.
    /// </summary>
    private sealed class MemoryRepository : ILicensingHubBindingRepository
    {
        public readonly Dictionary<Guid, HubBindingState> Active = new();

        public Task<IReadOnlyList<HubBindingState>> ListActiveAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<HubBindingState>>(Active.Values.ToList());

        public Task<HubBindingState?> FindActiveBySubscriptionAsync(Guid idSubscription, CancellationToken cancellationToken = default) =>
            Task.FromResult(Active.GetValueOrDefault(idSubscription));

        /// <summary>
        /// The assignment expression evaluates to the binding, which FromResult wraps as a
        /// completed task.
        /// </summary>
        public Task UpsertAsync(HubBindingState binding, CancellationToken cancellationToken = default) =>
            Task.FromResult(Active[binding.IdSubscription] = binding);

        /// <summary>
        /// Soft delete here removes the entry outright. The bool from Remove is only wrapped, never
        /// read.
        /// </summary>
        public Task SoftDeleteAsync(Guid idSubscription, CancellationToken cancellationToken = default) =>
            Task.FromResult(Active.Remove(idSubscription));
    }

    /// <summary>
    /// Builds its own provider whose assertion key comes from the given secret. Only its verifier
    /// differs from the fixture's.
    /// </summary>
    private ILicenseAssertionVerifier VerifierFor(string secret) =>
        service.NewServices(ServiceFixture.AssertionKey(secret)).BuildServiceProvider().GetRequiredService<ILicenseAssertionVerifier>();

    [Fact]
    public async Task Hub_service_completes_keeps_the_replaced_id_refuses_a_bind_without_credential_and_releases()
    {
        var account = await service.NewAccount();
        var repository = new MemoryRepository();
        var hub = new LicensingHubService(service.Client, repository);

        var first = await hub.CompleteBindingAsync(await service.Bind(account, "hs-a"));
        // Completing a second bind of the same hub keeps the stored Id of the state it replaces.
        var second = await hub.CompleteBindingAsync(await service.Bind(account, "hs-a"));
        Assert.Equal(first.Id, second.Id);
        Assert.True(hub.IsLicensed(ServiceFixture.Product, await hub.GetActiveProductTypesAsync()));

        var noCredential = await service.Bind(account, "hs-a");
        // An empty credential is refused by the hub service itself with 422.
        noCredential.HubCredential = "";
        var refused = await ServiceFixture.Fails(422, () => hub.CompleteBindingAsync(noCredential));
        Assert.Equal("Bind response is missing hubCredential.", refused.Message);
        // The failed completion left the stored state untouched; it is still the exact object from
        // the second completion.
        Assert.Same(second, repository.Active[account.IdSubscription]);

        await hub.ReleaseBindingAsync(account.IdSubscription, account.Token);
        Assert.Empty(repository.Active);
        Assert.Equal(0, (await service.Client.ListHubBindingsAsync(account.IdSubscription, account.Token)).ActiveHubCount);
        Assert.False(hub.IsLicensed(ServiceFixture.Product, await hub.GetActiveProductTypesAsync()));
        // A second release finds no binding on the service and answers 404.
        await ServiceFixture.Fails(404, () => hub.ReleaseBindingAsync(account.IdSubscription, account.Token));
    }

    [Fact]
    public async Task Session_store_refreshes_within_the_skew_and_verifies_the_status_assertion()
    {
        var account = await service.NewAccount();
        var attach = await service.Attach("ss-1", (await service.Bind(account, "ss-a")).LicenseAttachToken);
        // The 2-hour skew set here is what makes this store refresh in the final check; the stores
        // built below use the default.
        var session = new LicensingSessionStore(service.Client, service.Verifier, TimeSpan.FromHours(2));
        session.Load(attach);

        var status = await session.GetStatusAsync();
        Assert.True(status.SubscriptionValid);
        Assert.Equal(status.LicenseAssertion, session.LicenseAssertion);

        var untrusting = new LicensingSessionStore(service.Client, VerifierFor("another-secret"));
        untrusting.Load(attach);
        // A verifier keyed by another secret refuses the status assertion, and the store reports
        // that as 422.
        await ServiceFixture.Fails(422, () => untrusting.GetStatusAsync());

        // A wrong signature shows whether the store called refresh.
        attach.MachineSignature = "wrong";
        var fresh = new LicensingSessionStore(service.Client, service.Verifier);
        fresh.Load(attach);
        // The store with the default skew returns the loaded token as it is, so it made no refresh
        // call that the wrong signature would fail.
        Assert.Equal(attach.MachineToken, await fresh.GetMachineTokenAsync());
        session.Load(attach);
        // The same attach loaded into the 2-hour-skew store fails with the wrong signature's 401,
        // so this store did refresh.
        await ServiceFixture.Fails(401, () => session.GetMachineTokenAsync());
    }

    [Fact]
    public async Task Verifier_accepts_a_service_assertion_after_json_and_refuses_a_change_a_wrong_key_or_a_passed_end()
    {
        var account = await service.NewAccount(licenseEnd: DateTime.UtcNow.AddDays(1));
        // The assertion comes back through the client's JSON with an end one day away.
        var assertion = (await service.Bind(account, "ver-a")).LicenseAssertion!;

        Assert.True(service.Verifier.Verify(assertion));
        // Checking at a moment two days on, past the license end, fails.
        Assert.False(service.Verifier.Verify(assertion, DateTime.UtcNow.AddDays(2)));
        Assert.False(VerifierFor("another-secret").Verify(assertion));
        assertion.Entitlements.HubLicenses = 9;
        // Changing HubLicenses after signing makes VerifyOrThrow throw, where Verify would only
        // return false.
        Assert.Throws<LicensingClientException>(() => service.Verifier.VerifyOrThrow(assertion));
    }

    [Fact]
    public async Task Embed_protocol_parses_a_bound_message_and_rejects_another_source_type_or_no_payload()
    {
        var bind = await service.Bind(await service.NewAccount(), "embed-a");
        // Serializes with the web defaults (camelCase names) into a JsonElement, the shape a
        // posted message takes, and hands it to the parser.
        static bool Parse(object message, out BindLicenseResponse? parsed) => LicensingEmbedProtocol.TryParseBoundMessage(
            JsonSerializer.SerializeToElement(message, new JsonSerializerOptions(JsonSerializerDefaults.Web)), out parsed);

        Assert.True(Parse(new { source = LicensingEmbedProtocol.MessageSource, type = "bound", payload = bind }, out var parsed));
        Assert.Equal((bind.IdSubscription, bind.HubInstanceId), (parsed!.IdSubscription, parsed.HubInstanceId));
        Assert.False(Parse(new { source = "elsewhere", type = "bound", payload = bind }, out _));
        Assert.False(Parse(new { source = LicensingEmbedProtocol.MessageSource, type = "closed", payload = bind }, out _));
        Assert.False(Parse(new { source = LicensingEmbedProtocol.MessageSource, type = "bound" }, out _));
        Assert.False(Parse("a plain string message", out _));
        // A source that is a number rather than a string is rejected, not thrown on.
        Assert.False(Parse(new { source = 7, type = "bound", payload = bind }, out _));
    }
}

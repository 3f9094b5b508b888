/*
 * Runs client attach against the live service through the shared ServiceFixture. It covers
 * registration keys, attach grants and their revocation, the credentials attach accepts, the
 * device quota, the per-address rate limit, listing and detaching clients, license status and
 * machine-session refresh. Each test makes its own account and binds a hub under its own name, so
 * machines and hubs from different tests stay apart in the shared database. Failures go through
 * ServiceFixture.Fails, which checks the status code and returns the exception so its message can
 * be compared with the service's text.
 */
using AUTH.Host;

namespace Security.Tests;

/// <summary>
/// Joining the "service" collection gives this class the one ServiceFixture instance the other
/// classes share, so the service starts once for all of them.
/// </summary>
[Collection("service")]
public class ClientAttachTests(ServiceFixture service)
{
    private ILicensingClient Client => service.Client;

    /// <summary>
    /// Creates a registration key for the hub instance of a bind response, under the account's
    /// subscription and bearer token. The "desk" label is what the grant listing test expects to
    /// read back.
    /// </summary>
    private Task<CreateClientRegistrationKeyResponse> NewKey(Account account, BindLicenseResponse bind) =>
        Client.CreateClientRegistrationKeyAsync(new CreateClientRegistrationKeyRequest
        {
            IdSubscription = account.IdSubscription,
            HubInstanceId = bind.HubInstanceId,
            Label = "desk"
        }, account.Token);

    [Fact]
    public async Task A_registration_key_admits_one_new_device_only()
    {
        var account = await service.NewAccount();
        var key = await NewKey(account, await service.Bind(account, "reg-a"));

        // The first attach uses up the key. "reg-2" is a different machine, so the next call asks
        // for a new device on an exhausted key and must answer 409.
        await service.Attach("reg-1", registrationKey: key.RegistrationKey);
        var second = await ServiceFixture.Fails(409, () => service.Attach("reg-2", registrationKey: key.RegistrationKey));
        Assert.Equal("Attach grant is exhausted.", second.Message);
    }

    [Fact]
    public async Task Grants_are_listed_and_a_revoked_one_no_longer_attaches_nor_revokes_twice()
    {
        var account = await service.NewAccount();
        var key = await NewKey(account, await service.Bind(account, "grant-a"));

        var grants = await Client.ListAttachGrantsAsync(account.IdSubscription, account.Token);
        // One bind plus one NewKey call gives two listed grants. Only one has scope "client", and
        // it must carry the key's id, the label, a single use and the active flag.
        Assert.Equal(2, grants.Count);
        var listed = Assert.Single(grants, g => g.GrantScope == "client");
        Assert.Equal((key.GrantId, "desk", 1, true), (listed.GrantId, listed.Label, listed.MaxUses, listed.IsActive));

        await Client.RevokeAttachGrantAsync(key.GrantId, account.Token);
        // A revoked key is refused as a credential with 401. This differs from the 409 an
        // exhausted key gets.
        await ServiceFixture.Fails(401, () => service.Attach("grant-m", registrationKey: key.RegistrationKey));
        var again = await ServiceFixture.Fails(409, () => Client.RevokeAttachGrantAsync(key.GrantId, account.Token));
        Assert.Equal("Attach grant is already revoked.", again.Message);
        // The revoked grant stays in the listing, marked inactive.
        Assert.False((await Client.ListAttachGrantsAsync(account.IdSubscription, account.Token))
            .Single(g => g.GrantId == key.GrantId).IsActive);
    }

    [Fact]
    public async Task Attach_takes_each_credential_and_activations_answers_as_clients_attach()
    {
        // Ten device licenses leave room for the five machines this test attaches.
        var account = await service.NewAccount(deviceLicenses: 10);
        var bind = await service.Bind(account, "att-a");

        await service.Attach("att-1", bind.LicenseAttachToken);
        await service.Attach("att-2", registrationKey: (await NewKey(account, bind)).RegistrationKey);
        // This call fills AttachToken rather than LicenseAttachToken, and it must attach a third
        // machine too.
        await Client.AttachClientAsync(new AttachClientRequest { Fingerprint = ServiceFixture.Machine("att-3"), AttachToken = bind.LicenseAttachToken });
        // This request carries no token or key, only the subscription id. Its credential is the
        // user's bearer token, which the SDK call has no place for, so the request goes through
        // Raw.
        var byUser = new AttachClientRequest { Fingerprint = ServiceFixture.Machine("att-4"), IdSubscription = account.IdSubscription };
        Assert.Equal(200, (await service.Raw(HttpMethod.Post, "licensing/clients/attach", byUser, account.Token)).Status);
        // The same body with no bearer token has no credential at all and answers 400.
        var anonymous = await service.Raw(HttpMethod.Post, "licensing/clients/attach", byUser);
        Assert.Equal(400, anonymous.Status);
        var legacy = await service.Raw(HttpMethod.Post, "licensing/activations", byUser);
        // The older "licensing/activations" path must answer exactly like the clients/attach
        // route, in both status and body.
        Assert.Equal((anonymous.Status, anonymous.Body.ToString()), (legacy.Status, legacy.Body.ToString()));
        // A new fingerprint makes the fifth call a new machine rather than a repeat of att-4.
        byUser.Fingerprint = ServiceFixture.Machine("att-5");
        Assert.Equal(200, (await service.Raw(HttpMethod.Post, "licensing/activations", byUser, account.Token)).Status);

        // att-1 through att-5 give five attached clients.
        Assert.Equal(5, (await Client.ListClientsAsync(account.IdSubscription, account.Token)).Count);
    }

    [Fact]
    public async Task A_full_device_quota_refuses_a_new_machine_and_lets_an_attached_one_through()
    {
        var account = await service.NewAccount(deviceLicenses: 1);
        var bind = await service.Bind(account, "dq-a");
        var first = await service.Attach("dq-1", bind.LicenseAttachToken);

        var full = await ServiceFixture.Fails(409, () => service.Attach("dq-2", bind.LicenseAttachToken));
        Assert.Equal("Device license quota is full for this subscription.", full.Message);
        // At a full quota, the already attached dq-1 still attaches and keeps its MachineId. A
        // known fingerprint therefore doesn't count as a new device.
        var again = await service.Attach("dq-1", bind.LicenseAttachToken);
        Assert.Equal(first.MachineId, again.MachineId);
        Assert.Equal(1, (await Client.ListHubBindingsAsync(account.IdSubscription, account.Token)).AttachedClientCount);
    }

    [Fact]
    public async Task The_31st_attach_attempt_from_one_address_within_a_minute_answers_429()
    {
        var account = await service.NewAccount();
        var bind = await service.Bind(account, "rl-a");
        // This attach creates the bucket row for 127.0.0.1. NewAccount emptied the table just
        // before.
        await service.Attach("rl-1", bind.LicenseAttachToken);
        // 30 attempts recorded for this address, in this minute and the next.
        AuthProgram.DBAccess.Execute("UPDATE licensing_attach_rate_limits SET attempts = 30");
        // ON CONFLICT DO NOTHING keeps the copy from failing if a next-window row already exists.
        // That row was also set to 30 by the UPDATE.
        AuthProgram.DBAccess.Execute(
            "INSERT INTO licensing_attach_rate_limits SELECT ip, window_start + 1, 30 FROM licensing_attach_rate_limits ON CONFLICT DO NOTHING");

        // With 30 recorded attempts, this call is the 31st. It is refused even for a machine that
        // is already attached.
        var limited = await ServiceFixture.Fails(429, () => service.Attach("rl-1", bind.LicenseAttachToken));
        Assert.Equal("Too many attach attempts. Try again later.", limited.Message);
    }

    [Fact]
    public async Task Clients_are_listed_and_detached_by_the_user_or_by_the_endpoint_itself_only()
    {
        var account = await service.NewAccount();
        var bind = await service.Bind(account, "det-a");
        var own = await service.Attach("det-1", bind.LicenseAttachToken);
        var other = await service.Attach("det-2", bind.LicenseAttachToken);
        var kept = await service.Attach("det-3", bind.LicenseAttachToken);
        var listed = await Client.ListClientsAsync(account.IdSubscription, account.Token);
        Assert.Equal(3, listed.Count);
        // All three clients were attached with this bind's token, so each lists under the same hub
        // instance.
        Assert.All(listed, c => Assert.Equal(bind.HubInstanceId, c.HubInstanceId));

        // A machine token may detach only its own endpoint. Aiming it at another client answers
        // 401.
        await ServiceFixture.Fails(401, () => Client.DetachClientAsync(other.IdEndpoint, machineAuthToken: own.MachineToken));
        await Client.DetachClientAsync(own.IdEndpoint, machineAuthToken: own.MachineToken);
        await Client.DetachClientAsync(other.IdEndpoint, userAuthToken: account.Token);

        // Of the three clients, only the one detached by neither call remains.
        Assert.Equal(kept.IdEndpoint, Assert.Single(await Client.ListClientsAsync(account.IdSubscription, account.Token)).IdEndpoint);
        // Detaching an endpoint that is already gone answers 404.
        await ServiceFixture.Fails(404, () => Client.DetachClientAsync(other.IdEndpoint, account.Token));
    }

    [Fact]
    public async Task Status_reports_a_signed_assertion_and_a_suspended_subscription_as_not_valid()
    {
        var account = await service.NewAccount();
        var machine = await service.Attach("st-1", (await service.Bind(account, "st-a")).LicenseAttachToken);

        var status = await Client.GetLicenseStatusAsync(machine.MachineToken);
        Assert.True(status.SubscriptionValid);
        Assert.True(service.Verifier.Verify(status.LicenseAssertion!));
        // Status takes a machine token. A user's login token is refused with 401.
        await ServiceFixture.Fails(401, () => Client.GetLicenseStatusAsync(account.Token));

        ServiceFixture.Suspend(account);
        // After suspension the machine token still gets a status answer, but SubscriptionValid
        // turns false.
        Assert.False((await Client.GetLicenseStatusAsync(machine.MachineToken)).SubscriptionValid);
    }

    [Fact]
    public async Task Refresh_gives_a_machine_token_for_the_right_signature_only_while_the_subscription_is_valid()
    {
        var account = await service.NewAccount();
        var machine = await service.Attach("rf-1", (await service.Bind(account, "rf-a")).LicenseAttachToken);

        var refreshed = await Client.RefreshMachineSessionAsync(machine.MachineId, machine.MachineSignature);
        // The refreshed token is accepted by status and names the same subscription as the
        // original attach.
        Assert.Equal(account.IdSubscription, (await Client.GetLicenseStatusAsync(refreshed.MachineToken)).IdSubscription);
        var wrong = await ServiceFixture.Fails(401, () => Client.RefreshMachineSessionAsync(machine.MachineId, "wrong"));
        Assert.Equal("Invalid machine signature.", wrong.Message);

        ServiceFixture.Suspend(account);
        // Refresh is refused with 403 once the subscription is suspended. Status, by contrast,
        // still answers, as the previous test shows.
        await ServiceFixture.Fails(403, () => Client.RefreshMachineSessionAsync(machine.MachineId, machine.MachineSignature));
    }
}

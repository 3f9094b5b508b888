/*
 * Runs hub binding against the live service. It covers entitlements with and without the hub
 * query, binding the same hub again, the refusals bind gives, confirmation by credential and
 * signed assertion, release, transfer, the bindings listing and attach-token rotation.
 * ServiceFixture.Hub builds a fingerprint from a name, so two binds with the same name are the
 * same hub. Most tests set hubLicenses to 1 so that one bind fills the hub quota, and then check
 * which calls still get through at full quota.
 */
namespace Security.Tests;

[Collection("service")]
public class HubBindingTests(ServiceFixture service)
{
    private ILicensingClient Client => service.Client;

    [Fact]
    public async Task Entitlements_with_the_hub_query_let_a_bound_hub_rebind_a_full_subscription()
    {
        var account = await service.NewAccount(hubLicenses: 1);
        await service.Bind(account, "ent-a");
        var hub = ServiceFixture.Hub("ent-a");

        // Without the hub query, a subscription whose only hub slot is taken cannot bind and
        // reports "Hub quota full".
        var plain = Assert.Single(await Client.ListEntitlementsAsync(ServiceFixture.Product, account.Token));
        Assert.False(plain.CanBind);
        Assert.Equal("Hub quota full", plain.DenialReason);

        // The raw call adds the bound hub's hostnameHash and installId to the query; productType=7
        // is the same value as ServiceFixture.Product. With them the hub that holds the slot may
        // bind again, even though remainingHubSlots is 0.
        var (status, body) = await service.Raw(HttpMethod.Get,
            $"licensing/entitlements?productType=7&hostnameHash={hub.HostnameHash}&installId={hub.ProductInstanceId}",
            token: account.Token);
        Assert.Equal(200, status);
        // The entitlement list sits under "data" in the response body.
        var entitlement = body.GetProperty("data")[0];
        Assert.True(entitlement.GetProperty("canBind").GetBoolean());
        Assert.Equal(0, entitlement.GetProperty("remainingHubSlots").GetInt32());
    }

    [Fact]
    public async Task Binding_the_same_hub_again_reconciles_and_a_full_quota_answers_409()
    {
        var account = await service.NewAccount(hubLicenses: 1);
        var first = await service.Bind(account, "bind-a");
        Assert.Equal(1, first.ActiveHubCount);

        // Binding the same hub again keeps its instance id and the active count of 1, but issues a
        // new hub credential.
        var again = await service.Bind(account, "bind-a");
        Assert.Equal(first.HubInstanceId, again.HubInstanceId);
        Assert.NotEqual(first.HubCredential, again.HubCredential);
        Assert.Equal(1, again.ActiveHubCount);
        // Rebinding replaces the attach token. The first bind's token now answers 401 and the new
        // one attaches.
        await ServiceFixture.Fails(401, () => service.Attach("bind-m", first.LicenseAttachToken));
        await service.Attach("bind-m", again.LicenseAttachToken);

        // A different hub finds the single slot taken and is refused with 409.
        var full = await ServiceFixture.Fails(409, () => service.Bind(account, "bind-b"));
        Assert.Equal("Hub quota full", full.Message);
    }

    [Fact]
    public async Task Bind_refuses_a_bad_fingerprint_another_product_another_users_subscription_and_a_suspended_one()
    {
        var account = await service.NewAccount();
        var stranger = await service.NewAccount();
        var badFingerprint = ServiceFixture.Hub("rules-a");
        // The fingerprint keeps every field from ServiceFixture.Hub except a hostname hash that
        // isn't in hash form, which alone must give 400.
        badFingerprint.HostnameHash = "not-a-hash";

        await ServiceFixture.Fails(400, () => Client.BindHubAsync(
            new BindLicenseRequest { IdSubscription = account.IdSubscription, HubFingerprint = badFingerprint }, account.Token));
        // The subscription was created with product 7, so asking for another product type gets
        // 400.
        await ServiceFixture.Fails(400, () => Client.BindHubAsync(new BindLicenseRequest
        {
            IdSubscription = account.IdSubscription,
            ProductType = (ProductTypeEnum)8,
            HubFingerprint = ServiceFixture.Hub("rules-a")
        }, account.Token));
        // The `with` copy keeps the stranger's token but names the account's subscription. The
        // stranger has no access to it, so the answer is 403.
        await ServiceFixture.Fails(403, () => service.Bind(stranger with { IdSubscription = account.IdSubscription }, "rules-a"));
        ServiceFixture.Suspend(account);
        var suspended = await ServiceFixture.Fails(403, () => service.Bind(account, "rules-a"));
        Assert.Equal("Subscription is suspended or expired.", suspended.Message);
    }

    [Fact]
    public async Task Confirm_takes_the_bind_credential_and_assertion_and_refuses_a_wrong_credential_or_altered_assertion()
    {
        var account = await service.NewAccount();
        var bind = await service.Bind(account, "confirm-a");
        // Builds a confirm request from the bind response, changing only the credential. It reads
        // bind.LicenseAssertion at each call, so later changes to that object reach the request.
        ConfirmHubBindingRequest Confirm(string credential) => new()
        {
            IdSubscription = bind.IdSubscription,
            HubInstanceId = bind.HubInstanceId,
            HubCredential = credential,
            LicenseAssertion = bind.LicenseAssertion
        };

        await Client.ConfirmHubBindingAsync(Confirm(bind.HubCredential));
        await ServiceFixture.Fails(401, () => Client.ConfirmHubBindingAsync(Confirm("HUB-wrong")));
        // Raising DeviceLicenses after the service signed the assertion breaks its signature.
        // Confirm with the right credential therefore fails with 422, not 401.
        bind.LicenseAssertion!.Entitlements.DeviceLicenses += 1;
        var altered = await ServiceFixture.Fails(422, () => Client.ConfirmHubBindingAsync(Confirm(bind.HubCredential)));
        Assert.Equal("License assertion signature is invalid.", altered.Message);
    }

    [Fact]
    public async Task Release_frees_the_slot_detaches_the_hubs_clients_and_stops_its_attach_token()
    {
        var account = await service.NewAccount(hubLicenses: 1);
        var bind = await service.Bind(account, "rel-a");
        var machine = await service.Attach("rel-m", bind.LicenseAttachToken);
        var release = new ReleaseHubBindingRequest { IdSubscription = account.IdSubscription, HubInstanceId = bind.HubInstanceId };

        await Client.ReleaseHubBindingAsync(release, account.Token);

        // With the one binding released, the hub slot is free again: 1 remaining.
        Assert.Equal(1, Assert.Single(await Client.ListEntitlementsAsync(ServiceFixture.Product, account.Token)).RemainingHubSlots);
        Assert.Empty(await Client.ListClientsAsync(account.IdSubscription, account.Token));
        // Release also ends the sessions of the hub's clients, so the attached machine's token now
        // answers 401.
        await ServiceFixture.Fails(401, () => Client.GetLicenseStatusAsync(machine.MachineToken));
        await ServiceFixture.Fails(401, () => service.Attach("rel-n", bind.LicenseAttachToken));
        // Releasing a binding that is already released answers 404.
        await ServiceFixture.Fails(404, () => Client.ReleaseHubBindingAsync(release, account.Token));
    }

    [Fact]
    public async Task Transfer_moves_a_binding_to_a_new_hub_while_the_quota_is_full()
    {
        var account = await service.NewAccount(hubLicenses: 1);
        var old = await service.Bind(account, "tr-a");
        // Builds a transfer request for a new hub named by the caller. A null "from" asks for a
        // transfer without naming the binding it replaces.
        TransferHubBindingRequest Transfer(string? from, string hub) => new()
        {
            IdSubscription = account.IdSubscription,
            FromHubInstanceId = from,
            NewHubFingerprint = ServiceFixture.Hub(hub)
        };

        // The quota is full with tr-a bound. Naming tr-a as the source lets the move succeed
        // anyway.
        var moved = await Client.TransferHubBindingAsync(Transfer(old.HubInstanceId, "tr-b"), account.Token);

        Assert.NotEqual(old.HubInstanceId, moved.HubInstanceId);
        Assert.Equal(1, moved.ActiveHubCount);
        await service.Attach("tr-m", moved.LicenseAttachToken);
        // The old binding's attach token stops working after the move.
        await ServiceFixture.Fails(401, () => service.Attach("tr-n", old.LicenseAttachToken));
        // With no source binding named and the one slot held by tr-b, the transfer is refused with
        // 409.
        await ServiceFixture.Fails(409, () => Client.TransferHubBindingAsync(Transfer(null, "tr-c"), account.Token));
    }

    [Fact]
    public async Task Hub_bindings_list_active_ones_with_their_clients_and_released_ones_in_history()
    {
        var account = await service.NewAccount(hubLicenses: 2);
        var kept = await service.Bind(account, "list-a");
        var released = await service.Bind(account, "list-b");
        await service.Attach("list-m", kept.LicenseAttachToken);
        await Client.ReleaseHubBindingAsync(
            new ReleaseHubBindingRequest { IdSubscription = account.IdSubscription, HubInstanceId = released.HubInstanceId },
            account.Token);

        var list = await Client.ListHubBindingsAsync(account.IdSubscription, account.Token);

        // Two hub licenses, one binding left active after the release, one slot free, and one
        // client attached to the kept hub.
        Assert.Equal((2, 1, 1, 1), (list.HubLicenses, list.ActiveHubCount, list.RemainingHubSlots, list.AttachedClientCount));
        var active = Assert.Single(list.ActiveBindings);
        Assert.Equal((kept.HubInstanceId, 1), (active.HubInstanceId, active.ClientsOnHub));
        // The released binding moves to History and carries a release time.
        var history = Assert.Single(list.History);
        Assert.Equal(released.HubInstanceId, history.HubInstanceId);
        Assert.NotNull(history.ReleasedAt);
    }

    [Fact]
    public async Task Rotating_the_attach_token_stops_the_old_one_and_the_new_one_attaches()
    {
        var account = await service.NewAccount();
        var bind = await service.Bind(account, "rot-a");

        var rotated = await Client.RotateLicenseAttachTokenAsync(
            new RotateLicenseAttachTokenRequest { IdSubscription = account.IdSubscription, HubInstanceId = bind.HubInstanceId },
            account.Token);

        // After rotation, the bind's original attach token answers 401. The same machine then
        // attaches with the rotated one.
        await ServiceFixture.Fails(401, () => service.Attach("rot-m", bind.LicenseAttachToken));
        await service.Attach("rot-m", rotated.LicenseAttachToken);
    }
}

/*
 * Manages hub-bound licensing for subscriptions: a hub binds to a subscription, clients attach
 * through that binding, and machines refresh their sessions afterwards. A hub is bound,
 * transferred or reconciled, and each of these issues a fresh hub credential and a
 * subscription-scope attach grant. Clients then attach by presenting that grant, a single-use
 * registration key, or user authority over the subscription. Each state change runs in a database
 * transaction that first takes a per-subscription advisory lock and re-checks state under it. Only
 * hashes of the issued secrets are written to the database, and the plaintext goes back to the
 * caller once. License assertions are signed with an HMAC on the way out and verified the same way
 * when a hub confirms its binding.
 */
using System.Security.Cryptography;
using System.Text;
using AUTH.Host;
using ClientSDK.Licensing;
using DBMS;
using Utils;
using Models;

namespace AUTH;

/// <summary>Hub-bind licensing operations.</summary>
public static class LicensingService
{
    /// <summary>Deny reason when the subscription has no free hub slot.</summary>
    private const string HubQuotaFullDenial = "Hub quota full";

    /// <summary>
    /// Lists one entitlement per subscription the user has access to, keeping only those of the
    /// requested product type. Access rows whose subscription no longer exists are skipped. When a
    /// hub fingerprint is given, each entitlement also reports whether that hub is already bound,
    /// which can make a full subscription still bindable.
    /// </summary>
    public static IReadOnlyList<LicenseEntitlementResponse> ListEntitlements(
        Guid userId,
        ProductTypeEnum productType,
        MachineFingerprintDto? hubFingerprint = null)
    {
        var db = AuthProgram.DBAccess;
        var entitlements = new List<LicenseEntitlementResponse>();
        foreach (var access in db.UserAccess.ListByUser(userId))
        {
            var subscription = db.Subscription.Get(access.IdSubscription);
            if (subscription is null || subscription.ProductType != productType)
                continue;
            entitlements.Add(BuildEntitlement(db, subscription, hubFingerprint));
        }
        return entitlements;
    }

    /// <summary>
    /// Binds a hub, identified by its fingerprint, to a subscription and returns the plaintext hub
    /// credential, attach token and a signed license assertion. If the hub is already actively
    /// bound to this subscription, the call does not fail; it rotates that binding's secrets
    /// through ReconcileHubBinding instead.
    /// </summary>
    public static BindLicenseResponse BindSubscription(Guid userId, BindLicenseRequest request)
    {
        var db = AuthProgram.DBAccess;
        // Access is checked before the subscription is loaded, so a user without access gets 403
        // and never learns whether the subscription exists.
        EnsureUserAccess(db, userId, request.IdSubscription);

        var subscription = db.Subscription.Get(request.IdSubscription)
            ?? throw new LicensingException("Subscription not found.", 404);
        // The product type in the request is optional; it is compared only when present.
        if (request.ProductType.HasValue && request.ProductType.Value != subscription.ProductType)
            throw new LicensingException("productType does not match subscription.", 400);
        EnsureSubscriptionValid(subscription);

        LicensingFingerprint.ValidateFingerprint(request.HubFingerprint);
        // The instance id is derived from both the fingerprint and the subscription, so the same
        // hardware gets a different hub instance id under each subscription.
        var hubInstanceId = LicensingFingerprint.DeriveHubInstanceId(request.HubFingerprint, request.IdSubscription);

        // This first lookup runs outside the transaction and only picks the reconcile path; the
        // authoritative check is repeated under the lock below.
        var existing = db.HubBinding.FindActiveByInstanceAndSubscription(hubInstanceId, request.IdSubscription);
        if (existing is not null)
            return ReconcileHubBinding(db, userId, existing, subscription);

        var effectiveHubLicenses = EffectiveHubLicenses(subscription);
        // Secrets are generated before the transaction so the locked section does only database
        // work. Only the credential hash is stored; the plaintext goes back in the response.
        var hubCredential = GenerateOpaqueSecret("HUB");
        var hubCredentialHash = LicensingFingerprint.HashHubCredential(hubCredential);
        var attachToken = GenerateOpaqueSecret("LAT");
        var grantExpiresAt = ResolveGrantExpiry(subscription);
        var hubBindingId = Guid.NewGuid();

        using (var tx = db.BeginTransaction())
        {
            // The lock is taken before any read inside the transaction. Binds, transfers, releases
            // and attaches on the same subscription then see each other's committed state for the
            // re-check and quota count.
            db.AcquireSubscriptionAdvisoryLock(request.IdSubscription);

            // This catches a concurrent bind of the same hub that committed between the unlocked
            // lookup and the lock.
            if (db.HubBinding.FindActiveByInstanceAndSubscription(hubInstanceId, request.IdSubscription) is not null)
            {
                LicensingAuditHelper.LogDenied(
                    db,
                    "hub.bind",
                    "already_bound",
                    idSubscription: request.IdSubscription,
                    userId: userId);
                throw new LicensingException("Hub is already bound to this subscription.", 409);
            }

            // A false result is treated as the subscription having no free hub slot.
            // EffectiveHubLicenses supplies the limit, so a subscription with zero hub licenses
            // still allows one hub.
            if (!db.HubBinding.TryAddUnderHubQuota(
                    hubBindingId,
                    request.IdSubscription,
                    hubInstanceId,
                    userId,
                    hubCredentialHash,
                    effectiveHubLicenses,
                    "v1"))
            {
                LicensingAuditHelper.LogDenied(
                    db,
                    "hub.bind",
                    "hub_quota_full",
                    idSubscription: request.IdSubscription,
                    userId: userId);
                throw new LicensingException(HubQuotaFullDenial, 409);
            }

            // The active subscription-scope grant for this binding is revoked before the new one
            // is added, so each binding keeps at most one such grant.
            db.ClientAttachGrant.RevokeActiveSubscriptionGrantByHubBinding(hubBindingId);
            db.ClientAttachGrant.Add(
                hubBindingId,
                request.IdSubscription,
                "subscription",
                LicensingFingerprint.HashGrantSecret(attachToken),
                grantExpiresAt,
                createdBy: userId,
                credentialMode: "opaque");

            LicensingAuditHelper.LogSuccess(
                db,
                "hub.bind",
                idSubscription: request.IdSubscription,
                idHubBinding: hubBindingId,
                userId: userId);
            // The exceptions above leave the using block before Commit, so none of the writes from
            // a denied bind are committed.
            tx.Commit();
        }

        // The counts are read after commit, so they include the binding just added.
        var attachedClientCount = db.Endpoint.CountActiveClientsBySubscription(request.IdSubscription);
        var activeHubCount = db.HubBinding.CountActiveBySubscription(request.IdSubscription);
        var assertion = BuildLicenseAssertion(subscription);

        return new BindLicenseResponse
        {
            IdSubscription = request.IdSubscription,
            SubscriptionCode = subscription.SubscriptionCode,
            HubInstanceId = hubInstanceId,
            LicenseAttachToken = attachToken,
            LicenseAttachTokenExpiresAt = grantExpiresAt,
            HubCredential = hubCredential,
            LicenseAssertion = assertion,
            DeviceLicenses = subscription.SubscriptionLicense.DeviceLicenses,
            AttachedClientCount = attachedClientCount,
            HubLicenses = effectiveHubLicenses,
            ActiveHubCount = activeHubCount
        };
    }

    /// <summary>
    /// Confirms that a hub binding is active.
    /// Verifies idSubscription + hubInstanceId + hubCredential + licenseAssertion.
    /// </summary>
    public static void ConfirmHubBinding(ConfirmHubBindingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.IdSubscription == Guid.Empty)
            throw new LicensingException("idSubscription is required.", 400);
        if (string.IsNullOrWhiteSpace(request.HubInstanceId))
            throw new LicensingException("hubInstanceId is required.", 400);
        if (string.IsNullOrWhiteSpace(request.HubCredential))
            throw new LicensingException("hubCredential is required.", 400);
        if (request.LicenseAssertion is null)
            throw new LicensingException("licenseAssertion is required.", 400);

        var db = AuthProgram.DBAccess;
        // The instance id is trimmed here before lookup. The other methods pass HubInstanceId
        // through unchanged.
        var binding = db.HubBinding.FindActiveByInstanceAndSubscription(
            request.HubInstanceId.Trim(),
            request.IdSubscription);
        if (binding is null)
        {
            LicensingAuditHelper.LogDenied(
                db,
                "hub.confirm",
                "binding_not_found",
                idSubscription: request.IdSubscription);
            throw new LicensingException("Active hub binding not found.", 404);
        }

        // The presented credential is hashed the same way as at bind time, and only the hashes are
        // compared.
        var credentialHash = LicensingFingerprint.HashHubCredential(request.HubCredential);
        if (!db.HubBinding.VerifyHubCredential(binding.Id, credentialHash))
        {
            LicensingAuditHelper.LogDenied(
                db,
                "hub.confirm",
                "invalid_hub_credential",
                idSubscription: request.IdSubscription,
                idHubBinding: binding.Id);
            throw new LicensingException("Hub credential is invalid.", 401);
        }

        var subscription = db.Subscription.Get(request.IdSubscription);
        if (subscription is null)
        {
            LicensingAuditHelper.LogDenied(
                db,
                "hub.confirm",
                "subscription_not_found",
                idSubscription: request.IdSubscription,
                idHubBinding: binding.Id);
            throw new LicensingException("Subscription not found.", 404);
        }

        // Both checks throw LicensingException. The catch writes the exception message as the
        // denial reason and rethrows, so every failure is audited with the original status code.
        try
        {
            EnsureSubscriptionValid(subscription);
            VerifyLicenseAssertion(request.LicenseAssertion, subscription);
        }
        catch (LicensingException ex)
        {
            LicensingAuditHelper.LogDenied(
                db,
                "hub.confirm",
                ex.Message,
                idSubscription: request.IdSubscription,
                idHubBinding: binding.Id);
            throw;
        }

        LicensingAuditHelper.LogSuccess(
            db,
            "hub.confirm",
            idSubscription: request.IdSubscription,
            idHubBinding: binding.Id);
    }

    /// <summary>
    /// Releases one active hub binding after checking access. The work runs under the subscription
    /// lock in its own transaction; see ReleaseBindingCore for what is released.
    /// </summary>
    public static void ReleaseBinding(Guid userId, ReleaseHubBindingRequest request)
    {
        var db = AuthProgram.DBAccess;
        EnsureUserAccess(db, userId, request.IdSubscription);
        using (var tx = db.BeginTransaction())
        {
            db.AcquireSubscriptionAdvisoryLock(request.IdSubscription);
            ReleaseBindingCore(db, userId, request);
            tx.Commit();
        }
    }

    /// <summary>
    /// Moves a subscription's hub slot to a new hub: it optionally releases the old binding, then
    /// binds the new fingerprint, all in one transaction. It returns the same shape as
    /// BindSubscription. Unlike bind, a new hub that is already bound is rejected with 409 rather
    /// than reconciled.
    /// </summary>
    public static BindLicenseResponse TransferBinding(Guid userId, TransferHubBindingRequest request)
    {
        var db = AuthProgram.DBAccess;
        EnsureUserAccess(db, userId, request.IdSubscription);

        var subscription = db.Subscription.Get(request.IdSubscription)
            ?? throw new LicensingException("Subscription not found.", 404);
        if (request.ProductType.HasValue && request.ProductType.Value != subscription.ProductType)
            throw new LicensingException("productType does not match subscription.", 400);
        EnsureSubscriptionValid(subscription);

        LicensingFingerprint.ValidateFingerprint(request.NewHubFingerprint);
        var newHubInstanceId = LicensingFingerprint.DeriveHubInstanceId(
            request.NewHubFingerprint,
            request.IdSubscription);

        var effectiveHubLicenses = EffectiveHubLicenses(subscription);
        var hubCredential = GenerateOpaqueSecret("HUB");
        var hubCredentialHash = LicensingFingerprint.HashHubCredential(hubCredential);
        var attachToken = GenerateOpaqueSecret("LAT");
        var grantExpiresAt = ResolveGrantExpiry(subscription);
        var hubBindingId = Guid.NewGuid();

        using (var tx = db.BeginTransaction())
        {
            db.AcquireSubscriptionAdvisoryLock(request.IdSubscription);

            // The old binding is released first and inside the same transaction, which frees its
            // slot before the quota check. For example, with 1 hub license and 1 active hub, a
            // transfer still succeeds. If the new bind is then denied, the exception leaves before
            // Commit, so the release is not committed either.
            if (!string.IsNullOrWhiteSpace(request.FromHubInstanceId))
            {
                // If FromHubInstanceId names no active binding, ReleaseBindingCore throws 404 and
                // the whole transfer stops.
                ReleaseBindingCore(
                    db,
                    userId,
                    new ReleaseHubBindingRequest
                    {
                        IdSubscription = request.IdSubscription,
                        HubInstanceId = request.FromHubInstanceId
                    });
            }

            if (db.HubBinding.FindActiveByInstanceAndSubscription(newHubInstanceId, request.IdSubscription) is not null)
            {
                LicensingAuditHelper.LogDenied(
                    db,
                    "hub.transfer",
                    "already_bound",
                    idSubscription: request.IdSubscription,
                    userId: userId);
                throw new LicensingException("Hub is already bound to this subscription.", 409);
            }

            if (!db.HubBinding.TryAddUnderHubQuota(
                    hubBindingId,
                    request.IdSubscription,
                    newHubInstanceId,
                    userId,
                    hubCredentialHash,
                    effectiveHubLicenses,
                    "v1"))
            {
                LicensingAuditHelper.LogDenied(
                    db,
                    "hub.transfer",
                    "hub_quota_full",
                    idSubscription: request.IdSubscription,
                    userId: userId);
                throw new LicensingException(HubQuotaFullDenial, 409);
            }

            db.ClientAttachGrant.RevokeActiveSubscriptionGrantByHubBinding(hubBindingId);
            db.ClientAttachGrant.Add(
                hubBindingId,
                request.IdSubscription,
                "subscription",
                LicensingFingerprint.HashGrantSecret(attachToken),
                grantExpiresAt,
                createdBy: userId,
                credentialMode: "opaque");

            // The previous instance id goes into the audit context so the success record links the
            // old hub to the new binding.
            LicensingAuditHelper.LogSuccess(
                db,
                "hub.transfer",
                idSubscription: request.IdSubscription,
                idHubBinding: hubBindingId,
                userId: userId,
                context: new { fromHubInstanceId = request.FromHubInstanceId });
            tx.Commit();
        }

        var attachedClientCount = db.Endpoint.CountActiveClientsBySubscription(request.IdSubscription);
        var activeHubCount = db.HubBinding.CountActiveBySubscription(request.IdSubscription);
        var assertion = BuildLicenseAssertion(subscription);

        return new BindLicenseResponse
        {
            IdSubscription = request.IdSubscription,
            SubscriptionCode = subscription.SubscriptionCode,
            HubInstanceId = newHubInstanceId,
            LicenseAttachToken = attachToken,
            LicenseAttachTokenExpiresAt = grantExpiresAt,
            HubCredential = hubCredential,
            LicenseAssertion = assertion,
            DeviceLicenses = subscription.SubscriptionLicense.DeviceLicenses,
            AttachedClientCount = attachedClientCount,
            HubLicenses = effectiveHubLicenses,
            ActiveHubCount = activeHubCount
        };
    }

    /// <summary>
    /// Returns the hub slot summary with active bindings and released ones. RemainingHubSlots is
    /// clamped at zero: 2 licenses with 3 active gives 0, not -1.
    /// </summary>
    public static HubBindingsResponse ListBindings(Guid userId, Guid idSubscription)
    {
        var db = AuthProgram.DBAccess;
        EnsureUserAccess(db, userId, idSubscription);
        var subscription = db.Subscription.Get(idSubscription)
            ?? throw new LicensingException("Subscription not found.", 404);

        var hubLicenses = EffectiveHubLicenses(subscription);
        var active = db.HubBinding.ListBySubscription(idSubscription, onlyActive: true);
        // History is taken from the full list and filtered to rows with a ReleasedAt value. The
        // active rows are left out because they have none.
        var history = db.HubBinding
            .ListBySubscription(idSubscription, onlyActive: false)
            .Where(b => b.ReleasedAt.HasValue)
            .ToList();

        return new HubBindingsResponse
        {
            HubLicenses = hubLicenses,
            ActiveHubCount = active.Count,
            RemainingHubSlots = Math.Max(0, hubLicenses - active.Count),
            DeviceLicenses = subscription.SubscriptionLicense.DeviceLicenses,
            AttachedClientCount = db.Endpoint.CountActiveClientsBySubscription(idSubscription),
            ActiveBindings = active.Select(b => new HubBindingListItemResponse
            {
                IdHubBinding = b.Id,
                HubInstanceId = b.HubInstanceId,
                BoundAt = b.BoundAt,
                ClientsOnHub = db.Endpoint.CountActiveClientsByHubBinding(b.Id)
            }).ToList(),
            History = history.Select(b => new HubBindingListItemResponse
            {
                IdHubBinding = b.Id,
                HubInstanceId = b.HubInstanceId,
                BoundAt = b.BoundAt,
                ReleasedAt = b.ReleasedAt,
                ClientsOnHub = 0
            }).ToList()
        };
    }

    /// <summary>
    /// Attaches a client machine to a subscription through a hub binding and returns a machine
    /// token, a machine signature and a signed license assertion. The rate limit is applied before
    /// any other work, including fingerprint validation. Credentials are tried in a fixed order:
    /// licenseAttachToken, registrationKey, attachToken, then idSubscription with an authenticated
    /// user. The first non-blank one wins, even if it is invalid.
    /// </summary>
    public static AttachClientResponse AttachClient(AttachClientRequest request, Guid? userId, string clientIp)
    {
        EnforceAttachRateLimit(clientIp);

        var db = AuthProgram.DBAccess;
        LicensingFingerprint.ValidateFingerprint(request.Fingerprint);
        ClientAttachGrant grant;
        Guid subscriptionId;
        Guid hubBindingId;

        if (!string.IsNullOrWhiteSpace(request.LicenseAttachToken))
        {
            // All three token forms resolve the same way: the plaintext is hashed and an active
            // grant with that hash is looked up. Scope is not restricted by which field carried
            // the token.
            grant = ResolveGrant(db, request.LicenseAttachToken!);
            subscriptionId = grant.IdSubscription;
            hubBindingId = grant.IdHubBinding;
        }
        else if (!string.IsNullOrWhiteSpace(request.RegistrationKey))
        {
            grant = ResolveGrant(db, request.RegistrationKey!);
            subscriptionId = grant.IdSubscription;
            hubBindingId = grant.IdHubBinding;
        }
        else if (!string.IsNullOrWhiteSpace(request.AttachToken))
        {
            grant = ResolveGrant(db, request.AttachToken!);
            subscriptionId = grant.IdSubscription;
            hubBindingId = grant.IdHubBinding;
        }
        else if (request.IdSubscription is { } idSubscription && userId.HasValue)
        {
            // On the user path, the first active binding in the returned list is used, and the
            // binding must have an active subscription-scope grant.
            EnsureUserAccess(db, userId.Value, idSubscription);
            subscriptionId = idSubscription;
            var bindings = db.HubBinding.ListBySubscription(subscriptionId, onlyActive: true);
            if (bindings.Count == 0)
                throw new LicensingException("No active hub binding for subscription.", 409);
            hubBindingId = bindings[0].Id;
            grant = db.ClientAttachGrant.FindActiveSubscriptionGrantByHubBinding(hubBindingId)
                ?? throw new LicensingException("No active attach grant for subscription.", 409);
        }
        else
        {
            throw new LicensingException(
                "Provide licenseAttachToken, registrationKey, attachToken, or idSubscription with user Auth.",
                400);
        }

        // The grant's binding must still be active. A grant left over from a released hub is
        // refused here with an audit record.
        var activeHub = db.HubBinding.GetActive(hubBindingId);
        if (activeHub is null)
        {
            LicensingAuditHelper.LogDenied(
                db,
                "client.attach",
                "hub_not_active",
                idSubscription: subscriptionId,
                idHubBinding: hubBindingId);
            throw new LicensingException("Hub binding is not active.", 409);
        }

        var subscription = db.Subscription.Get(subscriptionId)
            ?? throw new LicensingException("Subscription not found.", 404);
        try
        {
            EnsureSubscriptionValid(subscription);
        }
        catch (LicensingException)
        {
            LicensingAuditHelper.LogDenied(
                db,
                "client.attach",
                "subscription_invalid",
                idSubscription: subscriptionId,
                idHubBinding: hubBindingId);
            throw;
        }

        try
        {
            // The grant is checked again for revocation, expiry and use count. The user path found
            // its grant by a different lookup, and this also covers a grant that expired since it
            // was resolved.
            ValidateGrantForUse(grant);
        }
        catch (LicensingException ex)
        {
            LicensingAuditHelper.LogDenied(
                db,
                "client.attach",
                ex.Message,
                idSubscription: subscriptionId,
                idHubBinding: hubBindingId);
            throw;
        }

        // The machine id depends on the subscription as well as the fingerprint. Because of that,
        // the cross-subscription check below works on this derived id.
        var machineId = LicensingFingerprint.DeriveMachineId(request.Fingerprint, subscriptionId);
        // This random 64-character signature is passed to AddClient and returned only in this
        // response. RefreshMachineSession later compares a presented token against the endpoint's
        // stored Signature.
        var machineSignature = PasswordGenerator.GenerateRandomPassword(64);

        Guid endpointId;
        using (var tx = db.BeginTransaction())
        {
            db.AcquireSubscriptionAdvisoryLock(subscriptionId);

            var existingAnywhere = db.Endpoint.FindActiveByMachineId(machineId);
            // A device already active under a different subscription is refused. One that is
            // active under this subscription counts as a re-attach.
            if (existingAnywhere is not null && existingAnywhere.IdSubscription != subscriptionId)
            {
                LicensingAuditHelper.LogDenied(
                    db,
                    "client.attach",
                    "machine_on_other_subscription",
                    idSubscription: subscriptionId,
                    idHubBinding: hubBindingId);
                throw new LicensingException("Device is already registered on another subscription.", 409);
            }

            var deviceQuota = subscription.SubscriptionLicense.DeviceLicenses;
            var currentCount = db.Endpoint.CountActiveClientsBySubscription(subscriptionId);
            var isNewDevice = existingAnywhere is null;
            // A device quota of 0 means no limit. The quota applies only to new devices. For
            // example, with 5 licenses and 5 active clients, a new machine gets 409, but an
            // already-registered machine passes.
            if (isNewDevice && deviceQuota > 0 && currentCount >= deviceQuota)
            {
                LicensingAuditHelper.LogDenied(
                    db,
                    "client.attach",
                    "device_quota_full",
                    idSubscription: subscriptionId,
                    idHubBinding: hubBindingId);
                throw new LicensingException("Device license quota is full for this subscription.", 409);
            }

            // Only client-scope grants (registration keys) count uses, and only for a new device.
            // The increment happens under the lock, so two concurrent attaches cannot both use a
            // single-use key.
            if (isNewDevice &&
                grant.GrantScope == "client" &&
                !db.ClientAttachGrant.TryIncrementUseCount(grant.Id))
            {
                LicensingAuditHelper.LogDenied(
                    db,
                    "client.attach",
                    "grant_exhausted",
                    idSubscription: subscriptionId,
                    idHubBinding: hubBindingId);
                throw new LicensingException("Attach grant is exhausted.", 409);
            }

            endpointId = db.Endpoint.AddClient(
                subscriptionId,
                machineId,
                machineSignature,
                hubBindingId,
                "client",
                "v1");
            LicensingAuditHelper.LogSuccess(
                db,
                "client.attach",
                idSubscription: subscriptionId,
                idHubBinding: hubBindingId,
                idEndpoint: endpointId);
            tx.Commit();
        }

        // The token lifetime is MachineTokenMinutes from now, rounded to whole Unix seconds.
        // ExpiresAt is rebuilt from those seconds so it matches the token exactly.
        var expiresAtUnix = AuthTokenClock.ToUnixSeconds(AuthTokenClock.UtcNow.AddMinutes(AuthTokenClock.MachineTokenMinutes));
        var machineToken = APIFuncAUTH.CreateMachineTokenPublic(endpointId, machineId, expiresAtUnix);

        return new AttachClientResponse
        {
            IdEndpoint = endpointId,
            MachineId = machineId,
            MachineToken = machineToken,
            MachineSignature = machineSignature,
            ExpiresAt = AuthTokenClock.FromUnixSeconds(expiresAtUnix),
            LicenseAssertion = BuildLicenseAssertion(subscription)
        };
    }

    /// <summary>
    /// Reports validity for the endpoint's subscription, with a freshly signed assertion. An
    /// invalid subscription does not throw here; it is reported as SubscriptionValid false.
    /// </summary>
    public static LicenseStatusResponse GetLicenseStatus(Guid endpointId)
    {
        var db = AuthProgram.DBAccess;
        var endpoint = db.Endpoint.Get(endpointId)
            ?? throw new LicensingException("Endpoint not found.", 404);
        var subscription = db.Subscription.Get(endpoint.IdSubscription)
            ?? throw new LicensingException("Subscription not found.", 404);

        var valid = IsSubscriptionValid(subscription);
        var expiresAtUnix = AuthTokenClock.ToUnixSeconds(
            AuthTokenClock.UtcNow.AddMinutes(AuthTokenClock.MachineTokenMinutes));

        return new LicenseStatusResponse
        {
            SubscriptionValid = valid,
            IdSubscription = subscription.Id,
            LicenseAssertion = BuildLicenseAssertion(subscription),
            TokenExpiresAt = AuthTokenClock.FromUnixSeconds(expiresAtUnix),
            RefreshBy = AuthTokenClock.UtcNow.AddMinutes(AuthTokenClock.MachineTokenMinutes / 2)
        };
    }

    /// <summary>
    /// Deletes an endpoint and audits it. Access is checked only when a user id is supplied; with
    /// null, no access check runs.
    /// </summary>
    public static void DetachClient(Guid endpointId, Guid? userId)
    {
        var db = AuthProgram.DBAccess;
        var endpoint = db.Endpoint.Get(endpointId)
            ?? throw new LicensingException("Endpoint not found.", 404);

        if (userId.HasValue)
            EnsureUserAccess(db, userId.Value, endpoint.IdSubscription);

        // A false result from Delete is reported as not found. This covers an endpoint removed
        // between the Get and the Delete.
        if (!db.Endpoint.Delete(endpointId))
            throw new LicensingException("Endpoint not found.", 404);

        LicensingAuditHelper.LogSuccess(
            db,
            "client.detach",
            idSubscription: endpoint.IdSubscription,
            idHubBinding: endpoint.IdHubBinding,
            idEndpoint: endpointId,
            userId: userId);
    }

    public static IReadOnlyList<ClientEndpointListItemResponse> ListClients(Guid userId, Guid idSubscription)
    {
        var db = AuthProgram.DBAccess;
        EnsureUserAccess(db, userId, idSubscription);
        // Released bindings are included in the lookup so that clients still tied to an old hub
        // can show its instance id.
        var bindings = db.HubBinding.ListBySubscription(idSubscription, onlyActive: false)
            .ToDictionary(b => b.Id, b => b.HubInstanceId);
        var endpoints = db.Endpoint.ListClientsBySubscription(idSubscription);
        return endpoints.Select(e => new ClientEndpointListItemResponse
        {
            IdEndpoint = e.Id,
            MachineId = e.MachineId,
            CreatedAt = e.CreatedAt,
            IdHubBinding = e.IdHubBinding,
            HubInstanceId = e.IdHubBinding is { } hb && bindings.TryGetValue(hb, out var instanceId)
                ? instanceId
                : null
        }).ToList();
    }

    public static IReadOnlyList<ClientAttachGrantListItemResponse> ListAttachGrants(Guid userId, Guid idSubscription)
    {
        var db = AuthProgram.DBAccess;
        EnsureUserAccess(db, userId, idSubscription);

        var bindings = db.HubBinding.ListBySubscription(idSubscription, onlyActive: false)
            .ToDictionary(b => b.Id, b => b.HubInstanceId);
        var now = AuthTokenClock.UtcNow;
        // IsActive is computed from the current time, so a grant expiring exactly now counts as
        // inactive, matching ValidateGrantForUse. Use counts are reported but are not part of
        // IsActive.
        return db.ClientAttachGrant.ListBySubscription(idSubscription).Select(g => new ClientAttachGrantListItemResponse
        {
            GrantId = g.Id,
            IdHubBinding = g.IdHubBinding,
            HubInstanceId = bindings.TryGetValue(g.IdHubBinding, out var instanceId) ? instanceId : string.Empty,
            GrantScope = g.GrantScope,
            Label = g.Label,
            MaxUses = g.MaxUses,
            UseCount = g.UseCount,
            ExpiresAt = g.ExpiresAt,
            RevokedAt = g.RevokedAt,
            IsActive = g.RevokedAt is null && g.ExpiresAt > now
        }).ToList();
    }

    /// <summary>
    /// Replaces a bound hub's subscription attach token: the active subscription-scope grant is
    /// revoked and a new one is issued. The hub credential is left unchanged. The plaintext token
    /// appears only in the response.
    /// </summary>
    public static RotateLicenseAttachTokenResponse RotateLicenseAttachToken(
        Guid userId,
        RotateLicenseAttachTokenRequest request)
    {
        var db = AuthProgram.DBAccess;
        EnsureUserAccess(db, userId, request.IdSubscription);

        var subscription = db.Subscription.Get(request.IdSubscription)
            ?? throw new LicensingException("Subscription not found.", 404);
        EnsureSubscriptionValid(subscription);

        var binding = db.HubBinding.FindActiveByInstanceAndSubscription(
            request.HubInstanceId,
            request.IdSubscription)
            ?? throw new LicensingException("Active hub binding not found.", 404);

        var attachToken = GenerateOpaqueSecret("LAT");
        var grantExpiresAt = ResolveGrantExpiry(subscription);

        using (var tx = db.BeginTransaction())
        {
            db.AcquireSubscriptionAdvisoryLock(request.IdSubscription);
            db.ClientAttachGrant.RevokeActiveSubscriptionGrantByHubBinding(binding.Id);
            db.ClientAttachGrant.Add(
                binding.Id,
                request.IdSubscription,
                "subscription",
                LicensingFingerprint.HashGrantSecret(attachToken),
                grantExpiresAt,
                createdBy: userId,
                credentialMode: "opaque");
            LicensingAuditHelper.LogSuccess(db, "grant.rotate", request.IdSubscription, binding.Id, userId: userId);
            tx.Commit();
        }

        return new RotateLicenseAttachTokenResponse
        {
            IdSubscription = request.IdSubscription,
            HubInstanceId = request.HubInstanceId,
            LicenseAttachToken = attachToken,
            LicenseAttachTokenExpiresAt = grantExpiresAt
        };
    }

    /// <summary>
    /// Issues a single-use client-scope registration key for one active binding. Existing grants
    /// are not revoked, so several keys can be outstanding at once, each good for one new device.
    /// The key expires at the same time a subscription grant would.
    /// </summary>
    public static CreateClientRegistrationKeyResponse CreateClientRegistrationKey(
        Guid userId,
        CreateClientRegistrationKeyRequest request)
    {
        var db = AuthProgram.DBAccess;
        EnsureUserAccess(db, userId, request.IdSubscription);

        var subscription = db.Subscription.Get(request.IdSubscription)
            ?? throw new LicensingException("Subscription not found.", 404);
        EnsureSubscriptionValid(subscription);

        var binding = db.HubBinding.FindActiveByInstanceAndSubscription(
            request.HubInstanceId,
            request.IdSubscription)
            ?? throw new LicensingException("Active hub binding not found.", 404);

        var registrationKey = GenerateOpaqueSecret("REG");
        var grantExpiresAt = ResolveGrantExpiry(subscription);
        Guid grantId;

        using (var tx = db.BeginTransaction())
        {
            db.AcquireSubscriptionAdvisoryLock(request.IdSubscription);
            grantId = db.ClientAttachGrant.Add(
                binding.Id,
                request.IdSubscription,
                "client",
                LicensingFingerprint.HashGrantSecret(registrationKey),
                grantExpiresAt,
                maxUses: 1,
                createdBy: userId,
                label: request.Label,
                credentialMode: "opaque");
            LicensingAuditHelper.LogSuccess(
                db,
                "grant.create",
                request.IdSubscription,
                binding.Id,
                userId: userId,
                context: new { scope = "client", label = request.Label });
            tx.Commit();
        }

        return new CreateClientRegistrationKeyResponse
        {
            GrantId = grantId,
            RegistrationKey = registrationKey,
            ExpiresAt = grantExpiresAt
        };
    }

    /// <summary>
    /// Revokes any grant the user can reach through its subscription. Access is checked against the
    /// grant's own subscription, so the grant must be loaded first.
    /// </summary>
    public static void RevokeAttachGrant(Guid userId, Guid grantId)
    {
        var db = AuthProgram.DBAccess;
        var grant = db.ClientAttachGrant.Get(grantId)
            ?? throw new LicensingException("Attach grant not found.", 404);
        EnsureUserAccess(db, userId, grant.IdSubscription);
        // A false result from Revoke is reported as already revoked, with 409.
        if (!db.ClientAttachGrant.Revoke(grantId))
            throw new LicensingException("Attach grant is already revoked.", 409);
        LicensingAuditHelper.LogSuccess(
            db,
            "grant.revoke",
            idSubscription: grant.IdSubscription,
            idHubBinding: grant.IdHubBinding,
            userId: userId);
    }

    /// <summary>
    /// Issues a new machine token for a registered machine that presents its stored signature. An
    /// unknown machine or a wrong signature gives 401; a missing or invalid subscription gives 403.
    /// The stored signature itself is returned unchanged.
    /// </summary>
    public static LoginMachineResponse RefreshMachineSession(LoginMachineRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.MachineId))
            throw new LicensingException("machineId is required.", 400);

        var db = AuthProgram.DBAccess;
        var endpoint = db.Endpoint.FindActiveByMachineId(request.MachineId)
            ?? throw new LicensingException("Machine not registered.", 401);

        // Blank tokens become an empty string so the comparison always gets a non-null value.
        var presented = string.IsNullOrWhiteSpace(request.Token) ? string.Empty : request.Token;
        if (!FixedTimeEqualsUtf8(endpoint.Signature, presented))
            throw new LicensingException("Invalid machine signature.", 401);

        var subscription = db.Subscription.Get(endpoint.IdSubscription);
        if (subscription is null || !IsSubscriptionValid(subscription))
            throw new LicensingException("Subscription is not valid.", 403);

        var expiresAtUnix = AuthTokenClock.ToUnixSeconds(
            AuthTokenClock.UtcNow.AddMinutes(AuthTokenClock.MachineTokenMinutes));
        var machineToken = APIFuncAUTH.CreateMachineTokenPublic(endpoint.Id, endpoint.MachineId, expiresAtUnix);

        return new LoginMachineResponse
        {
            Success = true,
            Signature = endpoint.Signature,
            MachineToken = machineToken,
            ExpiresAt = AuthTokenClock.FromUnixSeconds(expiresAtUnix)
        };
    }

    /// <summary>
    /// Revokes the binding's subscription grant, soft-deletes its clients and marks it released,
    /// then audits. Callers must already hold an open transaction and the subscription lock, as
    /// ReleaseBinding and TransferBinding do.
    /// </summary>
    private static void ReleaseBindingCore(DBAccess db, Guid userId, ReleaseHubBindingRequest request)
    {
        var binding = db.HubBinding.FindActiveByInstanceAndSubscription(
            request.HubInstanceId,
            request.IdSubscription)
            ?? throw new LicensingException("Active hub binding not found.", 404);

        db.ClientAttachGrant.RevokeActiveSubscriptionGrantByHubBinding(binding.Id);
        db.Endpoint.SoftDeleteClientsByHubBinding(binding.Id);
        // A false result means the binding could not be released, for example if it was no longer
        // active, and the caller's transaction is abandoned with a 409.
        if (!db.HubBinding.Release(binding.Id, userId))
            throw new LicensingException("Failed to release hub binding.", 409);

        LicensingAuditHelper.LogSuccess(
            db,
            "hub.release",
            idSubscription: request.IdSubscription,
            idHubBinding: binding.Id,
            userId: userId);
    }

    private static ClientAttachGrant ResolveGrant(DBAccess db, string plaintext)
    {
        // Grants are stored only as hashes, so the presented plaintext is hashed with
        // HashGrantSecret and looked up by that hash. Anything that fails to match gives the same
        // 401.
        var hash = LicensingFingerprint.HashGrantSecret(plaintext);
        return db.ClientAttachGrant.FindActiveByHash(hash)
            ?? throw new LicensingException("Invalid or expired attach grant.", 401);
    }

    private static void ValidateGrantForUse(ClientAttachGrant grant)
    {
        // A grant whose ExpiresAt equals the current instant already counts as expired.
        if (grant.RevokedAt.HasValue || grant.ExpiresAt <= AuthTokenClock.UtcNow)
            throw new LicensingException("Attach grant is revoked or expired.", 401);
        // Only client-scope grants with a MaxUses value can be exhausted. For example, MaxUses 1
        // and UseCount 1 gives 409. Subscription-scope grants have no use limit here.
        if (grant.GrantScope == "client" &&
            grant.MaxUses.HasValue && grant.UseCount >= grant.MaxUses.Value)
            throw new LicensingException("Attach grant is exhausted.", 409);
    }

    /// <summary>
    /// Handles a bind request for a hub already bound to this subscription by keeping the binding
    /// and rotating its secrets. A new hub credential hash replaces the old one, and the
    /// subscription grant is replaced. Holders of the previous credential or token stop matching.
    /// </summary>
    private static BindLicenseResponse ReconcileHubBinding(
        DBAccess db,
        Guid userId,
        HubBinding binding,
        Subscription subscription)
    {
        var hubCredential = GenerateOpaqueSecret("HUB");
        var hubCredentialHash = LicensingFingerprint.HashHubCredential(hubCredential);
        var attachToken = GenerateOpaqueSecret("LAT");
        var grantExpiresAt = ResolveGrantExpiry(subscription);

        using (var tx = db.BeginTransaction())
        {
            db.AcquireSubscriptionAdvisoryLock(subscription.Id);

            // A false result from the update means the binding stopped being active after the
            // unlocked lookup in BindSubscription. That case gets a 404 and is audited.
            if (!db.HubBinding.UpdateHubCredentialHash(binding.Id, hubCredentialHash))
            {
                LicensingAuditHelper.LogDenied(
                    db,
                    "hub.bind.reconcile",
                    "binding_not_active",
                    idSubscription: subscription.Id,
                    idHubBinding: binding.Id,
                    userId: userId);
                throw new LicensingException("Active hub binding not found.", 404);
            }

            db.ClientAttachGrant.RevokeActiveSubscriptionGrantByHubBinding(binding.Id);
            db.ClientAttachGrant.Add(
                binding.Id,
                subscription.Id,
                "subscription",
                LicensingFingerprint.HashGrantSecret(attachToken),
                grantExpiresAt,
                createdBy: userId,
                credentialMode: "opaque");

            LicensingAuditHelper.LogSuccess(
                db,
                "hub.bind.reconcile",
                idSubscription: subscription.Id,
                idHubBinding: binding.Id,
                userId: userId);
            tx.Commit();
        }

        var attachedClientCount = db.Endpoint.CountActiveClientsBySubscription(subscription.Id);
        var activeHubCount = db.HubBinding.CountActiveBySubscription(subscription.Id);
        var assertion = BuildLicenseAssertion(subscription);

        return new BindLicenseResponse
        {
            IdSubscription = subscription.Id,
            SubscriptionCode = subscription.SubscriptionCode,
            HubInstanceId = binding.HubInstanceId,
            LicenseAttachToken = attachToken,
            LicenseAttachTokenExpiresAt = grantExpiresAt,
            HubCredential = hubCredential,
            LicenseAssertion = assertion,
            DeviceLicenses = subscription.SubscriptionLicense.DeviceLicenses,
            AttachedClientCount = attachedClientCount,
            HubLicenses = EffectiveHubLicenses(subscription),
            ActiveHubCount = activeHubCount
        };
    }

    /// <summary>
    /// Computes whether a subscription can take a hub bind. When a fingerprint is supplied, it also
    /// checks whether that hub is already bound, because a rebind reconciles and needs no free
    /// slot.
    /// </summary>
    private static LicenseEntitlementResponse BuildEntitlement(
        DBAccess db,
        Subscription subscription,
        MachineFingerprintDto? hubFingerprint = null)
    {
        var effectiveHubLicenses = EffectiveHubLicenses(subscription);
        var activeHubCount = db.HubBinding.CountActiveBySubscription(subscription.Id);
        var remainingHubSlots = Math.Max(0, effectiveHubLicenses - activeHubCount);
        var hubOnSubscription = false;
        if (hubFingerprint is not null)
        {
            LicensingFingerprint.ValidateFingerprint(hubFingerprint);
            var hubInstanceId = LicensingFingerprint.DeriveHubInstanceId(hubFingerprint, subscription.Id);
            hubOnSubscription = db.HubBinding.FindActiveByInstanceAndSubscription(hubInstanceId, subscription.Id)
                                is not null;
        }

        // The answer needs a valid subscription and then either a free slot or an existing
        // binding. For example, with 2 licenses, 2 active hubs and this hub among them, CanBind is
        // true and DenialReason is null.
        var canBind = IsSubscriptionValid(subscription) && (remainingHubSlots > 0 || hubOnSubscription);
        string? denialReason = null;
        if (!IsSubscriptionValid(subscription))
            denialReason = "Subscription is suspended or expired.";
        else if (remainingHubSlots <= 0 && !hubOnSubscription)
            denialReason = HubQuotaFullDenial;

        return new LicenseEntitlementResponse
        {
            IdSubscription = subscription.Id,
            SubscriptionCode = subscription.SubscriptionCode,
            ProductType = subscription.ProductType,
            DeviceLicenses = subscription.SubscriptionLicense.DeviceLicenses,
            AttachedClientCount = db.Endpoint.CountActiveClientsBySubscription(subscription.Id),
            HubLicenses = effectiveHubLicenses,
            ActiveHubCount = activeHubCount,
            RemainingHubSlots = remainingHubSlots,
            CanBind = canBind,
            DenialReason = denialReason,
            SubscriptionLicense = SubscriptionResponse.FromEntity(subscription).SubscriptionLicense
        };
    }

    /// <summary>
    /// Checks run in order: matching ids and product, a present signature, the HMAC, then the
    /// validity window. Every failure gives 422.
    /// </summary>
    private static void VerifyLicenseAssertion(LicenseAssertionDto assertion, Subscription subscription)
    {
        if (assertion.IdSubscription != subscription.Id)
            throw new LicensingException("License assertion idSubscription does not match the binding subscription.", 422);
        if (assertion.ProductType != subscription.ProductType)
            throw new LicensingException("License assertion productType does not match the subscription.", 422);
        if (string.IsNullOrWhiteSpace(assertion.Signature))
            throw new LicensingException("License assertion signature is missing.", 422);

        // The expected signature is recomputed the same way BuildLicenseAssertion computes it. For
        // that to match, SerializeForSigning must give the same text whether or not Signature is
        // set.
        var payload = LicensingAssertionJsonSerializer.SerializeForSigning(assertion);
        var expected = Convert.ToBase64String(HMACSHA256.HashData(
            AuthKeyDerivation.LicenseAssertionKey,
            Encoding.UTF8.GetBytes(payload)));
        // The comparison is fixed-time, so response timing does not show how many leading
        // characters matched.
        if (!FixedTimeEqualsUtf8(assertion.Signature, expected))
            throw new LicensingException("License assertion signature is invalid.", 422);

        var now = AuthTokenClock.UtcNow;
        if (now < assertion.ValidFrom)
            throw new LicensingException("License assertion is not yet valid.", 422);
        // A null ValidUntil means the assertion does not expire. A time exactly at ValidUntil is
        // still accepted.
        if (assertion.ValidUntil.HasValue && now > assertion.ValidUntil.Value)
            throw new LicensingException("License assertion has expired.", 422);
    }

    /// <summary>
    /// Signs the assertion with HMAC-SHA256 under the license assertion key, over the serialized
    /// payload, before Signature is set. ValidUntil prefers the license end date over the
    /// subscription end date, the same order ResolveGrantExpiry uses.
    /// </summary>
    private static LicenseAssertionDto BuildLicenseAssertion(Subscription subscription)
    {
        var assertion = new LicenseAssertionDto
        {
            IdSubscription = subscription.Id,
            ProductType = subscription.ProductType,
            ValidFrom = subscription.SubscriptionLicense.StartDate,
            ValidUntil = subscription.SubscriptionLicense.EndDate ?? subscription.EndDate,
            Entitlements = SubscriptionResponse.FromEntity(subscription).SubscriptionLicense
        };
        var payload = LicensingAssertionJsonSerializer.SerializeForSigning(assertion);
        assertion.Signature = Convert.ToBase64String(HMACSHA256.HashData(
            AuthKeyDerivation.LicenseAssertionKey,
            Encoding.UTF8.GetBytes(payload)));
        return assertion;
    }

    private static int EffectiveHubLicenses(Subscription subscription)
    {
        var hubLicenses = subscription.SubscriptionLicense.HubLicenses;
        // Zero or negative hub licenses count as one. For example, 0 gives 1 and 3 gives 3, so
        // every subscription allows at least one hub.
        return hubLicenses > 0 ? hubLicenses : 1;
    }

    /// <summary>
    /// The license end date is used first, then the subscription end date. If neither is set, or
    /// the chosen date is not in the future, the grant expires ten years from now.
    /// </summary>
    private static DateTime ResolveGrantExpiry(Subscription subscription)
    {
        DateTime? expires = subscription.SubscriptionLicense.EndDate ?? subscription.EndDate;
        if (expires.HasValue && expires.Value > AuthTokenClock.UtcNow)
            return expires.Value;
        return AuthTokenClock.UtcNow.AddYears(10);
    }

    private static void EnsureSubscriptionValid(Subscription subscription)
    {
        if (!IsSubscriptionValid(subscription))
            throw new LicensingException("Subscription is suspended or expired.", 403);
    }

    /// <summary>
    /// Valid means not suspended and inside both the subscription's window and the license's
    /// window. A license StartDate of default is treated as unset. An EndDate equal to now still
    /// counts as valid, because only strictly earlier dates fail.
    /// </summary>
    private static bool IsSubscriptionValid(Subscription subscription)
    {
        if (subscription.SuspensionStatus != SuspensionStatusEnum.Active)
            return false;
        var now = AuthTokenClock.UtcNow;
        if (subscription.StartDate > now)
            return false;
        if (subscription.EndDate.HasValue && subscription.EndDate.Value < now)
            return false;
        var identity = subscription.SubscriptionLicense;
        if (identity.StartDate != default && identity.StartDate > now)
            return false;
        if (identity.EndDate.HasValue && identity.EndDate.Value < now)
            return false;
        return true;
    }

    private static void EnsureUserAccess(DBAccess db, Guid userId, Guid idSubscription)
    {
        try
        {
            // The returned access level is not used. Only the InvalidOperationException is taken
            // to mean the user has no access, and it becomes a 403.
            db.UserAccess.GetAccessLevel(userId, idSubscription);
        }
        catch (InvalidOperationException)
        {
            throw new LicensingException("User does not have access to this subscription.", 403);
        }
    }

    private static string GenerateOpaqueSecret(string prefix)
    {
        // 24 random bytes encode to 32 Base64 characters with no padding. Mapping '+' and '/' to
        // '-' and '_' makes the result URL-safe, so "HUB" gives a 36-character string.
        var bytes = RandomNumberGenerator.GetBytes(24);
        var body = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return $"{prefix}-{body}";
    }

    /// <summary>
    /// Compares UTF-8 bytes in fixed time. When the lengths differ, it still runs one comparison
    /// over the actual bytes against zeros before returning false, so the time spent follows the
    /// presented length.
    /// </summary>
    private static bool FixedTimeEqualsUtf8(string expected, string actual)
    {
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        var actualBytes = Encoding.UTF8.GetBytes(actual);
        if (expectedBytes.Length != actualBytes.Length)
        {
            CryptographicOperations.FixedTimeEquals(
                actualBytes.AsSpan(),
                new byte[actualBytes.Length].AsSpan());
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }

    private static void EnforceAttachRateLimit(string clientIp)
    {
        var db = AuthProgram.DBAccess;
        var ip = string.IsNullOrWhiteSpace(clientIp) ? "unknown" : clientIp;
        // The window is the number of whole minutes since the Unix epoch. For example, 125 seconds
        // falls in window 2, and so does any second up to 179.
        var windowStart = AuthTokenClock.ToUnixSeconds(AuthTokenClock.UtcNow) / 60L;
        var count = db.LicensingAttachRateLimit.RecordAttemptAndGetCount(ip, windowStart);
        const int maxPerMinute = 30;
        // Requests are counted per IP, with blank IPs all sharing the "unknown" key. Once more
        // than 30 attempts are counted in the same minute window, further attempts get 429.
        if (count > maxPerMinute)
            throw new LicensingException("Too many attach attempts. Try again later.", 429);
    }
}

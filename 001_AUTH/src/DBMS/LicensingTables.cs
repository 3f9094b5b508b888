/*
 * Table accessors for hub bindings, client attach grants and endpoints, each running parameterized
 * SQL through the shared PostgreSQL helper and mapping rows by column position in a private Read.
 * No statement here deletes a row: bindings end by setting released_at, grants by revoked_at or
 * expiry, endpoints by deleted_at, and most lookups filter on those columns. Quota and use-count
 * limits are checked inside the INSERT or UPDATE itself, and the bool methods report success by
 * checking that exactly one row changed.
 */
using Models;
using Npgsql;

namespace DBMS;

/// <summary>Hub bindings; a binding is active until released_at is set.</summary>
public class HubBindingTable
{
    /// <summary>
    /// Column order here must match the ordinal reads in Read below.
    /// </summary>
    private const string Columns = "id, id_subscription, hub_instance_id, bound_at, released_at";
    private readonly PostgreSQL _db;

    public HubBindingTable(PostgreSQL db)
    {
        _db = db;
    }

    /// <summary>
    /// Only an unreleased row matches; the query has no ORDER BY, so if several active rows for one
    /// hub and subscription existed, whichever comes first is returned.
    /// </summary>
    public HubBinding? FindActiveByInstanceAndSubscription(string hubInstanceId, Guid idSubscription) =>
        _db.Query(
            $"SELECT {Columns} FROM hub_bindings WHERE hub_instance_id = @hub AND id_subscription = @subscription AND released_at IS NULL",
            Read,
            ("hub", hubInstanceId),
            ("subscription", idSubscription)).FirstOrDefault();

    public HubBinding? GetActive(Guid id) =>
        _db.Query($"SELECT {Columns} FROM hub_bindings WHERE id = @id AND released_at IS NULL", Read, ("id", id))
            .FirstOrDefault();

    public List<HubBinding> ListBySubscription(Guid idSubscription, bool onlyActive) =>
        _db.Query(
            $"SELECT {Columns} FROM hub_bindings WHERE id_subscription = @subscription AND (NOT @onlyActive OR released_at IS NULL) ORDER BY bound_at, id",
            Read,
            ("subscription", idSubscription),
            ("onlyActive", onlyActive));

    /// <summary>
    /// count(*) comes back from PostgreSQL as bigint, hence Scalar&lt;long&gt; and then the cast to
    /// int.
    /// </summary>
    public int CountActiveBySubscription(Guid idSubscription) =>
        (int)_db.Scalar<long>(
            "SELECT count(*) FROM hub_bindings WHERE id_subscription = @subscription AND released_at IS NULL",
            ("subscription", idSubscription));

    /// <summary>Inserts the binding only while the subscription's active bindings are fewer than
    /// hubLicenses.</summary>
    public bool TryAddUnderHubQuota(
        Guid id,
        Guid idSubscription,
        string hubInstanceId,
        Guid boundBy,
        string hubCredentialHash,
        int hubLicenses,
        string bindingVersion) =>
        _db.Execute(
            """
            INSERT INTO hub_bindings (id, id_subscription, hub_instance_id, bound_by, hub_credential_hash, binding_version)
            SELECT @id, @subscription, @hub, @boundBy, @hash, @version
            WHERE (SELECT count(*) FROM hub_bindings WHERE id_subscription = @subscription AND released_at IS NULL) < @hubLicenses
            """,
            ("id", id),
            ("subscription", idSubscription),
            ("hub", hubInstanceId),
            ("boundBy", boundBy),
            ("hash", hubCredentialHash),
            ("version", bindingVersion),
            ("hubLicenses", hubLicenses)) == 1;

    /// <summary>
    /// A released binding never verifies, even when the hash matches.
    /// </summary>
    public bool VerifyHubCredential(Guid id, string hubCredentialHash) =>
        _db.Scalar<bool>(
            "SELECT EXISTS (SELECT 1 FROM hub_bindings WHERE id = @id AND hub_credential_hash = @hash AND released_at IS NULL)",
            ("id", id),
            ("hash", hubCredentialHash));

    /// <summary>
    /// Returns false for an unknown or released binding; the old hash is overwritten, so afterwards
    /// only the new one passes VerifyHubCredential.
    /// </summary>
    public bool UpdateHubCredentialHash(Guid id, string hubCredentialHash) =>
        _db.Execute(
            "UPDATE hub_bindings SET hub_credential_hash = @hash WHERE id = @id AND released_at IS NULL",
            ("id", id),
            ("hash", hubCredentialHash)) == 1;

    /// <summary>
    /// The released_at IS NULL guard makes a second release return false instead of overwriting the
    /// first release time and user.
    /// </summary>
    public bool Release(Guid id, Guid releasedBy) =>
        _db.Execute(
            "UPDATE hub_bindings SET released_at = now(), released_by = @user WHERE id = @id AND released_at IS NULL",
            ("id", id),
            ("user", releasedBy)) == 1;

    /// <summary>
    /// released_at is read as a nullable DateTime, so an active binding maps to ReleasedAt null.
    /// </summary>
    private static HubBinding Read(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(0),
        IdSubscription = r.GetGuid(1),
        HubInstanceId = r.GetString(2),
        BoundAt = r.GetDateTime(3),
        ReleasedAt = r.GetFieldValue<DateTime?>(4)
    };
}

/// <summary>Attach grants, found by the hash of their secret.</summary>
public class ClientAttachGrantTable
{
    /// <summary>
    /// Column order here must match the ordinal reads in Read below.
    /// </summary>
    private const string Columns =
        "id, id_hub_binding, id_subscription, grant_scope, label, max_uses, use_count, expires_at, revoked_at";
    private readonly PostgreSQL _db;

    public ClientAttachGrantTable(PostgreSQL db)
    {
        _db = db;
    }

    /// <summary>
    /// The id comes from the column default and is returned through RETURNING id; null optional
    /// arguments reach the database as SQL NULL, and credentialMode defaults to opaque.
    /// </summary>
    public Guid Add(
        Guid idHubBinding,
        Guid idSubscription,
        string grantScope,
        string secretHash,
        DateTime expiresAt,
        int? maxUses = null,
        Guid? createdBy = null,
        string? label = null,
        string credentialMode = "opaque") =>
        _db.Scalar<Guid>(
            """
            INSERT INTO client_attach_grants
                (id_hub_binding, id_subscription, grant_scope, secret_hash, expires_at, max_uses, created_by, label, credential_mode)
            VALUES (@hub, @subscription, @scope, @hash, @expires, @maxUses, @createdBy, @label, @mode)
            RETURNING id
            """,
            ("hub", idHubBinding),
            ("subscription", idSubscription),
            ("scope", grantScope),
            ("hash", secretHash),
            ("expires", expiresAt),
            ("maxUses", maxUses),
            ("createdBy", createdBy),
            ("label", label),
            ("mode", credentialMode));

    /// <summary>
    /// Unlike the Find methods, this returns the grant even when it is revoked or expired.
    /// </summary>
    public ClientAttachGrant? Get(Guid id) =>
        _db.Query($"SELECT {Columns} FROM client_attach_grants WHERE id = @id", Read, ("id", id)).FirstOrDefault();

    /// <summary>
    /// Expiry is compared with the database clock now(), not the application clock; a grant whose
    /// expires_at equals now already counts as expired.
    /// </summary>
    public ClientAttachGrant? FindActiveByHash(string secretHash) =>
        _db.Query(
            $"SELECT {Columns} FROM client_attach_grants WHERE secret_hash = @hash AND revoked_at IS NULL AND expires_at > now()",
            Read,
            ("hash", secretHash)).FirstOrDefault();

    /// <summary>
    /// When several active subscription-scope grants exist for the binding, the most recently
    /// created one is returned.
    /// </summary>
    public ClientAttachGrant? FindActiveSubscriptionGrantByHubBinding(Guid idHubBinding) =>
        _db.Query(
            $"SELECT {Columns} FROM client_attach_grants WHERE id_hub_binding = @hub AND grant_scope = 'subscription' AND revoked_at IS NULL AND expires_at > now() ORDER BY created_at DESC LIMIT 1",
            Read,
            ("hub", idHubBinding)).FirstOrDefault();

    /// <summary>
    /// Revokes every active subscription-scope grant of the binding, not only the newest, and
    /// changes nothing when there is none.
    /// </summary>
    public void RevokeActiveSubscriptionGrantByHubBinding(Guid idHubBinding) =>
        _db.Execute(
            "UPDATE client_attach_grants SET revoked_at = now() WHERE id_hub_binding = @hub AND grant_scope = 'subscription' AND revoked_at IS NULL",
            ("hub", idHubBinding));

    /// <summary>Counts one use; false once MaxUses is reached.</summary>
    public bool TryIncrementUseCount(Guid id) =>
        _db.Execute(
            "UPDATE client_attach_grants SET use_count = use_count + 1 WHERE id = @id AND (max_uses IS NULL OR use_count < max_uses)",
            ("id", id)) == 1;

    /// <summary>
    /// Lists all grants of the subscription, revoked and expired ones included, oldest first.
    /// </summary>
    public List<ClientAttachGrant> ListBySubscription(Guid idSubscription) =>
        _db.Query(
            $"SELECT {Columns} FROM client_attach_grants WHERE id_subscription = @subscription ORDER BY created_at, id",
            Read,
            ("subscription", idSubscription));

    /// <summary>False when the grant is already revoked.</summary>
    public bool Revoke(Guid id) =>
        _db.Execute(
            "UPDATE client_attach_grants SET revoked_at = now() WHERE id = @id AND revoked_at IS NULL",
            ("id", id)) == 1;

    /// <summary>
    /// label is nullable, so IsDBNull guards the string read; a null MaxUses means no limit,
    /// matching the max_uses IS NULL branch of TryIncrementUseCount.
    /// </summary>
    private static ClientAttachGrant Read(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(0),
        IdHubBinding = r.GetGuid(1),
        IdSubscription = r.GetGuid(2),
        GrantScope = r.GetString(3),
        Label = r.IsDBNull(4) ? null : r.GetString(4),
        MaxUses = r.GetFieldValue<int?>(5),
        UseCount = r.GetInt32(6),
        ExpiresAt = r.GetDateTime(7),
        RevokedAt = r.GetFieldValue<DateTime?>(8)
    };
}

/// <summary>Attached machines; delete is a soft delete through deleted_at.</summary>
public class EndpointTable
{
    /// <summary>
    /// Column order here must match the ordinal reads in Read below.
    /// </summary>
    private const string Columns = "id, id_subscription, machine_id, signature, id_hub_binding, created_at";
    private readonly PostgreSQL _db;

    public EndpointTable(PostgreSQL db)
    {
        _db = db;
    }

    /// <summary>
    /// The id is generated by the database; created_at defaults to clock_timestamp(), which unlike
    /// now() advances within a transaction, so endpoints added in one transaction still get
    /// distinct, ordered times.
    /// </summary>
    public Guid AddClient(
        Guid idSubscription,
        string machineId,
        string signature,
        Guid idHubBinding,
        string kind,
        string version) =>
        _db.Scalar<Guid>(
            """
            INSERT INTO endpoints (id_subscription, machine_id, signature, id_hub_binding, kind, version)
            VALUES (@subscription, @machine, @signature, @hub, @kind, @version)
            RETURNING id
            """,
            ("subscription", idSubscription),
            ("machine", machineId),
            ("signature", signature),
            ("hub", idHubBinding),
            ("kind", kind),
            ("version", version));

    /// <summary>The endpoint while it is not deleted.</summary>
    public Models.Endpoint? Get(Guid id) =>
        _db.Query($"SELECT {Columns} FROM endpoints WHERE id = @id AND deleted_at IS NULL", Read, ("id", id))
            .FirstOrDefault();

    /// <summary>
    /// Soft delete; returns false when the id is unknown or already deleted.
    /// </summary>
    public bool Delete(Guid id) =>
        _db.Execute("UPDATE endpoints SET deleted_at = now() WHERE id = @id AND deleted_at IS NULL", ("id", id)) == 1;

    /// <summary>
    /// Only rows of kind client on the binding are marked; rows of other kinds on the same binding
    /// stay active.
    /// </summary>
    public void SoftDeleteClientsByHubBinding(Guid idHubBinding) =>
        _db.Execute(
            "UPDATE endpoints SET deleted_at = now() WHERE id_hub_binding = @hub AND kind = 'client' AND deleted_at IS NULL",
            ("hub", idHubBinding));

    /// <summary>The newest active endpoint of the machine, on any subscription.</summary>
    public Models.Endpoint? FindActiveByMachineId(string machineId) =>
        _db.Query(
            $"SELECT {Columns} FROM endpoints WHERE machine_id = @machine AND deleted_at IS NULL ORDER BY created_at DESC LIMIT 1",
            Read,
            ("machine", machineId)).FirstOrDefault();

    /// <summary>
    /// Returns every active client row, so a machine attached twice appears twice here although the
    /// count methods count it once.
    /// </summary>
    public List<Models.Endpoint> ListClientsBySubscription(Guid idSubscription) =>
        _db.Query(
            $"SELECT {Columns} FROM endpoints WHERE id_subscription = @subscription AND kind = 'client' AND deleted_at IS NULL ORDER BY created_at",
            Read,
            ("subscription", idSubscription));

    /// <summary>Active client machines: a machine attached twice holds one device slot.</summary>
    public int CountActiveClientsBySubscription(Guid idSubscription) =>
        (int)_db.Scalar<long>(
            "SELECT count(DISTINCT machine_id) FROM endpoints WHERE id_subscription = @subscription AND kind = 'client' AND deleted_at IS NULL",
            ("subscription", idSubscription));

    /// <summary>
    /// Same DISTINCT machine_id rule as the subscription count: two active rows for one machine on
    /// this binding count as 1.
    /// </summary>
    public int CountActiveClientsByHubBinding(Guid idHubBinding) =>
        (int)_db.Scalar<long>(
            "SELECT count(DISTINCT machine_id) FROM endpoints WHERE id_hub_binding = @hub AND kind = 'client' AND deleted_at IS NULL",
            ("hub", idHubBinding));

    /// <summary>
    /// id_hub_binding is nullable in the schema, so it is read as Guid?.
    /// </summary>
    private static Models.Endpoint Read(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(0),
        IdSubscription = r.GetGuid(1),
        MachineId = r.GetString(2),
        Signature = r.GetString(3),
        IdHubBinding = r.GetFieldValue<Guid?>(4),
        CreatedAt = r.GetDateTime(5)
    };
}

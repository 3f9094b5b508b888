/*
 * Accessors for users, user access, subscriptions, attach rate limits and the licensing audit log,
 * each running parameterized SQL through the shared PostgreSQL helper. User lookups return only id
 * and email, and the password check runs inside PostgreSQL through crypt, so the stored hash is
 * never selected. The rate-limit and audit classes only write; the rate limit returns the updated
 * count from the same statement.
 */
using Models;

namespace DBMS;

public class UserTable
{
    private readonly PostgreSQL _db;

    public UserTable(PostgreSQL db)
    {
        _db = db;
    }
    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public User? Get(Guid id) =>
        _db.Query("SELECT id, email FROM users WHERE id = @id", Read, ("id", id)).FirstOrDefault();

    /// <summary>The user whose bcrypt password hash (pgcrypto) matches, or null.</summary>
    public User? FindByCredentials(string email, string password) =>
        _db.Query(
            "SELECT id, email FROM users WHERE lower(email) = lower(@email) AND password_hash = crypt(@password, password_hash)",
            Read,
            ("email", email),
            ("password", password)).FirstOrDefault();

    /// <summary>
    /// Reads id and email by position, matching the SELECT lists of both queries above.
    /// </summary>
    private static User Read(Npgsql.NpgsqlDataReader r) => new() { Id = r.GetGuid(0), Email = r.GetString(1) };
}

public class UserAccessTable
{
    private readonly PostgreSQL _db;

    public UserAccessTable(PostgreSQL db)
    {
        _db = db;
    }
    /// <summary>
    /// Empty list when the user has no access rows; ordering by subscription id keeps the order
    /// stable.
    /// </summary>
    public List<UserAccess> ListByUser(Guid userId) =>
        _db.Query(
            "SELECT id_user, id_subscription, access_level FROM user_access WHERE id_user = @user ORDER BY id_subscription",
            r => new UserAccess { IdUser = r.GetGuid(0), IdSubscription = r.GetGuid(1), AccessLevel = r.GetString(2) },
            ("user", userId));

    /// <exception cref="InvalidOperationException">The user has no access to the subscription.</exception>
    public string GetAccessLevel(Guid userId, Guid idSubscription) =>
        _db.Scalar<string>(
            "SELECT access_level FROM user_access WHERE id_user = @user AND id_subscription = @subscription",
            ("user", userId),
            ("subscription", idSubscription))
        ?? throw new InvalidOperationException("No access row for this user and subscription.");
}

public class SubscriptionTable
{
    private readonly PostgreSQL _db;

    public SubscriptionTable(PostgreSQL db)
    {
        _db = db;
    }
    /// <summary>
    /// Returns null for an unknown id. The integer columns are cast straight to the enums, so an
    /// unlisted number passes through as an unnamed enum value; a null license_start_date becomes
    /// default(DateTime) while a null license end stays null.
    /// </summary>
    public Subscription? Get(Guid id) =>
        _db.Query(
            """
            SELECT id, product_type, subscription_code, suspension_status, start_date, end_date,
                   device_licenses, hub_licenses, license_start_date, license_end_date
            FROM subscriptions WHERE id = @id
            """,
            r => new Subscription
            {
                Id = r.GetGuid(0),
                ProductType = (ProductTypeEnum)r.GetInt32(1),
                SubscriptionCode = r.GetString(2),
                SuspensionStatus = (SuspensionStatusEnum)r.GetInt32(3),
                StartDate = r.GetDateTime(4),
                EndDate = r.GetFieldValue<DateTime?>(5),
                SubscriptionLicense = new SubscriptionLicense
                {
                    DeviceLicenses = r.GetInt32(6),
                    HubLicenses = r.GetInt32(7),
                    StartDate = r.GetFieldValue<DateTime?>(8) ?? default,
                    EndDate = r.GetFieldValue<DateTime?>(9)
                }
            },
            ("id", id)).FirstOrDefault();
}

/// <summary>
/// Counts attach attempts per address and window start in one upsert: the first call for a pair
/// inserts 1, and a third call with the same ip and windowStart returns 3; the window size is set
/// by how windowStart is computed.
/// </summary>
public class LicensingAttachRateLimitTable
{
    private readonly PostgreSQL _db;

    public LicensingAttachRateLimitTable(PostgreSQL db)
    {
        _db = db;
    }
    /// <summary>Counts this attempt in the address's window and returns the window's count.</summary>
    public int RecordAttemptAndGetCount(string ip, long windowStart) =>
        _db.Scalar<int>(
            """
            INSERT INTO licensing_attach_rate_limits (ip, window_start, attempts) VALUES (@ip, @window, 1)
            ON CONFLICT (ip, window_start) DO UPDATE SET attempts = licensing_attach_rate_limits.attempts + 1
            RETURNING attempts
            """,
            ("ip", ip),
            ("window", windowStart));
}

public class LicensingAuditTable
{
    private readonly PostgreSQL _db;

    public LicensingAuditTable(PostgreSQL db)
    {
        _db = db;
    }
    /// <summary>
    /// contextJson is sent as text and cast to jsonb in SQL, so it must be valid JSON or null, or
    /// the insert fails.
    /// </summary>
    public void Add(
        string action,
        string outcome,
        string? reason,
        Guid? idSubscription,
        Guid? idHubBinding,
        Guid? idEndpoint,
        Guid? userId,
        string? contextJson) =>
        _db.Execute(
            """
            INSERT INTO licensing_audit (action, outcome, reason, id_subscription, id_hub_binding, id_endpoint, id_user, context)
            VALUES (@action, @outcome, @reason, @subscription, @hub, @endpoint, @user, CAST(@context AS jsonb))
            """,
            ("action", action),
            ("outcome", outcome),
            ("reason", reason),
            ("subscription", idSubscription),
            ("hub", idHubBinding),
            ("endpoint", idEndpoint),
            ("user", userId),
            ("context", contextJson));
}

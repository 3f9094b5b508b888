/*
 * Ties one PostgreSQL instance to its table accessors; each accessor is built with this same
 * instance, so all of them share its data source and any transaction open on it.
 */
namespace DBMS;

/// <summary>The service's tables, each reached through its accessor.</summary>
public class DBAccess : PostgreSQL
{
    /// <summary>
    /// The accessors only hold a reference, so construction needs no connection, but OpenConnection
    /// must run before any table call or the DataSource getter throws.
    /// </summary>
    public DBAccess()
    {
        User = new UserTable(this);
        UserAccess = new UserAccessTable(this);
        Subscription = new SubscriptionTable(this);
        HubBinding = new HubBindingTable(this);
        ClientAttachGrant = new ClientAttachGrantTable(this);
        Endpoint = new EndpointTable(this);
        LicensingAttachRateLimit = new LicensingAttachRateLimitTable(this);
        LicensingAudit = new LicensingAuditTable(this);
    }

    public UserTable User { get; }
    public UserAccessTable UserAccess { get; }
    public SubscriptionTable Subscription { get; }
    public HubBindingTable HubBinding { get; }
    public ClientAttachGrantTable ClientAttachGrant { get; }
    public EndpointTable Endpoint { get; }
    public LicensingAttachRateLimitTable LicensingAttachRateLimit { get; }
    public LicensingAuditTable LicensingAudit { get; }
}

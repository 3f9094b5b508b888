namespace Models;

public class HubBinding
{
    public Guid Id { get; set; }
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public DateTime BoundAt { get; set; }
    public DateTime? ReleasedAt { get; set; }
}

/// <summary>
/// A hashed attach credential: "subscription" scope for a hub's license attach token, "client"
/// scope for a registration key.
/// </summary>
public class ClientAttachGrant
{
    public Guid Id { get; set; }
    public Guid IdHubBinding { get; set; }
    public Guid IdSubscription { get; set; }
    public string GrantScope { get; set; } = string.Empty;
    public string? Label { get; set; }
    public int? MaxUses { get; set; }
    public int UseCount { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
}

/// <summary>An attached machine; Signature is what RefreshMachineSession compares.</summary>
public class Endpoint
{
    public Guid Id { get; set; }
    public Guid IdSubscription { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public Guid? IdHubBinding { get; set; }
    public DateTime CreatedAt { get; set; }
}

/*
 * Request and response shapes for attaching a client machine, listing attached endpoints and
 * attach grants, and reading a machine's license status.
 */
namespace ClientSDK.Licensing.Models;

/// <summary>The first non-blank of LicenseAttachToken, RegistrationKey, AttachToken is used;
/// with none, IdSubscription and a user token.</summary>
public class AttachClientRequest
{
    public MachineFingerprintDto Fingerprint { get; set; } = new();
    public string? LicenseAttachToken { get; set; }
    public string? RegistrationKey { get; set; }
    public string? AttachToken { get; set; }
    public Guid? IdSubscription { get; set; }
}

public class AttachClientResponse
{
    public Guid IdEndpoint { get; set; }
    public string MachineId { get; set; } = string.Empty;
    /// <summary>
    /// Bearer token for GetLicenseStatusAsync, which takes it as machineAuthToken.
    /// </summary>
    public string MachineToken { get; set; } = string.Empty;
    /// <summary>
    /// Paired with MachineId, this is the value RefreshMachineSessionAsync takes as
    /// machineSignature.
    /// </summary>
    public string MachineSignature { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public LicenseAssertionDto? LicenseAssertion { get; set; }
}

public class ClientEndpointListItemResponse
{
    public Guid IdEndpoint { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Nullable, as on the Endpoint entity, so an endpoint need not belong to a hub binding.
    /// </summary>
    public Guid? IdHubBinding { get; set; }
    public string? HubInstanceId { get; set; }
}

public class ClientAttachGrantListItemResponse
{
    public Guid GrantId { get; set; }
    public Guid IdHubBinding { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public string GrantScope { get; set; } = string.Empty;
    public string? Label { get; set; }
    public int? MaxUses { get; set; }
    public int UseCount { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public bool IsActive { get; set; }
}

public class LicenseStatusResponse
{
    public bool SubscriptionValid { get; set; }
    public Guid IdSubscription { get; set; }
    /// <summary>
    /// May be null; when present, LicenseAssertionVerifier can check its signature and validity
    /// window.
    /// </summary>
    public LicenseAssertionDto? LicenseAssertion { get; set; }
    public DateTime TokenExpiresAt { get; set; }
    public DateTime RefreshBy { get; set; }
}

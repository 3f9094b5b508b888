/*
 * Messages for the hub lifecycle: the machine fingerprint, binding a hub to a subscription, and
 * confirming, releasing and transferring that binding. They also cover listing bindings, rotating
 * the hub's license attach token and issuing client registration keys.
 */
namespace ClientSDK.Licensing.Models;

/// <summary>
/// The service answers 400 unless SchemaVersion is 1, Kind is "hub" or "client", Platform and
/// ProductInstanceId are non-blank, and HostnameHash is 64 hex digits.
/// </summary>
public class MachineFingerprintDto
{
    public int SchemaVersion { get; set; }
    public string Platform { get; set; } = string.Empty;
    public string ProductInstanceId { get; set; } = string.Empty;
    public string HostnameHash { get; set; } = string.Empty;
    /// <summary>
    /// OsVersion enters neither validation nor any derived id.
    /// </summary>
    public string OsVersion { get; set; } = string.Empty;
    /// <summary>"hub" or "client".</summary>
    public string Kind { get; set; } = string.Empty;
    /// <summary>
    /// Optional; a null hash enters the machine id as empty text, so adding one later yields a
    /// different machine id.
    /// </summary>
    public string? CpuIdHash { get; set; }
    public string? BoardIdHash { get; set; }
}

public class BindLicenseRequest
{
    public Guid IdSubscription { get; set; }
    public ProductTypeEnum? ProductType { get; set; }
    public MachineFingerprintDto HubFingerprint { get; set; } = new();
}

public class BindLicenseResponse
{
    public Guid IdSubscription { get; set; }
    public string SubscriptionCode { get; set; } = string.Empty;
    /// <summary>
    /// Built by the service as "hub-" plus the first 32 hex digits of a hash over the subscription,
    /// install id and hostname hash. That makes 36 characters, the same each time one install
    /// rebinds to one subscription.
    /// </summary>
    public string HubInstanceId { get; set; } = string.Empty;
    public string LicenseAttachToken { get; set; } = string.Empty;
    public DateTime LicenseAttachTokenExpiresAt { get; set; }
    /// <summary>
    /// Sent back unchanged in ConfirmHubBindingRequest.HubCredential.
    /// </summary>
    public string HubCredential { get; set; } = string.Empty;
    public LicenseAssertionDto? LicenseAssertion { get; set; }
    public int DeviceLicenses { get; set; }
    public int AttachedClientCount { get; set; }
    public int HubLicenses { get; set; }
    public int ActiveHubCount { get; set; }
}

public class ConfirmHubBindingRequest
{
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public string HubCredential { get; set; } = string.Empty;
    public LicenseAssertionDto? LicenseAssertion { get; set; }
}

public class ReleaseHubBindingRequest
{
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
}

public class TransferHubBindingRequest
{
    public Guid IdSubscription { get; set; }
    public ProductTypeEnum? ProductType { get; set; }
    public string? FromHubInstanceId { get; set; }
    public MachineFingerprintDto NewHubFingerprint { get; set; } = new();
}

public class HubBindingsResponse
{
    public int HubLicenses { get; set; }
    public int ActiveHubCount { get; set; }
    public int RemainingHubSlots { get; set; }
    public int DeviceLicenses { get; set; }
    public int AttachedClientCount { get; set; }
    public List<HubBindingListItemResponse> ActiveBindings { get; set; } = new();
    public List<HubBindingListItemResponse> History { get; set; } = new();
}

public class HubBindingListItemResponse
{
    public Guid IdHubBinding { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public DateTime BoundAt { get; set; }
    public DateTime? ReleasedAt { get; set; }
    public int ClientsOnHub { get; set; }
}

public class RotateLicenseAttachTokenRequest
{
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
}

public class RotateLicenseAttachTokenResponse
{
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public string LicenseAttachToken { get; set; } = string.Empty;
    public DateTime LicenseAttachTokenExpiresAt { get; set; }
}

public class CreateClientRegistrationKeyRequest
{
    public Guid IdSubscription { get; set; }
    /// <summary>
    /// The key is issued under one hub binding, named by its instance id.
    /// </summary>
    public string HubInstanceId { get; set; } = string.Empty;
    /// <summary>
    /// Optional; it reappears as Label in the grant listing.
    /// </summary>
    public string? Label { get; set; }
}

public class CreateClientRegistrationKeyResponse
{
    public Guid GrantId { get; set; }
    public string RegistrationKey { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

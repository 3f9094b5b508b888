/*
 * Shared shapes: the Response envelope every route answers with, the AuthInfo token override,
 * license terms and the signed license assertion, entitlement listings, and login messages for
 * users and machines.
 */
namespace ClientSDK.Licensing.Models;

/// <summary>Product a subscription licenses; sent and stored as its number.</summary>
public enum ProductTypeEnum
{
}

/// <summary>Envelope of every service answer; on failure ErrorData carries the message.</summary>
public class Response<T>
{
    public bool Success { get; set; }
    /// <summary>
    /// SendAsync reads this as a JsonElement and converts it to the caller's type only after
    /// Success is true.
    /// </summary>
    public T? Data { get; set; }
    public BackendError? ErrorData { get; set; }
}

/// <summary>
/// Code is the service's own error code, separate from the HTTP status that
/// LicensingClientException carries.
/// </summary>
public record BackendError(int Code, string Message);

/// <summary>Credentials a call authenticates with; its token replaces the token argument.</summary>
public class AuthInfo
{
    /// <summary>
    /// Because LicensingClient uses ?? here, an empty Token still takes precedence over the token
    /// argument, and no Authorization header is then sent.
    /// </summary>
    public string Token { get; set; } = string.Empty;
}

/// <summary>License terms of a subscription, as signed into a license assertion.</summary>
public class SubscriptionLicense
{
    /// <summary>
    /// These four fields are serialised into the signing payload as the assertion's Entitlements,
    /// so changing or renaming any of them breaks existing signatures.
    /// </summary>
    public int DeviceLicenses { get; set; }
    public int HubLicenses { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

public class LicenseAssertionDto
{
    /// <summary>
    /// Every property except Signature enters the HMAC payload, and ValidFrom and ValidUntil also
    /// bound when the verifier accepts the assertion.
    /// </summary>
    public Guid IdSubscription { get; set; }
    public ProductTypeEnum ProductType { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime? ValidUntil { get; set; }
    public SubscriptionLicense Entitlements { get; set; } = new();
    public string? Signature { get; set; }
}

public class LicenseEntitlementResponse
{
    public Guid IdSubscription { get; set; }
    public string SubscriptionCode { get; set; } = string.Empty;
    public ProductTypeEnum ProductType { get; set; }
    public int DeviceLicenses { get; set; }
    /// <summary>
    /// The counts, RemainingHubSlots, CanBind and DenialReason come computed from the service. The
    /// example binds to the first entry with CanBind true.
    /// </summary>
    public int AttachedClientCount { get; set; }
    public int HubLicenses { get; set; }
    public int ActiveHubCount { get; set; }
    public int RemainingHubSlots { get; set; }
    public bool CanBind { get; set; }
    public string? DenialReason { get; set; }
    public SubscriptionLicense SubscriptionLicense { get; set; } = new();
}

public class LoginUserRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class LoginUserResponse
{
    public string Token { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

public class LoginMachineRequest
{
    public string MachineId { get; set; } = string.Empty;
    /// <summary>
    /// Carries the machine signature from attach or refresh, not a bearer token.
    /// </summary>
    public string Token { get; set; } = string.Empty;
}

public class LoginMachineResponse
{
    /// <summary>
    /// SendAsync has already thrown when the envelope reports failure, so this flag is read from
    /// the data alone.
    /// </summary>
    public bool Success { get; set; }
    public string Signature { get; set; } = string.Empty;
    public string MachineToken { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

/*
 * Holds a hub's local record of a binding, built from the answer to a bind call.
 */
using ClientSDK.Licensing.Models;

namespace ClientSDK.Licensing;

/// <summary>A hub binding as the hub keeps it locally.</summary>
public sealed class HubBindingState
{
    public Guid Id { get; set; }
    public Guid IdSubscription { get; set; }
    public string HubInstanceId { get; set; } = string.Empty;
    public ProductTypeEnum ProductType { get; set; }

    /// <summary>
    /// Id is a fresh local Guid, not the service's binding id. ProductType falls back to the enum's
    /// default of 0 when the answer carries no assertion.
    /// </summary>
    public static HubBindingState FromBindResponse(BindLicenseResponse response) => new()
    {
        Id = Guid.NewGuid(),
        IdSubscription = response.IdSubscription,
        HubInstanceId = response.HubInstanceId,
        ProductType = response.LicenseAssertion?.ProductType ?? default
    };
}

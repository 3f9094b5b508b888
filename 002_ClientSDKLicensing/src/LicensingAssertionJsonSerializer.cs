using System.Text.Json;
using ClientSDK.Licensing.Models;

namespace ClientSDK.Licensing;

/// <summary>
/// The one signing payload of a license assertion, shared by the service that signs it and the
/// verifier that checks it. Signature is left out, since it is computed over this payload.
/// </summary>
public static class LicensingAssertionJsonSerializer
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string SerializeForSigning(LicenseAssertionDto assertion) =>
        JsonSerializer.Serialize(
            new
            {
                assertion.IdSubscription,
                assertion.ProductType,
                assertion.ValidFrom,
                assertion.ValidUntil,
                assertion.Entitlements
            },
            JsonOptions);
}

using System;
using System.Text.Json;
using ClientSDK.Licensing.Models;

namespace ClientSDK.Licensing
{
    /// <summary>
    /// Protocolo WebMessage para embed del portal Licensing.
    /// </summary>
    public static class LicensingEmbedProtocol
    {
        public const string MessageSource = "aurora-auth-embed";
        public const string MessageTypeBound = "bound";
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        public static bool TryParseBoundMessage(object? data, out BindLicenseResponse? response)
        {
            response = null;
            // Only an already parsed JsonElement holding an object is accepted; a raw JSON string,
            // any other element or object, and a source or type that is not a string return false.
            if (data is not JsonElement { ValueKind: JsonValueKind.Object } json) return false;
            if (!json.TryGetProperty("source", out var source) || source.ValueKind != JsonValueKind.String || source.GetString() != MessageSource) return false;
            if (!json.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || type.GetString() != MessageTypeBound) return false;
            if (!json.TryGetProperty("payload", out var payload)) return false;

            try
            {
                // Payload property names match case-insensitively.
                response = JsonSerializer.Deserialize<BindLicenseResponse>(payload, JsonOptions);
                // Response may be set even when this returns false, so callers must check the
                // return value.
                return response != null && response.IdSubscription != Guid.Empty
                    && !string.IsNullOrWhiteSpace(response.HubInstanceId);
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}

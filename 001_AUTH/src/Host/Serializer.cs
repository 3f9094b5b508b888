using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace AUTH.Host;

/// <summary>Request bodies in, Response&lt;T&gt; envelopes out; JSON is camelCase.</summary>
public static class Serializer
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static Response<T> EncapsulateResponse<T>(T data) => new() { Success = true, Data = data };

    /// <summary>Throws a 400 LicensingException for a missing or malformed body.</summary>
    public static async Task<T> ParseRequest<T>(HttpContext httpContext)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(httpContext.Request.Body, JsonOptions, httpContext.RequestAborted)
                ?? throw new LicensingException("Request body is required.", 400);
        }
        catch (JsonException)
        {
            throw new LicensingException("Request body is not valid JSON.", 400);
        }
    }
}

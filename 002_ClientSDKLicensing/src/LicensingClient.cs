/*
 * Wraps each licensing route in a typed method that funnels into SendAsync. SendAsync serialises
 * the body as JSON, adds a bearer token when one is given, and unwraps the Response envelope.
 * User-scoped management calls take an optional AuthInfo whose token is used in place of the
 * userAuthToken argument. Login, confirm, attach and machine refresh send no bearer token. Paths
 * are relative and resolve against the base address of the named HttpClient.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ClientSDK.Licensing.Models;

namespace ClientSDK.Licensing;

/// <summary>
/// Calls the licensing service through the named HttpClient. Every answer is a Response&lt;T&gt;;
/// a failure throws LicensingClientException with the service's message and HTTP status.
/// </summary>
public sealed class LicensingClient : ILicensingClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for both the
    /// envelope and the DTOs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public LicensingClient(IHttpClientFactory httpClientFactory)
    {
        // The HttpClient is created once and kept for this instance; its base address and handler
        // come from the factory's configuration for HttpClientName.
        _http = httpClientFactory.CreateClient(ServiceCollectionExtensions.HttpClientName);
    }

    /// <summary>
    /// Credentials travel in the body with no bearer token; the example passes the returned Token
    /// on as userAuthToken.
    /// </summary>
    public Task<LoginUserResponse> LoginUserAsync(string email, string password, CancellationToken cancellationToken = default) =>
        SendAsync<LoginUserResponse>(HttpMethod.Post, "auth/login",
            new LoginUserRequest { Email = email, Password = password }, null, cancellationToken);

    /// <summary>
    /// The product type goes into the query as its number, so a value of 1 gives productType=1. The
    /// List result is handed back as IReadOnlyList.
    /// </summary>
    public async Task<IReadOnlyList<LicenseEntitlementResponse>> ListEntitlementsAsync(
        ProductTypeEnum productType,
        string userAuthToken,
        CancellationToken cancellationToken = default) =>
        await SendAsync<List<LicenseEntitlementResponse>>(HttpMethod.Get,
            $"licensing/entitlements?productType={(int)productType}", null, userAuthToken, cancellationToken);

    /// <summary>
    /// The ?? only skips a null AuthInfo: an AuthInfo whose Token is empty still wins over
    /// userAuthToken, and SendAsync then sends no Authorization header.
    /// </summary>
    public Task<BindLicenseResponse> BindHubAsync(
        BindLicenseRequest request,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default) =>
        SendAsync<BindLicenseResponse>(HttpMethod.Post, "licensing/bindings", request,
            authInfo?.Token ?? userAuthToken, cancellationToken);

    /// <summary>
    /// No bearer token is sent; the service receives only the request body with the hub credential
    /// and assertion. The bool data is read and discarded.
    /// </summary>
    public Task ConfirmHubBindingAsync(ConfirmHubBindingRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<bool>(HttpMethod.Post, "licensing/bindings/confirm", request, null, cancellationToken);

    public Task ReleaseHubBindingAsync(
        ReleaseHubBindingRequest request,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default) =>
        SendAsync<bool>(HttpMethod.Post, "licensing/bindings/release", request,
            authInfo?.Token ?? userAuthToken, cancellationToken);

    /// <summary>
    /// Answers with the same shape as a bind, carrying the new hub's instance id, credential and
    /// attach token.
    /// </summary>
    public Task<BindLicenseResponse> TransferHubBindingAsync(
        TransferHubBindingRequest request,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default) =>
        SendAsync<BindLicenseResponse>(HttpMethod.Post, "licensing/bindings/transfer", request,
            authInfo?.Token ?? userAuthToken, cancellationToken);

    /// <summary>
    /// The subscription Guid goes into the query in its default hyphenated D format.
    /// </summary>
    public Task<HubBindingsResponse> ListHubBindingsAsync(
        Guid idSubscription,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default) =>
        SendAsync<HubBindingsResponse>(HttpMethod.Get, $"licensing/bindings?idSubscription={idSubscription}", null,
            authInfo?.Token ?? userAuthToken, cancellationToken);

    /// <summary>
    /// Returns a new attach token and its expiry for the named hub binding.
    /// </summary>
    public Task<RotateLicenseAttachTokenResponse> RotateLicenseAttachTokenAsync(
        RotateLicenseAttachTokenRequest request,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default) =>
        SendAsync<RotateLicenseAttachTokenResponse>(HttpMethod.Post, "licensing/bindings/rotate-token", request,
            authInfo?.Token ?? userAuthToken, cancellationToken);

    /// <summary>
    /// The answer holds the plain registration key together with the grant id that can later revoke
    /// it.
    /// </summary>
    public Task<CreateClientRegistrationKeyResponse> CreateClientRegistrationKeyAsync(
        CreateClientRegistrationKeyRequest request,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default) =>
        SendAsync<CreateClientRegistrationKeyResponse>(HttpMethod.Post, "licensing/grants/registration-keys", request,
            authInfo?.Token ?? userAuthToken, cancellationToken);

    public async Task<IReadOnlyList<ClientAttachGrantListItemResponse>> ListAttachGrantsAsync(
        Guid idSubscription,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default) =>
        await SendAsync<List<ClientAttachGrantListItemResponse>>(HttpMethod.Get,
            $"licensing/grants?idSubscription={idSubscription}", null, authInfo?.Token ?? userAuthToken, cancellationToken);

    /// <summary>
    /// The grant id goes in the path and the request carries no body.
    /// </summary>
    public Task RevokeAttachGrantAsync(
        Guid grantId,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default) =>
        SendAsync<bool>(HttpMethod.Post, $"licensing/grants/{grantId}/revoke", null,
            authInfo?.Token ?? userAuthToken, cancellationToken);

    /// <summary>
    /// No bearer token is sent; the credential travels in the token fields of AttachClientRequest.
    /// </summary>
    public Task<AttachClientResponse> AttachClientAsync(AttachClientRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<AttachClientResponse>(HttpMethod.Post, "licensing/clients/attach", request, null, cancellationToken);

    public async Task<IReadOnlyList<ClientEndpointListItemResponse>> ListClientsAsync(
        Guid idSubscription,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default) =>
        await SendAsync<List<ClientEndpointListItemResponse>>(HttpMethod.Get,
            $"licensing/clients?idSubscription={idSubscription}", null, authInfo?.Token ?? userAuthToken, cancellationToken);

    /// <summary>
    /// Token precedence is AuthInfo, then userAuthToken, then machineAuthToken. When all of them
    /// are null or blank, the DELETE goes out without an Authorization header.
    /// </summary>
    public Task DetachClientAsync(
        Guid idEndpoint,
        string? userAuthToken = null,
        string? machineAuthToken = null,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default) =>
        SendAsync<bool>(HttpMethod.Delete, $"licensing/clients/{idEndpoint}", null,
            authInfo?.Token ?? userAuthToken ?? machineAuthToken, cancellationToken);

    /// <summary>
    /// Authenticated only by the machine token, such as the MachineToken returned by an attach.
    /// </summary>
    public Task<LicenseStatusResponse> GetLicenseStatusAsync(string machineAuthToken, CancellationToken cancellationToken = default) =>
        SendAsync<LicenseStatusResponse>(HttpMethod.Get, "licensing/status", null, machineAuthToken, cancellationToken);

    /// <summary>
    /// The machine signature travels in LoginMachineRequest.Token. The answer carries a Signature
    /// and a MachineToken.
    /// </summary>
    public Task<LoginMachineResponse> RefreshMachineSessionAsync(
        string machineId,
        string machineSignature,
        CancellationToken cancellationToken = default) =>
        SendAsync<LoginMachineResponse>(HttpMethod.Post, "auth/machine/refresh",
            new LoginMachineRequest { MachineId = machineId, Token = machineSignature }, null, cancellationToken);

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        string? bearerToken,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        // body.GetType() serialises the runtime type, so a subclass of a request type keeps its
        // extra properties.
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        // Null or whitespace tokens are skipped, leaving the request unauthenticated.
        if (!string.IsNullOrWhiteSpace(bearerToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

        // A non-success status does not throw here; the body is still read so that the service's
        // error message can be reported.
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Read as JsonElement first: error bodies carry a null data whatever T is.
        Response<JsonElement>? envelope = null;
        // A body that is not JSON leaves envelope null, and the call then fails with the generic
        // HTTP message.
        try
        {
            envelope = await response.Content
                .ReadFromJsonAsync<Response<JsonElement>>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
        }

        // The call fails on any of three conditions: a non-2xx status, an unreadable body, or
        // Success false even under 2xx. The reported status is always the HTTP one, so a 200 with
        // Success false throws with StatusCode 200.
        if (!response.IsSuccessStatusCode || envelope is null || !envelope.Success)
            throw new LicensingClientException(
                envelope?.ErrorData?.Message ?? $"Licensing request failed with HTTP {(int)response.StatusCode}.",
                (int)response.StatusCode);
        // Data is still a JsonElement and is converted to T here, with the same options.
        return envelope.Data.Deserialize<T>(JsonOptions)!;
    }
}

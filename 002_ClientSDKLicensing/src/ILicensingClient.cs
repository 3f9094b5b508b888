/*
 * Declares the calls this SDK makes to the licensing backend. Most operations take a user auth
 * token and an optional AuthInfo. ConfirmHubBindingAsync and AttachClientAsync take no token.
 * DetachClientAsync accepts either a user or a machine token. The status and refresh calls work
 * from machine credentials. LicensingHubService sends ConfirmHubBindingAsync after a bind, and
 * LicensingSessionStore uses RefreshMachineSessionAsync and GetLicenseStatusAsync to keep a client
 * session current.
 */
using ClientSDK.Licensing.Models;

namespace ClientSDK.Licensing;

public interface ILicensingClient
{
    Task<LoginUserResponse> LoginUserAsync(string email, string password, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LicenseEntitlementResponse>> ListEntitlementsAsync(
        ProductTypeEnum productType,
        string userAuthToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// LicensingHubService.CompleteBindingAsync checks the returned response for an assertion,
    /// credential and instance id, then confirms and stores it.
    /// </summary>
    Task<BindLicenseResponse> BindHubAsync(
        BindLicenseRequest request,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no user token; the request carries the hub credential and license assertion from the
    /// bind response instead.
    /// </summary>
    Task ConfirmHubBindingAsync(ConfirmHubBindingRequest request, CancellationToken cancellationToken = default);

    Task ReleaseHubBindingAsync(
        ReleaseHubBindingRequest request,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the same BindLicenseResponse shape as BindHubAsync, so its result can be completed
    /// the same way.
    /// </summary>
    Task<BindLicenseResponse> TransferHubBindingAsync(
        TransferHubBindingRequest request,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default);

    Task<HubBindingsResponse> ListHubBindingsAsync(
        Guid idSubscription,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default);

    Task<RotateLicenseAttachTokenResponse> RotateLicenseAttachTokenAsync(
        RotateLicenseAttachTokenRequest request,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default);

    Task<CreateClientRegistrationKeyResponse> CreateClientRegistrationKeyAsync(
        CreateClientRegistrationKeyRequest request,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ClientAttachGrantListItemResponse>> ListAttachGrantsAsync(
        Guid idSubscription,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default);

    Task RevokeAttachGrantAsync(
        Guid grantId,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no user token; LicensingSessionStore.Load copies the returned endpoint, machine id,
    /// signature, token and assertion.
    /// </summary>
    Task<AttachClientResponse> AttachClientAsync(AttachClientRequest request, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ClientEndpointListItemResponse>> ListClientsAsync(
        Guid idSubscription,
        string userAuthToken,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Both tokens are optional, so the caller chooses which credential authorizes the detach.
    /// </summary>
    Task DetachClientAsync(
        Guid idEndpoint,
        string? userAuthToken = null,
        string? machineAuthToken = null,
        AuthInfo? authInfo = null,
        CancellationToken cancellationToken = default);

    Task<LicenseStatusResponse> GetLicenseStatusAsync(string machineAuthToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Exchanges the stored machine id and signature for a new machine token and expiry without a
    /// user login.
    /// </summary>
    Task<LoginMachineResponse> RefreshMachineSessionAsync(
        string machineId,
        string machineSignature,
        CancellationToken cancellationToken = default);
}

/*
 * Coordinates hub bindings between the licensing backend and local storage. CompleteBindingAsync
 * validates a bind response, confirms it with the server, then records it locally.
 * ReleaseBindingAsync removes a stored binding and notifies the server first only when a user
 * token is supplied. Which products count as licensed comes only from the active bindings in the
 * repository, with no server call.
 */
using ClientSDK.Licensing.Models;

namespace ClientSDK.Licensing;

public sealed class LicensingHubService
{
    private readonly ILicensingClient _client;
    private readonly ILicensingHubBindingRepository _repository;

    public LicensingHubService(ILicensingClient client, ILicensingHubBindingRepository repository)
    {
        _client = client;
        _repository = repository;
    }

    public async Task<HubBindingState> CompleteBindingAsync(BindLicenseResponse response, CancellationToken cancellationToken = default)
    {
        // A response missing its assertion, credential or instance id is rejected with status 422
        // before any network call, so nothing is confirmed or stored for it.
        if (response is null) throw new ArgumentNullException(nameof(response));
        if (response.LicenseAssertion is null)
            throw new LicensingClientException("Bind response is missing licenseAssertion.", 422);
        if (string.IsNullOrWhiteSpace(response.HubCredential))
            throw new LicensingClientException("Bind response is missing hubCredential.", 422);
        if (string.IsNullOrWhiteSpace(response.HubInstanceId))
            throw new LicensingClientException("Bind response is missing hubInstanceId.", 422);

        // Confirmation comes before the local write; if it throws, the repository is left
        // unchanged.
        await _client.ConfirmHubBindingAsync(new ConfirmHubBindingRequest
        {
            IdSubscription = response.IdSubscription,
            HubInstanceId = response.HubInstanceId,
            HubCredential = response.HubCredential,
            LicenseAssertion = response.LicenseAssertion,
        }, cancellationToken).ConfigureAwait(false);

        // Copying the existing record's Id points the upsert at the stored binding for this
        // subscription rather than at a new Id.
        var existing = await _repository.FindActiveBySubscriptionAsync(response.IdSubscription, cancellationToken)
            .ConfigureAwait(false);
        var state = HubBindingState.FromBindResponse(response);
        if (existing is not null) state.Id = existing.Id;
        await _repository.UpsertAsync(state, cancellationToken).ConfigureAwait(false);
        return state;
    }

    public async Task ReleaseBindingAsync(
        Guid idSubscription,
        string? userAuthToken = null,
        CancellationToken cancellationToken = default)
    {
        var binding = await _repository.FindActiveBySubscriptionAsync(idSubscription, cancellationToken)
            .ConfigureAwait(false);
        // An unknown subscription fails with 404 before any server call.
        if (binding is null)
            throw new LicensingClientException($"No active hub binding for subscription {idSubscription}.", 404);

        // Without a user token only the local record is removed and the server is not told of the
        // release.
        if (!string.IsNullOrWhiteSpace(userAuthToken))
        {
            await _client.ReleaseHubBindingAsync(new ReleaseHubBindingRequest
            {
                IdSubscription = idSubscription,
                HubInstanceId = binding.HubInstanceId,
            }, userAuthToken, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        await _repository.SoftDeleteAsync(idSubscription, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<HubBindingState>> ListActiveBindingsAsync(CancellationToken cancellationToken = default) =>
        await _repository.ListActiveAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Each active binding adds its product type; duplicates collapse in the set, so two bindings
    /// for one product give one entry.
    /// </summary>
    public async Task<IReadOnlySet<ProductTypeEnum>> GetActiveProductTypesAsync(CancellationToken cancellationToken = default)
    {
        var bindings = await _repository.ListActiveAsync(cancellationToken).ConfigureAwait(false);
        return bindings.Select(b => b.ProductType).ToHashSet();
    }

    /// <summary>
    /// A plain membership check against a set from GetActiveProductTypesAsync; it makes no call of
    /// its own.
    /// </summary>
    public bool IsLicensed(ProductTypeEnum productType, IReadOnlySet<ProductTypeEnum> active) =>
        active.Contains(productType);
}

namespace ClientSDK.Licensing;

/// <summary>
/// Lookups cover non-deleted bindings only, at most one per subscription.
/// </summary>
public interface ILicensingHubBindingRepository
{
    Task<IReadOnlyList<HubBindingState>> ListActiveAsync(CancellationToken cancellationToken = default);
    Task<HubBindingState?> FindActiveBySubscriptionAsync(Guid idSubscription, CancellationToken cancellationToken = default);
    Task UpsertAsync(HubBindingState binding, CancellationToken cancellationToken = default);
    Task SoftDeleteAsync(Guid idSubscription, CancellationToken cancellationToken = default);
}

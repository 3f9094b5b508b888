/*
 * Declares the contract for fetching, or creating when absent, this install's Guid.
 */
namespace ClientSDK.Licensing;

public interface IInstallIdentityStore
{
    Task<Guid> GetOrCreateInstallIdAsync(CancellationToken cancellationToken = default);
}

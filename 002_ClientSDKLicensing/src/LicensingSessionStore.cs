/*
 * Holds one client's machine session, taken from an attach response, and keeps its machine token
 * current. Load must run first. GetMachineTokenAsync then reuses the cached token or refreshes it
 * using the machine id and signature. GetStatusAsync fetches status with that token and verifies
 * any returned assertion before caching it.
 */
using ClientSDK.Licensing.Models;

namespace ClientSDK.Licensing;

public sealed class LicensingSessionStore
{
    private readonly ILicensingClient _client;
    private readonly ILicenseAssertionVerifier _verifier;
    private readonly TimeSpan _refreshSkew;

    public Guid IdEndpoint { get; private set; }
    public string MachineId { get; private set; } = string.Empty;
    public string MachineSignature { get; private set; } = string.Empty;
    public string MachineToken { get; private set; } = string.Empty;
    public DateTime TokenExpiresAt { get; private set; }
    public LicenseAssertionDto? LicenseAssertion { get; private set; }

    public LicensingSessionStore(
        ILicensingClient client,
        ILicenseAssertionVerifier verifier,
        TimeSpan? refreshSkew = null)
    {
        _client = client;
        _verifier = verifier;
        // Defaults to one minute; a token is renewed once it is within this margin of expiry.
        _refreshSkew = refreshSkew ?? TimeSpan.FromMinutes(1);
    }

    public void Load(AttachClientResponse attach)
    {
        if (attach is null) throw new ArgumentNullException(nameof(attach));
        IdEndpoint = attach.IdEndpoint;
        MachineId = attach.MachineId;
        MachineSignature = attach.MachineSignature;
        MachineToken = attach.MachineToken;
        TokenExpiresAt = attach.ExpiresAt;
        LicenseAssertion = attach.LicenseAssertion;
    }

    public async Task<string> GetMachineTokenAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(MachineId))
            throw new InvalidOperationException("No client session loaded. Call Load after AttachClientAsync.");

        // With the default skew, a token expiring at 12:00:30 is stale at 11:59:31, because
        // 12:00:31 is not before expiry; an empty token also forces a refresh.
        if (DateTime.UtcNow.Add(_refreshSkew) < TokenExpiresAt && !string.IsNullOrEmpty(MachineToken))
            return MachineToken;

        // Only the token and expiry change; the id, signature and endpoint stay as loaded.
        var login = await _client.RefreshMachineSessionAsync(MachineId, MachineSignature, cancellationToken);
        MachineToken = login.MachineToken;
        TokenExpiresAt = login.ExpiresAt;
        return MachineToken;
    }

    public async Task<LicenseStatusResponse> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var token = await GetMachineTokenAsync(cancellationToken);
        var status = await _client.GetLicenseStatusAsync(token, cancellationToken);
        if (status.LicenseAssertion is not null)
        {
            _verifier.VerifyOrThrow(status.LicenseAssertion);
        }

        // This assignment runs after verification, so a failing assertion throws and the previous
        // one stays cached; a status with no assertion sets it to null.
        LicenseAssertion = status.LicenseAssertion;
        return status;
    }
}

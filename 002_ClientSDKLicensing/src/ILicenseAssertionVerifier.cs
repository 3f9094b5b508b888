/*
 * Declares assertion verification two ways, as a boolean check or a throwing check, each with an
 * optional clock.
 */
using ClientSDK.Licensing.Models;

namespace ClientSDK.Licensing;

public interface ILicenseAssertionVerifier
{
    bool Verify(LicenseAssertionDto assertion, DateTime? utcNow = null);
    void VerifyOrThrow(LicenseAssertionDto assertion, DateTime? utcNow = null);
}

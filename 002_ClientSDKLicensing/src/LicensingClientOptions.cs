namespace ClientSDK.Licensing;

public sealed class LicensingClientOptions
{
    /// <summary>Root URL of the licensing service, for example http://localhost:5002.</summary>
    public string BaseUrl { get; set; } = string.Empty;

    public bool AllowInsecureCertificates { get; set; }

    /// <summary>
    /// Base64 HMAC-SHA256 key the service signs license assertions with; the README shows how it
    /// follows from the service's master secret.
    /// </summary>
    public string LicenseAssertionKey { get; set; } = string.Empty;

    public void Validate()
    {
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException("LicensingClientOptions.BaseUrl must be an absolute http(s) URL.");
    }
}

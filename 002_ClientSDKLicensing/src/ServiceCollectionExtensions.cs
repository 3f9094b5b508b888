/*
 * Registers the licensing options, a named HttpClient, the assertion verifier and the licensing
 * client in one call.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;

namespace ClientSDK.Licensing;

public static class ServiceCollectionExtensions
{
    public const string HttpClientName = "ClientSDK.Licensing";

    public static IServiceCollection AddLicensingClient(this IServiceCollection services, Action<LicensingClientOptions> configure)
    {
        services.AddOptions<LicensingClientOptions>().Configure(configure);

        services.AddHttpClient(HttpClientName, (sp, client) =>
        {
            // Options are validated when the named client is first configured, so bad settings
            // fail at client creation rather than at registration.
            var options = sp.GetRequiredService<IOptions<LicensingClientOptions>>().Value;
            options.Validate();
            // Trimming every trailing slash and then adding one normalizes the base: a BaseUrl
            // ending "/api//" becomes "/api/", so relative request paths resolve beneath it.
            var baseAddress = options.BaseUrl.TrimEnd('/');
            client.BaseAddress = new Uri(baseAddress + "/");
        }).ConfigurePrimaryHttpMessageHandler(sp =>
        {
            var options = sp.GetRequiredService<IOptions<LicensingClientOptions>>().Value;
            var handler = new HttpClientHandler();
            if (options.AllowInsecureCertificates)
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            return handler;
        });

        // The verifier is one shared instance, while each resolution of ILicensingClient creates a
        // new client.
        services.AddSingleton<ILicenseAssertionVerifier, LicenseAssertionVerifier>();
        services.AddTransient<ILicensingClient, LicensingClient>();
        return services;
    }
}

/*
 * Builds the web application: licensing routes come from LicensingEndpoints.Map, then two auth
 * POST routes are added. Each route parses the JSON body, calls its handler with the shared
 * database from AuthProgram, and wraps the result in a success envelope; a LicensingException
 * becomes the licensing error response.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace AUTH.Host;

/// <summary>Builds the service: the licensing routes, user login and machine session refresh.</summary>
public static class AuthWebApplication
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        LicensingEndpoints.Map(app);

        app.MapPost("/auth/login", async (HttpContext httpContext) =>
            {
                try
                {
                    var request = await Serializer.ParseRequest<LoginUserRequest>(httpContext);
                    var data = APIFuncAUTH.LoginUser(request, AuthProgram.DBAccess);
                    return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(data));
                }
                catch (LicensingException ex)
                {
                    // Also covers a missing or invalid body reported by ParseRequest.
                    return LicensingEndpoints.LicensingError<LoginUserResponse>(ex);
                }
                catch (UnauthorizedAccessException)
                {
                    // Wrong or missing credentials from LoginUser end up here as the unauthorized
                    // response.
                    return LicensingEndpoints.Unauthorized<LoginUserResponse>();
                }
            })
            .WithName("LoginUser")
            .WithTags("Auth")
            .WithSummary("Log in with email and password; returns the user token");

        // Only LicensingException is caught here; any other exception is left to the framework.
        app.MapPost("/auth/machine/refresh", async (HttpContext httpContext) =>
            {
                try
                {
                    var request = await Serializer.ParseRequest<LoginMachineRequest>(httpContext);
                    var data = LicensingService.RefreshMachineSession(request);
                    return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(data));
                }
                catch (LicensingException ex)
                {
                    return LicensingEndpoints.LicensingError<LoginMachineResponse>(ex);
                }
            })
            .WithName("RefreshMachineSession")
            .WithTags("Auth")
            .WithSummary("New machine token for machineId and the machine signature given at attach");

        return app;
    }
}

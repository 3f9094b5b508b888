/*
 * Maps the AUTH service's licensing HTTP routes onto a WebApplication and turns every outcome into
 * the shared Response<T> JSON envelope. Each handler first establishes who is calling: a user, an
 * endpoint, either of them, or nobody. It then reads the query or body, makes one LicensingService
 * call and wraps the result with Serializer.EncapsulateResponse. A LicensingException becomes an
 * error envelope carrying the exception's own status code, and an UnauthorizedAccessException
 * becomes a 401 envelope; both use error code -1. Authentication goes through the shared
 * AuthProgram.DBAccess, so that connection must be open before any route is hit.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Models;

namespace AUTH.Host;

internal static class LicensingEndpoints
{
    /// <summary>
    /// Registers all licensing routes on the app and must run before the app starts serving. Routes
    /// that need a signed-in user either go through ExecuteUser/ExecuteUserAsync or repeat the same
    /// try/catch inline. Repeating it inline lets the error envelope carry the route's concrete
    /// response type instead of object.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // productType is bound from the query string and cast to ProductTypeEnum with no range
        // check here, so any integer value reaches ListEntitlements unchanged.
        app.MapGet("/licensing/entitlements", (HttpContext httpContext, int productType) =>
        {
            return ExecuteUser(httpContext, user =>
            {
                // Yields null unless a non-blank hostnameHash query parameter is present. The
                // listing then runs without a hub fingerprint.
                var hubFp = TryParseHubFingerprintFromQuery(httpContext);
                var data = LicensingService.ListEntitlements(
                    user.Id,
                    (ProductTypeEnum)productType,
                    hubFp);
                return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(data));
            });
        })
        .WithName("ListLicenseEntitlements")
        .WithTags("Licensing")
        .WithSummary(
            "List activatable subscription entitlements; optional hub fingerprint query params enable re-bind when this hub is already bound on AUTH");

        // The user is authenticated before the body is parsed, so a caller without a valid session
        // gets a 401 and its body is never read.
        app.MapPost("/licensing/bindings", async (HttpContext httpContext) =>
            {
                try
                {
                    var user = APIFuncAUTH.AuthenticateUser(httpContext, AuthProgram.DBAccess);
                    var request = await Serializer.ParseRequest<BindLicenseRequest>(httpContext);
                    var data = LicensingService.BindSubscription(user.Id, request);
                    return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(data));
                }
                catch (LicensingException ex)
                {
                    return LicensingError<BindLicenseResponse>(ex);
                }
                catch (UnauthorizedAccessException)
                {
                    return Unauthorized<BindLicenseResponse>();
                }
            })
            .WithName("BindHubLicense")
            .WithTags("Licensing")
            .WithSummary("Bind subscription to hub");

        // Performs no user or endpoint authentication itself; whatever check applies happens
        // inside ConfirmHubBinding on the parsed request. Only LicensingException is turned into
        // an envelope here. Any other exception, including UnauthorizedAccessException, propagates
        // to the host.
        app.MapPost("/licensing/bindings/confirm", async (HttpContext httpContext) =>
            {
                try
                {
                    var request = await Serializer.ParseRequest<ConfirmHubBindingRequest>(httpContext);
                    LicensingService.ConfirmHubBinding(request);
                    return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(true));
                }
                catch (LicensingException ex)
                {
                    return LicensingError<bool>(ex);
                }
            })
            .WithName("ConfirmHubBinding")
            .WithTags("Licensing")
            .WithSummary("Confirm hub binding using hubCredential (no user session; hub-only)");

        // A lambda whose single parameter is untyped binds as a plain RequestDelegate, whose
        // return is a Task. The IResult produced inside is therefore not written by the framework
        // and has to be executed explicitly.
        app.MapPost("/licensing/bindings/release", async httpContext =>
        {
            var result = await ExecuteUserAsync(httpContext, async user =>
            {
                var request = await Serializer.ParseRequest<ReleaseHubBindingRequest>(httpContext);
                LicensingService.ReleaseBinding(user.Id, request);
                return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(true));
            });
            // Writes the envelope (success or error) to the response; skipping this would leave
            // the response body empty.
            await result.ExecuteAsync(httpContext);
        })
        .WithName("ReleaseHubBinding")
        .WithTags("Licensing");

        // Both the result and the error envelopes use BindLicenseResponse, the same shape as the
        // bind route.
        app.MapPost("/licensing/bindings/transfer", async (HttpContext httpContext) =>
            {
                try
                {
                    var user = APIFuncAUTH.AuthenticateUser(httpContext, AuthProgram.DBAccess);
                    var request = await Serializer.ParseRequest<TransferHubBindingRequest>(httpContext);
                    var data = LicensingService.TransferBinding(user.Id, request);
                    return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(data));
                }
                catch (LicensingException ex)
                {
                    return LicensingError<BindLicenseResponse>(ex);
                }
                catch (UnauthorizedAccessException)
                {
                    return Unauthorized<BindLicenseResponse>();
                }
            })
            .WithName("TransferHubBinding")
            .WithTags("Licensing");

        app.MapGet("/licensing/bindings", (HttpContext httpContext, Guid idSubscription) =>
        {
            return ExecuteUser(httpContext, user =>
            {
                var data = LicensingService.ListBindings(user.Id, idSubscription);
                return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(data));
            });
        })
        .WithName("ListHubBindings")
        .WithTags("Licensing");

        // Authentication is optional here. TryGetUserId gives null for callers without a valid
        // user session, and the remote IP string is null when the connection has no address. Both
        // are passed to AttachClient, which makes any decision based on them.
        app.MapPost("/licensing/clients/attach", async (HttpContext httpContext) =>
        {
            try
            {
                var request = await Serializer.ParseRequest<AttachClientRequest>(httpContext);
                var requesterUserId = TryGetUserId(httpContext);
                var requesterIp = httpContext.Connection.RemoteIpAddress?.ToString();
                var data = LicensingService.AttachClient(request, requesterUserId, requesterIp);
                return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(data));
            }
            catch (LicensingException ex)
            {
                return LicensingError<AttachClientResponse>(ex);
            }
        })
        .WithName("AttachLicensingClient")
        .WithTags("Licensing")
        .WithSummary("Attach satellite client using attach grant");

        // Same request type, same service call and same handling as /licensing/clients/attach, so
        // a change to one route has to be mirrored in the other.
        app.MapPost("/licensing/activations", async (HttpContext httpContext) =>
        {
            try
            {
                var request = await Serializer.ParseRequest<AttachClientRequest>(httpContext);
                var requesterUserId = TryGetUserId(httpContext);
                var requesterIp = httpContext.Connection.RemoteIpAddress?.ToString();
                var data = LicensingService.AttachClient(request, requesterUserId, requesterIp);
                return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(data));
            }
            catch (LicensingException ex)
            {
                return LicensingError<AttachClientResponse>(ex);
            }
        })
        .WithName("AttachLicensingClientLegacy")
        .WithTags("Licensing")
        .WithSummary("Deprecated alias for clients/attach");

        app.MapGet("/licensing/clients", (HttpContext httpContext, Guid idSubscription) =>
        {
            return ExecuteUser(httpContext, user =>
            {
                var data = LicensingService.ListClients(user.Id, idSubscription);
                return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(data));
            });
        })
        .WithName("ListLicensingClients")
        .WithTags("Licensing");

        // Accepts two kinds of caller. A signed-in user is detected first, and their id goes to
        // DetachClient. Without a user session the caller must authenticate as an endpoint whose
        // id equals the route's idEndpoint. For example, endpoint A asking to delete endpoint B
        // gets a 401.
        app.MapDelete("/licensing/clients/{idEndpoint:guid}", (HttpContext httpContext, Guid idEndpoint) =>
            {
                try
                {
                    // When user authentication succeeds, endpoint authentication is not attempted
                    // at all.
                    var authenticatedUserId = TryGetUserId(httpContext);
                    if (authenticatedUserId == null)
                    {
                        var endpointId = APIFuncAUTH.AuthenticateEndpoint(httpContext, AuthProgram.DBAccess);
                        // A failed endpoint authentication is expected to throw
                        // UnauthorizedAccessException from AuthenticateEndpoint, which lands in
                        // the same 401 branch as a mismatched id.
                        if (endpointId != idEndpoint)
                        {
                            throw new UnauthorizedAccessException();
                        }
                    }

                    // authenticatedUserId is null exactly when an endpoint is detaching itself.
                    LicensingService.DetachClient(idEndpoint, authenticatedUserId);
                    return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(true));
                }
                catch (LicensingException ex)
                {
                    return LicensingError<bool>(ex);
                }
                catch (UnauthorizedAccessException)
                {
                    return Microsoft.AspNetCore.Http.Results.Json(
                        new Response<bool>
                        {
                            Success = false,
                            ErrorData = new BackendError(-1, "Unauthorized Access")
                        },
                        statusCode: 401);
                }
            })
            .WithName("DetachLicensingClient")
            .WithTags("Licensing");

        app.MapGet("/licensing/grants", (HttpContext httpContext, Guid idSubscription) =>
        {
            return ExecuteUser(httpContext, user =>
            {
                var data = LicensingService.ListAttachGrants(user.Id, idSubscription);
                return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(data));
            });
        })
        .WithName("ListAttachGrants")
        .WithTags("Licensing");

        // The :guid route constraint means a path segment that is not a GUID does not match this
        // route at all.
        app.MapPost("/licensing/grants/{grantId:guid}/revoke", (HttpContext httpContext, Guid grantId) =>
        {
            return ExecuteUser(httpContext, user =>
            {
                LicensingService.RevokeAttachGrant(user.Id, grantId);
                return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(true));
            });
        })
        .WithName("RevokeAttachGrant")
        .WithTags("Licensing");

        // Errors are typed as RotateLicenseAttachTokenResponse, so clients see the same envelope
        // shape on success and failure.
        app.MapPost("/licensing/bindings/rotate-token", async (HttpContext httpContext) =>
            {
                try
                {
                    var user = APIFuncAUTH.AuthenticateUser(httpContext, AuthProgram.DBAccess);
                    var request = await Serializer.ParseRequest<RotateLicenseAttachTokenRequest>(httpContext);
                    var data = LicensingService.RotateLicenseAttachToken(user.Id, request);
                    return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(data));
                }
                catch (LicensingException ex)
                {
                    return LicensingError<RotateLicenseAttachTokenResponse>(ex);
                }
                catch (UnauthorizedAccessException)
                {
                    return Unauthorized<RotateLicenseAttachTokenResponse>();
                }
            })
            .WithName("RotateLicenseAttachToken")
            .WithTags("Licensing")
            .WithSummary("Rotate subscription-scoped license attach token for a hub binding");

        // The user must be signed in, and the body selects the hub binding that the new key
        // belongs to.
        app.MapPost("/licensing/grants/registration-keys", async (HttpContext httpContext) =>
            {
                try
                {
                    var user = APIFuncAUTH.AuthenticateUser(httpContext, AuthProgram.DBAccess);
                    var request = await Serializer.ParseRequest<CreateClientRegistrationKeyRequest>(httpContext);
                    var data = LicensingService.CreateClientRegistrationKey(user.Id, request);
                    return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(data));
                }
                catch (LicensingException ex)
                {
                    return LicensingError<CreateClientRegistrationKeyResponse>(ex);
                }
                catch (UnauthorizedAccessException)
                {
                    return Unauthorized<CreateClientRegistrationKeyResponse>();
                }
            })
            .WithName("CreateClientRegistrationKey")
            .WithTags("Licensing")
            .WithSummary("Create single-use client registration key for a hub binding");

        // Authenticates the caller as an endpoint rather than a user. The id returned by
        // AuthenticateEndpoint alone decides whose license status is returned.
        app.MapGet("/licensing/status", (HttpContext httpContext) =>
        {
            try
            {
                var endpointId = APIFuncAUTH.AuthenticateEndpoint(httpContext, AuthProgram.DBAccess);
                var data = LicensingService.GetLicenseStatus(endpointId);
                return Microsoft.AspNetCore.Http.Results.Json(Serializer.EncapsulateResponse(data));
            }
            catch (LicensingException ex)
            {
                return LicensingError<LicenseStatusResponse>(ex);
            }
            catch (UnauthorizedAccessException)
            {
                return Microsoft.AspNetCore.Http.Results.Json(
                    new Response<LicenseStatusResponse>
                    {
                        Success = false,
                        ErrorData = new BackendError(-1, "Unauthorized Access")
                    },
                    statusCode: 401);
            }
        })
        .WithName("GetLicensingStatus")
        .WithTags("Licensing");
    }

    /// <summary>
    /// Builds a hub fingerprint from the query string, keyed on hostnameHash; without it there is
    /// no fingerprint and null is returned. Missing platform defaults to "linux", missing osVersion
    /// to an empty string, and Kind and SchemaVersion are fixed. Only the first value of each
    /// repeated parameter is used.
    /// </summary>
    private static MachineFingerprintDto? TryParseHubFingerprintFromQuery(HttpContext httpContext)
    {
        var hostnameHash = httpContext.Request.Query["hostnameHash"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(hostnameHash))
        {
            return null;
        }

        var installRaw = httpContext.Request.Query["installId"].FirstOrDefault();
        // A blank or absent installId falls back to Guid.Empty formatted with hyphens, so
        // ProductInstanceId is never null.
        var installId = string.IsNullOrWhiteSpace(installRaw) ? Guid.Empty.ToString("D") : installRaw;

        // HostnameHash is trimmed and lower-cased, so " ABcd " becomes "abcd" and case or padding
        // differences in the query don't change the fingerprint.
        return new MachineFingerprintDto
        {
            SchemaVersion = 1,
            Platform = httpContext.Request.Query["platform"].FirstOrDefault() ?? "linux",
            ProductInstanceId = installId,
            HostnameHash = hostnameHash.Trim().ToLowerInvariant(),
            OsVersion = httpContext.Request.Query["osVersion"].FirstOrDefault() ?? string.Empty,
            Kind = "hub"
        };
    }

    /// <summary>
    /// Returns the signed-in user's id, or null when AuthenticateUser throws
    /// UnauthorizedAccessException; any other exception from authentication still propagates.
    /// </summary>
    private static Guid? TryGetUserId(HttpContext httpContext)
    {
        try
        {
            return APIFuncAUTH.AuthenticateUser(httpContext, AuthProgram.DBAccess).Id;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Authenticates the user and runs the action inside one try block. A LicensingException thrown
    /// by the action is therefore mapped too, not just failures during authentication. Error
    /// envelopes are typed Response&lt;object&gt;.
    /// </summary>
    private static IResult ExecuteUser(HttpContext httpContext, Func<User, IResult> action)
    {
        try
        {
            var user = APIFuncAUTH.AuthenticateUser(httpContext, AuthProgram.DBAccess);
            return action(user);
        }
        catch (LicensingException ex)
        {
            return LicensingError<object>(ex);
        }
        catch (UnauthorizedAccessException)
        {
            return Microsoft.AspNetCore.Http.Results.Json(
                new Response<object>
                {
                    Success = false,
                    ErrorData = new BackendError(-1, "Unauthorized Access")
                },
                statusCode: 401);
        }
    }

    /// <summary>
    /// Async twin of ExecuteUser. Awaiting the action inside the try is what lets exceptions from
    /// the awaited body reach these catch blocks.
    /// </summary>
    private static async Task<IResult> ExecuteUserAsync(HttpContext httpContext, Func<User, Task<IResult>> action)
    {
        try
        {
            var user = APIFuncAUTH.AuthenticateUser(httpContext, AuthProgram.DBAccess);
            return await action(user);
        }
        catch (LicensingException ex)
        {
            return LicensingError<object>(ex);
        }
        catch (UnauthorizedAccessException)
        {
            return Microsoft.AspNetCore.Http.Results.Json(
                new Response<object>
                {
                    Success = false,
                    ErrorData = new BackendError(-1, "Unauthorized Access")
                },
                statusCode: 401);
        }
    }

    /// <summary>
    /// Takes both the HTTP status and the message from the exception, with a constant error code of
    /// -1.
    /// </summary>
    internal static IResult LicensingError<T>(LicensingException ex) =>
        Microsoft.AspNetCore.Http.Results.Json(
            new Response<T>
            {
                Success = false,
                ErrorData = new BackendError(-1, ex.Message)
            },
            statusCode: ex.StatusCode);

    /// <summary>
    /// Produces the same 401 envelope that several routes build inline.
    /// </summary>
    internal static IResult Unauthorized<T>() =>
        Microsoft.AspNetCore.Http.Results.Json(
            new Response<T>
            {
                Success = false,
                ErrorData = new BackendError(-1, "Unauthorized Access")
            },
            statusCode: 401);
}

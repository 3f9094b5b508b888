/*
 * Issues and checks HMAC-signed bearer tokens for users and machines. LoginUser checks the
 * password in the database and signs user, id and expiry; CreateMachineTokenPublic signs machine,
 * endpoint id, machine id and expiry. ReadToken verifies the signature in constant time before
 * decoding any field, then checks field count, kind and expiry, and the Authenticate methods then
 * confirm that the user or endpoint still exists.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using DBMS;
using Microsoft.AspNetCore.Http;
using Models;

namespace AUTH.Host;

/// <summary>
/// User and machine bearer tokens: "payload.signature", both base64url; the payload is
/// kind|id|...|expiry in Unix seconds, signed with HMAC-SHA256 under the key of its kind.
/// Every failure throws UnauthorizedAccessException.
/// </summary>
public static class APIFuncAUTH
{
    /// <summary>
    /// Twelve hours, expressed in minutes.
    /// </summary>
    private const int UserTokenMinutes = 12 * 60;

    public static LoginUserResponse LoginUser(LoginUserRequest request, DBAccess db)
    {
        var user = string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrEmpty(request.Password)
            ? null
            : db.User.FindByCredentials(request.Email.Trim(), request.Password);
        if (user is null)
            throw new UnauthorizedAccessException();

        // Expiry is reduced to whole seconds first, so the returned ExpiresAt equals the value
        // signed into the token.
        var expiresAtUnix = AuthTokenClock.ToUnixSeconds(AuthTokenClock.UtcNow.AddMinutes(UserTokenMinutes));
        return new LoginUserResponse
        {
            Token = CreateToken(AuthKeyDerivation.UserTokenKey, "user", user.Id.ToString("N"), expiresAtUnix.ToString()),
            ExpiresAt = AuthTokenClock.FromUnixSeconds(expiresAtUnix)
        };
    }

    public static User AuthenticateUser(HttpContext httpContext, DBAccess db)
    {
        var fields = ReadToken(httpContext, AuthKeyDerivation.UserTokenKey, "user", 3);
        // fields[1] holds the id written in format N, which Guid.TryParse accepts; a user removed
        // from the table fails even with a valid token.
        return Guid.TryParse(fields[1], out var userId) && db.User.Get(userId) is { } user
            ? user
            : throw new UnauthorizedAccessException();
    }

    /// <summary>The id of the calling endpoint, while that endpoint is still attached.</summary>
    public static Guid AuthenticateEndpoint(HttpContext httpContext, DBAccess db)
    {
        var fields = ReadToken(httpContext, AuthKeyDerivation.MachineTokenKey, "machine", 4);
        // Get skips soft-deleted endpoints and the machine id must match the token, so a detached
        // endpoint's token stops working before it expires.
        if (!Guid.TryParse(fields[1], out var endpointId) ||
            db.Endpoint.Get(endpointId) is not { } endpoint ||
            endpoint.MachineId != fields[2])
            throw new UnauthorizedAccessException();
        return endpointId;
    }

    public static string CreateMachineTokenPublic(Guid endpointId, string machineId, long expiresAtUnix) =>
        CreateToken(AuthKeyDerivation.MachineTokenKey, "machine", endpointId.ToString("N"), machineId, expiresAtUnix.ToString());

    private static string CreateToken(byte[] key, params string[] fields)
    {
        // The MAC is computed over the base64url text of the payload, not its raw bytes, which is
        // why ReadToken hashes parts[0] as received.
        var payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(string.Join('|', fields)));
        return payload + "." + Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(payload)));
    }

    private static string[] ReadToken(HttpContext httpContext, byte[] key, string kind, int fieldCount)
    {
        var header = httpContext.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException();

        // Exactly one dot must separate payload and signature.
        var parts = header["Bearer ".Length..].Trim().Split('.');
        if (parts.Length != 2 || !Base64Url.IsValid(parts[0]) || !Base64Url.IsValid(parts[1]))
            throw new UnauthorizedAccessException();
        var expected = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(parts[0]));
        // FixedTimeEquals also returns false when lengths differ, so a truncated signature is
        // rejected.
        if (!CryptographicOperations.FixedTimeEquals(expected, Base64Url.DecodeFromChars(parts[1])))
            throw new UnauthorizedAccessException();

        var fields = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[0])).Split('|');
        // The last field is the expiry; a token whose expiry equals the current second is already
        // rejected.
        if (fields.Length != fieldCount || fields[0] != kind ||
            !long.TryParse(fields[^1], out var expiresAtUnix) ||
            expiresAtUnix <= AuthTokenClock.ToUnixSeconds(AuthTokenClock.UtcNow))
            throw new UnauthorizedAccessException();
        return fields;
    }
}

/*
 * Shortcuts for the audit table that fix the outcome text to denied or success. Denied entries
 * carry a reason but no endpoint or context; success entries serialize an optional context object
 * to JSON for the jsonb column.
 */
using System.Text.Json;
using DBMS;

namespace AUTH;

/// <summary>Writes licensing outcomes to the audit table.</summary>
public static class LicensingAuditHelper
{
    public static void LogDenied(
        DBAccess db,
        string action,
        string reason,
        Guid? idSubscription = null,
        Guid? idHubBinding = null,
        Guid? userId = null) =>
        db.LicensingAudit.Add(action, "denied", reason, idSubscription, idHubBinding, null, userId, null);

    public static void LogSuccess(
        DBAccess db,
        string action,
        Guid? idSubscription = null,
        Guid? idHubBinding = null,
        Guid? idEndpoint = null,
        Guid? userId = null,
        object? context = null) =>
        db.LicensingAudit.Add(
            action,
            "success",
            null,
            idSubscription,
            idHubBinding,
            idEndpoint,
            userId,
            context is null ? null : JsonSerializer.Serialize(context));
}

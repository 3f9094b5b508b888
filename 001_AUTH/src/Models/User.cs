/*
 * A user with an email, and UserAccess, which ties a user id to one subscription id with an access
 * level string.
 */
namespace Models;

public class User
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
}

/// <summary>A user's access to one subscription.</summary>
public class UserAccess
{
    public Guid IdUser { get; set; }
    public Guid IdSubscription { get; set; }
    public string AccessLevel { get; set; } = string.Empty;
}

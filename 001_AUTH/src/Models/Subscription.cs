/*
 * Subscription holds a subscription's product, code, suspension state, dates and license terms.
 * SubscriptionResponse.FromEntity copies the four license terms into a new SubscriptionLicense, so
 * the response holds its own license object rather than the entity's.
 */
namespace Models;

public enum SuspensionStatusEnum
{
    Active = 0,
    Suspended = 1
}

public class Subscription
{
    public Guid Id { get; set; }
    public ProductTypeEnum ProductType { get; set; }
    public string SubscriptionCode { get; set; } = string.Empty;
    public SuspensionStatusEnum SuspensionStatus { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    /// <summary>
    /// Starts as an empty license, so FromEntity can read its fields on a subscription whose
    /// license was never set.
    /// </summary>
    public SubscriptionLicense SubscriptionLicense { get; set; } = new();
}

public class SubscriptionResponse
{
    public SubscriptionLicense SubscriptionLicense { get; set; } = new();

    public static SubscriptionResponse FromEntity(Subscription subscription) => new()
    {
        SubscriptionLicense = new SubscriptionLicense
        {
            DeviceLicenses = subscription.SubscriptionLicense.DeviceLicenses,
            HubLicenses = subscription.SubscriptionLicense.HubLicenses,
            StartDate = subscription.SubscriptionLicense.StartDate,
            EndDate = subscription.SubscriptionLicense.EndDate
        }
    };
}

namespace ClientSDK.Licensing;

/// <summary>A failed licensing call: the service's message and HTTP status.</summary>
public class LicensingClientException : Exception
{
    public LicensingClientException(string message, int statusCode)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

namespace AUTH;

/// <summary>A licensing failure; the routes answer it with StatusCode and the message.</summary>
public class LicensingException : Exception
{
    public LicensingException(string message, int statusCode)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

/*
 * Exception raised for upload failures, optionally wrapping the underlying cause.
 */
namespace TeldeVia.Core.Models.Upload;

public class UploadException : Exception
{
    public UploadException(string message) : base(message)
    {
    }

    public UploadException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/*
 * Exception for VMware parse failures that can carry an optional XML fragment in PartialXml, with
 * or without an inner exception.
 */
namespace TeldeVia.DataCollection.Exceptions;

public class VMwareParseException : Exception
{
    public string? PartialXml { get; }

    public VMwareParseException(string message, string? partialXml = null)
        : base(message)
    {
        PartialXml = partialXml;
    }

    public VMwareParseException(string message, Exception innerException, string? partialXml = null)
        : base(message, innerException)
    {
        PartialXml = partialXml;
    }
}

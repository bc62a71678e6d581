/*
 * Locates one match: file name, optional display path, line number and context text.
 */
namespace TeldeVia.Core.Models.DataReview;

public class SensitiveInfoDetail
{
    public string FileName { get; set; } = null!;
    public string? FilePathDisplay { get; set; }

    public int LineNumber { get; set; }
    public string Context { get; set; } = null!;
}

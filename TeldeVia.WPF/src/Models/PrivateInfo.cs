/*
 * Pairs a word with a substitution and with a list of file-and-line entries that starts empty.
 */
namespace TeldeVia.WPF.Models;

public class PrivateInfo
{
    public required string Word { get; set; }
    public required string Substitution { get; set; }
    public List<FileInfo> Files { get; set; } = new List<FileInfo>();
}

public class FileInfo
{
    public string? FileName { get; set; } 
    public int LineNumber { get; set; } 
}

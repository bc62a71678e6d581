/*
 * Collects each found word with its substitution and the file and line where it appears; only the
 * top-level list is created up front, so Files starts null.
 */
using System.Collections.Generic;

namespace TeldeVia.Core.Models.DataReview;

public class DiscoveredPI {
    public List<PrivateInfo> PrivateInfos { get; set; }

    public DiscoveredPI() {
        PrivateInfos = new List<PrivateInfo>();
    }
}

public class PrivateInfo {
    public string Word { get; set; }
    public string Substitution { get; set; }
    public List<FileInfo> Files { get; set; }
}

public class FileInfo {
    public string FileName { get; set; } = null!;
    public int LineNumber { get; set; }
} 

namespace TeldeVia.Core.Services;

using System.ComponentModel;

/// <summary>
/// Counts number of scans taken.
/// </summary>
public interface IScanCountService : INotifyPropertyChanged
{
    /// <summary>
    /// Number of scans awaiting review.
    /// </summary>
    int ScanCountReview { get; }

    /// <summary>
    /// Number of scans awaiting upload.
    /// </summary>
    int ScanCountUpload { get; }

    /// <summary>
    /// Path of the review container.
    /// </summary>
    string PathReview { get; set; }

    /// <summary>
    /// Path of the upload container.
    /// </summary>
    string PathUpload { get; set; }
}

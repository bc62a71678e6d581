/*
 * Adds file counts and name lists to single-file upload progress so it can report on a batch.
 */
namespace TeldeVia.Core.Models.Upload;

public class MultiUploadProgress : UploadProgress
{
    public int TotalFiles { get; set; }
    public int CompletedFileCount { get; set; }
    public List<string> ProcessedFiles { get; set; } = new();
    public List<string> FailedFiles { get; set; } = new();
    public int CurrentFileIndex { get; set; }

    public double GetTotalProgress()
    {
        // A batch with zero files returns 0 instead of dividing by zero. Otherwise each finished
        // file counts as 100, the current file's Progress is added, and the sum is averaged over
        // TotalFiles and capped at 100: one file done of 4 with the current one at 50 gives
        // (100+50)/4 = 37.5.
        if (TotalFiles == 0) return 0;
        var completedWork = CompletedFileCount * 100.0;
        var currentWork = Progress;
        return Math.Min((completedWork + currentWork) / TotalFiles, 100.0);
    }

    public new string GetDetailedStatus()
    {
        var status = base.GetDetailedStatus();
        return $"File {CurrentFileIndex + 1} of {TotalFiles}: {status}";
    }

    public new object Clone()
    {
        // The lists are copied so that changing the clone's file lists does not affect this
        // instance.
        var clone = (MultiUploadProgress)MemberwiseClone();
        clone.ProcessedFiles = new List<string>(ProcessedFiles);
        clone.FailedFiles = new List<string>(FailedFiles);
        return clone;
    }
}

using TeldeVia.Core.Models.Upload;

namespace TeldeVia.Core.Helpers;

/// <summary>
/// Adapts an <see cref="IProgress{UploadProgress}"/> so <see cref="IProgress{Double}"/> callers
/// (e.g. <c>ProcessStreamAsync</c>) report per-file progress tagged with the current file name.
/// </summary>
public class ProgressAdapter : IProgress<UploadProgress>, IProgress<double>
{
    private readonly IProgress<UploadProgress>? _progress;
    private readonly string _currentFile;

    public ProgressAdapter(IProgress<UploadProgress>? progress, string currentFile)
    {
        _progress = progress;
        _currentFile = currentFile;
    }

    public void Report(UploadProgress value) => _progress?.Report(value);

    /// <summary>
    /// The double is passed through unchanged as Progress, with no scaling or clamping.
    /// </summary>
    void IProgress<double>.Report(double value)
    {
        var progress = new UploadProgress
        {
            CurrentFile = _currentFile,
            Progress = value,
            Phase = UploadPhase.Processing,
            CurrentOperation = $"Processing {_currentFile}..."
        };
        // With a null target all reports are dropped quietly.
        _progress?.Report(progress);
    }
}

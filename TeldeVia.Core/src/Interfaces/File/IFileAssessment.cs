/*
 * Contract for assessing a drive into an output directory under a scan id, with options and
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TeldeVia.Core.Interfaces.File;

public interface IFileAssessment
{
    Task<FileAssessmentResult> AssessAsync(
        string drive,
        string outputDirectory,
        FileAssessmentOptions options,
        string scanId,
        CancellationToken cancellationToken = default);
}

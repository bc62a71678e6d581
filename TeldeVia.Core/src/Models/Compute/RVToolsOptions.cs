/*
 * Immutable run settings: input file, folders, site, project and license key; moving the file on
 * success defaults to on.
 */
namespace TeldeVia.Core.Models.Compute;

public sealed record RVToolsOptions(
    string InputFile,
    string WorkingDir,
    string FinalDir,
    string Site,
    string Project,
    string LicenseKey,
    bool MoveOnSuccess = true
);

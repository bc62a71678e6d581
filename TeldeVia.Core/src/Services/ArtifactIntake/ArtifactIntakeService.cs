/*
 * Stages user-picked files and folders into a scan's working directory and writes a JSON manifest
 * there. StageArtifactsAsync picks the profile for the scan type and walks each source. It passes
 * every candidate file to StageFileAsync, which asks RejectReasonAsync for a reason to skip the
 * file and otherwise copies it under a free name. The imported and skipped lists are shared by
 * these calls, and the manifest and result are built from them once every source is done.
 */
namespace TeldeVia.Core.Services.ArtifactIntake;

using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Models.ArtifactIntake;

/// <summary>
/// Copies the files the user picked (or the files found in the folders they picked) into the scan's
/// working directory when the scan type's profile and validators accept them, and writes a manifest
/// of what was imported and what was skipped, with why.
/// </summary>
public sealed class ArtifactIntakeService : IArtifactIntakeService
{
    private readonly IReadOnlyList<IArtifactIntakeProfile> _profiles;
    private readonly IReadOnlyList<IArtifactValidator> _validators;
    private readonly ILogger<ArtifactIntakeService> _logger;

    public ArtifactIntakeService(
        IEnumerable<IArtifactIntakeProfile> profiles,
        IEnumerable<IArtifactValidator> validators,
        ILogger<ArtifactIntakeService> logger)
    {
        _profiles = profiles.ToList();
        _validators = validators.ToList();
        _logger = logger;
    }

    public async Task<ArtifactIntakeResult> StageArtifactsAsync(ArtifactIntakeRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The first registered profile with a matching scan type is used; a scan type without one
        // throws before any directory is created.
        var profile = _profiles.FirstOrDefault(p => p.ScanType == request.ScanType)
            ?? throw new InvalidOperationException($"No intake profile is registered for {request.ScanType}.");

        // Created up front because the manifest is written here even when every source is skipped.
        Directory.CreateDirectory(request.WorkingDirectory);
        var imported = new List<ImportedArtifact>();
        var skipped = new List<SkippedArtifact>();

        foreach (var source in request.Sources)
        {
            // Checked between sources; copies and validators also get the token, and a
            // cancellation throws before the manifest is written.
            ct.ThrowIfCancellationRequested();
            if (source.Kind == ArtifactSourceKind.Folder)
            {
                // A folder source becomes one skipped entry with no relative path, either because
                // the profile disallows folders or because the path is missing; the reason says
                // which.
                if (!profile.AllowFolderImport || !Directory.Exists(source.Path))
                {
                    skipped.Add(new SkippedArtifact(source.Path, null, profile.AllowFolderImport ? "The folder was not found." : "Folders can't be imported for this scan type."));
                    continue;
                }

                // Files in the whole tree are taken in ordinal path order, so staging order and
                // any " (2)" suffixes repeat from run to run. Each file keeps its path relative to
                // the folder, so its subfolders are recreated.
                foreach (var file in Directory.EnumerateFiles(source.Path, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                {
                    string relative = Path.GetRelativePath(source.Path, file);
                    await StageFileAsync(profile, request, file, relative, ImportedArtifactKind.FolderFile,
                        profile.AllowedFolderFileExtensions, imported, skipped, ct).ConfigureAwait(false);
                }
            }
            else if (!profile.AllowDirectFileSelection)
            {
                skipped.Add(new SkippedArtifact(source.Path, null, "Files can't be picked one by one for this scan type."));
            }
            else
            {
                // A picked file with an extension the profile treats as an opaque archive, such as
                // .zip for AWR, is staged as an Archive and skips content validation.
                var kind = profile.IsOpaqueArchiveExtension(Path.GetExtension(source.Path)) ? ImportedArtifactKind.Archive : ImportedArtifactKind.File;
                await StageFileAsync(profile, request, source.Path, null, kind,
                    profile.AllowedDirectFileExtensions, imported, skipped, ct).ConfigureAwait(false);
            }
        }

        // Imported entries list the source file name and the staged path relative to the working
        // directory. Skipped entries use the relative path for folder files and the file name
        // otherwise.
        string manifestPath = Path.Combine(request.WorkingDirectory, profile.ManifestFileName);
        var manifest = new
        {
            ScanType = request.ScanType.ToString(),
            CreatedUtc = DateTimeOffset.UtcNow,
            Imported = imported.Select(a => new { a.Kind, Source = Path.GetFileName(a.SourcePath), Staged = Path.GetRelativePath(request.WorkingDirectory, a.StagedPath) }),
            Skipped = skipped.Select(s => new { Source = s.RelativeSourcePath ?? Path.GetFileName(s.SourcePath), s.Reason }),
        };
        await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(manifest, JsonDefaults.Options), ct).ConfigureAwait(false);

        _logger.LogInformation("Artifact intake for {ScanType}: {Imported} imported, {Skipped} skipped", request.ScanType, imported.Count, skipped.Count);
        return new ArtifactIntakeResult(imported, skipped, manifestPath);
    }

    private async Task StageFileAsync(IArtifactIntakeProfile profile, ArtifactIntakeRequest request, string path, string? relative,
        ImportedArtifactKind kind, IReadOnlySet<string> allowedExtensions, List<ImportedArtifact> imported, List<SkippedArtifact> skipped, CancellationToken ct)
    {
        string? reason = await RejectReasonAsync(profile, request.ScanType, path, kind, allowedExtensions, ct).ConfigureAwait(false);
        if (reason is not null)
        {
            skipped.Add(new SkippedArtifact(path, relative, reason));
            return;
        }

        // A folder file lands at its relative path and a picked file at the directory root. If the
        // name is taken, FreePath turns a.html into a (2).html, then a (3).html.
        string target = FreePath(Path.Combine(request.WorkingDirectory, relative ?? Path.GetFileName(path)));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await using (var input = File.OpenRead(path))
        await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
        {
            await input.CopyToAsync(output, ct).ConfigureAwait(false);
        }

        imported.Add(new ImportedArtifact(kind, path, target));
    }

    private async Task<string?> RejectReasonAsync(IArtifactIntakeProfile profile, ScanType scanType, string path,
        ImportedArtifactKind kind, IReadOnlySet<string> allowedExtensions, CancellationToken ct)
    {
        // Checks run in this order and the first one that fails gives the reason. Existence comes
        // first because reading Length of a missing file throws.
        var file = new FileInfo(path);
        string extension = file.Extension;
        if (!file.Exists)
        {
            return "The file was not found.";
        }
        // The manifest is written under this name in the working directory, so a source file with
        // that name is refused.
        if (string.Equals(file.Name, profile.ManifestFileName, StringComparison.OrdinalIgnoreCase))
        {
            return "The name is reserved for the import manifest.";
        }
        // Extension includes the dot, as in .html; case handling follows the set's comparer, which
        // ignores case for the AWR profile.
        if (!allowedExtensions.Contains(extension))
        {
            return $"Files of type '{extension}' are not accepted.";
        }
        if (file.Length == 0)
        {
            return "The file is empty.";
        }
        if (file.Length > profile.MaxFileSizeBytes)
        {
            return $"The file is larger than {profile.MaxFileSizeBytes / (1024 * 1024)} MB.";
        }
        if (kind == ImportedArtifactKind.Archive)
        {
            return null;
        }

        // Every validator that claims this scan type and extension must pass. The first failing
        // one's reason, or a generic one, is returned.
        foreach (var validator in _validators.Where(v => v.CanValidate(scanType, extension)))
        {
            var validation = await validator.ValidateAsync(path, ct).ConfigureAwait(false);
            if (!validation.IsValid)
            {
                return validation.Reason ?? "The file did not pass validation.";
            }
        }

        return null;
    }

    /// <summary>Adds " (2)", " (3)" ... before the extension until the name is free.</summary>
    private static string FreePath(string path)
    {
        string candidate = path;
        for (int n = 2; File.Exists(candidate); n++)
        {
            candidate = Path.Combine(Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)} ({n}){Path.GetExtension(path)}");
        }
        return candidate;
    }
}

public static class ArtifactIntakeServiceCollectionExtensions
{
    public static IServiceCollection AddArtifactIntake(this IServiceCollection services)
    {
        // All three are singletons, shared by every caller of the service.
        services.AddSingleton<IArtifactIntakeProfile, OracleAwrArtifactIntakeProfile>();
        services.AddSingleton<IArtifactValidator, OracleAwrReportValidator>();
        services.AddSingleton<IArtifactIntakeService, ArtifactIntakeService>();
        return services;
    }
}

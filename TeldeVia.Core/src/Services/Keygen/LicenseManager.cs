using CommunityToolkit.Mvvm.Messaging;
using TeldeVia.Core.Helpers.Keygen;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Utils;

namespace TeldeVia.Core.Services.Keygen;
/// <summary>
/// <see href="LicenseManager.cs"/>
/// imports a license file from a file system location
/// validates it and stores it when it is valid
/// </summary>
public sealed class LicenseManager(
    IMessenger messenger,
    ILicenseService licenseService,
    ILicenseFileDataRepository licenseFileDataRepository)
    : ILicenseManager, IDisposable
{
    // The async gate keeps key changes and license file changes from overlapping.
    private readonly AsyncLock _licenseChangeGate = new();

    /// <inheritdoc/>
    public async Task<LicenseFileData?> ValidateLicenseAsync()
    {
        LicenseFileData licenseFileData;
        // Reading and validating under the gate keeps a concurrent activation or import from
        // swapping the stored licence mid-check.
        await using (IAsyncDisposable _ = await _licenseChangeGate.LockAsync().ConfigureAwait(false))
        {
            licenseFileData = licenseFileDataRepository.GetLicenseFileData();
            // Validation gets a deep copy, so changes made by the service do not touch the
            // repository's instance.
            licenseFileData = await licenseService.ValidateLicenseAsync(
                    CloneLicenseFileData(licenseFileData))
                .ConfigureAwait(false);
        }
        // Any result other than VALID, including null, sends the user to the licensing page; this
        // runs after the gate is released.
        if (licenseFileData is not { ValidationCode: ValidationCode.VALID })
        {
            // send message to navigate to licensing page
            messenger.Send(new NavigateToPageMessage("LicensingPage"));
        }
        return licenseFileData;
    }

    /// <inheritdoc/>
    public async Task<LicenseFileData> ActivateKeyAsync(string licenseKey)
    {
        // Sanitizing happens before taking the gate, so the key comparison below uses the cleaned
        // form.
        string sanitizedLicenseKey = LicenseKeyHelper.Sanitize(licenseKey);
        await using IAsyncDisposable _ = await _licenseChangeGate.LockAsync().ConfigureAwait(false);

        LicenseFileData existingLicense =
            await licenseFileDataRepository.GetLicenseFileDataAsync().ConfigureAwait(false);

        // Re-entering the stored key revalidates the existing licence instead of setting it again;
        // an empty key always goes to SetLicenseKeyAsync.
        return sanitizedLicenseKey.Length > 0
            && string.Equals(existingLicense?.License?.Key, sanitizedLicenseKey, StringComparison.Ordinal)
            ? await licenseService.ValidateLicenseAsync(existingLicense).ConfigureAwait(false)
            : await licenseService.SetLicenseKeyAsync(sanitizedLicenseKey).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task<LicenseFileData> ImportFileAsync(string sourcePath, string destinationPath)
    {
        await using IAsyncDisposable _ = await _licenseChangeGate.LockAsync().ConfigureAwait(false);

        // A unique temporary name beside the destination means the stored licence is never
        // overwritten by an unvalidated file.
        string candidatePath = $"{destinationPath}.import-{Guid.NewGuid():N}.tmp";
        try
        {
            // overwrite is false, so a name collision throws rather than replacing another file.
            File.Copy(sourcePath, candidatePath, overwrite: false);

            LicenseFileData candidate =
                await licenseFileDataRepository.ReadLicenseFileDataAsync(candidatePath)
                    .ConfigureAwait(false);
            LicenseFileData validated =
                await licenseService.ValidateLicenseCandidateAsync(candidate).ConfigureAwait(false);

            // Only a license proven valid replaces the stored license.
            if (IsValidLicense(validated))
            {
                // An invalid result is still returned to the caller, but it is not saved.
                await licenseFileDataRepository.SaveLicenseFileDataAsync(validated).ConfigureAwait(false);
            }

            return validated;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot hide the import result or the original
            // exception.
            try
            {
                if (File.Exists(candidatePath))
                {
                    // Clearing attributes first lets a copied read-only file be deleted.
                    File.SetAttributes(candidatePath, FileAttributes.Normal);
                    File.Delete(candidatePath);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// <see href="IsValidLicense"/>
    /// simple check if the license is valid
    /// per the server return
    /// </summary>
    public static bool IsValidLicense(LicenseFileData licenseFileData)
    {
        return licenseFileData is { IsValid: true, ValidationCode: ValidationCode.VALID };
    }

    /// <summary>
    /// <see href="Dispose"/>
    /// disposes the license manager
    /// </summary>
    public void Dispose() => _licenseChangeGate.Dispose();

    /// <summary>Creates an independently mutable validation candidate.</summary>
    private static LicenseFileData CloneLicenseFileData(LicenseFileData licenseFileData)
    {
        // A JSON round trip gives an independent copy; a null result falls back to a new empty
        // instance.
        return System.Text.Json.JsonSerializer.Deserialize<LicenseFileData>(
            System.Text.Json.JsonSerializer.SerializeToElement(licenseFileData)) ?? new();
    }
}

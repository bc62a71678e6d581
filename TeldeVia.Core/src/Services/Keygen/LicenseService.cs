/*
 * Validates license keys with the Keygen licensing API and decides which license state to keep and
 * store. A key is sanitised and format-checked, then posted to a primary validate-key endpoint,
 * with an account-scoped endpoint on a second host as fallback. A parsed verdict leads to fetching
 * entitlements and registering this machine. Exceptions and error statuses are sorted into remote
 * failure kinds, and these decide whether a stored license may still be used offline, for up to 30
 * days after its last validation. ValidateLicenseAsync saves the outcome, but never replaces a
 * different stored key it could not confirm. ValidateLicenseCandidateAsync saves nothing.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Polly.CircuitBreaker;
using Polly.Timeout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using TeldeVia.Core.Exceptions;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Keygen;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Networking.Diagnostics;
using TeldeVia.Core.Repositories.Keygen;

namespace TeldeVia.Core.Services.Keygen;

/// <summary>
/// Provides methods for managing and validating licenses, including interacting with the license API and updating license data.
/// </summary>
public class LicenseService : ILicenseService
{
    private readonly IMessenger _messenger;
    private readonly ILicenseServiceConfigurationRepository _licenseServiceConfigurationRepository;
    /// <summary>
    /// The stored record is read for the offline fallback and the stored-key comparison. It is
    /// written only on the persisting validation path.
    /// </summary>
    private readonly ILicenseFileDataRepository _licenseFileDataRepository;
    /// <summary>
    /// Supplies the fingerprint, platform, IP and core count that machine registration sends.
    /// </summary>
    private readonly IMachineRepository _machineRepository;
    private readonly ILogger<LicenseService> _logger;
    /// <summary>
    /// Supplies named HTTP clients: "RemoteResilient" for entitlement and machine requests, and
    /// separate primary and fallback clients for key validation. The same factory is handed to the
    /// connectivity probes that run after a connection failure.
    /// </summary>
    private readonly IHttpClientFactoryService _httpClientFactoryService;

    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseService"/> class.
    /// </summary>
    /// <param name="messenger">The messenger to subscribe and publish messages.</param>
    /// <param name="logger">The logger to handle log messages.</param>
    /// <param name="licenseServiceConfigurationRepository">The repository to access license service configuration.</param>
    /// <param name="licenseFileDataRepository">The repository to access license file data.</param>
    /// <param name="machineRepository">The repository to access machine data.</param>
    /// <param name="httpClientFactoryService">The factory that provides the configured HTTP client used for Keygen requests.</param>
    public LicenseService(IMessenger messenger, ILogger<LicenseService> logger, ILicenseServiceConfigurationRepository licenseServiceConfigurationRepository, ILicenseFileDataRepository licenseFileDataRepository, IMachineRepository machineRepository, IHttpClientFactoryService httpClientFactoryService)
    {
        _messenger = messenger;
        _logger = logger;
        _licenseServiceConfigurationRepository = licenseServiceConfigurationRepository;
        _licenseFileDataRepository = licenseFileDataRepository;
        _machineRepository = machineRepository;
        _httpClientFactoryService = httpClientFactoryService;
    }

    /// <summary>
    /// Sets the license key asynchronously and validates it.
    /// </summary>
    /// <param name="licenseKey">The license key to set.</param>
    /// <returns>A task representing the result contains the license file data after validation.</returns>
    /// <exception cref="LicenseConfigurationException">License configuration is incomplete.</exception>
    public async Task<LicenseFileData> SetLicenseKeyAsync(string licenseKey)
    {
        // Starts from an empty record, not the stored one, so the record passed to validation
        // carries no fields from a previous license.
        LicenseFileData licenseFileData = new LicenseFileData();

        string normalizedLicenseKey = LicenseKeyHelper.Sanitize(licenseKey);

        // A key that sanitises to blank or fails the format check returns a record reset to null
        // values. This path calls no service and saves nothing, so the stored license stays as it
        // was.
        if (string.IsNullOrWhiteSpace(normalizedLicenseKey) || !LicenseKeyHelper.IsValid(normalizedLicenseKey))
        {
            licenseFileData.ResetValuesToNull();
            return licenseFileData;
        }

        // A fresh LicenseFileData may have no License object yet. The sanitised key, not the raw
        // input, is what gets sent and later stored.
        licenseFileData.License ??= new License();
        licenseFileData.License.Key = normalizedLicenseKey;

        // Only a masked form of the key reaches the log.
        _logger.LogInformation("LicenseService: Setting the license key: {MaskedLicenseKey}", MaskLicenseKey(normalizedLicenseKey));

        // Takes the persisting path, so a confirmed result replaces the stored license record.
        return await ValidateLicenseAsync(licenseFileData).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates the provided license file data asynchronously by sending a validation request to the license API.
    /// The stored license is replaced only when the licensing service confirms the candidate key.
    /// </summary>
    /// <param name="licenseFileData">The license file data to validate. Supplies the candidate key as the request authorization.</param>
    /// <returns>A task representing the result contains the validated license file data. A verdict with an unrecognised code fails and reports <see cref="LicenseRemoteFailureKind.UnknownRemoteFailure"/> when verdicts with an unrecognised code are treated as recoverable.</returns>
    /// <exception cref="LicenseConfigurationException">License configuration is incomplete.</exception>
    public Task<LicenseFileData> ValidateLicenseAsync(LicenseFileData licenseFileData)
    {
        // With persistResult true the outcome is saved. The one exception is a remote failure on a
        // key that differs from a non-blank stored key.
        return ValidateLicenseCoreAsync(licenseFileData, persistResult: true);
    }

    /// <summary>
    /// Validates the provided license file data asynchronously without persisting the result.
    /// </summary>
    /// <param name="licenseFileData">The license file data to validate.</param>
    /// <returns>A task representing the result contains the validated license file data.</returns>
    /// <exception cref="LicenseConfigurationException">License configuration is incomplete.</exception>
    public Task<LicenseFileData> ValidateLicenseCandidateAsync(LicenseFileData licenseFileData)
    {
        // With persistResult false no path writes to the repository. The stored record may still
        // be read, for example to reuse entitlements after a confirmed verdict.
        return ValidateLicenseCoreAsync(licenseFileData, persistResult: false);
    }

    /// <summary>
    /// Steps run in a fixed order: configuration read, machine lookup, local key check, online
    /// validation, clearing of the key for final denials, and then the decision whether to save.
    /// The configuration read comes first, so an incomplete configuration fails before any request
    /// is sent.
    /// </summary>
    private async Task<LicenseFileData> ValidateLicenseCoreAsync(LicenseFileData licenseFileData, bool persistResult)
    {
        try
        {
            // An incomplete configuration throws LicenseConfigurationException here. The outer
            // catch records FAILED, saves that state when persisting, and rethrows.
            LicenseServiceConfiguration licenseServiceConfiguration = _licenseServiceConfigurationRepository.GetLicenseServiceConfiguration();

            Machine? machine = await _machineRepository.GetMachineAsync().ConfigureAwait(false);

            // A null argument is treated as a license with no key, so it falls into the reset
            // branch below.
            licenseFileData ??= new LicenseFileData { License = new License() };

            machine ??= await _machineRepository.GetMachineAsync();

            // A missing or malformed key sends no request. When persisting, the cleared record is
            // saved over the stored one.
            if (string.IsNullOrEmpty(licenseFileData.License?.Key) || !LicenseKeyHelper.IsValid(licenseFileData.License.Key))
            {
                licenseFileData.ResetValuesToNull();
                if (persistResult)
                {
                    await _licenseFileDataRepository.SaveLicenseFileDataAsync(licenseFileData).ConfigureAwait(false);
                }

                return licenseFileData;
            }

            // Clears any failure kind carried in from an earlier run, so the remote-failure check
            // below reflects only this attempt.
            licenseFileData.RemoteFailureKind = null;

            // Candidates are validated on a copy so the stored license and its entitlements survive a service that cannot confirm the replacement.
            string requestedKey = licenseFileData.License.Key;

            // The JSON serialise/deserialise round trip makes a deep copy before the online call
            // changes licenseFileData. ApplyRemoteValidationFailureAsync then judges offline use
            // from this copy rather than from the repository. When persisting, the copy is null
            // and the stored record is used.
            LicenseFileData? localCandidate = persistResult ? null : JsonSerializer.Deserialize<LicenseFileData>(JsonSerializer.SerializeToElement(licenseFileData));

            try
            {
                // ValidateKeyOnlineAsync turns most HTTP and parsing failures into a result
                // itself. The catches below handle only exceptions that still escape it.
                licenseFileData = await ValidateKeyOnlineAsync(licenseServiceConfiguration, licenseFileData, machine, localCandidate).ConfigureAwait(false);

                // A final verdict other than VALID or EXPIRED with no failure kind drops the key,
                // so it is neither kept nor saved. For example, a denial that ends as FAILED
                // returns with License.Key set to null. Transient failures and expired licenses
                // keep their key.
                if (ShouldClearLicenseKeyAfterValidation(licenseFileData) && licenseFileData.License is not null)
                {
                    licenseFileData.License.Key = null;
                }
            }
            catch (HttpRequestException httpRequestException) when (httpRequestException.InnerException is WebException { Status: WebExceptionStatus.NameResolutionFailure or WebExceptionStatus.ConnectFailure } webException)
            {
                // DNS or connect failures wrapped in a WebException run connectivity probes for
                // the log only, then fall back to the 30-day local check. This path sets no
                // failure kind itself.
                licenseFileData = await HandleNetworkConnectivityIssueAsync(httpRequestException, licenseFileData).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LicenseService: Exception occurred during license validation.");
                // Any other escaping exception is resolved by the same local check, using whatever
                // state licenseFileData holds at that point.
                licenseFileData = CheckLocalLicense(licenseFileData);
            }

            // An attempt that could not confirm the key leaves the stored license untouched when one is present.
            if (persistResult && IsRemoteFailure(licenseFileData) && LeavesStoredLicenseInPlace((await _licenseFileDataRepository.GetLicenseFileDataAsync().ConfigureAwait(false))?.License?.Key, requestedKey, licenseFileData))
            {
                _logger.LogWarning("LicenseService: Could not confirm a different license key with the licensing service. The stored license is unchanged. FailureKind={FailureKind}", licenseFileData.RemoteFailureKind);
                return licenseFileData;
            }

            // This point is reached by confirmed verdicts, denials, same-key failures and attempts
            // with nothing stored. When persisting, each of these overwrites the stored record.
            if (persistResult)
            {
                await _licenseFileDataRepository.SaveLicenseFileDataAsync(licenseFileData).ConfigureAwait(false);
            }

            return licenseFileData;
        }
        catch (LicenseConfigurationException licenseConfigurationException)
        {
            _logger.LogError(licenseConfigurationException, "LicenseService: License configuration is incomplete. Missing keys: {MissingKeys}", string.Join(", ", licenseConfigurationException.MissingConfigurationKeys));

            // licenseFileData can still be null here, because the configuration read throws before
            // the null guard in the try block runs.
            licenseFileData ??= new LicenseFileData { License = new License() };
            licenseFileData.ValidationCode = ValidationCode.FAILED;
            licenseFileData.ResetValuesToNull();
            if (persistResult)
            {
                await _licenseFileDataRepository.SaveLicenseFileDataAsync(licenseFileData).ConfigureAwait(false);
            }

            // Rethrows the original exception after the failed state is recorded, so callers still
            // see the configuration error.
            throw;
        }
    }

    /// <summary>
    /// Determines whether an outcome must leave the previously stored licence untouched.
    /// </summary>
    /// <param name="storedKey">The key stored before validation.</param>
    /// <param name="requestedKey">The candidate key presented for validation.</param>
    /// <param name="result">The outcome reported by validation.</param>
    /// <returns><see langword="true"/> when a different key is stored and the service could not vouch for the candidate.</returns>
    public static bool LeavesStoredLicenseInPlace(string? storedKey, string? requestedKey, LicenseFileData result)
    {
        // All three conditions must hold. Example: stored null with a 503 failure gives false, so
        // the failure is saved. Stored K1 and requested K1 gives false. Stored K1, requested K2
        // and an Offline failure gives true. Keys are sanitised before they are compared.
        return IsRemoteFailure(result)
            && !string.IsNullOrEmpty(LicenseKeyHelper.Sanitize(storedKey))
            && !IsSameLicenseKey(storedKey, requestedKey);
    }

    private static bool IsRemoteFailure(LicenseFileData result)
    {
        // Needs both a non-VALID code and a failure kind. A VALID result with a kind attached, as
        // KeepServerConfirmedVerdictAsync returns, does not count. Neither does a plain denial,
        // whose kind is null.
        return result.ValidationCode != ValidationCode.VALID && result.RemoteFailureKind is not null;
    }

    private static bool IsSameLicenseKey(string? left, string? right)
    {
        string normalizedLeft = LicenseKeyHelper.Sanitize(left);

        // Both sides are sanitised before the ordinal comparison. A blank left side never matches,
        // not even a blank right side, so two missing keys never count as the same license.
        return normalizedLeft.Length > 0 && string.Equals(normalizedLeft, LicenseKeyHelper.Sanitize(right), System.StringComparison.Ordinal);
    }

    private static bool ShouldClearLicenseKeyAfterValidation(LicenseFileData licenseFileData)
    {
        // Any remote failure keeps the key, so a retry or the offline check can still use it.
        if (licenseFileData.RemoteFailureKind is not null)
        {
            return false;
        }

        // VALID and EXPIRED keep the key. Every other verdict without a failure kind returns true,
        // including an unrecognised code on a response that already said valid=false.
        if (licenseFileData.ValidationCode is ValidationCode.VALID or ValidationCode.EXPIRED)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs key validation, then entitlement retrieval, then machine registration, and returns each
    /// failure as a LicenseFileData result rather than throwing. Two flags steer the catch blocks.
    /// keepsStoredEntitlements marks a received non-usable verdict that is returned as is.
    /// validationSucceeded marks a VALID verdict that a later outage must not downgrade.
    /// localCandidate is only passed on to ApplyRemoteValidationFailureAsync.
    /// </summary>
    private async Task<LicenseFileData> ValidateKeyOnlineAsync(LicenseServiceConfiguration licenseServiceConfiguration, LicenseFileData licenseFileData, Machine machine, LicenseFileData? localCandidate = null)
    {
        string? key = licenseFileData.License?.Key;
        bool keepsStoredEntitlements = false;
        bool validationSucceeded = false;

        // ValidateLicenseCoreAsync already rejects empty keys, so this guard matters only for
        // other callers.
        if (string.IsNullOrEmpty(key))
        {
            licenseFileData.ResetValuesToNull();
            return licenseFileData;
        }

        try
        {
            _logger.LogInformation("LicenseService: Validating the license key: {MaskedLicenseKey}", LicenseService.MaskLicenseKey(key));

            // Setting UriBuilder.Path replaces any path in the configured base URL. Example with
            // version v1 and account acct1: the fallback becomes
            // host2/v1/accounts/acct1/licenses/actions/validate-key, while the primary has no
            // account segment.
            Uri apiUrl = new UriBuilder(licenseServiceConfiguration.KeygenAPIURL) { Path = $"{licenseServiceConfiguration.KeygenAPIVersion}/licenses/actions/validate-key" }.Uri;
            Uri fallbackApiUrl = new UriBuilder(licenseServiceConfiguration.KeygenAPIURL2) { Path = $"{licenseServiceConfiguration.KeygenAPIVersion}/accounts/{licenseServiceConfiguration.KeygenAccount}/licenses/actions/validate-key" }.Uri;

            LicenseValidationRequestOutcome outcome = await SendLicenseValidationRequestAsync(apiUrl, fallbackApiUrl, key).ConfigureAwait(false);
            // The effective kind describes a fallback that also failed; when it is null, the
            // primary kind is used. So a fallback that succeeded after a primary 503 still leaves
            // ServiceUnavailable here, until a parsed verdict clears it.
            licenseFileData.RemoteFailureKind = outcome.EffectiveFailureKind ?? outcome.PrimaryFailureKind;
            HttpResponseMessage? response = outcome.Response;

            if (response is null)
            {
                // A null response means both endpoints threw. The classified kind then decides
                // between the offline fallback and FAILED.
                return await ApplyRemoteValidationFailureAsync(licenseFileData, licenseFileData.RemoteFailureKind, key, localCandidate).ConfigureAwait(false);
            }

            if (!response.IsSuccessStatusCode)
            {
                // A kind from the outcome takes precedence. Otherwise the status is classified
                // here. A 401 gives UnknownRemoteFailure, so the result is FAILED but counts as a
                // remote failure. A 404 gives null, which also yields FAILED but without a kind,
                // so when persisting it overwrites a different stored key.
                LicenseRemoteFailureKind? failureKind = licenseFileData.RemoteFailureKind ?? ClassifyResponseFailure(response.StatusCode);
                _logger.LogError("LicenseService: License validation failed. StatusCode={StatusCode} FailureKind={FailureKind} FallbackAttempted={FallbackAttempted} FallbackSucceeded={FallbackSucceeded}", response.StatusCode, failureKind, outcome.FallbackAttempted, outcome.FallbackSucceeded);
                return await ApplyRemoteValidationFailureAsync(licenseFileData, failureKind, key, localCandidate).ConfigureAwait(false);
            }

            string responseContent = await response.Content.ReadAsStringAsync();

            responseContent = Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(responseContent));
            responseContent = RegexUtilities.RemoveInvisibleCharacters(responseContent);

            using JsonDocument doc = JsonDocument.Parse(responseContent);
            JsonElement root = doc.RootElement;

            // Only LICENSE_EXPIRED is singled out. It becomes EXPIRED with no failure kind, so the
            // key is kept and the result saved. Any other error list falls back to the 30-day
            // local check of the record as it was passed in.
            if (root.TryGetProperty("errors", out JsonElement errors))
            {
                if (errors.EnumerateArray().Any(error => error.GetProperty("code").GetString() == "LICENSE_EXPIRED"))
                {
                    _logger.LogError("LicenseService: The license key is expired.");

                    licenseFileData.ValidationCode = ValidationCode.EXPIRED;
                    licenseFileData.IsValid = false;
                    licenseFileData.RemoteFailureKind = null;
                    return licenseFileData;
                }

                return CheckLocalLicense(licenseFileData);
            }

            // A denial without a data object cannot be mapped by UpdateLicenseFileData. It is
            // settled here as FAILED, before the data lookup below would throw.
            if (TryApplyDenialWithoutLicenseData(root, licenseFileData))
            {
                return licenseFileData;
            }

            // meta is required from here on. When data is an object but meta is missing,
            // GetProperty throws and the general catch handles it.
            JsonElement metadata = root.GetProperty("meta");

            // This runs before any field is copied, so the license data and entitlements stay as
            // they were. The UnknownRemoteFailure kind marks the result as a remote failure, which
            // keeps the key and keeps a different stored key in place.
            if (IsValidVerdictWithUnrecognisedCode(metadata))
            {
                // A verdict without a parseable code must not inherit a usable state from a previously stored verdict.
                _logger.LogWarning("LicenseService: The licensing service returned an unrecognised validation code with valid=true.");
                licenseFileData.ValidationCode = ValidationCode.FAILED;
                licenseFileData.IsValid = false;
                licenseFileData.RemoteFailureKind = LicenseRemoteFailureKind.UnknownRemoteFailure;
                return licenseFileData;
            }

            // A recognised denial is actionable on its own. Recording it here also prevents an outage during entitlement retrieval from being classified as transient.
            if (TryGetDenialCode(metadata, out ValidationCode deniedCode))
            {
                // Setting keepsStoredEntitlements here matters only if reading data below throws.
                // The catch then returns this denial as is, instead of falling back to the local
                // check.
                licenseFileData.IsValid = false;
                licenseFileData.ValidationCode = deniedCode;
                licenseFileData.RemoteFailureKind = null;
                keepsStoredEntitlements = true;
            }

            // Extracting the license data
            JsonElement data = root.GetProperty("data");
            JsonElement attributes = data.GetProperty("attributes");
            JsonElement metadataAttributes = attributes.GetProperty("metadata");

            // Replaces the License object with the service's view, including the key it reports,
            // and recomputes IsValid and ValidationCode from meta.
            licenseFileData = UpdateLicenseFileData(licenseFileData, data, attributes, metadata, metadataAttributes);
            licenseFileData.RemoteFailureKind = null;

            // From here on, only valid=true with code VALID counts as succeeded. Example:
            // valid=true with EXPIRED sets neither flag. An entitlement outage then takes the
            // failure branch, and the license is marked not valid.
            keepsStoredEntitlements = !licenseFileData.IsValid;
            validationSucceeded = licenseFileData.IsValid && licenseFileData.ValidationCode == ValidationCode.VALID;

            // Entitlements need both hosts and a license ID. If any is missing, the step is
            // skipped with an error log, and registration runs with the entitlements unchanged.
            if (!string.IsNullOrEmpty(licenseServiceConfiguration.KeygenAPIURL) && !string.IsNullOrEmpty(licenseFileData.License?.ID))
            {
                Uri getEntitlementsApiUrl = new UriBuilder(licenseServiceConfiguration.KeygenAPIURL) { Path = $"{licenseServiceConfiguration.KeygenAPIVersion}/licenses/{licenseFileData.License.ID}/entitlements" }.Uri;

                if (!string.IsNullOrEmpty(licenseServiceConfiguration.KeygenAPIURL2))
                {
                    Uri fallbackRequestUrl = new UriBuilder(licenseServiceConfiguration.KeygenAPIURL2) { Path = $"{licenseServiceConfiguration.KeygenAPIVersion}/accounts/{licenseServiceConfiguration.KeygenAccount}/licenses/{licenseFileData.License.ID}/entitlements" }.Uri;
                    // The fallback URL is tried only when the first request throws. A non-success
                    // status from the first host is returned without trying the second.
                    HttpResponseMessage responseEntitlements = await SendRequestWithLicenseAsync(HttpMethod.Get, getEntitlementsApiUrl, fallbackRequestUrl, null, key).ConfigureAwait(false);

                    if (responseEntitlements.IsSuccessStatusCode)
                    {
                        string entitlementsContent = await responseEntitlements.Content.ReadAsStringAsync();
                        // The parsed list replaces the entitlements wholesale. A parse failure
                        // throws into the catches below.
                        licenseFileData = UpdateEntitlements(licenseFileData, entitlementsContent);
                    }
                    else if (keepsStoredEntitlements)
                    {
                        _logger.LogWarning("LicenseService: Entitlement request failed after a denial. StatusCode={StatusCode}", responseEntitlements.StatusCode);
                        // After a denial, an entitlement failure does not change the verdict. The
                        // record keeps the entitlements it already had, and machine registration
                        // is skipped.
                        return licenseFileData;
                    }
                    else
                    {
                        // Statuses that ClassifyResponseFailure maps to null, such as 404, count
                        // as UnknownRemoteFailure here.
                        LicenseRemoteFailureKind failureKind = ClassifyResponseFailure(responseEntitlements.StatusCode) ?? LicenseRemoteFailureKind.UnknownRemoteFailure;
                        _logger.LogError("LicenseService: Entitlement request failed. StatusCode={StatusCode} FailureKind={FailureKind}", responseEntitlements.StatusCode, failureKind);

                        // A VALID verdict survives an Offline, EndpointBlocked or
                        // ServiceUnavailable entitlement failure, but skips machine registration.
                        // An entitlement 401 instead gives UnknownRemoteFailure, which marks the
                        // license not valid and ends in FAILED.
                        if (validationSucceeded && ShouldTryValidLocalFallback(failureKind))
                        {
                            // The message is about the entitlement list, not the verdict that already succeeded.
                            return await KeepServerConfirmedVerdictAsync(licenseFileData, key, failureKind).ConfigureAwait(false);
                        }

                        // KeepRequestKey restores the request key only when the response left
                        // License.Key empty, so the failure result still carries a key.
                        licenseFileData.IsValid = false;
                        KeepRequestKey(licenseFileData, key);
                        return await ApplyRemoteValidationFailureAsync(licenseFileData, failureKind, key, localCandidate).ConfigureAwait(false);
                    }
                }
                else
                {
                    _logger.LogError("LicenseService: KeygenAPIURL2 is null or empty.");
                }
            }
            else
            {
                _logger.LogError("LicenseService: KeygenAPIURL or License ID is null or empty.");
            }

            // Registering the machine
            if (!string.IsNullOrEmpty(licenseServiceConfiguration.KeygenAPIURL))
            {
                // Registration runs for every verdict that reaches this point, including denials
                // whose entitlements loaded. A non-success status is only logged and never changes
                // the verdict. An exception, however, leaves this block and reaches the catches
                // below.
                Uri machineApiUrl = new UriBuilder(licenseServiceConfiguration.KeygenAPIURL) { Path = $"{licenseServiceConfiguration.KeygenAPIVersion}/machines" }.Uri;

                if (!string.IsNullOrEmpty(licenseServiceConfiguration.KeygenAPIURL2))
                {
                    Uri fallbackRequestUrl = new UriBuilder(licenseServiceConfiguration.KeygenAPIURL2) { Path = $"{licenseServiceConfiguration.KeygenAPIVersion}/accounts/{licenseServiceConfiguration.KeygenAccount}/machines" }.Uri;
                    // The machine name is the first 13 characters of the key the service reported.
                    // It is empty when that key is shorter or missing.
                    string machineName = licenseFileData?.License?.Key?.Length >= 13 ? licenseFileData.License.Key.Substring(0, 13) : "";
                    // The JSON:API body links this machine's fingerprint, platform, IP and core
                    // count to the license ID taken from the validation response.
                    Object machineRequestContent = new
                    {
                        data = new
                        {
                            type = "machines", // Resource type is "machines".
                            attributes = new
                            {
                                name = machineName,
                                fingerprint = machine.Fingerprint, // SPECIFY desired machine fingerprint.
                                platform = machine.Platform,  // PROVIDE the platform
                                ip = machine.Ip,           // (Optional) PROVIDE the machine's IP address
                                cores = machine.Cores         // (Optional) PROVIDE the machine's core count
                            },
                            relationships = new
                            {
                                license = new
                                {
                                    data = new
                                    {
                                        type = "licenses",  // Resource type is "licenses"
                                        id = licenseFileData?.License?.ID
                                    }
                                }
                            }
                        }
                    };

                    HttpResponseMessage responseMachine = await SendRequestWithLicenseAsync(HttpMethod.Post, machineApiUrl, fallbackRequestUrl, machineRequestContent, key).ConfigureAwait(false);

                    if (responseMachine.IsSuccessStatusCode)
                    {
                        _logger.LogInformation("LicenseService: Registered machine successfully.");
                    }
                    else if (responseMachine.StatusCode == HttpStatusCode.UnprocessableEntity)
                    {
                        // For a 422 the body is parsed, and only the first error's code separates
                        // the expected duplicate-fingerprint case from a real failure.
                        string registrationContent = await responseMachine.Content.ReadAsStringAsync();

                        using JsonDocument registrationDoc = JsonDocument.Parse(registrationContent);

                        string? registrationErrorCode = null;

                        // An errors member that is missing, empty or not an array leaves the code
                        // null, which is logged as a failed registration.
                        if (registrationDoc.RootElement.TryGetProperty("errors", out JsonElement registrationErrors) && registrationErrors.ValueKind == JsonValueKind.Array && registrationErrors.GetArrayLength() > 0)
                        {
                            JsonElement firstRegistrationError = registrationErrors[0];

                            if (firstRegistrationError.TryGetProperty("code", out JsonElement registrationErrorCodeElement))
                            {
                                registrationErrorCode = registrationErrorCodeElement.GetString();
                            }
                        }

                        if (registrationErrorCode == "FINGERPRINT_TAKEN")
                        {
                            // Keygen rejects a duplicate fingerprint for the licence, so a re-check on a machine that is already registered reports it.
                            _logger.LogInformation("LicenseService: Machine fingerprint is already registered. This is expected when the machine re-registers. ResponseSummary={ResponseSummary}", CreateSafeResponseSummary(registrationContent));
                        }
                        else
                        {
                            _logger.LogError("LicenseService: Failed to register machine. StatusCode={StatusCode} ResponseSummary={ResponseSummary}", responseMachine.StatusCode, CreateSafeResponseSummary(registrationContent));
                        }
                    }
                    else
                    {
                        _logger.LogError("LicenseService: Failed to register machine. StatusCode={StatusCode}", responseMachine.StatusCode);
                    }
                }
                else
                {
                    _logger.LogError("LicenseService: KeygenAPIURL2 is null or empty.");
                }
            }
            else
            {
                _logger.LogError("LicenseService: KeygenAPIURL is null or empty.");
            }

            // The final code is read from meta again after registration. A missing or unrecognised
            // code marks the result FAILED. If the verdict had been valid, it also gets
            // UnknownRemoteFailure, so it counts as a remote failure.
            if (metadata.TryGetProperty("code", out JsonElement codeElement))
            {
                string? code = codeElement.GetString();

                if (TryParseValidationCode(code, out ValidationCode validationCode))
                {
                    licenseFileData.ValidationCode = validationCode;
                }
                else
                {
                    _logger.LogError("Unable to parse validation code: {ValidationCode}", code ?? "null");
                    MarkUnrecognisedVerdict(licenseFileData);
                }
            }
            else
            {
                _logger.LogError("Validation code property not found in the license metadata.");
                MarkUnrecognisedVerdict(licenseFileData);
            }

            return licenseFileData;
        }
        catch (TaskCanceledException taskCanceledException)
        {
            // In this catch a timeout is treated as ServiceUnavailable. A VALID verdict is kept, a
            // received non-usable verdict is returned as is, and an attempt without a parsed
            // verdict falls back to the 30-day local check with the request key.
            _logger.LogError(taskCanceledException, "LicenseService: API request timed out during license key validation.");
            return validationSucceeded
                ? await KeepServerConfirmedVerdictAsync(licenseFileData, key, LicenseRemoteFailureKind.ServiceUnavailable).ConfigureAwait(false)
                : keepsStoredEntitlements ? licenseFileData : CheckLocalLicenseAfterRemoteFailure(licenseFileData, key, LicenseRemoteFailureKind.ServiceUnavailable);
        }
        catch (Exception ex)
        {
            // The exception chain decides both the kind and the log level. Transient kinds are
            // logged as warnings.
            LicenseRemoteFailureKind failureKind = ClassifyRemoteFailure(ex);

            _logger.Log(GetRemoteFailureLogLevel(failureKind), ex, "LicenseService: Exception occurred during license key validation.");
            // A confirmed VALID verdict keeps its code. A non-transient failure after it is
            // recorded as ServiceUnavailable, so the kept verdict still carries a failure kind.
            return validationSucceeded
                ? await KeepServerConfirmedVerdictAsync(licenseFileData, key, ShouldTryValidLocalFallback(failureKind) ? failureKind : LicenseRemoteFailureKind.ServiceUnavailable).ConfigureAwait(false)
                : keepsStoredEntitlements ? licenseFileData : CheckLocalLicenseAfterRemoteFailure(licenseFileData, key, failureKind);
        }
    }

    /// <summary>
    /// Used when validation threw before a verdict was parsed. A local VALID result is returned
    /// without touching RemoteFailureKind. Otherwise the kind is recorded: Offline and
    /// EndpointBlocked become NO_INTERNET, and other kinds keep the code CheckLocalLicense chose
    /// (SERVICE_UNAVAILABLE or FAILED).
    /// </summary>
    private LicenseFileData CheckLocalLicenseAfterRemoteFailure(LicenseFileData licenseFileData, string licenseKey, LicenseRemoteFailureKind failureKind)
    {
        KeepRequestKey(licenseFileData, licenseKey);

        LicenseFileData checkedLicense = CheckLocalLicense(licenseFileData);
        if (checkedLicense.ValidationCode != ValidationCode.VALID)
        {
            checkedLicense.IsValid = false;

            if (failureKind is LicenseRemoteFailureKind.Offline or LicenseRemoteFailureKind.EndpointBlocked)
            {
                checkedLicense.ValidationCode = ValidationCode.NO_INTERNET;
            }

            checkedLicense.RemoteFailureKind = failureKind;
        }

        return checkedLicense;
    }

    /// <summary>
    /// Never overwrites an existing key. It creates the License object when needed, so the key has
    /// somewhere to go.
    /// </summary>
    private static void KeepRequestKey(LicenseFileData licenseFileData, string licenseKey)
    {
        licenseFileData.License ??= new License();

        if (string.IsNullOrEmpty(licenseFileData.License.Key))
        {
            licenseFileData.License.Key = licenseKey;
        }
    }

    /// <summary>
    /// Applies only when data is absent or not an object, meta is an object, and valid is exactly
    /// false. The reported code is logged, but the result is FAILED even for a recognised code.
    /// Otherwise it returns false and leaves the record untouched.
    /// </summary>
    private bool TryApplyDenialWithoutLicenseData(JsonElement root, LicenseFileData licenseFileData)
    {
        if (root.TryGetProperty("data", out JsonElement data) && data.ValueKind == JsonValueKind.Object)
        {
            return false;
        }

        if (!root.TryGetProperty("meta", out JsonElement meta) || meta.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!meta.TryGetProperty("valid", out JsonElement isValid) || isValid.ValueKind != JsonValueKind.False)
        {
            return false;
        }

        string? code = meta.TryGetProperty("code", out JsonElement codeElement) && codeElement.ValueKind == JsonValueKind.String
            ? codeElement.GetString()
            : null;

        _logger.LogWarning("LicenseService: The licensing service reported the key as not valid. Code={ValidationCode}", code ?? "none");

        licenseFileData.IsValid = false;
        licenseFileData.ValidationCode = ValidationCode.FAILED;
        licenseFileData.RemoteFailureKind = null;
        return true;
    }

    /// <summary>
    /// The probes run one after another and only feed the log. The returned result comes from
    /// CheckLocalLicense alone.
    /// </summary>
    private async Task<LicenseFileData> HandleNetworkConnectivityIssueAsync(HttpRequestException ex, LicenseFileData licenseFileData)
    {
        _logger.LogError(ex, "LicenseService: No internet connection during license validation.");

        // A new NetworkTools instance is built on each call, from the same configuration
        // repository and client factory as this service.
        TeldeVia.Core.Networking.NetworkTools networkTools = new TeldeVia.Core.Networking.NetworkTools(_licenseServiceConfigurationRepository, _httpClientFactoryService);

        bool hasInternetConnectivity = await networkTools.CheckInternetConnectivityAsync();
        bool canResolveDns = await networkTools.CheckDnsResolutionAsync();
        bool canReachApiEndpoint = await networkTools.CheckApiEndpointReachabilityAsync();

        _logger.LogInformation("Internet Connectivity: {HasInternetConnectivity}", hasInternetConnectivity);
        _logger.LogInformation("DNS Resolution: {CanResolveDns}", canResolveDns);
        _logger.LogInformation("API Endpoint Reachability: {CanReachApiEndpoint}", canReachApiEndpoint);

        return CheckLocalLicense(licenseFileData);
    }

    /// <summary>
    /// Copies the validation response into fileData: license attributes from data and attributes,
    /// the verdict and timestamp from meta, and the customer and site fields from
    /// attributes.metadata. Note that meta is the response meta and metadata is
    /// attributes.metadata. A type mismatch, such as an expiry that is not a date, throws, is
    /// logged and is rethrown to the caller's catch.
    /// </summary>
    private LicenseFileData UpdateLicenseFileData(LicenseFileData fileData, JsonElement data, JsonElement attributes, JsonElement meta, JsonElement metadata)
    {
        try
        {
            // Validate input parameters
            List<string> nullArguments = new List<string>();
            // Only a JSON null is caught here. A missing element never reaches this method,
            // because the caller's GetProperty throws first.
            if (data.ValueKind == JsonValueKind.Null) nullArguments.Add(nameof(data));
            if (attributes.ValueKind == JsonValueKind.Null) nullArguments.Add(nameof(attributes));
            if (meta.ValueKind == JsonValueKind.Null) nullArguments.Add(nameof(meta));

            if (nullArguments.Count > 0)
            {
                string errorMessage = $"LicenseService: One or more of the input arguments are null: {string.Join(", ", nullArguments)}";
                _logger.LogError(errorMessage);
                throw new ArgumentException(errorMessage);
            }

            // Update the License object directly
            fileData.License = new License
            {
                ID = data.TryGetProperty("id", out JsonElement idElement) ? idElement.GetString() : null,
                Type = data.TryGetProperty("type", out JsonElement typeElement) ? typeElement.GetString() : null,
                Name = attributes.TryGetProperty("name", out JsonElement nameElement) ? nameElement.GetString() : null,
                Key = attributes.TryGetProperty("key", out JsonElement keyElement) ? keyElement.GetString() : null,
                Expiry = attributes.TryGetProperty("expiry", out JsonElement expiryElement) && expiryElement.ValueKind != JsonValueKind.Null ? expiryElement.GetDateTime() : (DateTime?)null,
                Status = attributes.TryGetProperty("status", out JsonElement statusElement) ? statusElement.GetString() : null,
                Uses = attributes.TryGetProperty("uses", out JsonElement usesElement) && usesElement.ValueKind != JsonValueKind.Null ? usesElement.GetInt32() : (int?)null,
                Suspended = attributes.TryGetProperty("suspended", out JsonElement suspendedElement) ? suspendedElement.GetBoolean() : false,
                Scheme = attributes.TryGetProperty("scheme", out JsonElement schemeElement) ? schemeElement.GetString() : null,
                Floating = attributes.TryGetProperty("floating", out JsonElement floatingElement) ? floatingElement.GetBoolean() : false,
                Strict = attributes.TryGetProperty("strict", out JsonElement strictElement) ? strictElement.GetBoolean() : false,
                MaxMachines = attributes.TryGetProperty("maxMachines", out JsonElement maxMachinesElement) && maxMachinesElement.ValueKind != JsonValueKind.Null ? maxMachinesElement.GetInt32() : (int?)null,
                MaxProcesses = attributes.TryGetProperty("maxProcesses", out JsonElement maxProcessesElement) && maxProcessesElement.ValueKind != JsonValueKind.Null ? maxProcessesElement.GetInt32() : (int?)null,
                MaxCores = attributes.TryGetProperty("maxCores", out JsonElement maxCoresElement) && maxCoresElement.ValueKind != JsonValueKind.Null ? maxCoresElement.GetInt32() : (int?)null,
                MaxUses = attributes.TryGetProperty("maxUses", out JsonElement maxUsesElement) && maxUsesElement.ValueKind != JsonValueKind.Null ? maxUsesElement.GetInt32() : (int?)null,
                RequireHeartbeat = attributes.TryGetProperty("requireHeartbeat", out JsonElement requireHeartbeatElement) ? requireHeartbeatElement.GetBoolean() : false,
                RequireCheckIn = attributes.TryGetProperty("requireCheckIn", out JsonElement requireCheckInElement) ? requireCheckInElement.GetBoolean() : false,
                LastValidated = attributes.TryGetProperty("lastValidated", out JsonElement lastValidatedElement) && lastValidatedElement.ValueKind != JsonValueKind.Null ? lastValidatedElement.GetDateTime() : (DateTime?)null,
                LastCheckOut = attributes.TryGetProperty("lastCheckOut", out JsonElement lastCheckOutElement) && lastCheckOutElement.ValueKind != JsonValueKind.Null ? lastCheckOutElement.GetDateTime() : (DateTime?)null,
                LastCheckIn = attributes.TryGetProperty("lastCheckIn", out JsonElement lastCheckInElement) && lastCheckInElement.ValueKind != JsonValueKind.Null ? lastCheckInElement.GetDateTime() : (DateTime?)null,
                NextCheckIn = attributes.TryGetProperty("nextCheckIn", out JsonElement nextCheckInElement) && nextCheckInElement.ValueKind != JsonValueKind.Null ? nextCheckInElement.GetDateTime() : (DateTime?)null,
                Created = attributes.TryGetProperty("created", out JsonElement createdElement) && createdElement.ValueKind != JsonValueKind.Null ? createdElement.GetDateTime() : (DateTime?)null,
                Updated = attributes.TryGetProperty("updated", out JsonElement updatedElement) && updatedElement.ValueKind != JsonValueKind.Null ? updatedElement.GetDateTime() : (DateTime?)null,
            };

            // Update other properties of LicenseFileData if needed
            fileData.IsValid = meta.TryGetProperty("valid", out JsonElement validElement) ? validElement.GetBoolean() : false;

            // A missing or unrecognised code becomes FAILED. Parsing ignores case, so a code
            // "valid" maps to VALID.
            string? code = meta.TryGetProperty("code", out JsonElement codeElement) ? codeElement.GetString() : null;

            if (TryParseValidationCode(code, out ValidationCode validationCode))
            {
                fileData.ValidationCode = validationCode;
            }
            else
            {
                _logger.LogWarning("LicenseService: Unrecognised license validation code. Code={ValidationCode}", code ?? "none");
                fileData.ValidationCode = ValidationCode.FAILED;
            }

            // Issued holds the response timestamp from meta. KeepServerConfirmedVerdictAsync uses
            // it as LastValidated when that field is empty.
            fileData.Issued = meta.TryGetProperty("ts", out JsonElement tsElement) && tsElement.ValueKind != JsonValueKind.Null ? tsElement.GetDateTime() : (DateTime?)null;
            fileData.SalesForceID = metadata.TryGetProperty("salesForceId", out JsonElement salesForceIdElement) ? salesForceIdElement.GetString() : null;
            fileData.CustomerName = metadata.TryGetProperty("customerName", out JsonElement customerNameElement) ? customerNameElement.GetString() : null;
            fileData.CustomerEmail = metadata.TryGetProperty("customerEmail", out JsonElement customerEmailElement) ? customerEmailElement.GetString() : null;
            fileData.TenantId = metadata.TryGetProperty("tenantId", out JsonElement tenantIdElement) ? tenantIdElement.GetString() : null;
            fileData.Lab = metadata.TryGetProperty("lab", out JsonElement labElement) ? labElement.GetString() : null;
            fileData.AutoUpdaterURL = metadata.TryGetProperty("autoUpdaterUrl", out JsonElement autoUpdaterUrlElement) ? autoUpdaterUrlElement.GetString() : null;
            // A missing siteName or projectName gives an empty string and an empty list. A JSON
            // null gives null for both. Example: "North; South;" splits to ["North", "South"].
            fileData.SiteNameString = metadata.TryGetProperty("siteName", out JsonElement siteNameElement) ? siteNameElement.GetString() : "";
            fileData.SiteNameList = fileData.SiteNameString?.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(city => city.Trim()).ToList();
            fileData.ProjectNameString = metadata.TryGetProperty("projectName", out JsonElement projectNameElement) ? projectNameElement.GetString() : "";
            fileData.ProjectNameList = fileData.ProjectNameString?.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(project => project.Trim()).ToList();

            // The product ID path is required. A response without relationships.product.data.id
            // throws here.
            fileData.ProductId = data.GetProperty("relationships").GetProperty("product").GetProperty("data").GetProperty("id").GetString();

            // Map product IDs to brand names
            //https://keygen.sh/docs/api/products/#products-obj-retrieve
            Dictionary<string, string> productBrandNames = new Dictionary<string, string> {
                { "dae9056f-41d9-417a-807a-6c87c8d545da", "Pure" },
                { "3102cb74-b794-4341-a174-4439406f8803", "Pure" },
                { "2972a31b-ce83-49e8-a616-8e09e4b01d03", "Pure" },
                { "cdfce6c5-8591-443a-817e-4a9ad7f21ab1", "Wool" },
            };

            // Product IDs listed in the table map to their brand name. An unlisted or null ID
            // falls back to Pure.
            fileData.BrandName = fileData.ProductId != null && productBrandNames.ContainsKey(fileData.ProductId) ? productBrandNames[fileData.ProductId] : "Pure";

            _logger.LogInformation("LicenseService: Updated license file data with Id: {LicenseId}, Product: {ProductId}, Brand: {BrandName}", fileData.License?.ID, fileData.ProductId, fileData.BrandName);

            return fileData;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LicenseService: Exception occurred in UpdateLicenseFileData.");
            throw;
        }
    }

    /// <summary>
    /// Builds a fresh list from the data array and replaces fileData.Entitlements with it. Entries
    /// without attributes are skipped, and a data member that is missing or not an array gives an
    /// empty list. Empty input throws ArgumentNullException, which, like any parse error, is logged
    /// and rethrown.
    /// </summary>
    private LicenseFileData UpdateEntitlements(LicenseFileData fileData, string jsonString)
    {
        try
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                _logger.LogError("LicenseService: JSON string is null or empty in UpdateEntitlements.");
                throw new ArgumentNullException(nameof(jsonString));
            }

            using JsonDocument doc = JsonDocument.Parse(jsonString);

            List<Entitlement> entitlements = new List<Entitlement>();

            if (doc.RootElement.TryGetProperty("data", out JsonElement dataElements) && dataElements.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement entitlementElement in dataElements.EnumerateArray())
                {
                    string? id = entitlementElement.TryGetProperty("id", out JsonElement idElement) ? idElement.GetString() : null;
                    string? type = entitlementElement.TryGetProperty("type", out JsonElement typeElement) ? typeElement.GetString() : null;

                    if (entitlementElement.TryGetProperty("attributes", out JsonElement attributesElement))
                    {
                        string? name = attributesElement.TryGetProperty("name", out JsonElement nameElement) ? nameElement.GetString() : null;
                        string? code = attributesElement.TryGetProperty("code", out JsonElement codeElement) ? codeElement.GetString() : null;
                        DateTime? created = attributesElement.TryGetProperty("created", out JsonElement createdElement) && createdElement.ValueKind != JsonValueKind.Null ? createdElement.GetDateTime() : (DateTime?)null;
                        DateTime? updated = attributesElement.TryGetProperty("updated", out JsonElement updatedElement) && updatedElement.ValueKind != JsonValueKind.Null ? updatedElement.GetDateTime() : (DateTime?)null;
                        // System.Text.Json fills object values with JsonElement instances. A
                        // missing metadata property gives an empty dictionary, and a JSON null
                        // gives null.
                        Dictionary<string, object>? metadata = attributesElement.TryGetProperty("metadata", out JsonElement metadataElement) ? JsonSerializer.Deserialize<Dictionary<string, object>>(metadataElement.GetRawText()) : new Dictionary<string, object>();

                        Entitlement entitlement = new Entitlement
                        {
                            Id = id,
                            Type = type,
                            Name = name,
                            Code = code,
                            Metadata = metadata,
                            Created = created,
                            Updated = updated
                        };

                        entitlements.Add(entitlement);
                    }
                }
            }

            fileData.Entitlements = entitlements;
            _logger.LogInformation("LicenseService: Updated entitlements for file data with Id: {LicenseId}", fileData.License?.ID);
            return fileData;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LicenseService: Exception occurred in UpdateEntitlements");
            throw;
        }
    }

    /// <summary>
    /// Decides offline use from stored fields only. A license counts as VALID when it was valid
    /// last time, was validated at most 30 days ago and has not expired; otherwise the code is
    /// SERVICE_UNAVAILABLE. Example: IsValid true, LastValidated 12 days ago, expiry next month
    /// gives VALID. LastValidated 31 days ago gives SERVICE_UNAVAILABLE.
    /// </summary>
    private LicenseFileData CheckLocalLicense(LicenseFileData licenseFileData)
    {
        // Validate input parameters
        if (licenseFileData is null)
        {
            _logger.LogError("LicenseService: LicenseFileData is null in CheckLocalLicenseAsync.");
            throw new ArgumentNullException(nameof(licenseFileData));
        }

        // Default values
        int revalidationIntervalInDays = 30;

        // Only a missing License or an Expiry of exactly DateTime.MinValue gives FAILED. A null
        // Expiry passes this check, but later compares as MinValue and so gives
        // SERVICE_UNAVAILABLE.
        if (licenseFileData.License is null || licenseFileData.License.Expiry == DateTime.MinValue)
        {
            // License data is not available
            licenseFileData.ValidationCode = ValidationCode.FAILED;
            licenseFileData.IsValid = false;
            return licenseFileData;
        }

        // UtcNow is compared with the stored dates without converting their Kind. A null
        // LastValidated becomes MinValue, which always falls outside the 30-day window.
        DateTime localTime = DateTime.UtcNow;
        DateTime lastValidated = licenseFileData.License.LastValidated ?? DateTime.MinValue;
        DateTime expiry = licenseFileData.License.Expiry ?? DateTime.MinValue;

        bool isOffline = licenseFileData.IsValid && (localTime - lastValidated).TotalDays <= revalidationIntervalInDays && localTime < expiry;

        licenseFileData.ValidationCode = isOffline ? ValidationCode.VALID : ValidationCode.SERVICE_UNAVAILABLE;
        licenseFileData.IsValid = isOffline;

        _logger.LogInformation("LicenseService: License is {LicenseState}, setting ValidationCode to {ValidationCode}", isOffline ? "valid" : "not valid", licenseFileData.ValidationCode);
        return licenseFileData;
    }

    /// <summary>
    /// The fallback is tried only when the first request throws. If the fallback throws as well,
    /// that exception propagates to the caller.
    /// </summary>
    private async Task<HttpResponseMessage> SendRequestWithLicenseAsync(HttpMethod method, Uri apiUrl, Uri fallbackApiUrl, object requestContent, string licenseKey)
    {
        try
        {
            return await SendRequestAsync(method, apiUrl, requestContent, licenseKey);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LicenseService: Error occurred while sending request to {ApiUrl}", apiUrl);
            return await SendRequestAsync(method, fallbackApiUrl, requestContent, licenseKey);
        }
    }

    /// <summary>
    /// Sends a request authenticated with the License scheme and the key, serialises a body only
    /// for POST and PATCH, and logs a summary of any non-success body. The response goes back to
    /// the caller, which reads its content again.
    /// </summary>
    private async Task<HttpResponseMessage> SendRequestAsync(HttpMethod method, Uri apiUrl, object requestContent, string licenseKey)
    {
        HttpClient httpClient = _httpClientFactoryService.CreateClient("RemoteResilient");
        _logger.LogInformation("LicenseService: Sending {Method} request to {ApiUrl} with license key {MaskedLicenseKey}", method, apiUrl, LicenseService.MaskLicenseKey(licenseKey));

        using HttpRequestMessage request = new HttpRequestMessage(method, apiUrl)
        {
            Headers =
            {
                Authorization = new AuthenticationHeaderValue("License", licenseKey),
                Accept = { new MediaTypeWithQualityHeaderValue("application/vnd.api+json") }
            }
        };

        // Comparing Method strings also matches HttpMethod instances created apart from the static
        // ones. GET requests ignore requestContent, so the entitlement call can pass null.
        if (method.Method == HttpMethod.Post.Method || method.Method == HttpMethod.Patch.Method)
        {
            if (requestContent is null)
            {
                throw new ArgumentNullException(nameof(requestContent), "LicenseService: Request content cannot be null for POST or PATCH requests.");
            }
            _logger.LogInformation("LicenseService: Sending {Method} request payload to {ApiUrl}. Payload redacted.", method, apiUrl);
            request.Content = new StringContent(JsonSerializer.Serialize(requestContent), Encoding.UTF8, "application/vnd.api+json");
        }

        HttpResponseMessage response = await httpClient.SendAsync(request);
        _logger.LogInformation("LicenseService: Received response with status code {StatusCode} for {Method} request to {ApiUrl}", response.StatusCode, method, apiUrl);

        if (!response.IsSuccessStatusCode)
        {
            // The body is read only to build the summary. When it is not JSON, just a truncated
            // excerpt of it is logged.
            string responseContent = await response.Content.ReadAsStringAsync();
            string responseSummary = CreateSafeResponseSummary(responseContent);

            // This substring test matches only the compact form, with no spaces around the colon.
            // Any other spacing falls through to the error log.
            if (responseContent.Contains("\"code\":\"FINGERPRINT_TAKEN\""))
            {
                _logger.LogInformation("LicenseService: Fingerprint already taken. ResponseSummary={ResponseSummary}", responseSummary);
            }
            else
            {
                await LogResponseDiagnosticsAsync(
                    LogLevel.Error,
                    "LicenseService: Non-success response for {Method} request to {ApiUrl}. StatusCode={StatusCode} ResponseSummary={ResponseSummary} ResponseServer={ResponseServer} ResponseVia={ResponseVia} ResponseRetryAfter={ResponseRetryAfter} ResponseWwwAuthenticate={ResponseWwwAuthenticate} ResponseProxyAuthenticate={ResponseProxyAuthenticate} IntermediaryHint={IntermediaryHint} ResponseContentType={ResponseContentType} ResponseContentLength={ResponseContentLength}",
                    method,
                    apiUrl,
                    response.StatusCode,
                    responseSummary,
                    response).ConfigureAwait(false);
            }
        }
        else
        {
            _logger.LogInformation("LicenseService: Received successful response with status code {StatusCode} for {Method} request to {ApiUrl}", response.StatusCode, method, apiUrl);
        }

        return response;
    }

    /// <summary>
    /// Every log line in this class that mentions a key passes it through this mask first.
    /// </summary>
    private static string MaskLicenseKey(string? licenseKey)
    {
        return LicenseKeyHelper.MaskForLogging(licenseKey);
    }

    /// <summary>
    /// Reads the body and logs through the four-argument overload. Stage, status, kind and URL fill
    /// the first four placeholders, in that order.
    /// </summary>
    private async Task LogLicenseValidationResponseDiagnosticsAsync(string requestStage, Uri apiUrl, HttpResponseMessage response, LicenseRemoteFailureKind? failureKind)
    {
        string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        await LogResponseDiagnosticsAsync(
            LogLevel.Warning,
            "LicenseService: {RequestStage} license validation response diagnostics. StatusCode={StatusCode} FailureKind={FailureKind} ApiUrl={ApiUrl} ResponseSummary={ResponseSummary} ResponseServer={ResponseServer} ResponseVia={ResponseVia} ResponseRetryAfter={ResponseRetryAfter} ResponseWwwAuthenticate={ResponseWwwAuthenticate} ResponseProxyAuthenticate={ResponseProxyAuthenticate} IntermediaryHint={IntermediaryHint} ResponseContentType={ResponseContentType} ResponseContentLength={ResponseContentLength}",
            requestStage,
            response.StatusCode,
            failureKind,
            apiUrl,
            CreateSafeResponseSummary(responseContent),
            response).ConfigureAwait(false);
    }

    /// <summary>Logs a safe response correlation tuple together with caller arguments.</summary>
    /// <param name="logLevel">The log level to use.</param>
    /// <param name="messageTemplate">The structured log message template.</param>
    /// <param name="arg1">The first caller template argument.</param>
    /// <param name="arg2">The second caller template argument.</param>
    /// <param name="arg3">The third caller template argument.</param>
    /// <param name="responseSummary">The safe error-code summary for the response.</param>
    /// <param name="response">The HTTP response whose bounded diagnostics should be logged.</param>
    /// <returns>A task that completes after writing the diagnostic entry.</returns>
    private async Task LogResponseDiagnosticsAsync(LogLevel logLevel, string messageTemplate, object arg1, object arg2, object arg3, string responseSummary, HttpResponseMessage response)
    {
        // The template must hold three caller placeholders before ResponseSummary, followed by the
        // diagnostic fields in the order passed here. A different count shifts every value into
        // the wrong placeholder.
        SafeHttpResponseDiagnostics diagnostics = SafeHttpResponseDiagnostics.Capture(response);

        _logger.Log(logLevel, messageTemplate, arg1, arg2, arg3, responseSummary, diagnostics.Server, diagnostics.Via, diagnostics.RetryAfter, diagnostics.WwwAuthenticate, diagnostics.ProxyAuthenticate, diagnostics.IntermediaryHint, diagnostics.ResponseContentType, diagnostics.ResponseContentLength);
    }

    /// <summary>Logs a safe response correlation tuple together with four caller arguments.</summary>
    /// <param name="logLevel">The log level to use.</param>
    /// <param name="messageTemplate">The structured log message template.</param>
    /// <param name="arg1">The first caller template argument.</param>
    /// <param name="arg2">The second caller template argument.</param>
    /// <param name="arg3">The third caller template argument.</param>
    /// <param name="arg4">The fourth caller template argument.</param>
    /// <param name="responseSummary">The safe error-code summary for the response.</param>
    /// <param name="response">The HTTP response whose bounded diagnostics should be logged.</param>
    /// <returns>A task that completes after writing the diagnostic entry.</returns>
    private async Task LogResponseDiagnosticsAsync(LogLevel logLevel, string messageTemplate, object arg1, object arg2, object arg3, object arg4, string responseSummary, HttpResponseMessage response)
    {
        // Same as the three-argument overload, with one more caller placeholder before
        // ResponseSummary.
        SafeHttpResponseDiagnostics diagnostics = SafeHttpResponseDiagnostics.Capture(response);

        _logger.Log(logLevel, messageTemplate, arg1, arg2, arg3, arg4, responseSummary, diagnostics.Server, diagnostics.Via, diagnostics.RetryAfter, diagnostics.WwwAuthenticate, diagnostics.ProxyAuthenticate, diagnostics.IntermediaryHint, diagnostics.ResponseContentType, diagnostics.ResponseContentLength);
    }

    /// <summary>
    /// Posts the key to the primary endpoint, and on 429, 502 to 504 or any exception, to the
    /// fallback with its own client. The outcome records the primary failure kind and, when the
    /// fallback also fails, an effective kind. Both are null when the primary answered without
    /// needing a fallback, even with an error status such as 401.
    /// </summary>
    private async Task<LicenseValidationRequestOutcome> SendLicenseValidationRequestAsync(Uri apiUrl, Uri fallbackApiUrl, string key)
    {
        HttpClient httpClient = _httpClientFactoryService.CreateClient("LicenseValidationPrimary");
        HttpClient fallbackClient = _httpClientFactoryService.CreateClient("LicenseValidationFallback");

        _logger.LogInformation("LicenseService: Sending POST request to {ApiUrl} with key {MaskedLicenseKey}", apiUrl, LicenseService.MaskLicenseKey(key));

        try
        {
            HttpResponseMessage response = await SendLicenseValidationRequestAsync(httpClient, apiUrl, key).ConfigureAwait(false);
            _logger.LogInformation("LicenseService: Received response with status code {StatusCode} for POST request to {ApiUrl}", response.StatusCode, apiUrl);

            if (!response.IsSuccessStatusCode)
            {
                await LogLicenseValidationResponseDiagnosticsAsync("Primary", apiUrl, response, ClassifyResponseFailure(response.StatusCode)).ConfigureAwait(false);
            }

            // Statuses such as 500 or 401 return the primary response unchanged. Only 429 and 502
            // to 504 go on to the fallback.
            if (!ShouldAttemptFallback(response.StatusCode))
            {
                return new LicenseValidationRequestOutcome(response, null, null, false, false);
            }

            LicenseRemoteFailureKind? primaryFailureKind = ClassifyResponseFailure(response.StatusCode);

            _logger.LogWarning("LicenseService: Primary license validation returned {StatusCode}. FailureKind={FailureKind}. Attempting fallback {FallbackApiUrl}", response.StatusCode, primaryFailureKind, fallbackApiUrl);

            try
            {
                HttpResponseMessage fallbackResponse = await SendLicenseValidationRequestAsync(fallbackClient, fallbackApiUrl, key).ConfigureAwait(false);
                _logger.LogInformation("LicenseService: Fallback license validation returned {StatusCode} after primary failure kind {PrimaryFailureKind}", fallbackResponse.StatusCode, primaryFailureKind);

                if (!fallbackResponse.IsSuccessStatusCode)
                {
                    await LogLicenseValidationResponseDiagnosticsAsync("Fallback", fallbackApiUrl, fallbackResponse, primaryFailureKind).ConfigureAwait(false);
                }

                // A successful fallback still reports the primary kind, with the effective kind
                // left null. A failed fallback status is classified, and a null classification
                // such as 404 becomes UnknownRemoteFailure.
                return fallbackResponse.IsSuccessStatusCode
                    ? new LicenseValidationRequestOutcome(fallbackResponse, primaryFailureKind, null, true, true)
                    : new LicenseValidationRequestOutcome(fallbackResponse, primaryFailureKind, ClassifyResponseFailure(fallbackResponse.StatusCode) ?? LicenseRemoteFailureKind.UnknownRemoteFailure, true, false);
            }
            catch (Exception ex)
            {
                LicenseRemoteFailureKind fallbackFailureKind = ClassifyRemoteFailure(ex);
                _logger.Log(GetRemoteFailureLogLevel(fallbackFailureKind), ex, "LicenseService: Fallback license validation failed after primary failure kind {PrimaryFailureKind}. FallbackFailureKind={FallbackFailureKind} FallbackApiUrl={FallbackApiUrl}", primaryFailureKind, fallbackFailureKind, fallbackApiUrl);
                // When the fallback throws, the effective kind repeats the primary kind. The
                // fallback's own kind appears only in the log.
                return new LicenseValidationRequestOutcome(null, primaryFailureKind, primaryFailureKind, true, false);
            }
        }
        catch (Exception ex)
        {
            // An exception from the primary always leads to a fallback attempt. The primary kind
            // comes from the exception chain.
            LicenseRemoteFailureKind primaryFailureKind = ClassifyRemoteFailure(ex);
            _logger.Log(GetRemoteFailureLogLevel(primaryFailureKind), ex, "LicenseService: Primary license validation failed. FailureKind={FailureKind} ApiUrl={ApiUrl}", primaryFailureKind, apiUrl);

            try
            {
                HttpResponseMessage response = await SendLicenseValidationRequestAsync(fallbackClient, fallbackApiUrl, key).ConfigureAwait(false);
                _logger.LogInformation("LicenseService: Fallback license validation returned {StatusCode} after primary failure kind {PrimaryFailureKind}", response.StatusCode, primaryFailureKind);

                if (!response.IsSuccessStatusCode)
                {
                    await LogLicenseValidationResponseDiagnosticsAsync("Fallback", fallbackApiUrl, response, primaryFailureKind).ConfigureAwait(false);
                }

                return response.IsSuccessStatusCode
                    ? new LicenseValidationRequestOutcome(response, primaryFailureKind, null, true, true)
                    : new LicenseValidationRequestOutcome(response, primaryFailureKind, ClassifyResponseFailure(response.StatusCode) ?? LicenseRemoteFailureKind.UnknownRemoteFailure, true, false);
            }
            catch (Exception fallbackException)
            {
                LicenseRemoteFailureKind fallbackFailureKind = ClassifyRemoteFailure(fallbackException);
                _logger.Log(GetRemoteFailureLogLevel(fallbackFailureKind), fallbackException, "LicenseService: Fallback license validation failed after primary failure kind {PrimaryFailureKind}. FallbackFailureKind={FallbackFailureKind} FallbackApiUrl={FallbackApiUrl}", primaryFailureKind, fallbackFailureKind, fallbackApiUrl);
                // As in the branch above, a throwing fallback reports the primary kind as the
                // effective one.
                return new LicenseValidationRequestOutcome(null, primaryFailureKind, primaryFailureKind, true, false);
            }
        }
    }

    /// <summary>
    /// Disposing the request after SendAsync does not dispose the response, which the caller still
    /// reads.
    /// </summary>
    private async Task<HttpResponseMessage> SendLicenseValidationRequestAsync(HttpClient httpClient, Uri apiUrl, string key)
    {
        using HttpRequestMessage request = CreateLicenseValidationRequest(apiUrl, key);

        return await httpClient.SendAsync(request).ConfigureAwait(false);
    }

    /// <summary>
    /// The key travels in meta.key of the body, with no Authorization header, unlike
    /// SendRequestAsync. Example body: {"meta":{"key":"&lt;key&gt;"}}.
    /// </summary>
    private static HttpRequestMessage CreateLicenseValidationRequest(Uri url, string key)
    {
        var licenseRequest = new
        {
            meta = new
            {
                key = key
            }
        };

        return new HttpRequestMessage(HttpMethod.Post, url)
        {
            Headers =
            {
                Accept = { new MediaTypeWithQualityHeaderValue("application/vnd.api+json") }
            },
            Content = new StringContent(JsonSerializer.Serialize(licenseRequest), Encoding.UTF8, "application/vnd.api+json")
        };
    }

    private static bool ShouldAttemptFallback(HttpStatusCode statusCode)
    {
        return statusCode is HttpStatusCode.TooManyRequests or (>= HttpStatusCode.BadGateway and <= HttpStatusCode.GatewayTimeout);
    }

    private static LicenseRemoteFailureKind? ClassifyResponseFailure(HttpStatusCode statusCode)
    {
        // Arms are tried in order. 500 to 599, 408 and 429 give ServiceUnavailable; 407 gives
        // EndpointBlocked; 404 and 2xx give null; everything else gives UnknownRemoteFailure. For
        // example, 403 gives UnknownRemoteFailure.
        return statusCode switch
        {
            >= HttpStatusCode.InternalServerError and <= (HttpStatusCode)599 => LicenseRemoteFailureKind.ServiceUnavailable,
            HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests => LicenseRemoteFailureKind.ServiceUnavailable,
            HttpStatusCode.ProxyAuthenticationRequired => LicenseRemoteFailureKind.EndpointBlocked,
            HttpStatusCode.NotFound => null,
            _ when statusCode is >= (HttpStatusCode)200 and < (HttpStatusCode)300 => null,
            HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotAcceptable => LicenseRemoteFailureKind.UnknownRemoteFailure,
            _ => LicenseRemoteFailureKind.UnknownRemoteFailure
        };
    }

    /// <summary>
    /// Transient kinds first try the offline rule on the candidate copy or on the stored record.
    /// When that record holds the same key and passes CheckLocalLicense, it is returned in place of
    /// the request's data, tagged with the kind. Otherwise transient kinds give NO_INTERNET or
    /// SERVICE_UNAVAILABLE, and all other kinds, null included, give FAILED.
    /// </summary>
    private async Task<LicenseFileData> ApplyRemoteValidationFailureAsync(LicenseFileData licenseFileData, LicenseRemoteFailureKind? failureKind, string requestedKey, LicenseFileData? localCandidate = null)
    {
        if (ShouldTryValidLocalFallback(failureKind))
        {
            // The stored licence is examined first so a failing candidate never takes the key with it.
            LicenseFileData? localLicense = localCandidate ?? await _licenseFileDataRepository.GetLicenseFileDataAsync().ConfigureAwait(false);

            // Example: stored key K1 validated 5 days ago, request K1, service answers 503. The
            // stored record comes back VALID, tagged ServiceUnavailable. With a request for K2
            // instead, K2's data is returned as SERVICE_UNAVAILABLE.
            if (localLicense is not null && IsSameLicenseKey(localLicense.License?.Key, requestedKey))
            {
                localLicense = CheckLocalLicense(localLicense);
                if (localLicense.ValidationCode == ValidationCode.VALID)
                {
                    localLicense.RemoteFailureKind = failureKind;
                    return localLicense;
                }
            }

            licenseFileData.ValidationCode = failureKind is LicenseRemoteFailureKind.Offline or LicenseRemoteFailureKind.EndpointBlocked
                ? ValidationCode.NO_INTERNET
                : ValidationCode.SERVICE_UNAVAILABLE;
            licenseFileData.IsValid = false;
            licenseFileData.RemoteFailureKind = failureKind;
            return licenseFileData;
        }

        licenseFileData.ValidationCode = ValidationCode.FAILED;
        licenseFileData.IsValid = false;
        licenseFileData.RemoteFailureKind = failureKind;
        return licenseFileData;
    }

    /// <summary>
    /// Used when the key was confirmed VALID but a later step failed. Keeps the key, and reuses
    /// stored entitlements only when the record has none and the stored key matches. The result is
    /// VALID with a failure kind, which IsRemoteFailure does not count, so it is saved even over a
    /// different stored key.
    /// </summary>
    private async Task<LicenseFileData> KeepServerConfirmedVerdictAsync(LicenseFileData licenseFileData, string licenseKey, LicenseRemoteFailureKind failureKind)
    {
        KeepRequestKey(licenseFileData, licenseKey);

        // The backfill happens only when LastValidated is null. It uses Issued, the timestamp from
        // this response, which can itself be null.
        licenseFileData.License!.LastValidated ??= licenseFileData.Issued;

        if (licenseFileData.Entitlements is null)
        {
            LicenseFileData? storedLicenseFileData = await _licenseFileDataRepository.GetLicenseFileDataAsync().ConfigureAwait(false);

            List<Entitlement>? storedEntitlements = storedLicenseFileData?.Entitlements;
            if (storedEntitlements is { Count: > 0 } && IsSameLicenseKey(storedLicenseFileData!.License?.Key, licenseKey))
            {
                // ToList builds a new list with the same entries, so the two records do not share
                // one list object.
                licenseFileData.Entitlements = storedEntitlements.ToList();
            }
        }

        licenseFileData.IsValid = true;
        licenseFileData.ValidationCode = ValidationCode.VALID;
        licenseFileData.RemoteFailureKind = failureKind;
        return licenseFileData;
    }

    /// <summary>Determines whether a response carries an affirmative verdict whose code cannot be recognised.</summary>
    /// <param name="meta">The <c>meta</c> element of a key validation response.</param>
    /// <returns>
    /// <see langword="true"/> when the response marks the key as valid but carries an unrecognised code;
    /// <see langword="false"/> otherwise.
    /// </returns>
    private static bool IsValidVerdictWithUnrecognisedCode(JsonElement meta)
    {
        // Only valid exactly true qualifies. A code that is missing, not a string, or not a
        // defined ValidationCode name then makes the result true.
        if (meta.ValueKind != JsonValueKind.Object || !meta.TryGetProperty("valid", out JsonElement isValid) || isValid.ValueKind != JsonValueKind.True)
        {
            return false;
        }

        string? code = meta.TryGetProperty("code", out JsonElement codeElement) && codeElement.ValueKind == JsonValueKind.String
            ? codeElement.GetString()
            : null;

        return !TryParseValidationCode(code, out _);
    }

    /// <summary>Determines whether a response carries a denial with a recognised validation code.</summary>
    /// <param name="meta">The <c>meta</c> element of a key validation response.</param>
    /// <param name="deniedCode">Receives the recognised denial code.</param>
    /// <returns>
    /// <see langword="true"/> when the response marks the key as invalid; <paramref name="deniedCode"/> is the reported code
    /// when it is recognised and <see cref="ValidationCode.FAILED"/> otherwise.
    /// </returns>
    private static bool TryGetDenialCode(JsonElement meta, out ValidationCode deniedCode)
    {
        deniedCode = ValidationCode.FAILED;

        if (meta.ValueKind != JsonValueKind.Object || !meta.TryGetProperty("valid", out JsonElement isValid) || isValid.ValueKind != JsonValueKind.False)
        {
            return false;
        }

        string? code = meta.TryGetProperty("code", out JsonElement codeElement) && codeElement.ValueKind == JsonValueKind.String
            ? codeElement.GetString()
            : null;

        // A parsed VALID inside a denial is replaced by FAILED, so a denial never reports VALID.
        // Unrecognised codes also give FAILED.
        if (TryParseValidationCode(code, out ValidationCode parsedCode) && parsedCode != ValidationCode.VALID)
        {
            deniedCode = parsedCode;
        }

        return true;
    }

    /// <summary>Attempts to parse a validation code.</summary>
    /// <param name="code">The code reported by the licensing service.</param>
    /// <param name="validationCode">Receives the parsed code when the value is recognised.</param>
    /// <returns><see langword="true"/> when the value is a defined <see cref="ValidationCode"/>; otherwise <see langword="false"/>.</returns>
    private static bool TryParseValidationCode(string? code, out ValidationCode validationCode)
    {
        validationCode = ValidationCode.VALID;

        // Parsing ignores case. IsDefined rejects numeric strings such as "99", which
        // Enum.TryParse alone accepts. Callers must ignore validationCode when this returns false.
        return !string.IsNullOrEmpty(code)
            && Enum.TryParse(code, ignoreCase: true, out validationCode)
            && Enum.IsDefined(validationCode);
    }

    /// <summary>Marks a verdict whose validation code cannot be parsed, even when the service reported the key as valid.</summary>
    /// <param name="licenseFileData">The license data to update.</param>
    private static void MarkUnrecognisedVerdict(LicenseFileData licenseFileData)
    {
        // Only a verdict that was valid gets a failure kind, and a kind it already has is kept. An
        // already-invalid verdict just becomes FAILED.
        licenseFileData.ValidationCode = ValidationCode.FAILED;

        if (licenseFileData.IsValid)
        {
            licenseFileData.IsValid = false;
            licenseFileData.RemoteFailureKind ??= LicenseRemoteFailureKind.UnknownRemoteFailure;
        }
    }

    private static bool ShouldTryValidLocalFallback(LicenseRemoteFailureKind? failureKind)
    {
        // These three kinds count as transient. They allow the 30-day offline fallback, keep a
        // confirmed VALID verdict, and are logged at warning level.
        return failureKind is LicenseRemoteFailureKind.Offline or LicenseRemoteFailureKind.EndpointBlocked or LicenseRemoteFailureKind.ServiceUnavailable;
    }

    private static LogLevel GetRemoteFailureLogLevel(LicenseRemoteFailureKind failureKind)
    {
        return ShouldTryValidLocalFallback(failureKind) ? LogLevel.Warning : LogLevel.Error;
    }

    private static LicenseRemoteFailureKind ClassifyRemoteFailure(Exception ex)
    {
        bool timedOut = false;
        bool circuitBroken = false;

        // Walks from the outermost exception inward. Authentication, socket and WebException
        // matches return at the first hit. Circuit-breaker and timeout markers are collected over
        // the whole chain and decide only when nothing else matched. Example: a
        // BrokenCircuitException wrapping a TimeoutRejectedException gives ServiceUnavailable, a
        // BrokenCircuitException alone gives Offline, and a SocketException with ConnectionRefused
        // gives UnknownRemoteFailure.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is BrokenCircuitException)
            {
                circuitBroken = true;
            }

            if (current is OperationCanceledException or TimeoutException or TimeoutRejectedException)
            {
                timedOut = true;
            }

            if (current is AuthenticationException)
            {
                return LicenseRemoteFailureKind.EndpointBlocked;
            }

            if (current is SocketException socketException)
            {
                switch (socketException.SocketErrorCode)
                {
                    case SocketError.NetworkUnreachable:
                    case SocketError.NetworkReset:
                    case SocketError.ConnectionAborted:
                    case SocketError.ConnectionReset:
                    case SocketError.TimedOut:
                    case SocketError.HostUnreachable:
                    case SocketError.HostNotFound:
                    case SocketError.TryAgain:
                    case SocketError.NoData:
                        return LicenseRemoteFailureKind.Offline;
                }
            }

            if (current is WebException webException)
            {
                switch (webException.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.Timeout:
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                        return LicenseRemoteFailureKind.Offline;
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure:
                        return LicenseRemoteFailureKind.EndpointBlocked;
                }
            }
        }

        if (circuitBroken)
        {
            return timedOut
                ? LicenseRemoteFailureKind.ServiceUnavailable
                : LicenseRemoteFailureKind.Offline;
        }

        if (timedOut)
        {
            return LicenseRemoteFailureKind.ServiceUnavailable;
        }

        return LicenseRemoteFailureKind.UnknownRemoteFailure;
    }

    /// <summary>
    /// Builds a short summary for the logs. It returns "empty", "non-error-json", a JSON list with
    /// the code, title and detail of each error, or a truncated raw body when the input is not
    /// JSON.
    /// </summary>
    private static string CreateSafeResponseSummary(string responseContent)
    {
        if (string.IsNullOrWhiteSpace(responseContent))
        {
            return "empty";
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(responseContent);

            if (!document.RootElement.TryGetProperty("errors", out JsonElement errors) || errors.ValueKind != JsonValueKind.Array)
            {
                return "non-error-json";
            }

            // Only code, title and detail are kept for each error. Detail passes through
            // StringUtilities.Truncate with a limit of 160 and a "..." suffix.
            var summaries = errors.EnumerateArray()
                .Select(error => new
                {
                    code = error.TryGetProperty("code", out JsonElement code) ? code.GetString() : null,
                    title = error.TryGetProperty("title", out JsonElement title) ? title.GetString() : null,
                    detail = StringUtilities.Truncate(error.TryGetProperty("detail", out JsonElement detail) ? detail.GetString() : null, 160, "...")
                })
                .ToList();

            return JsonSerializer.Serialize(summaries);
        }
        catch (JsonException)
        {
            // Invalid JSON is logged as the raw body passed through the same truncation.
            return StringUtilities.Truncate(responseContent, 160, "...");
        }
    }

    /// <summary>
    /// Response is null when both attempts threw. PrimaryFailureKind is set whenever a fallback was
    /// tried. EffectiveFailureKind is set only when the fallback also failed, and
    /// ValidateKeyOnlineAsync prefers it.
    /// </summary>
    private sealed record LicenseValidationRequestOutcome(HttpResponseMessage? Response, LicenseRemoteFailureKind? PrimaryFailureKind, LicenseRemoteFailureKind? EffectiveFailureKind, bool FallbackAttempted, bool FallbackSucceeded);
}

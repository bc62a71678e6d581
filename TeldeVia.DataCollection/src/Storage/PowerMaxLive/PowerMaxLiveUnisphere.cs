/*
 * Reads one Unisphere over REST and writes every raw answer under the output directory: first the
 * version page, then the array list (tried at candidate API versions until one is served), then
 * for each array its detail, storage resource pools, configuration on a standard scan, performance
 * registration and window, and performance data. Problems confined to one request or one array
 * become gaps in the manifest and the scan goes on. Wrong credentials, a missing role, a busy or
 * unsupported Unisphere and transport failures on the first reads stop the scan. RunAsync wraps
 * everything, so the manifest, request log and preflight are written however the scan ends. The
 * manifest's Gaps list is the shared record passed down to every step.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Models.Storage;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

#region using Constants

using static PowerMaxLiveConstants;

#endregion

/// <summary>
/// Reads a Unisphere for PowerMax: the array list, then for each array its configuration, capacity and
/// performance. Read only.
/// </summary>
internal sealed class PowerMaxLiveUnisphere
{
    private readonly ILogger<PowerMaxLiveUnisphere> _logger;
    /// <summary>
    /// Both collectors share this class's logger and live as long as this instance.
    /// </summary>
    private readonly PowerMaxLivePerformanceCollector _performance;
    private readonly PowerMaxLiveConfigurationCollector _configuration;

    /// <summary>The most gaps logged one by one: a scan that is all gaps logs the rest once, not a thousand lines.</summary>
    internal const int MaxLoggedGaps = 100;

    public PowerMaxLiveUnisphere(ILogger<PowerMaxLiveUnisphere> logger)
    {
        _logger = logger;
        // The collectors are built here rather than injected, so each instance gets its own pair.
        _performance = new PowerMaxLivePerformanceCollector(_logger);
        _configuration = new PowerMaxLiveConfigurationCollector(_logger);
    }

    /// <summary>
    /// Reads this Unisphere and writes the result to <paramref name="directory"/>.
    /// <para>
    /// The manifest and the request log are written after every read, a failed one included, and from a
    /// finally block, so a stopped or cancelled scan still leaves the record of what it did and why.
    /// </para>
    /// </summary>
    internal async Task<PowerMaxLiveManifest> RunAsync(
        UnisphereClient client,
        PowerMaxLiveRequestLog requestLog,
        string host,
        int port,
        string username,
        string directory,
        Action? onSignedIn,
        CancellationToken ct,
        PowerMaxLiveScanType scanType = PowerMaxLiveScanType.QuickCheck
    )
    {
        // The directory is created before any read, so the writes in the finally block have
        // somewhere to go even when the very first request fails.
        Directory.CreateDirectory(directory);
        // StartedUtc is set here and FinishedUtc in the finally block; the manifest derives
        // DurationSeconds from the pair.
        var manifest = new PowerMaxLiveManifest { ScanType = scanType.ToString(), Host = host, Port = port, Username = username, StartedUtc = DateTimeOffset.UtcNow };
        // One Check per key read (version, array list, performance keys), written to the preflight
        // file next to the gaps.
        var checks = new List<PowerMaxLiveAccessPreflight.Check>();

        try
        {
            await CollectAsync(client, host, port, directory, manifest, checks, onSignedIn, scanType, ct).ConfigureAwait(false);
            // Any gap at all, even one array that is remote, turns the outcome into
            // completed_with_warnings.
            manifest.Outcome = manifest.Gaps.Count == 0 ? "completed" : "completed_with_warnings";
            return manifest;
        }
        catch (PowerMaxLiveStopException ex)
        {
            // The outcome is "stopped_" followed by the stop reason's name in lower case; the
            // exception is rethrown so the caller still sees the stop.
            manifest.Outcome = "stopped_" + ex.Reason.ToString().ToLowerInvariant();
            throw;
        }
        catch (OperationCanceledException)
        {
            // Each clause sets the outcome and rethrows; only the first clause that matches runs,
            // so a stop or cancellation is never labelled "failed".
            manifest.Outcome = "canceled";
            throw;
        }
        catch
        {
            // Anything that is neither a stop nor a cancellation is recorded as failed.
            manifest.Outcome = "failed";
            throw;
        }
        finally
        {
            manifest.FinishedUtc = DateTimeOffset.UtcNow;
            // The request count is taken from the log rather than counted here, so it covers every
            // call the client made, retries included.
            manifest.RequestCount = requestLog.Entries.Count;
            manifest.AnsweredAtLowerApiVersion = client.AnsweredAtLowerVersion;
            manifest.RedactedAnswers = client.RedactedAnswers;

            // CancellationToken.None is used for all three writes so that a cancelled scan still
            // leaves its files; passing ct would make them throw at once.
            await requestLog.WriteAsync(directory, CancellationToken.None).ConfigureAwait(false);
            await PowerMaxLiveAccessPreflight.WriteAsync(directory, checks, manifest.Gaps, CancellationToken.None).ConfigureAwait(false);
            await manifest.WriteAsync(directory, CancellationToken.None).ConfigureAwait(false);
            // Gaps are logged after the files are written, so the files exist even if logging
            // throws.
            LogGaps(manifest.Gaps);

            // DurationSeconds can be null, and the format needs a number, so it falls back to 0.
            _logger.LogInformation(
                "PowerMax Live {ScanType} of {Host}: outcome {Outcome} after {DurationSeconds:F1}s. Unisphere {UnisphereVersion} (API {ApiVersion}), {ArrayCount} arrays, {LocalCount} local, {PerformanceCount} with performance, {ConfigurationCount} with configuration, {GapCount} gaps, {RequestCount} requests ({FailedRequests} without a 2xx answer, see requests.log). {ScanDescription}",
                manifest.ScanType, host, manifest.Outcome, manifest.DurationSeconds ?? 0, manifest.UnisphereVersion, manifest.ApiVersion,
                manifest.Arrays.Count, manifest.Arrays.Count(a => a.Local == true), manifest.Arrays.Count(PowerMaxLiveManifest.HasPerformanceRows),
                manifest.Arrays.Count(a => a.Configuration.Any(area => area.Read > 0)), manifest.Gaps.Count, manifest.RequestCount, requestLog.FailedCount, manifest.ScanDescription);
        }
    }

    /// <summary>A few gaps per array is normal; the manifest holds each with the thing that will fix it.</summary>
    private void LogGaps(IReadOnlyList<PowerMaxLiveAccessPreflight.Gap> gaps)
    {
        // Only the first MaxLoggedGaps gaps are logged singly, in the order they were added.
        foreach (var gap in gaps.Take(MaxLoggedGaps))
        {
            // A gap with no array id belongs to the Unisphere as a whole, such as an unreadable
            // array list or performance keys.
            _logger.LogWarning("PowerMax Live gap: array {SymmetrixId}, {Area}: {Reason}. {Fix}", gap.SymmetrixId ?? "(Unisphere)", gap.Area, gap.Reason, gap.Fix);
        }
        // With 250 gaps, 100 are logged one by one and this single line reports the other 150.
        if (gaps.Count > MaxLoggedGaps)
        {
            _logger.LogWarning("PowerMax Live: {More} more gaps are not logged one by one; all {Total} are in manifest.json and powermax_live_access_preflight.json", gaps.Count - MaxLoggedGaps, gaps.Count);
        }
    }

    /// <summary>One line per array, saying what was found on it and what was read.</summary>
    private void LogArray(PowerMaxLiveManifest.ArrayEntry entry, int newGaps, TimeSpan took)
    {
        // Local and RegisteredForDiagnostic are nullable, so each is shown as one of three words:
        // true, false, or unknown when Unisphere did not say.
        _logger.LogInformation(
            "PowerMax Live: array {SymmetrixId}: {Locality}, registered for performance {Registered}, model {Model}, PowerMaxOS {Microcode}, data from {FirstAvailable:u} to {LastAvailable:u}, read from {WindowStart:u}, {Pools} pools, {GapCount} gaps, in {Seconds:F1}s",
            entry.SymmetrixId, entry.Local == true ? "local" : entry.Local == false ? "remote" : "local or remote unknown", entry.RegisteredForDiagnostic == true ? "yes" : entry.RegisteredForDiagnostic == false ? "no" : "unknown", entry.Model ?? "unknown", entry.Microcode ?? "unknown", entry.FirstAvailableUtc, entry.LastAvailableUtc, entry.WindowStartUtc, entry.SrpIds.Count, newGaps, took.TotalSeconds);
    }

    /// <summary>
    /// Runs the scan proper: version, array list, API choice, then each array in turn. It either
    /// returns with the manifest filled in or throws a stop; a sign-in refusal part way through is
    /// turned into a gap instead of a stop.
    /// </summary>
    private async Task CollectAsync(
        UnisphereClient client,
        string host, int port,
        string directory,
        PowerMaxLiveManifest manifest,
        List<PowerMaxLiveAccessPreflight.Check> checks,
        Action? onSignedIn,
        PowerMaxLiveScanType scanType,
        CancellationToken ct
    )
    {
        // A transport failure on the version read stops the scan, since nothing later could be
        // read either.
        var versionAnswer = await GetOrStopAsync(client, "/version", host, port, ct).ConfigureAwait(false);
        // The check and the raw body are recorded before the 401 test, so a wrong-credentials stop
        // still leaves them on disk.
        checks.Add(Check("Unisphere version", versionAnswer));
        await PowerMaxLiveRawFiles.WriteAsync(directory, versionAnswer.Body, ct, "unisphere", "version.json").ConfigureAwait(false);

        if (versionAnswer.Status == System.Net.HttpStatusCode.Unauthorized)
        {
            throw PowerMaxLiveAccessPreflight.WrongCredentials();
        }

        // A version page that will not read as a version says nothing read, not that this Unisphere is old.
        var readVersion = versionAnswer.IsSuccess ? PowerMaxLiveApiVersion.Parse(versionAnswer.Body) : null;
        // An unreadable or failed version answer still yields a version object, so
        // CandidateApiVersions always has something to try.
        var version = readVersion ?? PowerMaxLiveApiVersion.NotReadable;
        var candidates = version.CandidateApiVersions();

        manifest.UnisphereVersion = version.UnisphereVersion;
        manifest.UnisphereRelease = version.UnisphereRelease;
        manifest.SupportedApiVersions = version.SupportedApiVersions;

        _logger.LogInformation("PowerMax Live: Unisphere {UnisphereVersion} ({UnisphereRelease}) offers REST API versions {OfferedApiVersions}; version read answered {VersionStatus}; will try {CandidateApiVersions}",
            version.UnisphereVersion ?? "version not readable", version.UnisphereRelease ?? "release not given",
            version.SupportedApiVersions.Count > 0 ? string.Join(", ", version.SupportedApiVersions) : version.ReportedApiVersion ?? "none listed",
            PowerMaxLiveAccessPreflight.Status(versionAnswer.Status), string.Join(", ", candidates));

        // The array list is the first call that can fail on the account or on the API version rather than on the
        // credentials. It is the only call this method retries at another version.
        string? api = null;
        // These three record the outcome of the loop below: the accepted answer with its version,
        // and the first answer that was neither usable nor a version miss.
        UnisphereResponse? arraysAnswer = null;
        (string Api, UnisphereResponse Answer)? unexpected = null;
        // Candidates are tried in the order CandidateApiVersions gives; the first that answers 2xx
        // or 403 wins.
        foreach (var candidate in candidates)
        {
            var answer = await GetOrStopAsync(client, $"/{candidate}/system/symmetrix", host, port, ct).ConfigureAwait(false);
            // Each attempt is recorded as "version: status" so the manifest shows which versions
            // were refused and how.
            manifest.ApiVersionAttempts.Add(candidate + ": " + PowerMaxLiveAccessPreflight.Status(answer.Status));

            // A 401 at any candidate means the credentials are wrong, not the version, so the loop
            // stops without trying the rest.
            if (answer.Status == System.Net.HttpStatusCode.Unauthorized)
            {
                checks.Add(Check("Array list", answer));
                await PowerMaxLiveRawFiles.WriteAsync(directory, answer.Body, ct, "unisphere", "symmetrix_list.json").ConfigureAwait(false);
                throw PowerMaxLiveAccessPreflight.WrongCredentials();
            }

            // 400 and 404 are taken to mean this API version is not served here, so the next
            // candidate is tried.
            if (answer.Status is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.NotFound)
            {
                continue;
            }
            // 403 is accepted as the right version: the path exists but the account lacks a role,
            // which is reported below once the version is known.
            if (answer.IsSuccess || answer.Status == System.Net.HttpStatusCode.Forbidden)
            {
                arraysAnswer = answer;
                api = candidate;
                break;
            }
            // Any other status, such as a 5xx, is kept only if it is the first such answer; the
            // loop keeps looking for a usable version.
            unexpected ??= (candidate, answer);
        }

        // A Unisphere too busy to answer both the version read and the array list gets the Busy page, not the
        // old-version one - trying each API version under load would only have asked again.
        bool busy;
        // Busy needs three things: no usable candidate, the first odd answer being a busy status,
        // and the version read having been busy too.
        if (arraysAnswer is null && unexpected is { } odd && PowerMaxLiveAccessPreflight.IsBusy(odd.Answer.Status))
        {
            busy = PowerMaxLiveAccessPreflight.IsBusy(versionAnswer.Status);
        }
        else
        {
            busy = false;
        }

        // With no usable candidate, the first odd answer stands in as the array list, so the scan
        // reaches the standby gap below rather than stopping for the version.
        if (arraysAnswer is null && unexpected is { } fallback)
        {
            arraysAnswer = fallback.Answer;
            api = fallback.Api;
        }

        // The log shows "none (busy)" rather than the fallback version, since the scan is about to
        // stop for load.
        _logger.LogInformation("PowerMax Live: array list tried at API versions {ApiVersionAttempts}; using {ApiVersion}", string.Join(", ", manifest.ApiVersionAttempts), busy ? "none (busy)" : api ?? "none");

        if (busy)
        {
            checks.Add(Check("Array list", arraysAnswer!));
            await PowerMaxLiveRawFiles.WriteAsync(directory, arraysAnswer!.Body, ct, "unisphere", "symmetrix_list.json").ConfigureAwait(false);
            throw PowerMaxLiveAccessPreflight.Busy(versionAnswer, arraysAnswer, host, port);
        }

        // Reached only when every candidate answered 400 or 404. If the version page was
        // unreadable, the stop explains that answer; otherwise it says this Unisphere's versions
        // are not supported.
        if (arraysAnswer is null || api is null)
        {
            throw readVersion is null
                ? PowerMaxLiveAccessPreflight.StopForVersionAnswer(versionAnswer, host, port)
                : PowerMaxLiveAccessPreflight.UnsupportedVersion(version, candidates);
        }
        manifest.ApiVersion = api;
        // "offered-by-unisphere" when the chosen version is the one Unisphere offered,
        // "implied-by-release" when it matches the release's version, otherwise "found-by-trying".
        manifest.ApiVersionSource = api == version.SelectedApiVersion ? "offered-by-unisphere" : api == PowerMaxLiveApiVersion.ApiVersionOfRelease(version.UnisphereRelease) ? "implied-by-release" : "found-by-trying";
        // Versions are left-padded to three digits so ordinal comparison orders them as numbers:
        // "92" becomes "092", which sorts below "100". The client gets at most the first two known
        // versions lower than api, in KnownApiVersions' order.
        client.UseApiVersions(api, PowerMaxLiveFieldGuesses.KnownApiVersions.Where(known => string.CompareOrdinal(known.PadLeft(3, '0'), api.PadLeft(3, '0')) < 0).Take(2).ToList());

        // This check is added only on the non-busy path; the busy branch adds its own before
        // throwing.
        checks.Add(Check("Array list", arraysAnswer));
        await PowerMaxLiveRawFiles.WriteAsync(directory, arraysAnswer.Body, ct, "unisphere", "symmetrix_list.json").ConfigureAwait(false);

        // The callback runs once the array list answered without a 401, so it fires even when the
        // role check just below then stops the scan.
        onSignedIn?.Invoke();

        if (arraysAnswer.Status == System.Net.HttpStatusCode.Forbidden)
        {
            throw PowerMaxLiveAccessPreflight.MissingRole();
        }

        // Here the array list answered with an odd status from the fallback. The scan ends as
        // completed_with_warnings, with this one Unisphere-wide gap.
        if (!arraysAnswer.IsSuccess)
        {
            manifest.Gaps.Add(new(null, "arrays", "probable_ha_standby", $"Unisphere answered the version but not the array list (HTTP {(int)arraysAnswer.Status}). This is often the standby Unisphere of a high-availability pair: run the scan against the active one."));
            return;
        }

        // Array ids are read from the symmetrixId values in the array list body.
        var arrayIds = UnisphereJson.Strings(UnisphereJson.Parse(arraysAnswer.Body), "symmetrixId");
        if (arrayIds.Count == 0)
        {
            manifest.Gaps.Add(new(null, "arrays", "no_arrays", "This Unisphere lists no arrays. It may be the standby of a high-availability pair, or the account may see no array: run the scan against the active Unisphere, or check the account's roles."));
            return;
        }
        _logger.LogInformation("PowerMax Live: Unisphere lists {ArrayCount} arrays: {ArrayIds}", arrayIds.Count, string.Join(", ", arrayIds));

        // Only a sign-in refusal is caught here; every other exception still propagates to
        // RunAsync.
        try
        {
            // Performance keys are read once for all arrays; a failure to read them leaves an
            // array-less performance gap, which the next line detects.
            var windows = await ReadPerformanceWindowsAsync(client, directory, manifest, checks, ct).ConfigureAwait(false);
            // A performance gap with no array means nothing under /performance could be read at all.
            bool performanceReadable = !manifest.Gaps.Any(gap => gap.SymmetrixId is null && gap.Area == "performance");
            foreach (var id in arrayIds)
            {
                ct.ThrowIfCancellationRequested();
                var entry = new PowerMaxLiveManifest.ArrayEntry { SymmetrixId = id };
                // The entry is added before its reads start, so an array interrupted part way
                // still appears in the manifest with whatever was filled in.
                manifest.Arrays.Add(entry);
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // The difference from this count gives the gaps this array alone added, which are
                // shown in its log line.
                int gapsBefore = manifest.Gaps.Count;
                // Each array's raw files go under arrays/ in a folder named from its id by
                // SafeName.
                await CollectArrayAsync(client, api, Path.Join(directory, "arrays", PowerMaxLiveRawFiles.SafeName(id)), entry, windows, performanceReadable, scanType, manifest.Gaps, ct).ConfigureAwait(false);
                LogArray(entry, manifest.Gaps.Count - gapsBefore, clock.Elapsed);
            }
        }
        catch (PowerMaxLiveSignInRefusedException refused)
        {
            // The array in progress counts as started: with 5 arrays and a refusal during the
            // third, Arrays holds 3, so notRead is 2 and lastStarted is the third id.
            int notRead = arrayIds.Count - manifest.Arrays.Count;
            var lastStarted = manifest.Arrays.Count > 0 ? manifest.Arrays[^1].SymmetrixId : null;
            lock (manifest.Gaps)
            {
                // Inserted at position 0, so the refusal heads the gap list and the log that
                // follows.
                manifest.Gaps.Insert(0, PowerMaxLiveAccessPreflight.SignInRefused(refused.Refusals, lastStarted, notRead));
            }
            _logger.LogWarning("PowerMax Live: Unisphere refused the sign-in {Refusals} times in a row part way through the scan; no further requests were sent. Kept {ArraysStarted} of {ArrayCount} arrays, {NotRead} not read", refused.Refusals, manifest.Arrays.Count, arrayIds.Count, notRead);
        }
    }

    /// <summary>Each array's UTC performance window, keyed by array id, or an empty dictionary when the keys could not be read.</summary>
    private async Task<Dictionary<string, JsonElement>> ReadPerformanceWindowsAsync(UnisphereClient client, string directory, PowerMaxLiveManifest manifest, List<PowerMaxLiveAccessPreflight.Check> checks, CancellationToken ct)
    {
        // Keys are compared without regard to case, so an id from the array list still finds its
        // window whatever case the keys answer uses.
        var windows = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // A null here means a read failure that TryGetAsync has already recorded as an array-less
        // performance gap, which turns off performance for every array.
        var keys = await TryGetAsync(client, "/performance/Array/keys", null, "performance", manifest.Gaps, ct).ConfigureAwait(false);
        if (keys is null)
        {
            return windows;
        }
        checks.Add(Check("Performance array keys", keys));
        await PowerMaxLiveRawFiles.WriteAsync(directory, keys.Body, ct, "unisphere", "performance_array_keys.json").ConfigureAwait(false);

        // A failed keys answer also gets an array-less gap, with the same effect as a read
        // failure.
        if (!keys.IsSuccess)
        {
            manifest.Gaps.Add(PowerMaxLiveAccessPreflight.GapFor(null, "performance", keys));
            return windows;
        }
        // Entries without a symmetrixId are skipped; if an id repeats, the later entry replaces
        // the earlier one.
        foreach (var info in UnisphereJson.Objects(UnisphereJson.Parse(keys.Body), "arrayInfo"))
        {
            var id = UnisphereJson.String(info, "symmetrixId");
            if (id is not null)
            {
                windows[id] = info;
            }
        }
        return windows;
    }

    /// <summary>
    /// Fills one array's entry and writes its raw answers. It returns early for a remote array, for
    /// a Unisphere without readable performance, for an unregistered or unreadable window, or for a
    /// window with a single sample; each of these except the unreadable performance case adds a
    /// gap.
    /// </summary>
    private async Task CollectArrayAsync(
        UnisphereClient client,
        string api,
        string arrayDirectory,
        PowerMaxLiveManifest.ArrayEntry entry,
        Dictionary<string, JsonElement> windows,
        bool performanceReadable,
        PowerMaxLiveScanType scanType,
        List<PowerMaxLiveAccessPreflight.Gap> gaps,
        CancellationToken ct
    )
    {
        var id = entry.SymmetrixId;

        // The id is escaped because it becomes a path segment.
        var system = await TryGetAsync(client, $"/{api}/system/symmetrix/{Uri.EscapeDataString(id)}", id, "array detail", gaps, ct).ConfigureAwait(false);
        if (system is not null)
        {
            await PowerMaxLiveRawFiles.WriteAsync(arrayDirectory, system.Body, ct, "system.json").ConfigureAwait(false);
            if (system.IsSuccess)
            {
                var detail = UnisphereJson.Parse(system.Body);
                // Local stays null when the detail omits it, and null is not treated as remote, so
                // such an array is still read in full.
                entry.Local = UnisphereJson.Bool(detail, "local");
                entry.Model = UnisphereJson.String(detail, "model");
                entry.Microcode = UnisphereJson.String(detail, "microcode");
            }
            else
            {
                gaps.Add(PowerMaxLiveAccessPreflight.GapFor(id, "array detail", system));
            }
        }

        // A remote array's performance lives on the Unisphere that manages it, reporting local false, and asking
        // here would only repeat someone else's numbers under this one's name. The manifest says so rather than the
        // report showing a quiet array.
        if (entry.Local == false)
        {
            gaps.Add(new(id, "array", "remote", $"Array {id} is remote to this Unisphere, so its performance data is held by the Unisphere that manages it. Run the scan against that Unisphere (on embedded Unisphere, the array's own management address)."));
            return;
        }

        bool standard = scanType == PowerMaxLiveScanType.Standard;
        // Pools are read on both scans: every pool on a standard scan, only the first on a quick
        // one.
        await CollectSrpAsync(client, api, arrayDirectory, entry, standard, gaps, ct).ConfigureAwait(false);
        // The configuration catalogue goes in with the standard scan only: the quick one stays on performance and pools.
        if (standard)
        {
            entry.Configuration = await _configuration.CollectAsync(client, api, arrayDirectory, id, gaps, ct).ConfigureAwait(false);
        }

        // Registration and performance are skipped outright; the array-less gap already explains
        // why.
        if (!performanceReadable)
        {
            return;
        }

        var registration = await TryGetAsync(client, $"/performance/Array/registrationdetails/{Uri.EscapeDataString(id)}", id, "performance registration", gaps, ct).ConfigureAwait(false);
        if (registration is not null)
        {
            await PowerMaxLiveRawFiles.WriteAsync(arrayDirectory, registration.Body, ct, "performance", "registration_details.json").ConfigureAwait(false);
            if (registration.IsSuccess)
            {
                var info = UnisphereJson.Objects(UnisphereJson.Parse(registration.Body), "registrationDetailsInfo").FirstOrDefault();
                // If the first registrationDetailsInfo element is not an object, such as when the
                // list is empty, registration stays unknown.
                entry.RegisteredForDiagnostic = info.ValueKind == JsonValueKind.Object ? UnisphereJson.Bool(info, "diagnostic") : null;
            }
            else if (registration.Status != System.Net.HttpStatusCode.NotFound)
            {
                // A 404 adds no gap: the window check below then decides whether the array counts
                // as not registered.
                gaps.Add(PowerMaxLiveAccessPreflight.GapFor(id, "performance registration", registration));
            }
        }

        // When the id has no window, the default element is not an object, so every lookup below
        // sees null.
        windows.TryGetValue(id, out var window);
        var lastMs = UnisphereJson.Long(window.ValueKind == JsonValueKind.Object ? window : null, "lastAvailableDate");
        entry.FirstAvailableUtc = PowerMaxLiveManifest.FromEpochMs(UnisphereJson.Long(window.ValueKind == JsonValueKind.Object ? window : null, "firstAvailableDate"));
        entry.LastAvailableUtc = PowerMaxLiveManifest.FromEpochMs(lastMs);

        // A last sample above this bound is treated as not a time in milliseconds, and its
        // performance is not read.
        if (lastMs is > 253_402_300_799_999)
        {
            gaps.Add(new(id, "performance", "unreadable_window", $"Unisphere gave array {id} a performance window that is not a time in milliseconds; its performance was not read."));
            return;
        }

        // When registration did not say, a positive last sample counts as registered; a missing or
        // zero one leaves it unknown.
        entry.RegisteredForDiagnostic ??= lastMs is > 0 ? true : null;
        // Both an explicit "not registered" and an empty window land here, with the same gap.
        if (entry.RegisteredForDiagnostic == false || lastMs is null or <= 0)
        {
            gaps.Add(new(id, "performance", "not_registered", $"Array {id} has no performance data in this Unisphere: it is not registered for diagnostic data collection. A Unisphere administrator can register it under Performance, Settings, System Registrations; PowerMax Live never changes registration."));
            return;
        }

        // The first available sample is passed as it stands; Chunks decides whether it or the
        // diagnostic window sets the start.
        var chunks = Chunks(UnisphereJson.Long(window.ValueKind == JsonValueKind.Object ? window : null, "firstAvailableDate"), lastMs.Value, standard);
        entry.WindowEndUtc = entry.LastAvailableUtc;
        // Only a standard scan can give no chunks, when the first and last samples are the same.
        if (chunks.Count == 0)
        {
            entry.WindowStartUtc = entry.WindowEndUtc;
            gaps.Add(new(id, "performance", "not_read", $"Array {id} has only just been registered for performance data and holds a single sample. Run the scan again after Unisphere has collected for a few hours."));
            return;
        }
        // The window start is the start of the oldest chunk, not necessarily the first sample
        // Unisphere holds.
        entry.WindowStartUtc = PowerMaxLiveManifest.FromEpochMs(chunks[0].From);

        entry.Performance = await _performance.CollectAsync(client, arrayDirectory, id, chunks, standard, gaps, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The UTC windows to read, oldest first, ending at the newest sample Unisphere holds.
    /// <list type="bullet">
    /// <item><description>Quick: one window of <see cref="QuickCheckWindow"/>.</description></item>
    /// <item><description>Standard: from the first available sample, or <see cref="DiagnosticWindow"/> before the newest when more is held, cut at multiples of <see cref="ChunkLength"/>; none when the first and the newest sample are the same.</description></item>
    /// </list>
    /// </summary>
    internal static IReadOnlyList<(long From, long To)> Chunks(long? firstMs, long lastMs, bool standard)
    {
        // A quick check reads one window of QuickCheckWindow ending at the newest sample, whatever
        // firstMs says.
        if (!standard)
        {
            return [(lastMs - (long)QuickCheckWindow.TotalMilliseconds, lastMs)];
        }

        // newest is DiagnosticWindow before lastMs, the earliest start a standard scan will use.
        long newest = lastMs - (long)DiagnosticWindow.TotalMilliseconds;
        if (firstMs is { } first && first == lastMs)
        {
            return [];
        }
        // firstMs is used only when it lies after newest and before lastMs; if it is older,
        // missing or not before lastMs, the start is newest.
        long start = firstMs is { } firstAvailable && firstAvailable > newest && firstAvailable < lastMs ? firstAvailable : newest;

        long length = (long)ChunkLength.TotalMilliseconds;
        var chunks = new List<(long From, long To)>();
        // Each step starts where the last ended, so the chunks cover the window with no overlap
        // and no hole.
        for (long from = start, to; from < lastMs; from = to)
        {
            // Ends are cut at multiples of the length counted from epoch zero. With a length of
            // 1000 ms, 2500 to 5200 gives (2500,3000), (3000,4000), (4000,5000) and (5000,5200).
            to = Math.Min((from / length + 1) * length, lastMs);
            chunks.Add((from, to));
        }
        return chunks;
    }

    /// <summary>
    /// Lists the array's storage resource pools into entry.SrpIds and saves each pool's detail that
    /// is read. A failed list adds a gap and leaves SrpIds as it was; failed pools are skipped with
    /// a gap each.
    /// </summary>
    private async Task CollectSrpAsync(UnisphereClient client, string api, string arrayDirectory, PowerMaxLiveManifest.ArrayEntry entry, bool allPools, List<PowerMaxLiveAccessPreflight.Gap> gaps, CancellationToken ct)
    {
        var id = entry.SymmetrixId;
        string srpPath = $"/{api}/sloprovisioning/symmetrix/{Uri.EscapeDataString(id)}/srp";

        var list = await TryGetAsync(client, srpPath, id, "SRP", gaps, ct).ConfigureAwait(false);
        if (list is null)
        {
            return;
        }
        await PowerMaxLiveRawFiles.WriteAsync(arrayDirectory, list.Body, ct, "srp_list.json").ConfigureAwait(false);
        if (!list.IsSuccess)
        {
            gaps.Add(PowerMaxLiveAccessPreflight.GapFor(id, "SRP", list));
            return;
        }
        entry.SrpIds = UnisphereJson.Strings(UnisphereJson.Parse(list.Body), "srpId");

        int poolsRead = 0;
        // A quick scan reads only the first listed pool; the count logged below shows how many of
        // those asked for answered.
        foreach (var srpId in allPools ? entry.SrpIds : entry.SrpIds.Take(1))
        {
            var srp = await TryGetAsync(client, $"{srpPath}/{Uri.EscapeDataString(srpId)}", id, $"SRP {srpId}", gaps, ct).ConfigureAwait(false);
            if (srp is null)
            {
                // A null answer has already been recorded as a gap by TryGetAsync.
                continue;
            }
            await PowerMaxLiveRawFiles.WriteAsync(arrayDirectory, srp.Body, ct, $"srp_{srpId}.json").ConfigureAwait(false);
            if (!srp.IsSuccess)
            {
                gaps.Add(PowerMaxLiveAccessPreflight.GapFor(id, $"SRP {srpId}", srp));
                continue;
            }
            poolsRead++;
        }
        _logger.LogInformation("PowerMax Live: array {SymmetrixId} pools: {Listed} listed, {Read} read ({Which})", id, entry.SrpIds.Count, poolsRead, allPools ? "all were asked for" : "the Quick check asks for one");
    }

    /// <summary>
    /// Used only for the first reads: a transport failure becomes a stop naming the host and port,
    /// and other exceptions propagate unchanged.
    /// </summary>
    private static async Task<UnisphereResponse> GetOrStopAsync(UnisphereClient client, string path, string host, int port, CancellationToken ct)
    {
        try
        {
            return await client.GetAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (PowerMaxLiveAccessPreflight.IsReadFailure(ex, ct))
        {
            throw PowerMaxLiveAccessPreflight.StopForTransport(ex, host, port);
        }
    }

    /// <summary>A read that fails for the request rather than the account is a gap, and the scan continues; anything else propagates.</summary>
    private async Task<UnisphereResponse?> TryGetAsync(UnisphereClient client, string path, string? symmetrixId, string area, List<PowerMaxLiveAccessPreflight.Gap> gaps, CancellationToken ct)
    {
        try
        {
            // Any HTTP status is returned to the caller, which decides whether a non-2xx answer is
            // a gap; only a read failure becomes a gap here.
            var response = await client.GetAsync(path, ct).ConfigureAwait(false);
            _logger.LogDebug("PowerMax Live: GET {Path} answered {Status}", response.Path, (int)response.Status);
            return response;
        }
        catch (Exception ex) when (PowerMaxLiveAccessPreflight.IsReadFailure(ex, ct))
        {
            _logger.LogInformation("PowerMax Live: GET {Path} got no answer after its retries ({ErrorType}); recorded as a gap", path, ex.GetType().Name);
            gaps.Add(PowerMaxLiveAccessPreflight.GapFor(symmetrixId, area, ex));
            // Null tells the caller the gap is already recorded and it should skip this item.
            return null;
        }
    }

    /// <summary>
    /// A Check records the method, path and status text of one answer for the preflight file.
    /// </summary>
    private static PowerMaxLiveAccessPreflight.Check Check(string name, UnisphereResponse response) => new(name, response.Method, response.Path, PowerMaxLiveAccessPreflight.Status(response.Status));
}

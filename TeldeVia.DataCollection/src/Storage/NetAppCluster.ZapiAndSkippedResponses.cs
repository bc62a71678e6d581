/*
 * Builds XML ZAPI requests, posts them to the cluster's XMLrequest_filer servlet through the
 * shared retry path, and either saves each reply under the scan directory or parses its results
 * element for status, errno and reason. Failed replies are sorted into NetAppErrorCategory values,
 * and from successful ones it reads the ONTAPI and ONTAP versions and, page by page, the list of
 * cluster nodes. Node names become safe, unique file suffixes for per-node output. Scan-wide
 * bookkeeping lives here too: the incomplete-stage flag, a windowed consecutive-failure counter,
 * and nested manifest scopes. For REST data it reads volume snapshots from JSON records, sorts
 * failed responses into skip categories, and writes a _skipped.json sidecar next to the expected
 * output file.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Linq;
using System.Xml.Schema;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Diagnostics;
using TeldeVia.Core.Models;
using TeldeVia.Core.Utilities;
using TeldeVia.DataCollection.Storage.Netapp;

namespace TeldeVia.DataCollection.Storage
{
	using File = System.IO.File;
	public partial class NetAppCluster : IDisposable
	{
		// --- Async Helper Methods ---
		private async Task HandleZapiPerfObjectCounterList(HttpClient client, ScanConfig scanConfig)
		{
			// Requests the counter list with no arguments; the reply is stored as
			// zapi_perf_object_counter_list_info.xml in the scan directory, and the value
			// MakeZAPICall returns is discarded.
			var body = @"
            <netapp xmlns='http://www.netapp.com/filer/admin' version='1.21'>
                <perf-object-counter-list-info/>
            </netapp>";

			var filePath = Path.Combine(scanConfig.DirectoryPath, "zapi_perf_object_counter_list_info.xml");

			await MakeZAPICall(client, scanConfig, body, filePath);
		}

		private async Task HandleZapiPerfObjectInstances(HttpClient client, ScanConfig scanConfig)
		{
			// The objects are queried one after another, one request and one output file each; if
			// an awaited call throws, the loop ends there and the remaining objects are not
			// requested.
			var objects = new[] { "system", "wafl", "cnode", "volume", "disk", "net", "fcp", "iscsi" };

			foreach (var obj in objects)
			{
				// The wildcard instance-uuid asks for every instance of the object; obj is put
				// into the XML as it stands, and its values come only from the fixed array above.
				var body = $@"
                <netapp xmlns='http://www.netapp.com/filer/admin' version='1.21'>
                    <perf-object-get-instances>
                        <objectname>{obj}</objectname>
                        <instance-uuids>
                            <instance-uuid>*</instance-uuid>
                        </instance-uuids>
                    </perf-object-get-instances>
                </netapp>";

				// Example: obj "wafl" gives zapi_perf_object_instances_wafl.xml.
				var filePath = Path.Combine(scanConfig.DirectoryPath, $"zapi_perf_object_instances_{obj}.xml");

				await MakeZAPICall(client, scanConfig, body, filePath);
			}
		}

		private async Task CreateZapiCallFile(HttpClient client, ScanConfig scanConfig)
		{
			// Sends the same system-get-version body that GetOntapVersion uses, but here the raw
			// reply is only saved as zapi_call.xml and not parsed.
			var body = @"
                <netapp xmlns='http://www.netapp.com/filer/admin' version='1.21'>
                    <system-get-version/>
                </netapp>";

			var filePath = Path.Combine(scanConfig.DirectoryPath, "zapi_call.xml");

			await MakeZAPICall(client, scanConfig, body, filePath);
		}

		/// <summary>
		/// Every ZAPI request is a POST of a full netapp envelope to one fixed URL, with three
		/// retries and the default per-request timeout; callers that need the XML back pass
		/// alsoReturnBody true, otherwise only filePath receives it.
		/// </summary>
		private async Task<string?> MakeZAPICall(HttpClient client, ScanConfig scanConfig, string body, string? filePath = null, bool isCanaryCall = false, bool alsoReturnBody = false)
		{
			var zapiUrl = GenerateZapiUrl(scanConfig);

			return await MakeApiCallWithRetryAsync(
				client,
				zapiUrl,
				filePath,
				scanConfig,
				"POST",
				body,
				isCanaryCall,
				isEphemeralProbe: false,
				maxRetries: 3,
				perRequestTimeout: null,
				disablePerRequestTimeout: false,
				alsoReturnBody: alsoReturnBody).ConfigureAwait(false);
		}

		private string GenerateZapiUrl(ScanConfig scanConfig)
		{
			return $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/servlets/netapp.servlets.admin.XMLrequest_filer";
		}

		// ONTAPI returns HTTP 200 even for many failures; status lives in the <results> element.
		internal static (string? Status, string? Errno, string? Reason) InspectZapiResults(string response)
		{
			// Blank input yields only a reason, with null status and errno, so callers can tell it
			// apart from a parsed reply that merely lacks attributes.
			if (string.IsNullOrWhiteSpace(response))
			{
				return (null, null, "Empty ZAPI response.");
			}

			try
			{
				var xdoc = XElement.Parse(response);
				// The element is matched by local name anywhere below the root, so namespaces and
				// prefixes are ignored; the first match wins.
				var results = xdoc.Descendants().FirstOrDefault(x => x.Name.LocalName == "results");
				if (results is null)
				{
					return (null, null, "Missing <results> element.");
				}

				var status = results.Attribute("status")?.Value;
				var errno = results.Attribute("errno")?.Value;
				// Falls back from the reason attribute to the first nested reason element, then
				// the first nested message element; null if none exists.
				var reason = results.Attribute("reason")?.Value
					?? results.Descendants().FirstOrDefault(x => x.Name.LocalName == "reason")?.Value
					?? results.Descendants().FirstOrDefault(x => x.Name.LocalName == "message")?.Value;
				return (status, errno, reason);
			}
			catch (Exception)
			{
				// Every parse exception becomes a reason string, so this method returns a tuple
				// instead of throwing.
				return (null, null, "Malformed ZAPI response.");
			}
		}

		/// <summary>
		/// Unlike InspectZapiResults this throws: any status other than "passed" (ignoring case),
		/// including a missing status attribute, becomes a NetAppCategorizedException whose
		/// category comes from ClassifyZapiFailureCategory.
		/// </summary>
		private static XElement GetSuccessfulZapiResultsOrThrow(string response, string operationName)
		{
			try
			{
				var xdoc = XElement.Parse(response);
				var results = xdoc.Descendants().FirstOrDefault(x => x.Name.LocalName == "results");
				if (results is null)
				{
					throw new NetAppCategorizedException(NetAppErrorCategory.Parsing, $"ZAPI {operationName} response was missing <results>.");
				}

				var status = results.Attribute("status")?.Value;
				if (!string.Equals(status, "passed", StringComparison.OrdinalIgnoreCase))
				{
					var errno = results.Attribute("errno")?.Value;
					var reason = results.Attribute("reason")?.Value
						?? results.Descendants().FirstOrDefault(x => x.Name.LocalName == "reason")?.Value
						?? results.Descendants().FirstOrDefault(x => x.Name.LocalName == "message")?.Value
						?? "No additional failure detail returned.";

					throw new NetAppCategorizedException(
						ClassifyZapiFailureCategory(errno, reason),
						BuildZapiFailureMessage(operationName, errno, reason));
				}

				return results;
			}
			catch (NetAppCategorizedException)
			{
				// Rethrown as is, so the categorized errors raised above are not rewrapped as
				// Parsing by the general catch below.
				throw;
			}
			catch (Exception ex)
			{
				throw new NetAppCategorizedException(NetAppErrorCategory.Parsing, $"Received malformed ZAPI response for {operationName}.", ex);
			}
		}

		internal static NetAppErrorCategory ClassifyZapiFailureCategory(string? errno, string? reason)
		{
			// Permission checks run first, so a reason holding both "permission denied" and a
			// suspension marker is classified PermissionDenied; anything matching neither check is
			// Internal.
			if (string.Equals(errno, "13001", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(errno, "13003", StringComparison.OrdinalIgnoreCase)
				|| (!string.IsNullOrWhiteSpace(reason)
					&& (reason.Contains("not authorized", StringComparison.OrdinalIgnoreCase)
						|| reason.Contains("permission denied", StringComparison.OrdinalIgnoreCase))))
			{
				return NetAppErrorCategory.PermissionDenied;
			}

			if (IsOntapiSuspendedFailure(errno, reason))
			{
				return NetAppErrorCategory.LegacyInterfaceSuspended;
			}

			return NetAppErrorCategory.Internal;
		}

		private static bool IsOntapiSuspendedFailure(string? errno, string? reason)
		{
			// A matching errno is enough; otherwise the reason text is searched, ignoring case,
			// for an embedded errno attribute string or one of two phrases.
			if (string.Equals(errno, OntapiSuspendedErrno, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			if (string.IsNullOrWhiteSpace(reason))
			{
				return false;
			}

			return reason.Contains("errno=\"61253\"", StringComparison.OrdinalIgnoreCase)
				|| reason.Contains("ONTAPI has been proactively suspended", StringComparison.OrdinalIgnoreCase)
				|| reason.Contains("legacy_interface_unavailable", StringComparison.OrdinalIgnoreCase);
		}

		private static string BuildZapiFailureMessage(string operationName, string? errno, string? reason)
		{
			// Example: operation "system-get-version", errno "42" and reason "  no access " give:
			// ZAPI system-get-version failed with errno="42": no access.
			var detail = string.IsNullOrWhiteSpace(reason) ? "No additional failure detail returned." : reason.Trim();
			if (!string.IsNullOrWhiteSpace(errno))
			{
				return $"ZAPI {operationName} failed with errno=\"{errno}\": {detail}";
			}

			return $"ZAPI {operationName} failed: {detail}";
		}

		/// <summary>
		/// Legacy XML ZAPI can return a composite version string such as "NetApp Release 9.17.1P6: Mon Mar 16 01:06:21 UTC 2026".
		/// Display and reporting should only use the ONTAP version token, not the release prefix or release timestamp.
		/// </summary>
		internal static string ExtractOntapDisplayVersion(string? rawVersion)
		{
			// Null or blank input gives "Unknown".
			if (string.IsNullOrWhiteSpace(rawVersion))
			{
				return "Unknown";
			}

			var tokens = rawVersion.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			// Returns the first space-separated token that starts with a digit, with trailing
			// colons removed: "Release 9.1P2: build" yields "9.1P2". If no token starts with a
			// digit, the whole trimmed string comes back.
			for (var i = 0; i < tokens.Length; i++)
			{
				var token = tokens[i];
				if (token.Length > 0 && char.IsDigit(token[0]))
				{
					return token.TrimEnd(':');
				}
			}

			return rawVersion.Trim();
		}

		// Backs servlets XMLrequest_filer POST body system-get-ontapi-version.
		private async Task<string?> GetOntapiVersion(HttpClient client, ScanConfig scanConfig, bool isCanaryCall = false)
		{
			const string requestBody = @"
                <netapp xmlns='http://www.netapp.com/filer/admin' version='1.21'>
                    <system-get-ontapi-version/>
                </netapp>";

			// Set by the onBenignResponse callback; both a benign skip and a plain failure return
			// a null response, and only this flag tells them apart.
			var benignSkip = false;
			var response = await MakeApiCallWithRetryCoreAsync(
				client,
				GenerateZapiUrl(scanConfig),
				filePath: null,
				scanConfig: scanConfig,
				method: "POST",
				content: requestBody,
				isCanaryCall: isCanaryCall,
				isEphemeralProbe: false,
				maxRetries: 3,
				perRequestTimeout: null,
				disablePerRequestTimeout: false,
				alsoReturnBody: true,
				onBenignResponse: () => benignSkip = true,
				onBenignFailure: null,
				logLabel: null);

			// Null responses are handled in order: a benign skip returns null quietly, a canary
			// failure after REST bootstrap succeeded returns null with a warning, and anything
			// else throws Internal.
			if (response is null && benignSkip)
			{
				return null;
			}

			if (response is null && isCanaryCall && _restBootstrapSucceeded)
			{
				_logger.LogWarning("NetApp: XML/ZAPI availability probe failed after REST connected; skipping ZAPI collection");
				return null;
			}

			if (response is null)
			{
				throw new NetAppCategorizedException(
					NetAppErrorCategory.Internal,
					"The XML/ZAPI availability probe failed without a recognized API-unavailable response.");
			}

			var results = GetSuccessfulZapiResultsOrThrow(response, "system-get-ontapi-version");
			// A non-passed status has already thrown; on success the two fields are joined, e.g.
			// major 1 and minor 21 give "1.21".
			var major = results.Descendants().FirstOrDefault(x => x.Name.LocalName == "major-version")?.Value;
			var minor = results.Descendants().FirstOrDefault(x => x.Name.LocalName == "minor-version")?.Value;
			if (string.IsNullOrWhiteSpace(major) || string.IsNullOrWhiteSpace(minor))
			{
				throw new NetAppCategorizedException(
					NetAppErrorCategory.Parsing,
					"ZAPI system-get-ontapi-version response was missing required major-version or minor-version fields.");
			}

			return $"{major}.{minor}";
		}

		// Backs the same XMLrequest_filer POST body system-get-version.
		private async Task<(string version, string buildTimestamp)> GetOntapVersion(HttpClient client, ScanConfig scanConfig)
		{
			const string requestBody = @"
                <netapp xmlns='http://www.netapp.com/filer/admin' version='1.21'>
                    <system-get-version/>
                </netapp>";

			// Captures the benign-failure exception so that a legacy_interface_unavailable
			// category is rethrown as LegacyInterfaceUnavailable, keeping the original as inner
			// exception.
			BenignApiException? unavailable = null;
			var response = await MakeApiCallWithRetryCoreAsync(
				client,
				GenerateZapiUrl(scanConfig),
				filePath: null,
				scanConfig: scanConfig,
				method: "POST",
				content: requestBody,
				isCanaryCall: false,
				isEphemeralProbe: false,
				maxRetries: 3,
				perRequestTimeout: null,
				disablePerRequestTimeout: false,
				alsoReturnBody: true,
				onBenignResponse: null,
				onBenignFailure: ex => unavailable = ex, logLabel: null);

			if (response is null && unavailable?.Category == "legacy_interface_unavailable")
			{
				throw new NetAppCategorizedException(
					NetAppErrorCategory.LegacyInterfaceUnavailable,
					"The legacy XML/ZAPI version endpoint is unavailable or not permitted.",
					unavailable);
			}

			// Any other null response, including benign failures of other categories, surfaces as
			// an uncategorized InvalidOperationException.
			if (response is null)
			{
				throw new InvalidOperationException("Failed to get ONTAP version response");
			}

			var results = GetSuccessfulZapiResultsOrThrow(response, "system-get-version");
			var version = results.Descendants().FirstOrDefault(x => x.Name.LocalName == "version")?.Value;
			var buildTimestamp = results.Descendants().FirstOrDefault(x => x.Name.LocalName == "build-timestamp")?.Value;
			// Both fields must be non-blank; the version string is returned raw, not reduced to
			// its display token.
			if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(buildTimestamp))
			{
				throw new NetAppCategorizedException(
					NetAppErrorCategory.Parsing,
					"ZAPI system-get-version response was missing required version or build-timestamp fields.");
			}

			return (version, buildTimestamp);
		}

		private async Task<List<(string Name, string Model, string Serial, string SystemId)>> GetNodeInfo(HttpClient client, ScanConfig scanConfig)
		{
			// Filled by the onPageSuccess callback on every page, so it ends up holding every
			// system-info entry of every fetched page, duplicates included.
			var nodes = new List<(string Name, string Model, string Serial, string SystemId)>();

			var originalXmlPath = Path.Combine(scanConfig.DirectoryPath, "zapi_system_get_node_info_iter.xml");
			// Only the inner API element is given here; for each page the paginator hands
			// executeCall a full body and a file path, which go to MakeZAPICall with
			// alsoReturnBody so the page can be parsed.
			var xmlBody = "<system-get-node-info-iter><max-records>1000</max-records></system-get-node-info-iter>";

			var paginationResult = await ZapiPaginator.ExecutePagedZapiCallAsync(
				operationName: "system_get_node_info_iter",
				xmlRequestBody: xmlBody,
				originalFilePath: originalXmlPath,
				executeCall: (fullXmlBody, currentFilePath) => MakeZAPICall(client, scanConfig, fullXmlBody, currentFilePath, alsoReturnBody: true),
				logger: _logger,
				ct: _scanCancellation,
				onPageSuccess: root =>
				{
					AppendNodeInfo(root, nodes);
					return Task.CompletedTask;
				},
				warnAtPage: WarnAtPage).ConfigureAwait(false);

			// Keep incomplete-pagination visibility so ZAPI pagination failures still surface as incomplete ONTAP scans.
			if (paginationResult.WasPartial)
			{
				// Set atomically to 1 when pagination stopped early; the nodes gathered so far are
				// still returned if there are any.
				Interlocked.Exchange(ref _incompletePagination, 1);
			}

			// Zero pages or zero parsed nodes throws NoClusterNodes even when pagination was
			// partial, so this method never returns an empty list.
			if (paginationResult.PagesFetched == 0 || nodes.Count == 0)
			{
				throw new NetAppCategorizedException(
					NetAppErrorCategory.NoClusterNodes,
					"No node information retrieved. Legacy XML/ZAPI node discovery returned zero cluster nodes.");
			}

			return nodes;
		}

		private static void AppendNodeInfo(XElement root, List<(string Name, string Model, string Serial, string SystemId)> nodes)
		{
			// Each system-info element anywhere under the page root adds one tuple, and a missing
			// child field becomes "N/A" instead of null.
			var systemInfos = root.Descendants().Where(x => x.Name.LocalName == "system-info");

			foreach (var nodeElement in systemInfos)
			{
				var name = nodeElement.Descendants().FirstOrDefault(x => x.Name.LocalName == "system-name")?.Value ?? "N/A";
				var model = nodeElement.Descendants().FirstOrDefault(x => x.Name.LocalName == "system-model")?.Value ?? "N/A";
				var serial = nodeElement.Descendants().FirstOrDefault(x => x.Name.LocalName == "system-serial-number")?.Value ?? "N/A";
				var systemId = nodeElement.Descendants().FirstOrDefault(x => x.Name.LocalName == "system-id")?.Value ?? "N/A";

				nodes.Add((name, model, serial, systemId));
			}
		}

		internal static string BuildNodeScopedZapiBody(string apiElementName, string nodeName)
		{
			XNamespace ns = "http://www.netapp.com/filer/admin";
			// Built with XElement instead of string interpolation, so characters such as < or & in
			// nodeName are escaped; the result is written on a single line without indentation.
			var document = new XElement(
				ns + "netapp",
				new XAttribute("version", "1.21"),
				new XElement(
					ns + apiElementName,
					new XElement(ns + "node-name", nodeName)));

			return document.ToString(SaveOptions.DisableFormatting);
		}

		internal static string GetSafeNodeFileSuffix(string? nodeName, string? systemId)
		{
			// Order of preference: sanitized node name, then sanitized system id, then the literal
			// "node"; e.g. name " a b " gives "a_b".
			var preferred = SanitizeFileNameSegment(nodeName);
			if (!string.IsNullOrEmpty(preferred))
			{
				return preferred;
			}

			var fallback = SanitizeFileNameSegment(systemId);
			if (!string.IsNullOrEmpty(fallback))
			{
				return fallback;
			}

			return "node";
		}

		/// <summary>
		/// usedSuffixes is changed: each suffix returned is added to it, so one set must be shared
		/// across all nodes of a scan. On a clash it tries base_systemId, then base_2, base_3 and
		/// so on; two nodes named n1 with no system id get n1 and n1_2.
		/// </summary>
		private static string BuildUniqueNodeFileSuffix(string? nodeName, string? systemId, ISet<string> usedSuffixes)
		{
			var baseSuffix = GetSafeNodeFileSuffix(nodeName, systemId);
			if (usedSuffixes.Add(baseSuffix))
			{
				return baseSuffix;
			}

			var systemSuffix = SanitizeFileNameSegment(systemId);
			if (!string.IsNullOrEmpty(systemSuffix))
			{
				var combined = $"{baseSuffix}_{systemSuffix}";
				if (usedSuffixes.Add(combined))
				{
					return combined;
				}
			}

			var i = 2;
			while (!usedSuffixes.Add($"{baseSuffix}_{i}"))
			{
				i++;
			}
			return $"{baseSuffix}_{i}";
		}

		/// <summary>
		/// Returns an empty string for null, blank, or input that is only separators, e.g. "___",
		/// which lets GetSafeNodeFileSuffix fall back to its next choice.
		/// </summary>
		private static string SanitizeFileNameSegment(string? value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return string.Empty;
			}

			var sb = new StringBuilder(value.Length);
			var trimmed = value.Trim();

			for (var i = 0; i < trimmed.Length; i++)
			{
				var c = trimmed[i];
				// Whitespace and every character in InvalidFileNameChars become underscores; e.g.
				// "  a  b  " is trimmed to "a  b" and becomes "a__b" here.
				if (char.IsWhiteSpace(c) || InvalidFileNameChars.Contains(c))
				{
					sb.Append('_');
					continue;
				}

				sb.Append(c);
			}

			// Collapse repeated underscores so node suffixes remain readable and stable.
			var result = sb.ToString().Trim('_');
			// Repeats until no double underscore remains, because one Replace pass on "___" leaves
			// "__"; "a__b" ends as "a_b".
			while (result.Contains("__", StringComparison.Ordinal))
			{
				result = result.Replace("__", "_", StringComparison.Ordinal);
			}

			return result;
		}

		/// <summary>
		/// Mark the scan as incomplete and keep going. Single error visibility helper —
		/// every fanout should call this in its catch block so "the scan finished" stops
		/// being interchangeable with "every endpoint succeeded."
		/// </summary>
		private void ReportIncompleteCollection(string message)
		{
			// Exchanging to 1 makes repeated reports harmless; the message is passed as a
			// structured value, not as the template, so braces inside it are not read as
			// placeholders.
			Interlocked.Exchange(ref _incompleteStages, 1);
			_logger.LogWarning("{CollectionWarning}", message);
		}

		/// <summary>
		/// Run an async stage and swallow any non-cancellation exception, marking the scan
		/// as incomplete instead. Use this at the boundary between a top-level fanout and
		/// its background work so one bad collector does not abort every subsequent stage.
		/// Cancellation is always rethrown so shutdown still works.
		/// </summary>
		private async Task GuardAsync(Func<Task> action, string context)
		{
			try
			{
				await action().ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				Interlocked.Exchange(ref _incompleteStages, 1);
				_logger.LogWarning(ex, "[{Context}] non-fatal error; continuing scan.", context);
			}
		}

		/// <summary>
		/// Same guard for stages with a result; a swallowed failure returns default(T), which
		/// callers cannot tell apart from an action that itself returned default.
		/// </summary>
		private async Task<T?> GuardAsync<T>(Func<Task<T>> action, string context)
		{
			try
			{
				return await action().ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				Interlocked.Exchange(ref _incompleteStages, 1);
				_logger.LogWarning(ex, "[{Context}] non-fatal error; continuing scan.", context);
				return default;
			}
		}

		/// <summary>
		/// Non-default ONTAP caps for endpoints that include many relationship sub-fields or huge client/share archives (CIFS, NFS, NVMe).
		/// </summary>
		private static EndpointOverrides? GetEndpointOverrides(string endpoint)
		{
			// CI captures endpoint, so after the api/ prefix is stripped below it tests the
			// shortened value.
			bool CI(string s) => endpoint.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;

			if (string.IsNullOrWhiteSpace(endpoint))
			{
				return null;
			}

			if (endpoint.StartsWith("api/", StringComparison.OrdinalIgnoreCase))
			{
				endpoint = endpoint.Substring(4);
			}

			// Exact match only, checked before the substring rules.
			if (endpoint.Equals("name-services/unix-groups", StringComparison.OrdinalIgnoreCase))
			{
				return UnixGroups;
			}

			// Session endpoints are tested before the wider cifs/ rule, so protocols/cifs/sessions
			// gets SuperHeavy, not Heavy.
			if (CI("protocols/cifs/sessions") || CI("protocols/san/iscsi/sessions"))
			{
				return SuperHeavy;
			}

			// These are substring tests, so any endpoint containing "cifs/" anywhere, e.g.
			// svm/cifs/x, also gets Heavy.
			if (CI("protocols/cifs/")
				|| CI("cifs/")
				|| CI("nfs/connected-clients")
				|| CI("nfs/export-policies")
				|| CI("protocols/nvme/subsystem-controllers")
				|| CI("protocols/nvme/subsystem-maps")
				|| CI("protocols/nvme/subsystems"))
			{
				return Heavy;
			}

			return null;
		}

		internal static int NormalizeReturnTimeoutSeconds(int seconds)
		{
			// Negative values become 0 and values above OntapMaxReturnTimeoutSeconds become that
			// limit.
			return Math.Clamp(seconds, 0, OntapMaxReturnTimeoutSeconds);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void ResetFailures()
		{
			// Clearing the timestamp makes the next IncrementFailures start a fresh window.
			Interlocked.Exchange(ref _consecutiveFailures, 0);
			_lastFailureAtUtc = DateTime.MinValue;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void IncrementFailures()
		{
			var now = DateTime.UtcNow;
			// If there was no earlier failure, or the last one is older than FailureWindowSeconds,
			// counting restarts; a failure one second past the window after the previous one
			// counts as 1.
			if (_lastFailureAtUtc == DateTime.MinValue || (now - _lastFailureAtUtc) > TimeSpan.FromSeconds(FailureWindowSeconds))
			{
				Interlocked.Exchange(ref _consecutiveFailures, 0);
			}
			_lastFailureAtUtc = now;

			var count = Interlocked.Increment(ref _consecutiveFailures);
			// The call that reaches MaxConsecutiveFailures throws a plain Exception, which
			// GuardAsync would swallow like any other stage error.
			if (count >= MaxConsecutiveFailures)
			{
				throw new Exception($"Scan aborted due to {count} consecutive API failures within {FailureWindowSeconds} seconds.");
			}
		}

		/// <summary>
		/// Open a manifest scope for the calling continuation's full lifetime; the caller's
		/// enclosing manifest (if any) is captured and reinstated on dispose so the existing
		/// shared-manifest fanouts keep accumulating into the outer collection.
		/// </summary>
		private ManifestScope BeginManifest(string directoryPath, string resourceType, string resourceId, string? resourceName = null)
		{
			var manifest = new RestManifest(directoryPath, resourceType, resourceId, resourceName);
			// The previous value is captured before it is replaced and handed to ManifestScope
			// with the holder, which lets dispose restore it; nested scopes therefore unwind like
			// a stack.
			var previous = _currentManifest.Value;
			_currentManifest.Value = manifest;
			return new ManifestScope(manifest, previous, _logger, _currentManifest);
		}

		/*
		Utility Methods
		*/

		// --- Volume Burst Capacity helpers ---

		private record struct VolumeBurstSnapshot(string Uuid, string? Name, bool IsFlexGroup);

		private static string? TryGetName(JsonElement record)
		{
			// Null when name is absent or not a JSON string, e.g. a number or JSON null.
			if (!record.TryGetProperty("name", out var nameProperty) || nameProperty.ValueKind != JsonValueKind.String)
			{
				return null;
			}

			return nameProperty.GetString();
		}

		/// <summary>
		/// Pull uuid/name/style off a volume record. A record without a style
		/// is treated as "not a FlexGroup".
		/// </summary>
		private static bool TryCreateVolumeBurstSnapshot(JsonElement record, out VolumeBurstSnapshot snapshot)
		{
			snapshot = default;

			// Non-object records, a missing or non-string uuid, and a blank uuid all return false
			// with snapshot left at default.
			if (record.ValueKind != JsonValueKind.Object
				|| !record.TryGetProperty("uuid", out var uuidProperty)
				|| uuidProperty.ValueKind != JsonValueKind.String)
			{
				return false;
			}

			var uuid = uuidProperty.GetString();
			if (string.IsNullOrWhiteSpace(uuid))
			{
				return false;
			}

			// Name may be null; IsFlexGroup is false whenever style is absent.
			snapshot = new VolumeBurstSnapshot(uuid, TryGetName(record), IsFlexGroupVolume(record));
			return true;
		}

		/// <summary>
		/// Throwing form of TryCreateVolumeBurstSnapshot for callers that treat a bad record as an
		/// error instead of skipping it.
		/// </summary>
		private static class NetAppVolumes
		{
			// The caller has already checked the record's uuid; host only names the cluster if it is bad.
			internal static VolumeBurstSnapshot BuildBurstSnapshotFromRecord(JsonElement record, string host) =>
				TryCreateVolumeBurstSnapshot(record, out var snapshot)
					? snapshot
					: throw new InvalidDataException($"A volume record from {host} has no usable uuid.");
		}

		private static bool IsFlexGroupVolume(JsonElement record)
		{
			// Only a string style equal to "flexgroup" ignoring case counts: "FlexGroup" matches,
			// "flexvol" or a missing style do not.
			return record.TryGetProperty("style", out var style)
				&& style.ValueKind == JsonValueKind.String
				&& string.Equals(style.GetString(), "flexgroup", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Heuristic for old REST boilerplate ONTAP 400s: e.g. unsupported query params (fields/return_timeout) or still-EA report payloads. Caller should not mark endpoint skipped.
		/// </summary>
		private static bool IsLikelyBackwardCompat400(string url, string? body = null)
		{
			// A null haystack is no match: null?.IndexOf gives a null int?, and null >= 0 is
			// false.
			static bool Has(string? hay, string needle) => hay?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

			// URL checks need no body, so any URL containing fields=, return_timeout= or
			// return_records= counts, whatever the error text says.
			if (Has(url, "fields=") || Has(url, "return_timeout=") || Has(url, "return_records=")
				|| Has(url, "/capacity-analytics") || Has(url, "/files/analytics"))
			{
				return true;
			}

			if (!string.IsNullOrEmpty(body))
			{
				// Explicit upstream validation payloads are emitted by ONTAP for missing fields or compatibility limits.
				if (Has(body, "unsupported field") || Has(body, "invalid query parameter") || Has(body, "not supported"))
				{
					return true;
				}
			}

			return false;
		}

		internal static (string? Code, string? Message, string? Target)? TryParseOntapError(string? body)
		{
			// Null for blank input, text that fails to parse as JSON, or a body whose error
			// property is absent or not an object; otherwise a tuple whose members may each be
			// null.
			if (string.IsNullOrWhiteSpace(body))
			{
				return null;
			}

			try
			{
				using var document = JsonDocument.Parse(body);

				if (!document.RootElement.TryGetProperty("error", out var errorElement)
					|| errorElement.ValueKind != JsonValueKind.Object)
				{
					return null;
				}

				return (
					GetJsonScalarString(errorElement, "code"),
					GetJsonScalarString(errorElement, "message"),
					GetJsonScalarString(errorElement, "target"));
			}
			catch (JsonException)
			{
				return null;
			}
		}

		internal static string? ClassifySkippedResponse(
			System.Net.HttpStatusCode statusCode,
			string url,
			string? errorCode,
			string? errorMessage,
			string? body = null)
		{
			// This code check runs before the status switch, so a 500 with error code 1638577 is
			// field_incompatibility; any other 500 is not a skip.
			if (statusCode == System.Net.HttpStatusCode.InternalServerError
				&& string.Equals(errorCode, "1638577", StringComparison.OrdinalIgnoreCase))
			{
				return "field_incompatibility";
			}

			// For 400 the client-issue test wins over the compatibility test; e.g. a URL with
			// fields= and no invalid-value text gives unsupported for 400 and feature_gate for
			// 409, while null means the response is not a skip.
			return statusCode switch
			{
				System.Net.HttpStatusCode.NotFound => "unsupported",
				System.Net.HttpStatusCode.MethodNotAllowed => "unsupported",
				System.Net.HttpStatusCode.NotImplemented => "unsupported",
				System.Net.HttpStatusCode.Conflict => IsLikelyBackwardCompat400(url, body) ? "feature_gate" : null,
				System.Net.HttpStatusCode.BadRequest when IsLikelyClientIssue400(errorCode, errorMessage, body) => "client_issue",
				System.Net.HttpStatusCode.BadRequest when IsLikelyBackwardCompat400(url, body) => "unsupported",
				_ => null
			};
		}

		internal static string GetSkippedSidecarPath(string filePath)
		{
			ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

			var directory = Path.GetDirectoryName(filePath) ?? string.Empty;
			var baseName = Path.GetFileNameWithoutExtension(filePath);
			// Example: /scan/vol.json becomes /scan/vol_skipped.json; the extension is dropped, so
			// vol.json and vol.xml share one sidecar.
			return Path.Combine(directory, baseName + "_skipped.json");
		}

		internal static async Task WriteSkippedNoteAsync(
			string filePath,
			string apiUrl,
			System.Net.HttpStatusCode statusCode,
			string category,
			string? errorCode,
			string? errorTarget,
			string? errorMessage,
			CancellationToken ct)
		{
			ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
			ArgumentException.ThrowIfNullOrWhiteSpace(apiUrl);
			ArgumentException.ThrowIfNullOrWhiteSpace(category);

			// Creates the directory if needed and overwrites any earlier note; null or blank path,
			// URL or category throws ArgumentException first.
			var skippedFilePath = GetSkippedSidecarPath(filePath);
			var parent = Path.GetDirectoryName(skippedFilePath);
			if (!string.IsNullOrEmpty(parent))
			{
				Directory.CreateDirectory(parent);
			}

			// The note holds only the file name, not its path; the status is written as both
			// number and enum name, e.g. 404 and NotFound, and null error fields appear as JSON
			// null.
			var payload = JsonSerializer.Serialize(new
			{
				timestamp = DateTime.UtcNow.ToString("o"),
				file = Path.GetFileName(filePath),
				apiUrl,
				statusCode = (int)statusCode,
				statusReason = statusCode.ToString(),
				category,
				errorCode,
				errorTarget,
				errorMessage
			}, new JsonSerializerOptions
			{
				WriteIndented = true
			});

			// UTF8Encoding(false) writes the file without a byte-order mark.
			await File.WriteAllTextAsync(skippedFilePath, payload, new UTF8Encoding(false), ct).ConfigureAwait(false);
		}

		private async Task TryWriteSkippedNoteAsync(
			string? filePath,
			string apiUrl,
			System.Net.HttpStatusCode statusCode,
			string category,
			string? errorCode,
			string? errorTarget,
			string? errorMessage)
		{
			// Best effort: without a path nothing is written, and write failures, including
			// argument errors, are only logged at debug level, while cancellation still
			// propagates.
			if (string.IsNullOrWhiteSpace(filePath))
			{
				return;
			}

			try
			{
				await WriteSkippedNoteAsync(filePath, apiUrl, statusCode, category, errorCode, errorTarget, errorMessage, _scanCancellation)
					.ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				_logger.LogDebug(ex, "Failed to write skipped-endpoint note for {Url}", apiUrl);
			}
		}

		private static bool IsLikelyClientIssue400(string? errorCode, string? errorMessage, string? body)
		{
			// True for error code 262197, or when "invalid value" or "invalid for field" appears
			// in either the message or the raw body.
			return string.Equals(errorCode, "262197", StringComparison.OrdinalIgnoreCase)
				|| ContainsIgnoreCase(errorMessage, "invalid value")
				|| ContainsIgnoreCase(errorMessage, "invalid for field")
				|| ContainsIgnoreCase(body, "invalid value")
				|| ContainsIgnoreCase(body, "invalid for field");
		}
	}
}

/*
 * Declares nested records that VMware uses to carry datastore search results and first-contact
 * outcomes, plus WS-Security response tallies. PerformanceFaultBatch watches performance-query
 * faults for one endpoint and batch. It latches a stop once the same status and fault identity
 * repeat across enough calls and distinct targets. Any other response resets the run. Skipped
 * requests are counted separately and copied into the stop only by CompletedStop.
 */
using TeldeVia.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Net.Http.Headers;
using System.Net.Security;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace TeldeVia.DataCollection.Compute;

public partial class VMware : IDisposable, IAsyncDisposable
{
	private sealed partial record DatastoreBrowserTarget;

	private sealed record SearchResult(
		string Status,
		string Response,
		long FileEntries,
		long Bytes,
		Failure Reason,
		string CancelTask);

	private sealed record DatastoreBrowseResult(
		string Status,
		int Searches,
		long FileEntries,
		long Bytes,
		Failure Reason,
		string CancelTask);

	private sealed record DatastoreInventoryRecord(
		string Id,
		string Name,
		string Status,
		int Searches,
		long FileEntries,
		long Bytes,
		long ElapsedMs,
		Failure Reason,
		bool BudgetLimitedByTotal,
		string CancelTask);

	private sealed class WsSecurityCounts
	{
		internal int Responses;
		internal int WsuNamespace;
		internal int SecurityHeader;
		internal int UndeclaredWsuPrefix;
	}

	private sealed record PerformanceFaultScope(PerformanceFaultBatch Batch, string Target);

	internal sealed class PerformanceFaultBatch
	{
		private readonly object _gate = new();
		/// <summary>
		/// Distinct targets that have hit the current fault signature since the run began.
		/// </summary>
		private readonly HashSet<string> _targets = new(StringComparer.Ordinal);
		private string _signature;
		private int _consecutive;
		private int _skipped;
		private VmwarePerformanceBatchStop _stop;

		public PerformanceFaultBatch(string endpoint, string batch, string cluster = null)
		{
			Endpoint = endpoint;
			Batch = batch;
			Cluster = cluster;
		}

		internal string Endpoint { get; }
		internal string Batch { get; }
		internal string Cluster { get; }
		internal bool IsStopped => Volatile.Read(ref _stop) != null;
		internal int SkippedRequests => Volatile.Read(ref _skipped);

		internal void AddSkipped(int count)
		{
			if (count > 0)
			{
				Interlocked.Add(ref _skipped, count);
			}
		}

		internal VmwarePerformanceBatchStop ObserveFault(
			int httpStatus,
			string faultIdentity,
			string faultType,
			string faultCode,
			string target)
		{
			// For example, status 500 and identity "X" give "500|X"; fault type, code and target
			// are not part of it, so one run can span many targets.
			var signature = string.Join(
				'|',
				[httpStatus, faultIdentity]);
			lock (_gate)
			{
				// Once a stop is latched, later faults return null, so only the call that crosses
				// the thresholds receives the stop.
				if (_stop is not null)
				{
					return null;
				}
				if (!string.Equals(signature, _signature, StringComparison.Ordinal))
				{
					_signature = signature;
					_consecutive = 0;
					_targets.Clear();
				}
				_consecutive++;
				_targets.Add(target);
				// A stop needs both a long enough run and enough distinct targets.
				if (_consecutive < RepeatedPerformanceFaultThreshold ||
					_targets.Count < RepeatedPerformanceFaultTargetThreshold)
				{
					return null;
				}
				var stop = new VmwarePerformanceBatchStop(
					Endpoint,
					Batch,
					Cluster,
					httpStatus,
					faultType,
					faultCode,
					_consecutive,
					_targets.Count,
					SkippedRequests: 0);
				// The volatile write lets IsStopped and CompletedStop read the stop without taking
				// the lock.
				Volatile.Write(ref _stop, stop);
				return stop;
			}
		}

		internal void ObserveOtherResponse()
		{
			lock (_gate)
			{
				// A fault after any other response starts a new run at one.
				_signature = null;
				_consecutive = 0;
				_targets.Clear();
			}
		}

		internal VmwarePerformanceBatchStop CompletedStop()
		{
			var stop = Volatile.Read(ref _stop);
			// The latched stop holds zero skipped requests; this copy adds the current skipped
			// count, so it reflects skips made after the stop.
			return stop is null
				? null
				: stop with { SkippedRequests = SkippedRequests };
		}
	}

	internal readonly record struct FirstContactResult(
		ScanResult ScanResult,
		string ServerType,
		Version Version,
		bool UsedDirectRoute = false,
		bool PrecheckFailureIsFinal = false);
}

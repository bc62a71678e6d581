/*
 * Tracks time budgets for scanning directory analytics on a volume, using limits for depth,
 * fan-out, directory count and time. AnalyticsBudget is built from a clock, the limits, stage and
 * volume start timestamps, a stage deadline token and a scan token. It exposes one token that
 * cancels when any of those ends, and names which budget ran out. The budget owns its two token
 * sources, so it must be disposed after the volume's work.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using TeldeVia.Core;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.Storage.Netapp;

namespace TeldeVia.DataCollection.Storage
{
    public partial class NetAppCluster : IDisposable
    {
        internal sealed record DirectoryAnalyticsLimits(
            int MaxDepth,
            int MaxChildrenPerDirectory,
            int MaxDirectoriesPerVolume,
            TimeSpan PerVolumeBudget,
            TimeSpan StageBudget,
            TimeSpan PerRequestTimeout);

        private sealed record AnalyticsVolume(string Uuid, string Name, string Svm, bool AnalyticsOn, bool ActivityOn, long UsedBytes);

        private sealed class AnalyticsBudget : IDisposable
        {
            private readonly TimeProvider _clock;
            private readonly DirectoryAnalyticsLimits _limits;
            private readonly long _stageStart;
            private readonly long _volumeStart;
            private readonly CancellationToken _stageDeadline;
            private readonly CancellationTokenSource _volumeDeadline;
            private readonly CancellationTokenSource _linked;

            public AnalyticsBudget(
                TimeProvider clock,
                DirectoryAnalyticsLimits limits,
                long stageStart,
                long volumeStart,
                CancellationToken stageDeadline,
                CancellationToken scan)
            {
                _clock = clock;
                _limits = limits;
                _stageStart = stageStart;
                _volumeStart = volumeStart;
                _stageDeadline = stageDeadline;
                // The timer counts from construction, while VolumeRemaining counts from
                // volumeStart, so the computed check can report expiry before this token fires.
                _volumeDeadline = new CancellationTokenSource(limits.PerVolumeBudget, clock);
                // Cancels when the scan is cancelled, the stage deadline fires, or the per-volume
                // timer runs out.
                _linked = CancellationTokenSource.CreateLinkedTokenSource(scan, stageDeadline, _volumeDeadline.Token);
            }

            public CancellationToken Token => _linked.Token;
            public TimeSpan VolumeElapsed => _clock.GetElapsedTime(_volumeStart);

            /// <summary>
            /// The stage budget is checked first, so it wins when both have run out. Each budget
            /// checks its token and also the clock. For example, with StageBudget of 10 minutes and
            /// 10 minutes elapsed since stageStart, it returns "stage_time_budget" even if the
            /// token has not fired yet.
            /// </summary>
            public string? ExpiredReason()
                => _stageDeadline.IsCancellationRequested || StageRemaining <= TimeSpan.Zero
                    ? "stage_time_budget"
                    : _volumeDeadline.IsCancellationRequested || VolumeRemaining <= TimeSpan.Zero
                        ? "volume_time_budget"
                        : null;

            private TimeSpan StageRemaining => _limits.StageBudget - _clock.GetElapsedTime(_stageStart);
            private TimeSpan VolumeRemaining => _limits.PerVolumeBudget - VolumeElapsed;

            public TimeSpan PerRequestTimeout => _limits.PerRequestTimeout;

            /// <summary>
            /// Only the two sources built here are disposed. The stage and scan tokens belong to
            /// the caller.
            /// </summary>
            public void Dispose()
            {
                _linked.Dispose();
                _volumeDeadline.Dispose();
            }
        }
    }
}

/*
 * Turns scan row changes into user-visible log lines. Watch writes a start line and subscribes a
 * per-row state object. That object writes a status line when the status wording changes or the
 * message enters a new progress band, and one finish line once the row completes with an end
 * outcome. Completion before the final status leaves the row waiting until a later status change,
 * FinishAllWaiting or Unwatch finishes it. ShownOutcome maps status text to the finish outcome.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TeldeVia.Core.Models;

namespace TeldeVia.Core.Logging;


/// <summary>Visible playback of scan rows: a start line, status changes, and a finish line.</summary>
public static partial class ScanRowPlaybackLog
{
    /// <summary>
    /// Maps each watched row to its state without keeping the row alive; an entry here is what
    /// makes Watch skip a row and lets Unwatch find its handler.
    /// </summary>
    private static readonly ConditionalWeakTable<ScanTask, RowState> Rows = new();

    public static void Watch(ScanTask row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Completed or already watched rows are not watched again.
        if (row.Completed || Rows.TryGetValue(row, out _))
        {
            return;
        }

        RowState state = new(row);
        Rows.AddOrUpdate(row, state);
        row.PropertyChanged += state.OnChanged;
        UserVisibleLog.Write(
            "outcome", "Scan started", text: row.Name, scan: ToScan(row));
    }

    public static void Unwatch(ScanTask row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Unsubscribing first stops new change events from reaching the state before the finish
        // line is forced.
        if (Rows.TryGetValue(row, out RowState? state))
        {
            row.PropertyChanged -= state.OnChanged;
            Rows.Remove(row);
            state.FinishOnRemoval();
        }
    }

    /// <summary>Emits the finish line of every row still waiting for its final status.</summary>
    public static void FinishAllWaiting()
    {
        // Rows that completed but never reached an end status get their finish line here, with
        // whatever outcome their current status maps to; finished or running rows are untouched.
        foreach (KeyValuePair<ScanTask, RowState> entry in Rows)
        {
            entry.Value.FinishIfWaiting();
        }
    }

    public static void Recovered(ScanTask row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Writes a finish line straight away, with no duration and without checking or updating
        // any watched state for the row.
        WriteFinished(row, duration: null);
    }

    /// <summary>Plain words for a shown row status, e.g. "Completed" from its "Completed - 48 record(s) in task." Failure/Cancel wording wins over the status.</summary>
    public static string ShownOutcome(string status, bool canceled, string? message = null)
    {
        // Traces: status "Failed: timeout" with message "Authentication rejected" gives
        // AuthenticationFailed; "Partial" gives CompletedWithWarnings; "Running 3/10" comes back
        // unchanged; a null status comes back empty; canceled, or a status starting with "Cancel",
        // gives Canceled before any other check.
        string shown = status?.Trim() ?? string.Empty;
        if (!canceled && !shown.StartsWith("Cancel", StringComparison.OrdinalIgnoreCase))
        {
            // A failure whose message mentions authentication is reported as
            // an authentication failure.
            if (IsFailure(shown) && message?.Contains("Authentication", StringComparison.OrdinalIgnoreCase) == true)
            {
                return "AuthenticationFailed";
            }

            if (!IsFailure(shown))
            {
                if (!shown.Equals("Partial", StringComparison.OrdinalIgnoreCase)
                    && !shown.StartsWith("Completed with warnings", StringComparison.OrdinalIgnoreCase))
                {
                    return shown.Contains("Completed", StringComparison.OrdinalIgnoreCase)
                        ? "Completed"
                        : shown;
                }

                return "CompletedWithWarnings";
            }

            return "Failed";
        }

        return "Canceled";
    }

    private static bool IsFailure(string status)
        => status.StartsWith("Fail", StringComparison.OrdinalIgnoreCase)
            || status.StartsWith("Error", StringComparison.OrdinalIgnoreCase);

    private static void WriteFinished(ScanTask row, TimeSpan? duration, string? outcome = null) => UserVisibleLog.Write(
        "outcome",
        "Scan finished",
        text: row.Message,
        scan: ToScan(row),
        outcome: outcome ?? ShownOutcome(row.Status, row.Canceled, row.Message),
        duration: duration);

    /// <summary>
    /// The outcomes that count as a settled end; status text that ShownOutcome passes through
    /// unchanged, such as a progress line, is never an end.
    /// </summary>
    private static readonly HashSet<string> EndOutcomes = new(StringComparer.Ordinal)
    {
        "Completed", "CompletedWithWarnings", "AuthenticationFailed", "Failed", "Canceled",
    };

    /// <summary>Snapshot of the row's scan label.</summary>
    private static UserVisibleScan ToScan(ScanTask row) => new(row.Module, row.Id, row.Name);

    /// <summary>
    /// Per-row dedup and finish bookkeeping; every entry point takes _gate, so change events from
    /// different threads and the FinishAllWaiting or Unwatch calls see consistent fields.
    /// </summary>
    private sealed class RowState(ScanTask row)
    {
        private readonly object _gate = new();
        private int? _band;
        private string? _statusShape;
        private bool _finished;
        private bool _awaitingFinalStatus;

        public void OnChanged(object? sender, PropertyChangedEventArgs e)
        {
            lock (_gate)
            {
                switch (e.PropertyName)
                {
                    case nameof(ScanTask.Status):
                        // Example: "Scanning 12 of 40" then "Scanning 13 of 40" share the shape
                        // "Scanning # of #", so only the first writes a line.
                        if (!IsNewWording(row.Status))
                        {
                            return;
                        }

                        // Recording the message's band here keeps a following Message change
                        // inside the same band from writing a duplicate line.
                        _band = UserVisibleLog.ProgressBand(row.Message);
                        WriteRow();
                        if (_awaitingFinalStatus && IsEnd(row))
                        {
                            Finish();
                        }

                        return;
                    case nameof(ScanTask.Message):
                        if (!EntersNewBand(row.Message))
                        {
                            return;
                        }

                        WriteRow();
                        return;
                    case nameof(ScanTask.Completed):
                        if (!row.Completed)
                        {
                            return;
                        }

                        // The final status may settle after completion; wait for it.
                        if (_finished)
                        {
                            return;
                        }

                        // Otherwise the finish is deferred to a later end status, FinishAllWaiting
                        // or Unwatch.
                        if (IsEnd(row))
                        {
                            Finish();
                        }
                        else
                        {
                            _awaitingFinalStatus = true;
                        }

                        return;
                }
            }
        }

        public void FinishIfWaiting()
        {
            lock (_gate)
            {
                if (_awaitingFinalStatus && !_finished)
                {
                    Finish();
                }
            }
        }

        public void FinishOnRemoval()
        {
            lock (_gate)
            {
                if (_finished)
                {
                    return;
                }

                // An unfinished row removed without an end status is reported as Canceled if
                // flagged so, else Failed; with an end status, the outcome comes from
                // ShownOutcome.
                Finish(IsEnd(row) ? null : row.Canceled ? "Canceled" : "Failed");
            }
        }

        private static bool IsEnd(ScanTask row)
            => EndOutcomes.Contains(ShownOutcome(row.Status, row.Canceled, row.Message));

        private void Finish(string? outcome = null)
        {
            // Setting _finished and clearing the wait flag stops later Completed or Status events,
            // FinishAllWaiting and removal from writing a second finish line.
            _finished = true;
            _awaitingFinalStatus = false;
            WriteFinished(row, DateTime.UtcNow - row.DateCreated, outcome);
        }

        private void WriteRow() => UserVisibleLog.Write(
            "status", row.Status, text: row.Message, scan: ToScan(row));

        private bool IsNewWording(string? status)
        {
            // Example: "Copied 1,234 files" becomes "Copied # files"; runs of whitespace collapse
            // to one space before comparison.
            string shape = Whitespace().Replace(Number().Replace(status ?? string.Empty, "#"), " ").Trim();
            if (shape == _statusShape)
            {
                return false;
            }

            _statusShape = shape;
            return true;
        }

        private bool EntersNewBand(string? message)
        {
            int? band = UserVisibleLog.ProgressBand(message);
            // A message without a progress band never writes a line and leaves the last band in
            // place.
            if (band is null || band == _band)
            {
                return false;
            }

            _band = band;
            return true;
        }
    }

    // Status wording is compared without its numbers and spacing.
    [GeneratedRegex(@"\d[\d.,]*", RegexOptions.CultureInvariant)]
    private static partial Regex Number();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Whitespace();
}

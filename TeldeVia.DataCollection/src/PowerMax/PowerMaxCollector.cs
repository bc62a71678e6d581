/*
 * Immutable records that carry PowerMax collection results: a per-array summary with command
 * tallies and timing, the detected symcli version with its available and unavailable tools, and
 * each command's state and output.
 */
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using TeldeVia.DataCollection.Storage;
using TeldeVia.Core.Models;
using TeldeVia.Core.Utilities;

namespace TeldeVia.DataCollection.PowerMax;

/// <summary>
/// The trailing counts and duration default to zero, so callers may leave them out.
/// </summary>
internal sealed record PowerMaxArrayOutcome(
    string SymmetrixId,
    PowerMaxArrayState State,
    int CommandCount,
    int FailedCommandCount,
    string Reason,
    int NotApplicableCommandCount = 0,
    long DurationMs = 0,
    int TextOnlyCommandCount = 0,
    int SkippedCommandCount = 0);

internal sealed record PowerMaxSymcliEnvironment(
    string Version,
    IReadOnlyList<string> Tools,
    IReadOnlySet<string> UnavailableTools);

internal sealed record PowerMaxCommandResult(string Command, PowerMaxCommandState State, string Output);

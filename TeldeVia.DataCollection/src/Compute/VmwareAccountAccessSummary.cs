/*
 * Immutable positional record bundling one summary: outcome, login and session users, optional
 * granted and denied lists, and its steps.
 */
using System;

namespace TeldeVia.DataCollection.Compute;

/// <summary>
/// Granted and Denied may be null, but Steps is declared non-nullable; the login-session match is
/// held as a string.
/// </summary>
internal sealed record VmwareAccountAccessSummary(
    int SummaryVersion,
    DateTime UtcGeneratedAt,
    string Outcome,
    string Step,
    string? LoginUser,
    string? SessionUser,
    string LoginUserMatchesSession,
    string ApiType,
    string RootEntityType,
    string[]? Granted,
    string[]? Denied,
    VmwareAccountAccessStep[] Steps);

/*
 * Builds the texts shown when a vCenter or ESXi address fails first contact or sign-in. Each
 * member returns one finished sentence and keeps no state.
 */
namespace TeldeVia.Core.UI;

/// <summary>User-facing texts shared by the collectors' sign-in and connection checks.</summary>
public static class UiMessages
{
    public const string VcenterNotVcenterApi =
        "The address answered, but not as the vCenter or ESXi API. Check that the address is the vCenter Server or ESXi host itself and not a proxy, load balancer or another web server.";

    public static string VcenterBrowserCheck(string url) =>
        $"To check the address, open {url} in a web browser on this computer: it should show the vCenter or ESXi welcome page.";

    /// <summary>
    /// A blank or whitespace-only reason falls back to a generic text, so the operator never sees a
    /// sentence ending in a colon. A given reason is trimmed before it is appended.
    /// </summary>
    public static string VcenterSignInRefused(string reason) =>
        string.IsNullOrWhiteSpace(reason)
            ? "vCenter refused the sign-in without giving a reason. Check the user name and password, then run the scan again."
            : $"vCenter refused the sign-in: {reason.Trim()}";

    public static string VcenterSignInBusy(int httpStatus) =>
        $"vCenter did not accept the sign-in right now (HTTP {httpStatus}). It may be busy or restarting; wait a few minutes and run the scan again.";

    /// <summary>
    /// A null limit gives the second text, which leaves out the number of seconds.
    /// </summary>
    public static string VcenterSignInTimedOut(int? seconds) =>
        seconds is { } limit
            ? $"vCenter did not answer the sign-in within {limit} seconds. Check that it is running and reachable, then run the scan again."
            : "vCenter did not finish answering the sign-in. Check that it is running and reachable, then run the scan again.";
}

/*
 * Holds snake_case string codes for PowerScale sign-in outcomes; being const, each use embeds the
 * literal at compile time.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text.Json;
using TeldeVia.Core.Models;

namespace TeldeVia.DataCollection.Storage.PowerScale;

internal static class PowerScaleSignInCodes
{
    public const string SignInRejected = "sign_in_rejected";
    public const string AccessDenied = "access_denied";
    public const string ServerBusy = "server_busy";
    public const string RequestTimedOut = "request_timed_out";
    public const string NotExpectedProduct = "not_expected_product";
    public const string UnexpectedResponse = "unexpected_response";
}

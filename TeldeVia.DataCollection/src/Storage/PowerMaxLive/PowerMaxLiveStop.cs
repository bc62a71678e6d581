/*
 * Names the reasons a live PowerMax collection stops before collecting data.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using TeldeVia.Core.Models;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

/// <summary>
/// Members take implicit values from zero upward, so inserting one renumbers every later member.
/// </summary>
internal enum PowerMaxLiveStop
{
    Unreachable,
    Certificate,
    Timeout,
    NotUnisphere,
    WrongCredentials,
    MissingRole,
    UnsupportedVersion,
    Busy
}

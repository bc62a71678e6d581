/*
 * Lists the failure categories NetApp collection can report, separating target, sign-in,
 * permission, network, local I/O, parsing, cancellation, internal and legacy-interface causes.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using TeldeVia.Core.Models;

namespace TeldeVia.DataCollection.Storage.Netapp;

internal enum NetAppErrorCategory
{
    NotOntap,
    NoClusterNodes,
    LoginRejected,
    PermissionDenied,
    FieldIncompatibility,
    Unreachable,
    Transient,
    LocalIo,
    Parsing,
    Cancellation,
    Internal,
    LegacyInterfaceSuspended,
    ApiFamilyUnavailable,
    LegacyInterfaceUnavailable
}

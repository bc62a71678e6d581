/*
 * Names the ways a vCenter connection can fail before sign-in is attempted.
 */
using System.Security.Authentication;

namespace TeldeVia.DataCollection.Compute;

internal enum VMwarePreSignInFailure
{
    Unreachable = 0,
    NoReply = 1,
    TlsNotCompleted = 2,
    NotVcenterApi = 3,
    CertificateRejected = 4,
    ProxyBlocked = 5
}

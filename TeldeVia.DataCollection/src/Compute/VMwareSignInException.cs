/*
 * An AuthenticationException that also carries a failure code and a clearPassword flag, both fixed
 * at construction.
 */
using System.Security.Authentication;

namespace TeldeVia.DataCollection.Compute;

public sealed class VMwareSignInException(string message, string code, bool clearPassword)
    : AuthenticationException(message)
{
    public string Code { get; } = code;
    public bool ClearPassword { get; } = clearPassword;
}

namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// What stopped a sign-in: a code from <see cref="PowerScaleSignInCodes"/>, the method that was
/// answering (jwt, session, basic or version-probe) and its HTTP status when there was one.
/// </summary>
internal sealed record PowerScaleSignInFailure(string Code, string Method, int? HttpStatus);

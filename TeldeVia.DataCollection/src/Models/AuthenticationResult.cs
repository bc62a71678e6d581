namespace TeldeVia.DataCollection.Models
{
    /// <summary>
    /// Result of an authentication check.
    /// </summary>
    public class AuthenticationResult
    {
        /// <summary>
        /// Always fixed by the constructor chosen: the parameterless overload yields true, the
        /// message overload yields false.
        /// </summary>
        public bool IsAuthenticated { get; }
        public string Message { get; }
        public string? ErrorCode { get; }

        /// <summary>
        /// Creates a successful authentication result.
        /// </summary>
        /// <param name="additionalData">Optional extra data (unused, kept for call-site compatibility).</param>
        public AuthenticationResult(object? additionalData = null)
        {
            IsAuthenticated = true;
            Message = "Authentication successful";
            ErrorCode = null;
        }

        /// <summary>
        /// Creates a failed authentication result.
        /// </summary>
        /// <param name="message">Message explaining why authentication failed.</param>
        /// <param name="errorCode">Optional error code for programmatic handling.</param>
        public AuthenticationResult(string message, string? errorCode = null)
        {
            IsAuthenticated = false;
            Message = message;
            ErrorCode = errorCode;
        }
    }
}

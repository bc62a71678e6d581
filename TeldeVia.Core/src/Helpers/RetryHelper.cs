/*
 * Runs an async operation up to three times and retries only network failures. Those are the three
 * network exception types, plus timeouts and cancellations that the caller's token did not cause.
 * After the third failure it logs an error and throws a NetworkConnectivityException. A caller's
 * cancellation stops the loop before an attempt or during a wait.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Exceptions;

namespace TeldeVia.Core.Helpers;

/// <summary>
/// Retries an operation that fails on the network, with a growing delay. When every attempt
/// fails on the network, the failure ends as a NetworkConnectivityException; any other exception
/// is not retried and passes through unchanged.
/// </summary>
public class RetryHelper<T>
{
    private const int MaxAttempts = 3;
    private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(1);

    private readonly ILogger<T> _logger;

    public RetryHelper(ILogger<T> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<TResult> ExecuteWithRetryAsync<TResult>(Func<Task<TResult>> operation, string operationName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);

        // No loop bound is needed, because each pass either returns, rethrows a non-network
        // failure, or throws at MaxAttempts.
        for (int attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return await operation().ConfigureAwait(false);
            }
            catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
            {
                if (attempt >= MaxAttempts)
                {
                    _logger.LogError(ex, "{Operation} failed after {Attempts} attempts", operationName, attempt);
                    throw ex as NetworkConnectivityException
                        ?? new NetworkConnectivityException($"{operationName} failed after {attempt} attempts", ex);
                }

                // The delay doubles: attempt 1 waits 1 s and attempt 2 waits 2 s. Attempt 3 throws
                // instead of waiting, so 4 s is never reached.
                TimeSpan delay = FirstDelay * Math.Pow(2, attempt - 1);
                _logger.LogWarning("{Operation} failed on attempt {Attempt} ({Error}); retrying in {Delay}", operationName, attempt, ex.GetType().Name, delay);
                // This wait sits outside the try, so cancelling here throws out of the method
                // instead of counting as a failure.
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A timeout counts as a network failure only while the caller's token is not cancelled. An
    /// HttpClient timeout is retried, but the caller's own cancel is not.
    /// </summary>
    private static bool IsNetworkFailure(Exception ex, CancellationToken cancellationToken) => ex switch
    {
        NetworkConnectivityException or HttpRequestException or SocketException => true,
        TaskCanceledException or TimeoutException => !cancellationToken.IsCancellationRequested,
        _ => false,
    };
}

namespace ElreRo.Desktop.Services.Auth;

/// <summary>
/// The closed transport classification. Any other classification is
/// an internal defect; the caller fails closed to <see cref="TransportFailure.Network"/>.
/// </summary>
public enum TransportFailure
{
    /// <summary>No transport failure (success).</summary>
    None,

    /// <summary>DNS, connection refused, reset, TCP, or offline condition.</summary>
    Network,

    /// <summary>Certificate validation or TLS handshake failure.</summary>
    Tls,

    /// <summary>Deadline expiry (not caller cancellation).</summary>
    Timeout,

    /// <summary>Caller cancellation.</summary>
    Canceled,
}

/// <summary>
/// Classifies a transport attempt into the closed <see cref="TransportFailure"/>
/// set. Caller cancellation alone maps to <see cref="TransportFailure.Canceled"/>;
/// a deadline expiry maps to <see cref="TransportFailure.Timeout"/>; any
/// <see cref="System.Security.Authentication.AuthenticationException"/> in the
/// chain maps to <see cref="TransportFailure.Tls"/>; everything else maps to
/// <see cref="TransportFailure.Network"/>.
/// </summary>
/// <remarks>
/// Pure function: no I/O, no shared state. This is the base classification the
/// caller maps onto <see cref="FailureCategory"/>.
/// </remarks>
public static class TransportClassifier
{
    /// <summary>
    /// Classifies a transport attempt.
    /// </summary>
    /// <param name="exception">Transport exception, if any.</param>
    /// <param name="deadlineExpired">Whether the attempt deadline expired.</param>
    /// <param name="callerCanceled">Whether the caller withdrew the attempt.</param>
    /// <returns>The classification; never <see cref="TransportFailure.None"/>.</returns>
    public static TransportFailure Classify(Exception exception, bool deadlineExpired, bool callerCanceled)
    {
        // Caller cancellation is checked before the deadline. An attempt that was both canceled
        // and timed out is reported as Canceled, never Timeout.
        if (callerCanceled)
        {
            return TransportFailure.Canceled;
        }

        // A deadline expiry wins over any exception. A TLS exception raised after the deadline
        // still classifies as Timeout.
        if (deadlineExpired)
        {
            return TransportFailure.Timeout;
        }

        // The whole InnerException chain is walked because the AuthenticationException may be
        // wrapped by the outer transport exception. A null exception skips the loop and falls
        // through to Network.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is System.Security.Authentication.AuthenticationException)
            {
                return TransportFailure.Tls;
            }
        }

        // Anything not recognized falls to Network. Because every path returns a failure kind,
        // None is never produced.
        return TransportFailure.Network;
    }
}

/*
 * Decides how IFC upload sends are retried with Polly and supplies the HttpClient used for them.
 * The policy retries transport errors, attempt timeouts and a fixed set of HTTP statuses up to
 * three times. Each wait grows from a fallback schedule or a longer Retry-After, and retrying ends
 * with a Timeout failure once the wait would use up the remaining budget. Each discarded response
 * is disposed and its cause is reported to an optional observer. UploadTransportFactory hands out
 * leases on either one shared client or a fresh client per lease, and counts live leases.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Polly;

namespace BrasaVan.Integration.Upload;

/// <summary>
/// Thrown to mark a timed-out send so that the policy retries it and Classify reports it as
/// AttemptTimeout.
/// </summary>
internal sealed class IfcUploadAttemptTimeoutException : Exception
{
    internal IfcUploadAttemptTimeoutException() : base(
        "The upload send attempt timed out.")
    {
    }
}

internal sealed class IfcUploadRetryPolicy
{
    /// <summary>
    /// Three retries after the first send, so at most four sends in total.
    /// </summary>
    private const int RetryCount = 3;
    private const HttpStatusCode TooManyRequests = (HttpStatusCode)429;
    /// <summary>
    /// Read fresh at each retry decision, so time spent in earlier attempts counts against later
    /// waits.
    /// </summary>
    private readonly Func<TimeSpan> _getRemainingBudget;
    private readonly Func<DateTimeOffset> _getUtcNow;
    private readonly Action<IfcUploadRetryDiagnostic>? _diagnosticObserver;

    internal IfcUploadRetryPolicy(
        Func<TimeSpan> getRemainingBudget,
        Func<DateTimeOffset>? getUtcNow = null,
        Action<IfcUploadRetryDiagnostic>? diagnosticObserver = null)
    {
        _getRemainingBudget = getRemainingBudget ??
            throw new ArgumentNullException(nameof(getRemainingBudget));
        // Replaceable so that Retry-After dates can be measured against a chosen clock.
        _getUtcNow = getUtcNow ?? (() => DateTimeOffset.UtcNow);
        _diagnosticObserver = diagnosticObserver;
    }

    internal IAsyncPolicy<HttpResponseMessage> Create()
    {
        return Policy
            .HandleResult<HttpResponseMessage>(IsRetryableStatus)
            .Or<HttpRequestException>()
            .Or<IfcUploadAttemptTimeoutException>()
            .WaitAndRetryAsync(
                RetryCount,
                (retryAttempt, outcome, _) =>
                {
                    // When GetDelay refuses to wait, onRetry never runs, so the response it would
                    // have disposed is disposed here before the Timeout failure ends retrying.
                    try
                    {
                        return GetDelay(
                            outcome,
                            retryAttempt,
                            _getRemainingBudget(),
                            _getUtcNow());
                    }
                    catch (IfcUploadException)
                    {
                        outcome.Result?.Dispose();
                        throw;
                    }
                },
                (outcome, _, _, _) =>
                {
                    // The response being retried is discarded, so it is disposed before the wait;
                    // the caller only ever receives the final attempt's response.
                    outcome.Result?.Dispose();
                    ReportSafely(Classify(outcome));
                    return System.Threading.Tasks.Task.CompletedTask;
                });
    }

    /// <summary>
    /// Only 408, 429, 500 and 503 are retried; 502, 504 and every other status are returned to the
    /// caller as they are.
    /// </summary>
    internal static bool IsRetryableStatus(HttpResponseMessage response)
    {
        if (response == null)
            throw new ArgumentNullException(nameof(response));
        switch (response.StatusCode)
        {
            case HttpStatusCode.RequestTimeout:
            case TooManyRequests:
            case HttpStatusCode.InternalServerError:
            case HttpStatusCode.ServiceUnavailable:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Doubling waits of 500 ms, 1 s and 2 s for retries 1 to 3; any other attempt number throws.
    /// </summary>
    internal static TimeSpan GetFallbackDelay(int retryAttempt)
    {
        switch (retryAttempt)
        {
            case 1: return TimeSpan.FromMilliseconds(500);
            case 2: return TimeSpan.FromMilliseconds(1000);
            case 3: return TimeSpan.FromMilliseconds(2000);
            default: throw new ArgumentOutOfRangeException(nameof(retryAttempt));
        }
    }

    /// <summary>
    /// A Retry-After only lengthens the wait and is honoured only for 429 and 503. For example, a
    /// second retry after a 503 with Retry-After 3 s waits 3 s instead of 1 s; with 2.5 s of budget
    /// left it throws a Timeout failure instead.
    /// </summary>
    internal static TimeSpan GetDelay(
        DelegateResult<HttpResponseMessage> outcome,
        int retryAttempt,
        TimeSpan remainingBudget,
        DateTimeOffset utcNow)
    {
        var delay = GetFallbackDelay(retryAttempt);
        var response = outcome.Result;
        if (response != null &&
            (response.StatusCode == TooManyRequests ||
             response.StatusCode == HttpStatusCode.ServiceUnavailable))
        {
            TimeSpan? retryAfter = ResolveRetryAfter(response, utcNow);
            if (retryAfter.HasValue && retryAfter.Value > delay)
                delay = retryAfter.Value;
        }
        // A delay equal to the remaining budget also fails, since nothing would be left for the
        // send itself.
        if (delay >= remainingBudget)
            throw new IfcUploadException(IfcUploadFailureKind.Timeout);
        return delay;
    }

    /// <summary>
    /// A header that fails to parse, a negative delta or a date at or before utcNow all yield null,
    /// so the fallback delay applies. A date 10 s after utcNow yields 10 s.
    /// </summary>
    private static TimeSpan? ResolveRetryAfter(
        HttpResponseMessage response,
        DateTimeOffset utcNow)
    {
        RetryConditionHeaderValue? retryAfter;
        try { retryAfter = response.Headers.RetryAfter; }
        catch (FormatException) { return null; }
        if (retryAfter?.Delta is TimeSpan delta)
            return delta < TimeSpan.Zero ? (TimeSpan?)null : delta;
        if (retryAfter?.Date is DateTimeOffset date)
        {
            var dateDelta = date - utcNow;
            if (dateDelta <= TimeSpan.Zero)
                return null;
            return dateDelta;
        }
        return null;
    }

    /// <summary>
    /// Every outcome the policy handles maps to one of these diagnostics.
    /// </summary>
    private static IfcUploadRetryDiagnostic Classify(
        DelegateResult<HttpResponseMessage> outcome)
    {
        if (outcome.Exception is IfcUploadAttemptTimeoutException)
            return IfcUploadRetryDiagnostic.AttemptTimeout;
        if (outcome.Exception is HttpRequestException)
            return IfcUploadRetryDiagnostic.Transport;
        switch ((int?)outcome.Result?.StatusCode)
        {
            case (int)HttpStatusCode.RequestTimeout:
                return IfcUploadRetryDiagnostic.Http408;
            case (int)TooManyRequests:
                return IfcUploadRetryDiagnostic.Http429;
            case (int)HttpStatusCode.InternalServerError:
                return IfcUploadRetryDiagnostic.Http500;
            case (int)HttpStatusCode.ServiceUnavailable:
                return IfcUploadRetryDiagnostic.Http503;
        }
        throw new InvalidOperationException(
            "Unexpected retry outcome classification.");
    }

    /// <summary>
    /// Exceptions from the observer are swallowed so that reporting cannot interrupt a retry.
    /// </summary>
    private void ReportSafely(IfcUploadRetryDiagnostic diagnostic)
    {
        try { _diagnosticObserver?.Invoke(diagnostic); }
        catch { }
    }
}

internal sealed class UploadTransportFactory : IDisposable
{
    private readonly HttpClient? _reusableClient;
    private readonly bool _ownsReusableClient;
    private readonly object _syncRoot = new object();
    private int _activeLeases;
    private bool _disposed;

    internal UploadTransportFactory()
    {
    }

    internal UploadTransportFactory(HttpClient client)
    {
        _reusableClient = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>
    /// The lease is counted under the lock before any client is created, so a Dispose that runs
    /// meanwhile sees it as active. After Dispose, Acquire throws ObjectDisposedException.
    /// </summary>
    internal UploadTransportLease Acquire()
    {
        lock (_syncRoot)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(UploadTransportFactory));
            _activeLeases++;
        }

        HttpClient client;
        try
        {
            client = _reusableClient ?? CreateClient();
        }
        catch
        {
            // Undoes the count taken above when client creation fails; no client exists yet to
            // dispose.
            Release(null);
            throw;
        }

        // The release callback disposes the client only when it was created for this lease; a
        // shared client is left open.
        return new UploadTransportLease(
            client,
            () => Release(_reusableClient == null ? client : null));
    }

    /// <summary>
    /// The lease count is decremented in a finally block, so it still drops when disposing the
    /// client throws.
    /// </summary>
    private void Release(HttpClient? ownedClient)
    {
        try { ownedClient?.Dispose(); }
        finally
        {
            HttpClient? reusableClientToDispose = null;
            lock (_syncRoot)
            {
                _activeLeases--;
                if (_disposed && _activeLeases == 0 && _ownsReusableClient)
                    reusableClientToDispose = _reusableClient;
            }
            reusableClientToDispose?.Dispose();
        }
    }

    /// <summary>
    /// Repeated calls return early. Leases that are already out keep working after Dispose.
    /// </summary>
    public void Dispose()
    {
        HttpClient? reusableClientToDispose = null;
        lock (_syncRoot)
        {
            if (_disposed)
                return;
            _disposed = true;
            if (_activeLeases == 0 && _ownsReusableClient)
                reusableClientToDispose = _reusableClient;
        }
        reusableClientToDispose?.Dispose();
    }

    private static HttpClient CreateClient()
    {
        // HttpClient's own timeout is turned off, so the client never cancels a request on its own
        // for taking too long.
        return new HttpClient(
            CreateHttpHandler(),
            disposeHandler: true)
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
    }

    internal static HttpClientHandler CreateHttpHandler()
    {
        // Redirects are not followed, and no cookies or credentials, including proxy credentials,
        // are sent.
        return new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            Credentials = null,
            DefaultProxyCredentials = null,
            MaxRequestContentBufferSize = 0
        };
    }
}

internal sealed class UploadTransportLease : IDisposable
{
    private Action? _release;

    internal UploadTransportLease(HttpClient client, Action release)
    {
        Client = client;
        _release = release;
    }

    internal HttpClient Client { get; }

    public void Dispose()
    {
        // Swapping in null means the release runs at most once, even when Dispose is called
        // repeatedly or concurrently.
        System.Threading.Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}

/*
 * Decides whether a failed download is retried, after what delay, and when to stop. RetryPolicy
 * holds the limits and maps an exception to a Failure kind, reading any HTTP status and
 * Retry-After. Begin creates one RetryState per operation; the caller reports each error to Failed
 * with its resume offset and whether the server ignored the range. Failed returns a RetryDecision
 * with delay, reason and whether to restart from zero. TransferException is an IOException
 * carrying a reason; Classify judges it by its innermost exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;

namespace SolroMex
{
/// <summary>Raised when a transfer must be redone from byte zero.</summary>
internal sealed class TransferException : IOException
{
    internal readonly string Why;
    internal TransferException(string why, Exception inner) : base("Transfer întrerupt (" + why + ")", inner)
    {
        Why = why;
    }
}

/// <summary>
/// Decides whether a connection problem is worth another attempt.
///
///   - exponential backoff with jitter; a server <c>Retry-After</c> is honoured
///     as a floor before the next attempt;
///   - temporary errors (timeout, reset, DNS failure, stream EOF,
///     408/425/500/502/503/504, 429) are retried after a delay, while other
///     errors stop immediately;
///   - failures with no progress, total failures, total waiting time and
///     restarts from zero are all bounded;
///   - progress (real new local bytes) resets the no-progress counter.
/// </summary>
internal sealed class RetryPolicy
{
    /// <summary>
    /// The delay cap doubles from BaseDelayMs with each consecutive failure and stops at
    /// MaxDelayMs: 1000, 2000, 4000 and so on, reaching 30000 at the sixth.
    /// </summary>
    internal int BaseDelayMs = 1000;
    internal int MaxDelayMs = 30000;

    /// <summary>Consecutive failures with no progress before giving up.</summary>
    internal int MaxConsecutive = 8;

    /// <summary>Throttling (429/503+Retry-After) gets its own, much later limit.</summary>
    internal int MaxThrottledConsecutive = 30;

    /// <summary>Bytes that count as real progress for the counter above.</summary>
    internal long MinProgressBytes = 256L * 1024;

    /// <summary>Hard ceiling on failures, progress or not. Progress only
    /// resets the consecutive counter, so this bounds the whole operation.</summary>
    internal int MaxTotalFailures = 40;

    /// <summary>Give up after this many cumulative milliseconds spent waiting.</summary>
    internal long MaxWaitBudgetMs = 20L * 60 * 1000;

    /// <summary>Restarting from byte zero is allowed only a bounded number of times.</summary>
    internal int MaxRestartsFromZero = 3;

    /// <summary>Retry-After is honored, but never inflated past this.</summary>
    internal int MaxRetryAfterMs = 60000;

    /// <summary>
    /// Shared by every RetryState of this policy; Failed locks on it because System.Random is not
    /// thread-safe.
    /// </summary>
    internal Random Random = new Random();

    /// <summary>
    /// Counters start at zero per operation, while policy limits are read live at each Failed call.
    /// </summary>
    internal RetryState Begin()
    {
        return new RetryState(this);
    }

    /// <summary>
    /// <c>retryAfterMs</c> reports any <c>Retry-After</c> a server asked for.
    /// </summary>
    internal static Failure Classify(Exception error, out int retryAfterMs, out int httpCode)
    {
        // Both outputs are zeroed first so every return leaves them defined; httpCode stays 0 when
        // there was no HTTP response.
        retryAfterMs = 0;
        httpCode = 0;
        if (error is OperationCanceledException) return Failure.Cancelled;
        if (error is EndOfStreamException) return Failure.Temporary;
        if (error is RangeException) return Failure.Range;
        var web = error as WebException;
        if (web != null)
        {
            var response = web.Response as HttpWebResponse;
            if (response != null)
            {
                httpCode = (int)response.StatusCode;
                var retry = response.Headers["Retry-After"];
                if (retry != null)
                {
                    int seconds;
                    DateTimeOffset when;
                    // Integer seconds become milliseconds, e.g. "120" gives 120000, clamped to
                    // int.MaxValue / 2. An HTTP date is measured from now and floored at 0, so a
                    // past date adds no wait.
                    if (int.TryParse(retry, NumberStyles.None, CultureInfo.InvariantCulture, out seconds))
                        retryAfterMs = (int)Math.Min((long)seconds * 1000, int.MaxValue / 2);
                    else if (DateTimeOffset.TryParse(retry, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out when))
                        retryAfterMs = (int)Math.Min(Math.Max((when - DateTimeOffset.UtcNow).TotalMilliseconds, 0), int.MaxValue / 2);
                }
                // The response is released once its status and header have been read.
                try { response.Dispose(); }
                catch (ObjectDisposedException) { }
                // 503 counts as Throttled only with a positive Retry-After; without one it falls
                // to Temporary below. Unlisted codes such as 404 are Permanent.
                if (httpCode == 429 || (httpCode == 503 && retryAfterMs > 0)) return Failure.Throttled;
                if (httpCode == 416) return Failure.Range;
                if (httpCode == 408 || httpCode == 425 || httpCode == 500 || httpCode == 502 ||
                    httpCode == 503 || httpCode == 504) return Failure.Temporary;
                return Failure.Permanent;
            }
            // Without a response, the transport status decides: connection-level failures retry, a
            // cancelled request stops as Cancelled, and everything else is Permanent.
            switch (web.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.Timeout:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                case WebExceptionStatus.UnknownError:
                    return Failure.Temporary;
                case WebExceptionStatus.RequestCanceled:
                    return Failure.Cancelled;
                default:
                    return Failure.Permanent;
            }
        }
        if (error is IOException)
        {
            // GetBaseException returns the innermost exception; an IOException with no inner
            // exception is itself and so falls through to Permanent.
            var inner = error.GetBaseException();
            if (inner is System.Net.Sockets.SocketException || inner is WebException ||
                inner is ObjectDisposedException || inner is EndOfStreamException) return Failure.Temporary;
        }
        var disposed = error as ObjectDisposedException;
        if (disposed != null && disposed.ObjectName != null
            && disposed.ObjectName.StartsWith("System.Net.", StringComparison.Ordinal))
            return Failure.Temporary;
        return Failure.Permanent;
    }
}

/// <summary>State for one operation: several attempts and resumes.</summary>
internal sealed class RetryState
{
    readonly RetryPolicy policy;
    /// <summary>
    /// consecutive counts failures since the last real progress; lastPosition is the highest offset
    /// seen and only drops on a range reset.
    /// </summary>
    int consecutive;
    int total;
    int zeroRestarts;
    long lastPosition;
    long waited;

    internal RetryState(RetryPolicy p)
    {
        policy = p;
    }

    /// <summary>
    /// Cancelled and Permanent outcomes return before counting, so they never appear here.
    /// </summary>
    internal int Failures { get { return total; } }
    internal long WaitedMs { get { return waited; } }

    /// <summary>
    /// Records a failure and decides what to do.
    /// <c>position</c> is the resume offset; <c>rangeIgnored</c> means the server
    /// answered 200 instead of 206 and replayed the file.
    /// </summary>
    internal RetryDecision Failed(Exception error, long position, bool rangeIgnored)
    {
        int retryAfter, http;
        var kind = RetryPolicy.Classify(error, out retryAfter, out http);
        if (kind == Failure.Cancelled)
            return new RetryDecision { Reason = "cancelled" };
        if (kind == Failure.Permanent)
            return new RetryDecision { Reason = "permanent" };
        total++;
        // Example with 256 KiB: lastPosition 0 and a failure at 300 KiB resets the counter, which
        // then becomes 1; a failure at 310 KiB is only 10 KiB on, so it becomes 2.
        if (position - lastPosition >= policy.MinProgressBytes) consecutive = 0;
        if (position > lastPosition) lastPosition = position;
        consecutive++;
        var reset = false;
        if (kind == Failure.Range || rangeIgnored)
        {
            // The range is meaningless; only a fresh download can progress again.
            reset = true;
            lastPosition = 0;
            // With the default of 3, the fourth restart from zero gives up.
            if (++zeroRestarts > policy.MaxRestartsFromZero)
                return new RetryDecision { Reason = "exhausted:range" };
        }
        if (total > policy.MaxTotalFailures)
            return new RetryDecision { Reason = "exhausted:failures" };
        // Throttled failures share the same counter but get the higher limit: with defaults, a
        // ninth temporary failure without progress stops, while throttling may reach 31.
        if (consecutive > (kind == Failure.Throttled ? policy.MaxThrottledConsecutive : policy.MaxConsecutive))
            return new RetryDecision { Reason = "exhausted:no-progress" };
        // Shift capped at 12 keeps the product small before MaxDelayMs clips it. Consecutive 3
        // gives cap 4000 and a delay drawn from 2000 to 4000 inclusive, since Next excludes its
        // upper bound.
        var cap = Math.Min(policy.MaxDelayMs, (long)policy.BaseDelayMs << Math.Min(Math.Max(consecutive - 1, 0), 12));
        int delay;
        lock (policy.Random) delay = policy.Random.Next((int)(cap / 2), (int)cap + 1);
        // Retry-After only raises the delay, and at most to MaxRetryAfterMs: a 120 s request with
        // a 3000 ms draw waits 60000.
        if (retryAfter > 0) delay = Math.Max(delay, Math.Min(retryAfter, policy.MaxRetryAfterMs));
        // A delay that would push the total past the budget ends the operation rather than being
        // shortened.
        if (waited + delay > policy.MaxWaitBudgetMs)
            return new RetryDecision { Reason = "exhausted:time" };
        waited += delay;
        return new RetryDecision
        {
            Retry = true,
            DelayMs = delay,
            Reason = kind == Failure.Range ? "range" : kind == Failure.Throttled ? "throttled" : "temporary",
            ResetToZero = reset
        };
    }
}
}

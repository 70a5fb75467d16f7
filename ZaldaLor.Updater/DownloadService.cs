using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace ZaldaLor.Updater;

/// <summary>
/// Streams a file to a temporary location under a byte-count watchdog. Interruption, a stalled connection and a
/// rate-limited response differ sharply in how they should be retried — all are reported, none is thrown
/// away.
/// </summary>
public sealed class DownloadService(HttpClient http, ILogger<DownloadService> logger)
{
    private const int BufferSize = 128 * 1024;

    public int MaxAttempts { get; init; } = 4;
    public TimeSpan InitialBackoff { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Resets on every chunk received, so it measures the absence of data rather than the time to complete a large file on a slow connection.</summary>
    public TimeSpan InactivityTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public async Task DownloadAsync(Uri uri, string partialPath, long expectedSize,
        Action<long> onBytes, CancellationToken ct)
    {
        ManifestClient.RequireTrustedTransport(uri);
        Directory.CreateDirectory(Path.GetDirectoryName(partialPath)!);

        // No upper bound here: the exception filter stops retrying once attempt reaches
        // MaxAttempts, and the last failure then propagates.
        for (int attempt = 1; ; attempt++)
        {
            long reported = 0;
            try
            {
                await AttemptAsync(uri, partialPath, expectedSize, bytes => { reported += bytes; onBytes(bytes); }, ct);
                return;
            }
            catch (UpdateException ex) when (IsTransient(ex.Code) && attempt < MaxAttempts)
            {
                // The next attempt starts from zero, so the bytes this one reported are taken back.
                onBytes(-reported);
                // With defaults, attempts 1, 2 and 3 wait about 1s, 2s and 4s, each scaled by 0.8
                // to 1.2 and capped at MaxBackoff.
                TimeSpan delay = Backoff(attempt, ex);
                logger.LogWarning("Attempt {Attempt} for {Uri} failed ({Code}: {Message}); retrying in {Delay}",
                    attempt, uri, ex.Code, ex.Message, delay);
                await Task.Delay(delay, ct);
            }
        }
    }

    private async Task AttemptAsync(Uri uri, string partialPath, long expectedSize, Action<long> onBytes, CancellationToken ct)
    {
        // Every attempt restarts from zero and recreates the partial file; no bytes carry over
        // between attempts.
        long done = 0;

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns before the body arrives, so the body is streamed under
            // the inactivity watchdog rather than buffered.
            response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateException(UpdateErrorCode.Network, "Download request failed: " + ex.Message, ex);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // The client's own timeout fired before the headers arrived; retried like a stall.
            throw new UpdateException(UpdateErrorCode.Timeout, "Download request timed out: " + ex.Message, ex);
        }

        using (response)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                throw new RateLimitedException(response.Headers.RetryAfter?.Delta);
            if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                throw new UpdateException(UpdateErrorCode.Network, "Update host is unavailable (maintenance window).");
            // Any other failure status maps to FileMissing, which is not transient and ends the
            // download at once.
            if (!response.IsSuccessStatusCode)
                throw new UpdateException(UpdateErrorCode.FileMissing,
                    $"{uri.AbsolutePath} is not on the update host (HTTP {(int)response.StatusCode}).");

            // The server is not entitled to choose what this updater stores.
            if (response.RequestMessage?.RequestUri?.Host is { } host
                && !host.Equals(uri.Host, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException(UpdateErrorCode.FileInvalid,
                    $"Download was redirected away from its trusted host ({host}).");

            await using Stream source = await response.Content.ReadAsStreamAsync(ct);
            await using var target = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
            await CopyAsync(source, target, done, expectedSize, onBytes, ct);
        }
    }

    // A persistent connection idles between HTTP/2 frames for as long as the server keeps it warm, which is usually
    // under the plain operation timeout — so every read gets its own deadline instead of sharing one for the whole
    // transfer.
    private async Task CopyAsync(Stream source, FileStream target, long done, long expectedSize,
        Action<long> onBytes, CancellationToken ct)
    {
        var buffer = new byte[BufferSize];
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            while (true)
            {
                // Re-arming before every read resets the deadline, so only a read that itself
                // waits InactivityTimeout cancels.
                stall.CancelAfter(InactivityTimeout);
                int read = await source.ReadAsync(buffer, stall.Token);

                if (read == 0) break;
                done += read;
                // Checked before writing so an oversized response never puts more than the
                // declared size plus one buffer on disk.
                if (done > expectedSize)
                    throw new UpdateException(UpdateErrorCode.DownloadIncomplete,
                        "Server sent more data than the manifest declares.");
                // Writes use the caller's token, not the stall token, so a watchdog trip cannot
                // interrupt a write.
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                onBytes(read);
            }
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new UpdateException(UpdateErrorCode.Timeout,
                $"No data received for {InactivityTimeout.TotalSeconds:0}s.", ex);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException)
        {
            throw new UpdateException(UpdateErrorCode.Network, "Download interrupted: " + ex.Message, ex);
        }
        finally
        {
            // Runs on every exit path, including failures, so whatever arrived is on disk before
            // the stream is disposed.
            await target.FlushAsync(CancellationToken.None);
        }

        // A stream that ended early counts as Network so it is retried.
        if (done != expectedSize)
            throw new UpdateException(UpdateErrorCode.Network,
                $"Connection closed after {done} of {expectedSize} bytes.");
    }

    private static bool IsTransient(UpdateErrorCode code)
        => code is UpdateErrorCode.Network or UpdateErrorCode.Timeout or UpdateErrorCode.RateLimited;

    private TimeSpan Backoff(int attempt, UpdateException ex)
    {
        if (ex is RateLimitedException { RetryAfter: { } wait })
            return wait < MaxBackoff ? wait : MaxBackoff;

        // Jitter: a fleet of players coming back after the same outage must not retry in lockstep.
        TimeSpan jittered = InitialBackoff * Math.Pow(2, attempt - 1) * (0.8 + Random.Shared.NextDouble() * 0.4);
        return jittered < MaxBackoff ? jittered : MaxBackoff;
    }

    /// <summary>Distinguishes a throttled response from a dropped connection so the retry loop can honour the server's window.</summary>
    private sealed class RateLimitedException(TimeSpan? retryAfter)
        : UpdateException(UpdateErrorCode.RateLimited, "Update server is rate limiting downloads.")
    {
        public TimeSpan? RetryAfter { get; } = retryAfter;
    }
}

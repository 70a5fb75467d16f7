using System.Security.Cryptography;
using System.Text.Json;
using ZaldaLor.Updater.Models;

namespace ZaldaLor.Updater;

/// <summary>
/// Per-launch identity that keeps a crashed attempt from looking healthy. The marker
/// must echo both the version and the nonce this launcher minted. A leftover file from
/// an earlier run, or from another install, therefore cannot vouch for this one.
/// </summary>
public sealed record LaunchTicket(
    string Version,
    string Nonce,
    string HealthFilePath,
    IReadOnlyDictionary<string, string> Environment);

/// <summary>
/// Turns "the process started" into "the process works", which only the process itself
/// can prove. The launcher supplies the paths and the marker handshake; the game writes
/// the marker once it has actually reached its menu.
/// </summary>
public sealed class LaunchHealth(GameInstallLayout layout)
{
    public const string HealthFileVariable = "ZALDALOR_HEALTH_FILE";
    public const string NonceVariable = "ZALDALOR_LAUNCH_NONCE";
    public const string VersionVariable = "ZALDALOR_GAME_VERSION";

    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan StartupGrace { get; init; } = TimeSpan.FromSeconds(5);

    public LaunchTicket Prepare(InstalledGame game)
    {
        var path = layout.HealthFilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Deleting the marker before launch means only a write from this launch can satisfy the
        // check.
        File.Delete(path); // a stale marker would otherwise look healthy

        // Sixteen random bytes become thirty-two lower-case hex characters, a nonce that an old
        // marker file cannot match by chance.
        var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

        return new LaunchTicket(
            game.Version,
            nonce,
            path,
            new Dictionary<string, string>
            {
                [HealthFileVariable] = path,
                [NonceVariable] = nonce,
                [VersionVariable] = game.Version,
            });
    }

    /// <summary>
    /// Watches the process until it is healthy, has died, or the timeout passes.
    ///
    /// A game that does not speak the health protocol is declared healthy once it has
    /// survived the startup grace window. A game that supports the protocol is healthy
    /// only when its marker matches the ticket. If it stays silent, it times out.
    /// </summary>
    public async Task<LaunchOutcome> WaitAsync(
        LaunchTicket ticket,
        bool healthSupported,
        Func<CancellationToken, Task<bool>> isRunning,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var started = DateTimeOffset.UtcNow;
        var seenRunning = false;

        while (true)
        {
            // The marker is checked before liveness, so a game that reports healthy and then exits
            // still counts as healthy.
            if (healthSupported && await ReadMarkerAsync(ticket, ct))
                return LaunchOutcome.Healthy;

            var elapsed = DateTimeOffset.UtcNow - started;
            var running = await isRunning(ct);
            seenRunning |= running;

            // Report death only once a process has actually been observed: a launcher
            // that has not enumerated yet makes `running` false for its first poll, and
            // declaring that a crash would attribute a working update to the game.
            if (!running && (seenRunning || elapsed > StartupGrace))
                return healthSupported && await ReadMarkerAsync(ticket, ct)
                    ? LaunchOutcome.Healthy
                    : LaunchOutcome.Crashed;

            // Without the protocol, surviving the grace window is the only evidence available.
            // With the defaults, that is more than five seconds of running.
            if (!healthSupported && running && elapsed > StartupGrace)
                return LaunchOutcome.Healthy;

            // The timeout is checked after the health checks. A protocol game that runs but never
            // writes the marker ends here.
            if (elapsed > timeout)
                return LaunchOutcome.TimedOut;

            // Cancellation throws out of the delay instead of returning an outcome.
            await Task.Delay(PollInterval, ct);
        }
    }

    private static async Task<bool> ReadMarkerAsync(LaunchTicket ticket, CancellationToken ct)
    {
        if (!File.Exists(ticket.HealthFilePath)) return false;
        try
        {
            await using var fs = new FileStream(
                ticket.HealthFilePath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            var marker = await JsonSerializer.DeserializeAsync<HealthMarker>(fs, UpdaterJson.Options, ct);
            // Both fields must match, so a marker written for another version or another launch is
            // rejected.
            return marker is not null && marker.Nonce == ticket.Nonce && marker.Version == ticket.Version;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return false; // mid-write or garbage; next poll looks again
        }
    }

    private sealed record HealthMarker(string Nonce, string Version);
}

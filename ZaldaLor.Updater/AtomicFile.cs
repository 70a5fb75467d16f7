using System.IO;
using System.Text.Json;

namespace ZaldaLor.Updater;

/// <summary>
/// Writes crash-safe control files. The JSON is flushed to disk before the atomic replacement, so an interrupted process
/// leaves either the previous state file or a complete new one.
/// </summary>
internal static class AtomicFile
{
    public static async Task WriteJsonAsync<T>(string path, T value, CancellationToken ct)
    {
        string directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // The temp file sits in the target's own directory so the move stays on one volume, and
        // the random suffix keeps concurrent writers from colliding.
        string tmp = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(fs, value, UpdaterJson.Options, ct);
                await fs.FlushAsync(ct);
                // FlushAsync only empties the stream buffer; this forces the bytes to the device
                // before the rename makes them visible.
                fs.Flush(flushToDisk: true);
            }
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // Reached with the file still present only when serialization or the move failed; a
            // successful move leaves nothing to delete.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    public static async Task<T?> ReadJsonAsync<T>(string path, CancellationToken ct)
    {
        // A missing state file reads as default (null for reference types), not as an error.
        if (!File.Exists(path)) return default;
        await using var fs = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(fs, UpdaterJson.Options, ct);
    }
}

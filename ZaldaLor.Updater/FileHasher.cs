using System.Security.Cryptography;

namespace ZaldaLor.Updater;

public static class FileHasher
{
    /// <summary>Streams the file rather than loading it whole; build outputs are large and memory is shared with the engine.</summary>
    public static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        // FileShare.Read lets other readers open the file during hashing but refuses writers.
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(stream, ct);
        // Lowercase hex, matching the form used as object file names in ObjectPath.
        return Convert.ToHexStringLower(hash);
    }
}

namespace ZaldaLor.Updater;

/// <summary>
/// One-launcher-per-install guard. It holds <c>launcher.lock</c> open exclusively and
/// records the owning process id in it. A second launcher started against the same
/// install cannot acquire the lock.
/// </summary>
public sealed class InstanceLock : IDisposable
{
    private readonly FileStream _stream;

    private InstanceLock(FileStream stream) => _stream = stream;

    /// <returns><c>null</c> when another instance already holds the lock.</returns>
    public static InstanceLock? TryAcquire(string installRoot)
    {
        Directory.CreateDirectory(installRoot);
        var path = Path.Combine(installRoot, "launcher.lock");

        FileStream? stream = null;
        try
        {
            // FileShare.None is the lock itself. A second open by another launcher throws
            // IOException until this stream is disposed.
            stream = new FileStream(
                path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 1, FileOptions.None);

            // The file is opened with OpenOrCreate, so truncating it first stops a longer old
            // process id from leaving trailing digits.
            stream.SetLength(0);
            using (var writer = new StreamWriter(stream, leaveOpen: true))
                writer.Write(Environment.ProcessId);
            stream.Flush(flushToDisk: true);

            return new InstanceLock(stream);
        }
        catch (IOException)
        {
            // Failures other than IOException, such as access denied, propagate. Only contention
            // reads as "held by another". A stream opened before a failed write is released.
            stream?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Disposing releases the lock. The file stays on disk and is reused by the next acquirer.
    /// </summary>
    public void Dispose() => _stream.Dispose();
}

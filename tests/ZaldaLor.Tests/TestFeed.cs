/*
 * Serves a temp feed folder over HTTP on a free loopback port and fills it through the stub
 * publisher, with an install root beside it. Each request is logged in Requests and handled on its
 * own task. FileDelay slows release files but not JSON. TruncateOnce cuts off the first response
 * for each matching path halfway. Dispose closes the listener, which ends the serve loop, and then
 * deletes the whole temp folder.
 */
using System.Net;
using System.Net.Sockets;
using ZaldaLor.Launcher.Services;

namespace ZaldaLor.Tests;

/// <summary>A temp folder with an install root and a feed served on loopback, filled by the stubs' publisher.</summary>
public sealed class TestFeed : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly HashSet<string> _truncated = [];

    public TestFeed()
    {
        // Root is set by its property initializer before this body runs, so FeedRoot already has a
        // parent here.
        Directory.CreateDirectory(FeedRoot);
        // Binding port 0 lets the OS choose a free port, and the probe is stopped so HttpListener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Uri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Uri.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("zaldalor-test-").FullName;
    public string FeedRoot => Path.Combine(Root, "feed");
    public string InstallRoot => Path.Combine(Root, "install");
    public Uri Uri { get; }
    public string Platform { get; } = LauncherContext.CurrentPlatform();
    /// <summary>
    /// Stays empty until the first publish returns the dev key.
    /// </summary>
    public string PublicKey { get; private set; } = "";
    public List<string> Requests { get; } = [];

    /// <summary>Delay before each release file is sent.</summary>
    public TimeSpan FileDelay { get; set; }

    /// <summary>The first response for a path ending so is cut off halfway.</summary>
    public string? TruncateOnce { get; set; }

    public async Task PublishAsync(string game, string channel, string version, Dictionary<string, string> files,
        string entrypoint = "game.sh")
    {
        var source = Path.Combine(Root, "src", game, version);
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(source, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            await File.WriteAllTextAsync(full, text);
            // 0755 gives the entrypoint the user-execute bit that PackageVerifier requires off
            // Windows. The publisher also records this mode in the manifest.
            File.SetUnixFileMode(full, (UnixFileMode)0b111_101_101);
        }
        // The key file beside FeedRoot is created on the first publish and reused after, so every
        // release in one feed shares this key.
        PublicKey = await FeedPublisher.FeedPublisher.PublishAsync(FeedRoot, game, Platform, channel, version, source, entrypoint);
    }

    public string PointerPath(string game, string channel) => Path.Combine(FeedRoot, game, Platform, channel + ".json");

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // One task per request, so a delayed file does not hold up other concurrent downloads.
            _ = Task.Run(() => ServeOneAsync(context));
        }
    }

    private async Task ServeOneAsync(HttpListenerContext context)
    {
        // For example, "/zaldalor/<platform>/stable.json" becomes
        // "zaldalor/<platform>/stable.json", relative to FeedRoot.
        var relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
        var path = Path.Combine(FeedRoot, relative);
        lock (Requests) Requests.Add(relative);
        try
        {
            if (!relative.EndsWith(".json")) await Task.Delay(FileDelay);
            if (!File.Exists(path))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            var bytes = await File.ReadAllBytesAsync(path);
            context.Response.ContentLength64 = bytes.Length;
            // Content-Length still announces the full size. HashSet.Add gives false for a path
            // already cut, so a 50,000-byte assets.bin sends 25,000 bytes and aborts once, and the
            // retry gets all of it.
            if (TruncateOnce is { } cut && relative.EndsWith(cut) && _truncated.Add(relative))
            {
                await context.Response.OutputStream.WriteAsync(bytes.AsMemory(0, bytes.Length / 2));
                await context.Response.OutputStream.FlushAsync();
                context.Response.Abort();
                return;
            }
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
        catch (Exception) when (!_listener.IsListening)
        {
        }
    }

    public void Dispose()
    {
        _listener.Close();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

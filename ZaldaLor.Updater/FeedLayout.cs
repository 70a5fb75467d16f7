namespace ZaldaLor.Updater;

/// <summary>Composition of the published feed's folder conventions; kept pure so the path logic is testable without a filesystem.</summary>
public static class FeedLayout
{
    public static Uri ChannelUri(Uri feed, string gameId, string platform, string channel)
        => Combine(feed, gameId, platform, channel + ".json");

    public static Uri ManifestUri(Uri feed, string gameId, string platform, string version)
        => Combine(feed, gameId, platform, version + ".json");

    public static Uri FileUri(Uri feed, string gameId, string platform, string version, string path)
    {
        var segments = new List<string> { gameId, platform, version };
        // Each part of a slash-separated release path is escaped on its own, so the slashes stay
        // separators and "a/b c" becomes "a/b%20c".
        segments.AddRange(path.Split('/'));
        return Combine(feed, [.. segments]);
    }

    /// <summary>The feed root always ends with a slash, so the last feed segment is never replaced by a relative reference.</summary>
    private static Uri Combine(Uri feed, params string[] segments)
    {
        string root = feed.AbsoluteUri.EndsWith('/') ? feed.AbsoluteUri : feed.AbsoluteUri + "/";
        // EscapeDataString encodes '/', '?' and '#' inside each segment, so an id cannot add path
        // levels or a query.
        return new Uri(root + string.Join('/', segments.Select(Uri.EscapeDataString)));
    }
}

namespace ZaldaLor.Updater;

/// <summary>Maps a manifest's relative, slash-separated path into a root, refusing any path that would leave it.</summary>
public static class ManifestPaths
{
    public static string Under(string root, string relative)
    {
        var fullRoot = Path.GetFullPath(root);
        var path = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (Path.IsPathRooted(relative) || !path.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new UpdateException(UpdateErrorCode.ManifestInvalid, $"Path '{relative}' leaves the release folder.");
        return path;
    }
}

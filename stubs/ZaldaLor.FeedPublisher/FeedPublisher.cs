/*
 * Stand-in for the update host (not part of the product): writes a folder into a static feed in the FeedLayout
 * layout, with the updater's own models, and signs the channel pointer with a dev Ed25519 key kept beside the feed.
 *
 * usage: ZaldaLor.FeedPublisher <feed-folder> <game-id> <platform> <channel> <version> <source-folder> <entrypoint>
 */
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using ZaldaLor.Updater;
using ZaldaLor.Updater.Manifests;
using ZaldaLor.Updater.Models;

namespace ZaldaLor.FeedPublisher;

public static class FeedPublisher
{
    public const string KeyId = "dev";

    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 7)
        {
            Console.Error.WriteLine("usage: ZaldaLor.FeedPublisher <feed-folder> <game-id> <platform> <channel> <version> <source-folder> <entrypoint>");
            return 2;
        }

        var publicKey = await PublishAsync(args[0], args[1], args[2], args[3], args[4], args[5], args[6]);
        Console.WriteLine($"Published {args[1]} {args[4]} ({args[2]}) on {args[3]}.");
        Console.WriteLine($"ZALDALOR_DEV_PUBLIC_KEY={publicKey}");
        return 0;
    }

    /// <summary>Publishes one release and makes it the channel's latest; returns the dev public key (base64).</summary>
    public static async Task<string> PublishAsync(string feed, string gameId, string platform, string channel,
        string version, string source, string entrypoint)
    {
        var key = LoadOrCreateKey(feed);
        var platformRoot = Path.Combine(feed, gameId, platform);
        var target = Path.Combine(platformRoot, version);

        var files = new List<ManifestFile>();
        foreach (var path in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var relative = Path.GetRelativePath(source, path).Replace(Path.DirectorySeparatorChar, '/');
            var copy = ManifestPaths.Under(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(path, copy, overwrite: true);
            files.Add(new ManifestFile(relative, new FileInfo(path).Length, await FileHasher.ComputeSha256Async(path, CancellationToken.None),
                OperatingSystem.IsWindows() ? null : (int)File.GetUnixFileMode(path)));
        }

        var directories = Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories)
            .Where(d => !Directory.EnumerateFileSystemEntries(d).Any())
            .Select(d => Path.GetRelativePath(source, d).Replace(Path.DirectorySeparatorChar, '/'))
            .ToList();

        var manifest = new ReleaseManifest
        {
            SchemaVersion = 1,
            GameId = gameId,
            Platform = platform,
            Version = version,
            Entrypoint = entrypoint,
            Files = files,
            Directories = directories,
        };
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, UpdaterJson.Options);
        await File.WriteAllBytesAsync(Path.Combine(platformRoot, version + ".json"), manifestBytes);

        var pointer = new ChannelPointer
        {
            SchemaVersion = 1,
            GameId = gameId,
            Platform = platform,
            Channel = channel,
            Version = version,
            ManifestSha256 = Convert.ToHexStringLower(SHA256.HashData(manifestBytes)),
        };
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        var payload = ManifestClient.SignedPayload(pointer);
        signer.BlockUpdate(payload, 0, payload.Length);
        pointer = pointer with { Signature = new ManifestSignature(KeyId, Convert.ToBase64String(signer.GenerateSignature())) };
        await File.WriteAllBytesAsync(Path.Combine(platformRoot, channel + ".json"),
            JsonSerializer.SerializeToUtf8Bytes(pointer, UpdaterJson.Options));

        return Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());
    }

    /// <summary>The dev key lives beside the feed folder (never inside it, where it would be served).</summary>
    private static Ed25519PrivateKeyParameters LoadOrCreateKey(string feed)
    {
        var path = Path.GetFullPath(feed).TrimEnd(Path.DirectorySeparatorChar) + ".dev-key";
        if (File.Exists(path))
            return new Ed25519PrivateKeyParameters(Convert.FromBase64String(File.ReadAllText(path).Trim()));

        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, Convert.ToBase64String(key.GetEncoded()));
        return key;
    }
}

/*
 * Remembers each game's chosen channel in settings.json under the install root: Load reads the
 * file once into an in-memory record, and SetChannel replaces that record and rewrites the file,
 * with reads and writes sharing one lock.
 */
using System.Text.Json;

namespace ZaldaLor.Launcher.Services;

/// <summary>
/// Launcher-level preferences. A corrupt file falls back to the default rather than crashing.
/// </summary>
public sealed class LauncherSettings
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;
    private Data _data;
    private readonly System.Threading.Lock _lock = new();

    private LauncherSettings(string path, Data data)
    {
        _path = path;
        _data = data;
    }

    public static LauncherSettings Load(string installRoot)
    {
        var path = Path.Combine(installRoot, "settings.json");
        Data? data = null;
        try
        {
            // A missing file, malformed JSON or a literal null leaves data null, which gives
            // defaults; other read errors propagate to the caller.
            if (File.Exists(path)) data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), Json);
        }
        catch (JsonException)
        {
        }

        return new LauncherSettings(path, data ?? new Data());
    }

    /// <summary>The remembered channel for a game, or <paramref name="fallback"/> (the game default) when unset.</summary>
    public string GetChannel(string gameId, string fallback)
    {
        lock (_lock)
        {
            return _data.Channels.TryGetValue(gameId, out var channel) ? channel : fallback;
        }
    }

    public void SetChannel(string gameId, string channel)
    {
        lock (_lock)
        {
            // Copies the dictionary rather than mutating it, so the previous Data stays unchanged.
            _data = _data with { Channels = new Dictionary<string, string>(_data.Channels) { [gameId] = channel } };

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            // Writing a .tmp file and then moving it over settings.json replaces the file whole
            // instead of leaving it half-written.
            File.WriteAllText(temp, JsonSerializer.Serialize(_data, Json));
            File.Move(temp, _path, overwrite: true);
        }
    }

    private sealed record Data
    {
        public Dictionary<string, string> Channels { get; init; } = [];
    }
}

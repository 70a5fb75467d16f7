using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaLor.Updater;

/// <summary>The one JSON shape of every feed and state file: snake_case names and enum names as strings.</summary>
public static class UpdaterJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
        WriteIndented = true,
    };
}

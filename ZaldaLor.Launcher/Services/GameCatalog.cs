/*
 * The static list of games the launcher offers, and the id and channel under which the launcher's own
 * releases are published in the same feed.
 */
namespace ZaldaLor.Launcher.Services;

/// <summary>A release channel as the segmented list shows it.</summary>
public sealed record ChannelOption(string Id, string DisplayName);

/// <param name="SupportsHealth">Whether the game writes the <c>LaunchHealth</c> marker.</param>
public sealed record GameDefinition(
    string Id,
    string Name,
    string Description,
    string Color,
    IReadOnlyList<ChannelOption> Channels,
    string DefaultChannel,
    bool SupportsHealth);

public static class GameCatalog
{
    public const string LauncherId = "launcher";
    public const string LauncherChannel = "stable";

    public static IReadOnlyList<GameDefinition> Games { get; } =
    [
        new("zaldalor", "ZaldaLor", "踏上扎尔达洛的冒险之旅。", "#5E5CE6",
            [new("stable", "稳定版"), new("beta", "测试版")], "stable", SupportsHealth: true),
    ];
}

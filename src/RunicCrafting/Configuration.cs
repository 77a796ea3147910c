/*
 * The plug-in's settings. The Safe values are what the planners use: a client that holds the
 * server's material limits uses those, anything else its own settings clamped to the bounds the
 * server's reply must meet. Any change invalidates what the crafting runtime has cached.
 */
using BepInEx.Configuration;
using RunicCrafting.Integration;

namespace RunicCrafting;

internal static class Configuration
{
    /// <summary>
    /// These fields stay null until Bind runs, so reading any entry's Value before then throws.
    /// </summary>
    internal static ConfigEntry<bool> Enabled, CraftFromContainers, BuildFromContainers, StationlessBuildFromContainers, CookFromContainers, RefuelFromContainers, RequireWardAccess, ExcludePersonalContainers;
    internal static ConfigEntry<string> PullPrefabIds;
    internal static ConfigEntry<float> RangeCapMeters, InteractionRangeMeters, StationlessBuildRangeMeters;
    internal static ConfigEntry<int> MaximumCandidateContainers, MaximumReturnedContainers;

    /// <summary>
    /// Every Safe property below evaluates this again on each read. Limits the server supplies
    /// later take effect on the next read without rebinding, and while none are held, Local() is
    /// called once per property read.
    /// </summary>
    static AuthorityMaterialSettings.Limits Limits => AuthorityMaterialSettings.Current ?? AuthorityMaterialSettings.Local();
    internal static float SafeRangeCap => Limits.Range;
    internal static float SafeInteractionRange => Limits.Interaction;
    internal static float SafeStationlessBuildRange => Limits.Stationless;
    /// <summary>
    /// The raw entries keep whatever the user typed, because Bind attaches no acceptable-value
    /// range. The ranges in the descriptions are therefore not applied here, so code that needs
    /// bounded values reads these properties instead.
    /// </summary>
    internal static int SafeMaximumCandidates => Limits.Candidates;
    internal static int SafeMaximumReturned => Limits.Returned;

    /// <summary>
    /// Entries are created in config-file sections General, Sources, Access and Limits. Each one is
    /// bound through the helper below, so every entry gets the change handler.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        Enabled = Bind(config, "General", nameof(Enabled), true, "Use materials from nearby containers.");
        CraftFromContainers = Bind(config, "Sources", nameof(CraftFromContainers), true, "Crafting at a station takes missing materials from nearby containers.");
        BuildFromContainers = Bind(config, "Sources", nameof(BuildFromContainers), true, "Placing a piece takes missing materials from nearby containers.");
        StationlessBuildFromContainers = Bind(config, "Sources", nameof(StationlessBuildFromContainers), true, "Pieces that need no crafting station (and batch planting) also take materials from nearby containers.");
        CookFromContainers = Bind(config, "Sources", nameof(CookFromContainers), true, "Cooking stations fetch one raw item from nearby containers.");
        RefuelFromContainers = Bind(config, "Sources", nameof(RefuelFromContainers), true, "Ovens, smelters and fires fetch one fuel item from nearby containers.");
        RequireWardAccess = Bind(config, "Access", nameof(RequireWardAccess), true, "Only use containers and station materials inside wards that admit you.");
        ExcludePersonalContainers = Bind(config, "Access", nameof(ExcludePersonalContainers), false, "Never take from private containers, even your own.");
        // ModdedContainerCompatibility.PullIds splits this value on commas, semicolons and line
        // breaks, and expands a "*" entry. For example, "drawer_a; *" becomes drawer_a plus every
        // drawer prefab the scene knows.
        PullPrefabIds = Bind(config, "Access", nameof(PullPrefabIds), "", "Prefab ids of modded containers (such as ItemDrawers drawers) that may be used, separated by commas; * for all of them.");
        RangeCapMeters = Bind(config, "Limits", nameof(RangeCapMeters), 20f, "Largest search radius in meters (1 to 50); a station's own range applies below it.");
        InteractionRangeMeters = Bind(config, "Limits", nameof(InteractionRangeMeters), 10f, "Search radius around a cooking station, oven, smelter or fire (1 to the cap).");
        StationlessBuildRangeMeters = Bind(config, "Limits", nameof(StationlessBuildRangeMeters), 10f, "Search radius around the player for pieces without a station (1 to the cap).");
        MaximumCandidateContainers = Bind(config, "Limits", nameof(MaximumCandidateContainers), 64, "Nearest containers considered per request (1 to 256).");
        // The description's limit of at most the candidates is not checked against
        // MaximumCandidateContainers here.
        MaximumReturnedContainers = Bind(config, "Limits", nameof(MaximumReturnedContainers), 32, "Containers drawn from per request (1 to 128, at most the candidates).");
    }

    /// <summary>
    /// Creates the entry and subscribes it in one step, so no setting can be added without the
    /// invalidation hook.
    /// </summary>
    static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T value, string description)
    {
        var entry = config.Bind(section, key, value, description);
        // The handler ignores the sender and the arguments, so a change to any entry clears
        // UiPreviewCache. The next preview then rescans with the new values rather than serving up
        // to a second of stale results.
        entry.SettingChanged += (_, _) => CraftingRuntime.OnConfigurationChanged();
        return entry;
    }
}

/*
 * Acts as the plugin's entry point: it registers the settings, shares two of them from the server,
 * and installs the Harmony patches in four separate groups. A failed optional group is rolled back
 * on its own while crafting stays active, but a failure in the main group disables the plugin.
 * Start installs the optional integrations, Update drives the per-frame ticks, and the
 * ZNet.StopAll prefix clears session state. OnDestroy clears the ready flags, runs that same
 * reset, and removes every patch group.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ServerSync;
using HarmonyLib;
using UnityEngine;

namespace CraftFrom;

/// <summary>
/// The soft dependency only orders loading when that plugin is present, and BepInEx refuses to load
/// this plugin next to any of the listed incompatible ones.
/// </summary>
[BepInPlugin(Id, ModName, PluginVersion)]
[BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
[BepInIncompatibility("Azumatt.AzuCraftyBoxes")]
[BepInIncompatibility("aedenthorn.CraftFromContainers")]
[BepInIncompatibility("toxo.craftfromchests")]
[HarmonyPatch]
internal sealed class Plugin : BaseUnityPlugin
{
    internal const string Id = "zenritor.CraftFrom";
    internal const string ModName = "CraftFrom";
    /// <summary>
    /// Uses its own Harmony id so the cooking collection patches can be rolled back without
    /// touching the main group.
    /// </summary>
    internal const string CollectionPatchOwner = Id + ".Collection";

    /// <summary>
    /// These section names must match the switch in ConfigurationManagerAttributes, because any
    /// other section makes Bind throw during Awake.
    /// </summary>
    private const string General = "1 - General";
    private const string Client = "2 - Client";
    private const string Compatibility = "99 - compatibility";

    internal static ConfigEntry<float> SearchRange = null!;
    internal static ConfigEntry<bool> RequirePoVChestNodes = null!;
    /// <summary>
    /// Starts locked, and SerializeLocalSettings checks this lock before it writes local values to
    /// the file.
    /// </summary>
    private static readonly ConfigSync Sync = new(Id)
    {
        DisplayName = ModName,
        CurrentVersion = PluginVersion,
        IsLocked = true
    };
    private static SyncedConfigEntry<float> syncedRange = null!;
    private static SyncedConfigEntry<bool> syncedPoVNodes = null!;

    /// <summary>
    /// Sets the upper bound of the validator that Awake puts on SearchRange.
    /// </summary>
    internal const float MaximumSearchRange = 100f;
    internal static ConfigEntry<KeyboardShortcut> FillAllKey = null!;
    internal static ConfigEntry<bool> ShowInputOrderHint = null!;
    internal static ConfigEntry<bool> ShowStationIconsAndTimers = null!;
    internal static ConfigEntry<int> HoverRows = null!;
    internal static ConfigEntry<float> HoverScale = null!;
    internal static ManualLogSource Log = null!;
    /// <summary>
    /// Each flag becomes true only after its patch group has installed without error, and OnDestroy
    /// clears all of them.
    /// </summary>
    internal static bool PatchesReady;
    internal static bool HoverPatchesReady;
    internal static bool CollectionPatchesReady;
    internal static bool BuildingReady;

    private Harmony? patches;
    private Harmony? hoverPatches;
    private Harmony? collectionPatches;
    private Harmony? buildingPatches;

    private const string PluginVersion = "1.0.0";

    /// <summary>
    /// Returns true only on a connected peer that is not the server, while the first sync is still
    /// pending or the entry has no local base value; it returns false on the server and when
    /// ZNet.instance is missing.
    /// </summary>
    private static bool AwaitingServer(OwnConfigEntryBase entry) =>
        ZNet.instance && !ZNet.instance.IsServer() &&
        (!Sync.InitialSyncDone || entry?.LocalBaseValue is null);

    /// <summary>
    /// Returns 0 until the server's value arrives, so no chests are in range yet; for example, a
    /// joining client sees 0 rather than the default 40.
    /// </summary>
    internal static float ActiveSearchRange =>
        AwaitingServer(syncedRange) ? 0f : SearchRange.Value;

    /// <summary>
    /// Falls back to the stricter setting while waiting, and also when the entry is still null.
    /// </summary>
    internal static bool PoVChestNodesRequired =>
        AwaitingServer(syncedPoVNodes) || (RequirePoVChestNodes?.Value ?? true);

    /// <summary>
    /// The file description is built once from English text plus a scope suffix, and the attached
    /// attributes supply localized text when the settings are displayed.
    /// </summary>
    private ConfigEntry<T> Bind<T>(string section, string key, T value,
        int? order = null, AcceptableValueBase? range = null, bool synced = false) =>
        Config.Bind(section, key, value, new ConfigDescription(
            ModText.EnglishText(key + "_description") + " " +
                ModText.EnglishText(synced ? "scope_server" : "scope_client"),
            range, new ConfigurationManagerAttributes(section, key, synced, order)));

    /// <summary>
    /// Holds text keys rather than finished strings, so each property getter looks its text up
    /// through ModText every time it is read.
    /// </summary>
    private sealed class ConfigurationManagerAttributes
    {
        private readonly string nameKey;
        private readonly string descriptionKey;
        private readonly string scopeKey;
        private readonly string categoryKey;

        public int? CategoryOrder { get; }
        public int? Order { get; }
        public string Category => ModText.Get(categoryKey);
        public string DispName => ModText.Get(nameKey);
        public string Description => ModText.Get(descriptionKey) + " " + ModText.Get(scopeKey);

        internal ConfigurationManagerAttributes(string section, string key, bool synced,
            int? order)
        {
            nameKey = key + "_name";
            descriptionKey = key + "_description";
            scopeKey = synced ? "scope_server" : "scope_client";
            (categoryKey, int categoryOrder) = section switch
            {
                General => ("category_general", 2),
                Client => ("category_client", 1),
                Compatibility => ("category_compatibility", 0),
                _ => throw new ArgumentOutOfRangeException(nameof(section))
            };
            CategoryOrder = categoryOrder;
            Order = order;
        }
    }

    /// <summary>
    /// Recurses through declaring types, so classes nested inside BuildingExecution or
    /// BuildingDisplay count as building patches and are left out of the main group.
    /// </summary>
    private static bool IsBuildingPatch(Type type) =>
        type == typeof(BuildingExecution) || type == typeof(BuildingDisplay) ||
        type.DeclaringType is not null && IsBuildingPatch(type.DeclaringType);

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake)), HarmonyPostfix]
    private static void ResetServerExemption(ZNet __instance)
    {
        // On a server, uses reflection to set ServerSync's static lockExempt field to false, so an
        // earlier value does not carry into this session.
        if (__instance.IsServer())
        {
            AccessTools.DeclaredField(typeof(ConfigSync), "lockExempt")
                .SetValue(null, false);
        }
    }

    [HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.GetSerializedValue)),
     HarmonyPostfix]
    private static void SerializeLocalSettings(ConfigEntryBase __instance,
        ref string __result)
    {
        // Only SearchRange and RequirePoVChestNodes are affected, and every other entry keeps its
        // normal serialized value.
        OwnConfigEntryBase? synced = ReferenceEquals(__instance, SearchRange) ? syncedRange
            : ReferenceEquals(__instance, RequirePoVChestNodes) ? syncedPoVNodes : null;
        object? value = synced?.LocalBaseValue;
        // While the config is unlocked, the file gets the local value instead of the current one;
        // for example, it keeps the local 40 even after the server has sent 60.
        if (value is not null && !Sync.IsLocked)
        {
            __result = TomlTypeConverter.ConvertToString(value, __instance.SettingType);
        }
    }

    private void Awake()
    {
        Log = Logger;
        // Must run before any Bind call, because Bind reads description text.
        ModText.Initialize(Info.Location);
        SearchRange = Bind(General, "SearchRange", 40f,
            range: new AcceptableValueRange<float>(0f, MaximumSearchRange), synced: true);
        syncedRange = Sync.AddConfigEntry(SearchRange);
        syncedRange.SynchronizedConfig = true;
        FillAllKey = Bind(Client, "FillAllKey", new KeyboardShortcut(KeyCode.LeftShift), order: 5);
        ShowInputOrderHint = Bind(Client, "ShowInputOrderHint", true, order: 4);
        ShowStationIconsAndTimers = Bind(Client, "ShowStationIconsAndTimers", true, order: 3);
        HoverRows = Bind(Client, "Rows", 2, order: 2,
            range: new AcceptableValueRange<int>(0, 4));
        HoverScale = Bind(Client, "Scale", 1f, order: 1,
            range: new AcceptableValueRange<float>(0.5f, 2f));
        RequirePoVChestNodes = Bind(Compatibility, "RequirePoVChestNodes", true, synced: true);
        syncedPoVNodes = Sync.AddConfigEntry(RequirePoVChestNodes);
        syncedPoVNodes.SynchronizedConfig = true;
        // Patches every type in the namespace except the hover, cooking and building types, which
        // have groups of their own.
        patches = new Harmony(Id);
        try
        {
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                if (type.Namespace == typeof(Plugin).Namespace &&
                    type != typeof(StationHoverUi) &&
                    type != typeof(CookingCollection) && type != typeof(CookingDropReceipt) &&
                    type != typeof(CookingSlotIdentity) && !IsBuildingPatch(type))
                {
                    patches.CreateClassProcessor(type).Patch();
                }
            }
            PatchesReady = true;
        }
        catch (Exception failure)
        {
            // Rolls back the whole main group and disables this component so Update stops, then
            // returns so that no later group installs.
            patches.UnpatchSelf();
            enabled = false;
            Logger.LogError($"Could not install crafting patches. {failure}");
            return;
        }
        collectionPatches = new Harmony(CollectionPatchOwner);
        try
        {
            // After patching, a missing CookingDropReceipt capability is thrown as an error so
            // that the group is rolled back the same way as a patch failure.
            collectionPatches.CreateClassProcessor(typeof(CookingSlotIdentity)).Patch();
            collectionPatches.CreateClassProcessor(typeof(CookingDropReceipt)).Patch();
            collectionPatches.CreateClassProcessor(typeof(CookingCollection)).Patch();
            if (!CookingDropReceipt.Available)
            {
                throw new NotSupportedException(
                    "CookingStation.SpawnItem output creation changed.");
            }
            CollectionPatchesReady = true;
        }
        catch (Exception failure)
        {
            collectionPatches.UnpatchSelf();
            Logger.LogWarning("Bulk cooking collection is unavailable. " +
                failure.GetBaseException().Message);
        }
        buildingPatches = new Harmony("zenritor.CraftFrom.Building");
        try
        {
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                if (IsBuildingPatch(type))
                {
                    buildingPatches.CreateClassProcessor(type).Patch();
                }
            }
            BuildingReady = true;
        }
        catch (Exception failure)
        {
            buildingPatches.UnpatchSelf();
            // Also clears any building state that a partly applied group may have left behind.
            BuildingExecution.Reset();
            BuildingDisplay.Reset();
            Logger.LogWarning("Nearby-chest construction is unavailable. " +
                "Existing crafting remains active. " + failure.GetBaseException().Message);
        }
        hoverPatches = new Harmony("zenritor.CraftFrom.Hover");
        try
        {
            // StationFreydisTime is later installed on this same Harmony instance, so unpatching
            // it also removes those patches.
            hoverPatches.CreateClassProcessor(typeof(StationHoverUi)).Patch();
            HoverPatchesReady = true;
        }
        catch (Exception failure)
        {
            HoverPatchesReady = false;
            hoverPatches.UnpatchSelf();
            StationHoverUi.Reset();
            Logger.LogWarning("Standalone station hover icons are unavailable. " +
                "Crafting remains active. " + failure.GetBaseException().Message);
        }
    }

    private void Start()
    {
        PathOfValheiman.Install();
        CarriedContainers.Install();
        DrawerStorage.Install();
        WardAccess.Install();
        EpicLootMaterials.Install();
        // The hover-dependent install is skipped when the hover group failed, because hoverPatches
        // was rolled back.
        if (HoverPatchesReady)
        {
            StationFreydisTime.Install(hoverPatches!);
        }
    }

    private void Update()
    {
        // Runs once per frame in this fixed order.
        PathOfValheiman.RefreshRights();
        MaterialOperations.Update();
        ChestAuthority.Tick();
    }

    /// <summary>
    /// Runs before ZNet.StopAll, and OnDestroy calls it too, cancelling running executions and
    /// resetting the cached session state of each listed subsystem.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.StopAll)), HarmonyPrefix]
    internal static void EndSession()
    {
        BuildingExecution.Reset();
        BuildingDisplay.Reset();
        BuildingRouting.Reset();
        BuildingContracts.Reset();
        StationHoverUi.Reset();
        StationHoverRouting.Reset();
        StationHoverTime.Reset();
        StationHoverQueries.Reset();
        MaterialOperations.Reset();
        EpicLootMaterials.Reset();
        CraftExecution.Cancel();
        ProductionExecution.Cancel();
        ChestAuthority.Reset();
        ChestCatalog.Reset();
        CraftingDisplay.Reset();
        PovRunes.Reset();
        MaterialSources.Reset();
    }

    private void OnDestroy()
    {
        ModText.Stop();
        // The flags are cleared first, so nothing treats the patches as installed while they are
        // being removed.
        PatchesReady = false;
        HoverPatchesReady = false;
        CollectionPatchesReady = false;
        BuildingReady = false;
        EndSession();
        // Patch groups are removed in this order, ending with the main group.
        hoverPatches?.UnpatchSelf();
        collectionPatches?.UnpatchSelf();
        buildingPatches?.UnpatchSelf();
        patches?.UnpatchSelf();
        PathOfValheiman.Uninstall();
        DrawerStorage.Uninstall();
        EpicLootMaterials.Uninstall();
        WardAccess.Uninstall();
    }
}

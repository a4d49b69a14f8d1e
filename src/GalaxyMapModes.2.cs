/*
 * Puts two extra mission entries on the galaxy map and keeps them in step with the hub's fleet
 * variant. After the game rebuilds its mode list, AvailableModesPostfix adds both entries through
 * the game's own add method and points their shown and activate callbacks at Shown and Activate.
 * Shown dresses the map as the Pilgrimage does, Activate asks the host for the variant, and
 * CheckSelectedPostfix marks the entry matching HubFleet.Variant as chosen. The controller and
 * both entries sit in static fields, so Recheck can re-mark the map on each HubFleet.Changed;
 * QuestTypePostfix relabels the two entries' type text.
 */
using System;
using System.Reflection;
using Client.Player.Interactions;
using ResourceAssets;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    // Adds the two fleet missions to the galaxy map.
    // The map's own mode list is the game's; the two new entries are ours, reusing the
    // Pilgrimage's own look (picture, banner and its mutators). Picking one asks the host
    // for that variant.
    internal static class GalaxyMapModes
    {
        public const string Feature = "Fleet missions on the galaxy map";

        /// <summary>
        /// Mode values handed to the game as GamemodeType casts; QuestTypePostfix tells the two
        /// entries apart by reading these back, so they must stay distinct.
        /// </summary>
        private const int FleetPilgrimageType = 100;
        private const int FleetBattleType = 101;

        /// <summary>
        /// Each handle is null when the game lacks that member, with GameMember logging one warning
        /// for it.
        /// </summary>
        private static readonly MethodInfo AddEntry =
            GameMember.Method(typeof(GalaxyMapUIController), "AddGamemodeEntry");
        private static readonly MethodInfo UpdateStyles =
            GameMember.Method(typeof(GalaxyMapUIController), "UpdateStyles");
        private static readonly MethodInfo UpdateIncludedMutators =
            GameMember.Method(typeof(GalaxyMapUIController), "UpdateIncludedMutators");
        private static readonly MethodInfo CheckSelected =
            GameMember.Method(typeof(GalaxyMapUIController), "CheckSelectedGamemode");
        private static readonly FieldInfo ShownField =
            GameMember.Field(typeof(GalaxyMapUIController), "_shownGameModeEntry");
        private static readonly FieldInfo ActivatedField =
            GameMember.Field(typeof(GalaxyMapUIController), "_activatedGameModeEntry");
        private static readonly FieldInfo BannerField =
            GameMember.Field(typeof(GalaxyMapUIController), "_banner");
        private static readonly FieldInfo MutatorMenuField =
            GameMember.Field(typeof(GalaxyMapUIController), "_mutatorsSelectionMenu");
        /// <summary>
        /// OnShown and OnActivate hold the nested entry type's callbacks, which Wire overwrites;
        /// GamemodeType is read back by QuestTypePostfix.
        /// </summary>
        private static readonly FieldInfo EntryOnShown =
            GameMember.Field("GalaxyMapUIController+GameModeEntry", "OnShown");
        private static readonly FieldInfo EntryOnActivate =
            GameMember.Field("GalaxyMapUIController+GameModeEntry", "OnActivate");
        private static readonly FieldInfo EntryKind =
            GameMember.Field("GalaxyMapUIController+GameModeEntry", "GamemodeType");

        /// <summary>
        /// Written by AvailableModesPostfix and read later: Recheck refreshes this controller and
        /// CheckSelectedPostfix marks these entries, so before the first list rebuild both do
        /// nothing.
        /// </summary>
        private static GalaxyMapUIController _controller;
        private static object _fleetEntry;
        private static object _battleEntry;
        /// <summary>
        /// Built once by MakeInfos and reused on every later rebuild.
        /// </summary>
        private static ContextInfo _fleetInfo;
        private static ContextInfo _battleInfo;
        /// <summary>
        /// Keeps repeated list rebuilds from adding Recheck to HubFleet.Changed more than once.
        /// </summary>
        private static bool _subscribed;

        /// <summary>
        /// Runs after the game rebuilds its available modes, adding two fresh entries each time and
        /// overwriting the stored ones. If AddGamemodeEntry or either callback field is missing it
        /// stops before touching anything, and the map keeps only the game's own modes.
        /// </summary>
        [GamePatch(Feature, "GalaxyMapUIController", "UpdateAvailableGamemodes", PatchKind.Postfix)]
        private static void AvailableModesPostfix(GalaxyMapUIController __instance)
        {
            try
            {
                if (AddEntry == null || EntryOnShown == null || EntryOnActivate == null) return;

                _controller = __instance;
                MakeInfos();

                _fleetEntry = AddEntry.Invoke(__instance,
                    new object[] { (GalaxyMapUIController.GamemodeType)FleetPilgrimageType, _fleetInfo });
                _battleEntry = AddEntry.Invoke(__instance,
                    new object[] { (GalaxyMapUIController.GamemodeType)FleetBattleType, _battleInfo });
                Wire(__instance, _fleetEntry, HubVariant.FleetPilgrimage);
                Wire(__instance, _battleEntry, HubVariant.FleetBattle);

                if (!_subscribed)
                {
                    HubFleet.Changed += Recheck;
                    _subscribed = true;
                }
            }
            catch (Exception e) { Log.Failure("Adding the fleet missions to the galaxy map", e); }
        }

        /// <summary>
        /// Returns early once both infos exist. A failed icon lookup is logged and leaves the icon
        /// null, and both infos are still created, just without a picture.
        /// </summary>
        private static void MakeInfos()
        {
            if (_fleetInfo != null && _battleInfo != null) return;

            // the Pilgrimage's own picture, when the data still has it.
            Sprite icon = null;
            try
            {
                QuestAssetDef def = ResourceAssetContainer<QuestAssetContainer, global::Gameplay.Quests.QuestAsset, QuestAssetDef>.Instance
                    .GetAssetDefById(DataTable<global::Gameplay.Quests.QuestTable>.Instance.EndlessQuest.AssetGuid);
                if (def != null && def.ContextInfo != null) icon = def.ContextInfo.Icon;
            }
            catch (Exception e) { Log.Failure("Reading the Pilgrimage's picture", e); }

            // The icon is shared; the text is not.
            _fleetInfo = ContextInfo.Create(icon, "FLEET PILGRIMAGE",
                "The Pilgrimage for <b>two or three ships</b>. Enemies come in greater numbers " +
                "and every sector holds more objectives, so the crews can split up and work on " +
                "different objectives at the same time. Up to 24 players; each picks the ship " +
                "they fly.\n" +
                "<i>Fleet missions give no XP or rewards (Void Crew's modding rules).</i>");
            _battleInfo = ContextInfo.Create(icon, "FLEET BATTLE",
                "<b>PvP</b>: two teams of one to three ships each, starting on opposite sides " +
                "of an asteroid field full of objectives that pay out alloys for upgrades and " +
                "ammo. Pick your ship before the match; the host sets the ships, balances and " +
                "confirms the teams. Board through open airlocks, or hack one with a hacking " +
                "terminal from the fabricator to open the enemy's doors for five minutes. " +
                "Sabotage enemy systems at their enhancement panels, and destroy every enemy " +
                "ship to win: a ship's crew watches once it is lost.\n" +
                "<i>No XP or rewards (Void Crew's modding rules).</i>");
            // Keeps Unity's unused-asset unloading from freeing these objects, which nothing but
            // static fields refers to.
            _fleetInfo.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _battleInfo.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        /// <summary>
        /// Each closure captures its own controller, entry and variant, so the first entry always
        /// requests FleetPilgrimage and the second FleetBattle, even after a later rebuild has made
        /// newer entries.
        /// </summary>
        private static void Wire(GalaxyMapUIController controller, object entry, HubVariant variant)
        {
            EntryOnShown.SetValue(entry, new Action(() => Shown(controller, entry)));
            EntryOnActivate.SetValue(entry, new Action(() => Activate(variant)));
        }

        /// <summary>
        /// Shows a fleet entry dressed as the Pilgrimage: the entry becomes the shown one, styles
        /// refresh, the Pilgrimage's forced mutators are listed, the banner takes its mood image
        /// and the mutator menu is told the Pilgrimage is shown. The shown field is written before
        /// UpdateStyles so any styling that reads it sees this entry.
        /// </summary>
        private static void Shown(GalaxyMapUIController controller, object entry)
        {
            try
            {
                global::Gameplay.Quests.QuestAsset quest = DataTable<global::Gameplay.Quests.QuestTable>.Instance.EndlessQuest.Asset;

                ShownField.SetValue(controller, entry);
                UpdateStyles.Invoke(controller, null);
                UpdateIncludedMutators.Invoke(controller, new object[] { quest.ForcedMutators });

                // The banner and mutator menu are optional: a missing field or a value of another
                // type skips just that step.
                VisualElement banner = BannerField != null ? BannerField.GetValue(controller) as VisualElement : null;
                if (banner != null)
                    banner.style.backgroundImage = new StyleBackground(
                        DataTable<global::Gameplay.Quests.QuestTable>.Instance.EndlessMoodImage);

                MutatorsSelectionMenu mutators = MutatorMenuField != null
                    ? MutatorMenuField.GetValue(controller) as MutatorsSelectionMenu : null;
                if (mutators != null) mutators.OnShownQuestChangedInGalaxyMap(quest);
            }
            catch (Exception e) { Log.Failure("Showing a fleet mission on the galaxy map", e); }
        }

        private static void Activate(HubVariant variant)
        {
            // Without a fleet-capable host nothing is requested, so after the notice Recheck puts
            // the map's marking back on the mode that is really selected.
            if (!HubFleet.HostHasFleet)
            {
                Notice.Show("The host of this room doesn't run this version of Void Crew Fleet, " +
                    "so fleet missions aren't available here.");
                Recheck();
                return;
            }

            HubFleet.RequestVariant(variant);
        }

        /// <summary>
        /// Runs after the game marks its selected mode, and acts only when the hub's selected quest
        /// has the Pilgrimage's guid. The entry for HubFleet.Variant then becomes the activated
        /// one, and the shown one as well when switchToActivated is set; any other variant maps to
        /// null and the game's marking stands. Example: FleetBattle with switchToActivated false
        /// marks the battle entry activated but leaves the shown entry alone.
        /// </summary>
        [GamePatch(Feature, "GalaxyMapUIController", "CheckSelectedGamemode", PatchKind.Postfix)]
        private static void CheckSelectedPostfix(GalaxyMapUIController __instance, bool switchToActivated)
        {
            try
            {
                global::Gameplay.Hub.HubQuestManager manager = global::Gameplay.Hub.HubQuestManager.Instance;
                if (manager == null || manager.SelectedQuest == null ||
                    manager.SelectedQuest.AssetGuid != DataTable<global::Gameplay.Quests.QuestTable>.Instance.EndlessQuest.AssetGuid)
                    return;

                object entry = HubFleet.Variant == HubVariant.FleetPilgrimage ? _fleetEntry
                             : HubFleet.Variant == HubVariant.FleetBattle ? _battleEntry : null;
                if (entry == null || ActivatedField == null) return;

                ActivatedField.SetValue(__instance, entry);
                if (switchToActivated) ShownField.SetValue(__instance, entry);
                UpdateStyles.Invoke(__instance, null);
            }
            catch (Exception e) { Log.Failure("Marking the chosen fleet mission on the galaxy map", e); }
        }

        /// <summary>
        /// Handler for HubFleet.Changed and the fallback in Activate: it re-runs
        /// CheckSelectedGamemode with switchToActivated false, which refreshes the activated
        /// marking without moving the shown entry.
        /// </summary>
        private static void Recheck()
        {
            if (_controller == null || CheckSelected == null) return;
            try { CheckSelected.Invoke(_controller, new object[] { false }); }
            catch (Exception e) { Log.Failure("Refreshing the galaxy map", e); }
        }

        /// <summary>
        /// Runs after GetQuestType on every entry. The entry's GamemodeType is read by reflection
        /// and converted to int; FleetPilgrimageType and FleetBattleType get fleet labels, and
        /// every other value keeps the game's text.
        /// </summary>
        [GamePatch(Feature, "GalaxyMapUIController+GameModeEntry", "GetQuestType", PatchKind.Postfix)]
        private static void QuestTypePostfix(object __instance, ref string __result)
        {
            if (EntryKind == null || __instance == null) return;
            int kind = Convert.ToInt32(EntryKind.GetValue(__instance));
            if (kind == FleetPilgrimageType) __result = "PILGRIMAGE · FLEET";
            else if (kind == FleetBattleType) __result = "PVP · TEAMS";
        }
    }
}

/*
 * Adds two entries to the game's galaxy map through Harmony patches on GalaxyMapUIController,
 * reaching its private members by reflection. Each time the game rebuilds its mode list, a postfix
 * adds the fleet entries under custom type numbers and wires their shown and activate callbacks.
 * Activating one asks HubFleet for that variant. A postfix on CheckSelectedGamemode re-marks the
 * fleet entry as activated while the endless quest is selected with a fleet variant, and
 * HubFleet.Changed re-runs that check. On clients of a host running the mod, only the host may
 * activate a mission. GameMember resolves game members by name and returns null with a warning
 * when one is missing.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Gameplay.Quests;
using Gameplay.Hub;
using NewNet;
using Photon.Pun;
using Client.Player.Interactions;
using ResourceAssets;
using UnityEngine;
using UnityEngine.UIElements;
using Utils.Localization;

namespace VoidCrewFleet
{
    /// <summary>
    /// FLEET PILGRIMAGE and FLEET BATTLE join the base game's choices on the galaxy map,
    /// so fleets start their missions from there.
    /// </summary>
    internal static class GalaxyMapModes
    {
        /// <summary>
        /// One feature name shared by every GamePatch attribute in this class.
        /// </summary>
        public const string Feature = "Fleet missions on the galaxy map";
        /// <summary>
        /// Cast into the game's GamemodeType enum when adding entries. QuestTypePostfix reads these
        /// numbers back to name the entries.
        /// </summary>
        private const int FleetPilgrimageType = 100;
        private const int FleetBattleType = 101;

        /// <summary>
        /// Each of these is null if the game member isn't found. Callers check the ones they rely
        /// on before use.
        /// </summary>
        private static readonly MethodInfo AddEntry = GameMember.Method(typeof(GalaxyMapUIController), "AddGamemodeEntry");
        private static readonly MethodInfo UpdateStyles = GameMember.Method(typeof(GalaxyMapUIController), "UpdateStyles");
        private static readonly MethodInfo UpdateIncludedMutators = GameMember.Method(typeof(GalaxyMapUIController), "UpdateIncludedMutators");
        private static readonly MethodInfo CheckSelected = GameMember.Method(typeof(GalaxyMapUIController), "CheckSelectedGamemode");
        private static readonly FieldInfo ShownField = GameMember.Field(typeof(GalaxyMapUIController), "_shownGameModeEntry");
        private static readonly FieldInfo ActivatedField = GameMember.Field(typeof(GalaxyMapUIController), "_activatedGameModeEntry");
        private static readonly FieldInfo BannerField = GameMember.Field(typeof(GalaxyMapUIController), "_banner");
        private static readonly FieldInfo MutatorMenuField = GameMember.Field(typeof(GalaxyMapUIController), "_mutatorsSelectionMenu");
        private static readonly FieldInfo EntryOnShown = GameMember.Field("GalaxyMapUIController+GameModeEntry", "OnShown");
        private static readonly FieldInfo EntryOnActivate = GameMember.Field("GalaxyMapUIController+GameModeEntry", "OnActivate");
        private static readonly FieldInfo EntryKind = GameMember.Field("GalaxyMapUIController+GameModeEntry", "GamemodeType");

        /// <summary>
        /// The controller seen last, used by Recheck outside a patch call.
        /// </summary>
        private static GalaxyMapUIController _controller;
        /// <summary>
        /// Rebuilt on every UpdateAvailableGamemodes call; CheckSelectedPostfix marks these objects
        /// as activated.
        /// </summary>
        private static object _fleetEntry;
        private static object _battleEntry;
        private static ContextInfo _fleetInfo;
        private static ContextInfo _battleInfo;
        /// <summary>
        /// The postfix runs on every rebuild, so this keeps Recheck subscribed to HubFleet.Changed
        /// only once.
        /// </summary>
        private static bool _subscribed;

        // The entries are objects of a private nested class, so they are handled as plain
        // objects through reflection

        [GamePatch(Feature, "GalaxyMapUIController", "UpdateAvailableGamemodes", PatchKind.Postfix)]
        private static void AvailableModesPostfix(GalaxyMapUIController __instance)
        {
            try
            {
                // Without these three members the entries can't be added or wired, so the map
                // stays as the game built it.
                if (AddEntry == null || EntryOnShown == null || EntryOnActivate == null) return;
                _controller = __instance;
                MakeInfos();

                // AddEntry returns the created entry object, kept so it can be marked activated
                // later.
                _fleetEntry = AddEntry.Invoke(__instance, new object[] { (GalaxyMapUIController.GamemodeType)FleetPilgrimageType, _fleetInfo });
                Wire(__instance, _fleetEntry, HubVariant.FleetPilgrimage);

                // Cleared first so that, when PvP isn't ready, no entry from an earlier rebuild
                // gets marked.
                _battleEntry = null;
                if (HubFleet.PvpReady)
                {
                    _battleEntry = AddEntry.Invoke(__instance, new object[] { (GalaxyMapUIController.GamemodeType)FleetBattleType, _battleInfo });
                    Wire(__instance, _battleEntry, HubVariant.FleetBattle);
                }
                else
                {
                    Log.WarnOnce("fleet battle not listed", "Some of the patches Fleet Battle needs didn't apply (a game update?), " +
                        "so FLEET BATTLE isn't offered on the galaxy map.");
                }

                if (!_subscribed) { HubFleet.Changed += Recheck; _subscribed = true; }
            }
            catch (Exception exception) { Log.Failure("Adding the fleet missions to the galaxy map", exception); }
        }

        private static void MakeInfos()
        {
            // The infos are created once and reused across rebuilds. DontUnloadUnusedAsset keeps
            // Unity's unused-asset cleanup from destroying them.
            if (_fleetInfo != null && _battleInfo != null) return;
            Sprite icon = null;
            try
            {
                // the mission the fleets run uses the endless Pilgrimage's art
                var quest = ResourceAssetContainer<QuestAssetContainer, QuestAsset, QuestAssetDef>
                    .Instance.GetAssetDefById(DataTable<QuestTable>.Instance.EndlessQuest.AssetGuid, true);
                // If the quest or its context can't be read, the icon stays null and both entries
                // are created without a picture.
                if (quest != null && quest.ContextInfo != null) icon = quest.ContextInfo.Icon;
            }
            catch (Exception exception) { Log.Failure("Reading the Pilgrimage's picture", exception); }
            _fleetInfo = ContextInfo.Create(icon, "FLEET PILGRIMAGE",
                "The Pilgrimage for <b>two or three ships</b>. Enemies come in greater numbers and every sector holds more objectives, so the crews can split up and work on different objectives at the same time. Up to 24 players; each picks the ship they fly.\n" +
                "<i>Fleet missions give no XP or rewards (Void Crew's modding rules).</i>");
            _battleInfo = ContextInfo.Create(icon, "FLEET BATTLE",
                "<b>PvP</b>: two teams of one to three ships each, starting on opposite sides of an asteroid field full of objectives that pay out alloys for upgrades and ammo. Pick your ship before the match; the host sets the ships, balances and confirms the teams. " +
                "Board through open airlocks, or hack one with a hacking terminal from the fabricator to open the enemy's doors for five minutes. Sabotage enemy systems at their enhancement panels, and destroy every enemy ship to win: a ship's crew watches once it is lost.\n" +
                "<i>No XP or rewards (Void Crew's modding rules).</i>");
            _fleetInfo.hideFlags = HideFlags.DontUnloadUnusedAsset; _battleInfo.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        private static void Wire(GalaxyMapUIController controller, object entry, HubVariant variant)
        {
            // The closures capture this controller and entry, so each entry shows itself on the
            // controller that created it.
            EntryOnShown.SetValue(entry, (Action)(() => Shown(controller, entry)));
            EntryOnActivate.SetValue(entry, (Action)(() => Activate(variant)));
        }

        /// <summary>Shows the entry as the Pilgrimage mission, with the endless
        /// Pilgrimage's background and forced mutators.</summary>
        private static void Shown(GalaxyMapUIController controller, object entry)
        {
            try
            {
                var quest = DataTable<QuestTable>.Instance.EndlessQuest.Asset;
                // The entry is set as the shown one before UpdateStyles so the restyle highlights
                // it.
                ShownField.SetValue(controller, entry);
                UpdateStyles.Invoke(controller, null);
                // Both fleet entries show the endless quest's forced mutators, mood image and
                // mutator menu.
                UpdateIncludedMutators.Invoke(controller, new object[] { quest.ForcedMutators });
                var banner = BannerField != null ? BannerField.GetValue(controller) as VisualElement : null;
                if (banner != null) banner.style.backgroundImage = new StyleBackground(DataTable<QuestTable>.Instance.EndlessMoodImage);
                var menu = MutatorMenuField != null ? MutatorMenuField.GetValue(controller) as MutatorsSelectionMenu : null;
                if (menu != null) menu.OnShownQuestChangedInGalaxyMap(quest);
            }
            catch (Exception exception) { Log.Failure("Showing a fleet mission on the galaxy map", exception); }
        }

        /// <summary>Asks for the fleet mission; without the mod on the host the selection
        /// is put back.</summary>
        private static void Activate(HubVariant variant)
        {
            // When the host lacks the mod, no request is sent. Recheck re-runs
            // CheckSelectedGamemode to return the map to the entry that is really activated.
            if (!HubFleet.HostHasFleet)
            {
                Notice.Show("The host of this room doesn't run this version of Void Crew Fleet, so fleet missions aren't available here.");
                Recheck();   // put the selection back
                return;
            }
            HubFleet.RequestVariant(variant);
        }

        // ---- clients: only the host picks a mission ----------------------------------------

        [GamePatch(Feature, "GalaxyMapUIController", "ActivateShownGamemode", PatchKind.Prefix, Optional = true)]
        private static bool ActivatePrefix(GalaxyMapUIController __instance)
        {
            try
            {
                // The host, or a room whose host lacks the mod, lets the game's activation run.
                // Otherwise it is always skipped by returning false.
                if (PhotonNetwork.IsMasterClient || !HubFleet.HostHasFleet) return true;
                // re-activating the pick already made is refused quietly; any other pick
                // gets the notice
                if (!(ShownField != null && ActivatedField != null
                      && ShownField.GetValue(__instance) == ActivatedField.GetValue(__instance)))
                    Notice.Show("Only the host can choose the mission.");
                return false;
            }
            catch (Exception exception) { Log.Failure("Checking who activates a mission on the galaxy map", exception); return true; }
        }

        // ---- all: the chosen fleet mission is marked as the activated entry ----------------

        [GamePatch(Feature, "GalaxyMapUIController", "CheckSelectedGamemode", PatchKind.Postfix)]
        private static void CheckSelectedPostfix(GalaxyMapUIController __instance, bool switchToActivated)
        {
            try
            {
                // Only acts while the endless quest is selected; any other selection keeps the
                // game's marking.
                var manager = HubQuestManager.Instance;
                if (manager == null || manager.SelectedQuest == null
                    || manager.SelectedQuest.AssetGuid != DataTable<QuestTable>.Instance.EndlessQuest.AssetGuid)
                    return;

                // a saved run belongs to the base game's flow
                if (HubFleet.SavedRunChosen) return;

                // Maps the chosen variant to its entry. Other variants, or an entry that was never
                // added, leave the game's marking alone.
                object entry = HubFleet.Variant == HubVariant.FleetPilgrimage ? _fleetEntry
                             : HubFleet.Variant == HubVariant.FleetBattle ? _battleEntry : null;
                if (entry == null || ActivatedField == null) return;
                ActivatedField.SetValue(__instance, entry);
                // With switchToActivated the shown entry moves too, so the map displays the fleet
                // mission itself.
                if (switchToActivated) ShownField.SetValue(__instance, entry);
                UpdateStyles.Invoke(__instance, null);
            }
            catch (Exception exception) { Log.Failure("Marking the chosen fleet mission on the galaxy map", exception); }
        }

        /// <summary>
        /// Calls CheckSelectedGamemode(false), so CheckSelectedPostfix re-marks the activated entry
        /// without changing the shown one.
        /// </summary>
        private static void Recheck()
        {
            if (_controller == null || CheckSelected == null) return;
            try { CheckSelected.Invoke(_controller, new object[] { false }); }
            catch (Exception exception) { Log.Failure("Refreshing the galaxy map", exception); }
        }

        /// <summary>The galaxy map's quest type line names the fleet entries.</summary>
        [GamePatch(Feature, "GalaxyMapUIController+GameModeEntry", "GetQuestType", PatchKind.Postfix)]
        private static void QuestTypePostfix(object __instance, ref string __result)
        {
            if (EntryKind == null || __instance == null) return;
            try
            {
                // The enum field is read boxed and converted to int to compare with the custom
                // numbers. Other kinds keep the game's text.
                int kind = Convert.ToInt32(EntryKind.GetValue(__instance));
                if (kind == FleetPilgrimageType) __result = "PILGRIMAGE · FLEET";
                else if (kind == FleetBattleType) __result = "PVP · TEAMS";
            }
            catch (Exception exception) { Log.Failure("Naming a fleet mission on the galaxy map", exception); }
        }
    }

    /// <summary>
    /// Game types and members by name, so that a game update that removes one only
    /// logs a warning instead of failing.
    /// </summary>
    internal static class GameMember
    {
        public static Type Type(string typeName) =>
            Find("type " + typeName, "Game type " + typeName, () => AccessTools.TypeByName(typeName));

        /// <summary>
        /// If the type isn't found, this returns null without a second warning, since the type
        /// lookup already logged one.
        /// </summary>
        public static FieldInfo Field(string typeName, string fieldName)
        {
            var type = Type(typeName);
            return type == null ? null
                : Find("field " + typeName + "." + fieldName, "Game field " + typeName + "." + fieldName,
                    () => AccessTools.Field(type, fieldName));
        }

        public static MethodInfo Method(string typeName, string methodName)
        {
            var type = Type(typeName);
            return type == null ? null
                : Find("method " + typeName + "." + methodName, "Game method " + typeName + "." + methodName,
                    () => AccessTools.Method(type, methodName));
        }

        public static PropertyInfo Property(string typeName, string propertyName)
        {
            var type = Type(typeName);
            return type == null ? null
                : Find("property " + typeName + "." + propertyName, "Game property " + typeName + "." + propertyName,
                    () => AccessTools.Property(type, propertyName));
        }

        // type-based lookups
        public static FieldInfo Field(Type type, string fieldName) =>
            type == null ? null : Find("field " + type.FullName + "." + fieldName, "Game field " + type.FullName + "." + fieldName, () => AccessTools.Field(type, fieldName));

        public static MethodInfo Method(Type type, string methodName) =>
            type == null ? null : Find("method " + type.FullName + "." + methodName, "Game method " + type.FullName + "." + methodName, () => AccessTools.Method(type, methodName));

        public static PropertyInfo Property(Type type, string propertyName) =>
            type == null ? null : Find("property " + type.FullName + "." + propertyName, "Game property " + type.FullName + "." + propertyName, () => AccessTools.Property(type, propertyName));

        /// <summary>Reads an instance field that may have changed shape.</summary>
        public static T Read<T>(FieldInfo field, object instance, T fallback = default)
        {
            // Returns the fallback when the field is missing, reading throws, or the value isn't a
            // T. A null value is never a T, so null also gives the fallback.
            if (field == null) return fallback;
            try
            {
                var value = field.GetValue(instance);
                return value is T ? (T)value : fallback;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Catches every exception so that the static field initializers calling it never throw,
        /// which would otherwise break the whole class's type initialization. A missing member and
        /// a failed lookup are both logged under the same key.
        /// </summary>
        private static T Find<T>(string key, string what, Func<T> lookup) where T : class
        {
            try
            {
                var found = lookup();
                if (found == null) Log.WarnOnce(key, what + " was not found; the game may have changed.");
                return found;
            }
            catch (Exception exception)
            {
                Log.WarnOnce(key, what + " could not be looked up (" + exception.GetType().Name + ": " +
                    exception.Message + "); the game may have changed.");
                return null;
            }
        }
    }
}

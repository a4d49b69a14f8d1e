using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using CG.Client.Quests.Behaviours;
using CG.Game.Player;
using Client.Utils;
using ExitGames.Client.Photon;
using Gameplay.Hub;
using Gameplay.Quests;
using HarmonyLib;
using Opsive.UltimateCharacterController.Character;
using Opsive.UltimateCharacterController.Character.Abilities;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// The hub half of the mod: the host's choices for the next mission (ship
    /// count, mission variant, ships per team, each ship's type and loadout),
    /// kept as room properties. Only the host writes room properties; other
    /// clients ask over Net and the host updates the room. When the mission
    /// starts, the host turns the choices into a fleet plan.
    /// </summary>
    internal static class HubFleet
    {
        public const string Feature = "Two ships in the hub";
        public const int MaxCrewPerShip = 8;

        private const string KeyOn = "VCF_On";
        private const string KeyCount = "VCF_Count";
        private const string KeyPerTeam = "VCF_PerTeam";
        private const string KeyVariant = "VCF_Var";
        private const string KeyMirror = "VCF_Mirror";
        private const string KeyType = "VCF_Type"; // + (slot + 1)
        private const string KeyLoad = "VCF_Load"; // + (slot + 1), a non-custom extra ship's chosen loadout
        private const string KeyLoadName = "VCF_LoadName"; // + (slot + 1), its title

        /// <summary>
        /// True while NotifyNewQuestSelected is running for the fleet's own
        /// variant switch: that feeds back into the notification, which would
        /// otherwise clear the variant the player just picked.
        /// </summary>
        private static bool _applyingVariant;

        /// <summary>
        /// The last state Poll saw; Changed fires when it differs.
        /// </summary>
        private static string _lastSignature;

        /// <summary>
        /// The host's own latest writes, by key, with the time they were made;
        /// they stand in for the room's properties until those catch up.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.KeyValuePair<object, float>> HostLatest =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.KeyValuePair<object, float>>();
        private static string _hostLatestRoom;

        /// <summary>
        /// The quest start zone's chairs.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ZoneChairsField = GameMember.Field(typeof(QuestStartZone), "takeoverChairs");

        // The chair the local player's sitting ability holds.
        private static readonly System.Reflection.FieldInfo SeatChairField = GameMember.Field(typeof(SittingInChair), "chair");
        private static CG.Client.Quests.Behaviours.QuestStartZone _zone;
        private static float _lastSeatNotice = -100f;

        /// <summary>
        /// Changed: the hub panels redraw when the fleet's room choices change
        /// (see Poll below).
        /// </summary>
        public static event Action Changed;

        // The room's choices as a custom property, or the host's own latest choice
        // (HostLatest) for three seconds after it was written.
        private static bool TryGet(string key, out object value)
        {
            value = null;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return false;

            // The host reads back its own write for three seconds, because SetCustomProperties
            // reaches CurrentRoom.CustomProperties only later; without this a panel redrawn
            // straight after a click would show the old value. Entries from another room are
            // ignored by comparing the room name saved in Set.
            if (PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom.Name == _hostLatestRoom
                    && HostLatest.TryGetValue(key, out var latest) && Time.unscaledTime - latest.Value < 3f)
            {
                value = latest.Key;
                return value != null;
            }

            // A key that is present but null counts as unset, so Set(key, null) reads back the
            // same as a key that was never written.
            return PhotonNetwork.CurrentRoom.CustomProperties != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out value)
                && value != null;
        }

        private static int GetInt(string key, int fallback)
            => TryGet(key, out var value) && value is int number ? number : fallback;

        private static GUIDUnion GetGuid(string key)
        {
            // An unset key, a non-string value, an empty string and a hex that GUIDUnion rejects
            // all come back as Empty. Callers only test IsNull.
            if (!TryGet(key, out var value) || !(value is string text) || string.IsNullOrEmpty(text)) return GUIDUnion.Empty();
            try { return new GUIDUnion(text); }
            catch { return GUIDUnion.Empty(); }
        }

        /// <summary>
        /// Whether the room asked for a fleet (the host's version had the hub
        /// changes).
        /// </summary>
        public static bool HostHasFleet
        {
            get
            {
                // Only the exact marker 4 enables the fleet. HubStartPostfix writes 4 when
                // FleetReady holds and 0 otherwise, so any other number reads as "no fleet" and
                // PlannedMode falls to OneShip.
                return TryGet(KeyOn, out var value) && value is int version && version == 4;
            }
        }

        /// <summary>
        /// Whether this version's fleet missions are ready: the session-data,
        /// several-ship, jump, separation and per-ship resource patches all
        /// applied. When they didn't, the host never offers several ships and
        /// the game creates a single one.
        /// </summary>
        public static bool FleetReady =>
            Patcher.IsReady("Fleet session data")
            && Patcher.IsReady("Two player ships")
            && Patcher.IsReady("Two ships jump together")
            && Patcher.IsReady("Ships kept apart")
            && Patcher.IsReady("Per-ship resources");

        /// <summary>
        /// The host's choice: a normal mission with several ships, the Fleet
        /// Pilgrimage, or the Fleet Battle. One room property rather than one per
        /// mission, so a new mission is one constant away.
        /// </summary>
        public static HubVariant Variant => TryGet(KeyVariant, out var value) && value is byte chosen ? (HubVariant)chosen : HubVariant.None;

        /// <summary>
        /// How many ships the starting quest gives its crew (1..3).
        /// </summary>
        public static int CoopShips => Mathf.Clamp(GetInt(KeyCount, 1), 1, 3);

        /// <summary>
        /// Ships per team in the Fleet Battle (1..3).
        /// </summary>
        public static int ShipsPerTeam => Mathf.Clamp(GetInt(KeyPerTeam, 1), 1, 3);
        /// <summary>
        /// Mirroring defaults to on. Only a stored false turns it off, so a missing key or a
        /// non-bool value both read as true.
        /// </summary>
        public static bool MirrorTypes => !TryGet(KeyMirror, out var value) || !(value is bool b) || b;

        /// <summary>
        /// The FleetMode the next mission starts as (before crew size falls
        /// back to one ship). Uses the room's choices while in a room, so
        /// remote players see the same mission the host picked.
        /// </summary>
        public static FleetMode PlannedMode
        {
            get
            {
                // Without the host's marker every client plans one ship, whatever the other keys
                // still hold.
                if (!HostHasFleet) return FleetMode.OneShip;
                switch (Variant)
                {
                    case HubVariant.FleetPilgrimage: return FleetMode.Coop;
                    case HubVariant.FleetBattle: return FleetMode.PvP;
                }
                // A normal mission counts as Coop only from two ships up; a count of 1 stays
                // OneShip.
                return CoopShips <= 1 ? FleetMode.OneShip : FleetMode.Coop;
            }
        }

        /// <summary>
        /// The number of ships the next mission would fly with. A crew that
        /// doesn't fit brings the count up in TransitionToPrefix regardless of this.
        /// </summary>
        public static int PlannedShips
        {
            get
            {
                switch (PlannedMode)
                {
                    // Coop always flies at least two ships, so the Fleet Pilgrimage with a stored
                    // count of 1 still plans 2.
                    case FleetMode.Coop: return Mathf.Max(CoopShips, 2);
                    // Each team has ShipsPerTeam ships, so 3 per team gives 6 ships, which fills
                    // slots 0..5.
                    case FleetMode.PvP: return 2 * ShipsPerTeam;
                }
                return 1;
            }
        }

        /// <summary>
        /// A ship's display name.
        /// </summary>
        public static string ShipLabel(int slot) => FleetSlots.Name(slot, FleetApi.IsTeamMatch);

        /// <summary>
        /// The ship type a slot is locked to, or Empty. The Fleet Battle falls
        /// back to each team's default type.
        /// </summary>
        public static GUIDUnion ForcedType(int slot)
        {
            // Six slots exist, 0..5, matching 3 teams' worth of pairs in the Fleet Battle.
            if (slot < 0 || slot >= 6) return GUIDUnion.Empty();

            // The host's pick first, then the Fleet Battle's team default.
            var chosen = GetGuid(KeyType + (slot + 1));
            // Pairs of slots share a team: slots 0 and 1 are team 1, slots 2 and 3 team 2, slots 4
            // and 5 team 3 (for example, 3 / 2 + 1 = 2).
            if (chosen.IsNull && PlannedMode == FleetMode.PvP) chosen = FleetSlots.DefaultTeamType(slot / 2 + 1);
            return chosen;
        }

        /// <summary>
        /// The game's def for a (possibly custom) loadout guid, or null. Ids the
        /// game doesn't know are asked of Ship Customizer.
        /// </summary>
        public static ShipLoadoutDataDef LoadoutDef(GUIDUnion guid)
        {
            if (guid.IsNull) return null;
            ShipLoadoutDataDef def = null;
            // A lookup that throws is treated like an unknown id and handed to Ship Customizer
            // instead.
            try
            {
                def = ResourceAssetContainer<ShipLoadoutDataContainer, ShipLoadoutData, ShipLoadoutDataDef>
                    .Instance.GetAssetDefById(guid, false);
            }
            catch { }
            return def ?? CustomizerLink.GetDef(guid);
        }

        /// <summary>
        /// The ship type a def belongs to, or Empty. A custom ship reads as its
        /// stand-in's type.
        /// </summary>
        public static GUIDUnion TypeOf(ShipLoadoutDataDef def)
        {
            if (def == null) return GUIDUnion.Empty();
            var type = FleetSlots.TypeOf(def);
            if (!type.IsNull) return type;
            var standIn = CustomizerLink.GetStandIn(def.AssetGuid);
            return standIn == null ? GUIDUnion.Empty() : FleetSlots.TypeOf(standIn);
        }

        /// <summary>
        /// Ship 1's loadout as the hub knows it: the hub panel's current
        /// selection, otherwise the hub's selected ship guid. Null without a hub.
        /// </summary>
        public static ShipLoadoutDataDef ShipADef
        {
            get
            {
                var manager = HubShipManager.Instance;
                if (manager == null) return null;
                var panel = manager.CurrentShipSelected;
                return panel ?? LoadoutDef(manager.SelectedShipGuid);
            }
        }

        /// <summary>
        /// A chosen LOADOUT per ship (ship 2..6); Empty means the ship copies
        /// ship 1 (or takes its type's default when the types differ).
        /// </summary>
        public static GUIDUnion ChosenLoadout(int slot)
        {
            // Ship 1 (slot 0) has no stored loadout key; its loadout is the hub's own selection
            // (ShipADef).
            if (slot < 1 || slot >= 6) return GUIDUnion.Empty();
            return GetGuid(KeyLoad + (slot + 1));
        }

        /// <summary>
        /// The title stored with an extra ship's chosen loadout, or null.
        /// </summary>
        public static string ChosenName(int slot)
        {
            // Only a string value counts; anything else gives null.
            if (slot < 1 || !TryGet(KeyLoadName + (slot + 1), out var value)) return null;
            return value as string;
        }

        /// <summary>
        /// Whether an extra ship should FOLLOW ship 1: it has nothing of its own
        /// chosen and no type lock that differs from ship 1's.
        /// </summary>
        public static bool CopiesShip1(int slot)
        {
            // The Fleet Battle never copies ship 1, and neither does a ship with its own choice
            // stored.
            if (slot < 1 || PlannedMode == FleetMode.PvP || !ChosenLoadout(slot).IsNull) return false;
            var forced = ForcedType(slot);
            // A lock to ship 1's own type still copies ship 1, since the copy already has the
            // right type.
            return forced.IsNull || forced == TypeOf(ShipADef);
        }

        /// <summary>
        /// The loadout def a ship is expected to start with: ship 1's selection,
        /// the room's choice when it resolves, ship 1 again when the ship copies
        /// it, or its type's default. Null while nothing resolves.
        /// </summary>
        public static ShipLoadoutDataDef ShipDef(int slot)
        {
            if (slot <= 0) return ShipADef;

            var chosen = ChosenLoadout(slot);
            if (!chosen.IsNull)
            {
                // A chosen id that resolves to no def falls through to copying or the type default
                // rather than returning null.
                var def = LoadoutDef(chosen);
                if (def != null) return def;
            }

            if (CopiesShip1(slot)) return ShipADef;

            var forced = ForcedType(slot);
            // With no lock, the default is taken for ship 1's type.
            return FleetSlots.DefaultLoadout(forced.IsNull ? TypeOf(ShipADef) : forced);
        }

        /// <summary>
        /// What a ship's panel row should say: its def's description, or the
        /// chosen name while its def hasn't resolved yet.
        /// </summary>
        public static string ShipDescription(int slot)
        {
            var def = ShipDef(slot);
            if (def != null) return DescribeLoadout(def);
            var chosen = ChosenName(slot);
            // "-" marks a row with neither a def nor a stored title.
            return string.IsNullOrEmpty(chosen) ? "-" : chosen;
        }

        // ---------------------------------------------------------------
        // Host sync (called by the panel)
        // ---------------------------------------------------------------

        /// <summary>
        /// Ship count: the clicking client asks, the host updates the room.
        /// </summary>
        public static void RequestShipCount(int ships)
        {
            Net.ToHost(Msg.HubShipCount, ships);
        }

        public static void RequestLoadout(int slot, GUIDUnion loadout)
        {
            Net.ToHost(Msg.HubShipLoadout, slot, loadout.AsHex());
        }

        public static void RequestType(int slot, GUIDUnion type)
        {
            Net.ToHost(Msg.HubShipType, slot, type.AsHex());
        }

        public static void RequestShipsPerTeam(int ships)
        {
            Net.ToHost(Msg.HubShipsPerTeam, ships);
        }

        public static void RequestMirror(bool on)
        {
            Net.ToHost(Msg.HubMirror, on);
        }

        public static void RequestVariant(HubVariant variant)
        {
            Net.ToHost(Msg.HubVariant, (byte)variant);
        }

        /// <summary>
        /// Wires this feature's network messages.
        /// </summary>
        public static void Listen()
        {
            // Host side of the hub requests.
            Net.On(Msg.HubShipCount, (sender, data) =>
            {
                if (!HostInHub()) return;
                // A missing value reads as 1, and the count is kept in 1..3 before any rule checks
                // it.
                int ships = Mathf.Clamp(Net.Get<int>(data, 0, 1), 1, 3);
                // The Fleet Battle sizes itself by ships per team, so co-op count requests are
                // dropped.
                if (Variant == HubVariant.FleetBattle) return;
                if (ships < 2 && Variant == HubVariant.FleetPilgrimage)
                {
                    Net.ToActor(sender, Msg.Notice,
                        "The Fleet Pilgrimage needs at least two ships. Choose one of the game's own missions on the galaxy map to fly with one ship.");
                    // The Pilgrimage is raised to two ships rather than refused, after telling the
                    // sender why.
                    ships = 2;
                }

                SetCoopShips(ships);
            });

            Net.On(Msg.HubShipLoadout, (sender, data) =>
            {
                if (!HostInHub()) return;
                int slot = Net.Get<int>(data, 0, -1);
                string hex = Net.Get<string>(data, 1, null);
                // Slot 0 is refused here because ship 1 is picked through the hub's own panel.
                // Slots at or past the planned count are refused because that ship won't fly.
                if (slot < 1 || slot >= PlannedShips || string.IsNullOrEmpty(hex)) return;
                GUIDUnion guid;
                try { guid = new GUIDUnion(hex); }
                catch { return; }

                string problem = CheckLoadout(slot, guid, sender);
                if (problem != null) { Net.ToActor(sender, Msg.Notice, problem); return; }

                var def = LoadoutDef(guid);
                SetLoadout(slot, guid, def);
                Log.Info(ShipLabel(slot) + " is now " + DescribeLoadout(def) + ".");
            });

            Net.On(Msg.HubShipType, (sender, data) =>
            {
                // Type locks are taken only from the host's own client, not from other players.
                if (!HostInHub() || !Net.FromHost(sender)) return;
                int slot = Net.Get<int>(data, 0, -1);
                string hex = Net.Get<string>(data, 1, "");
                if (slot < 0 || slot >= 6) return;
                GUIDUnion type = GUIDUnion.Empty();
                if (!string.IsNullOrEmpty(hex))
                {
                    try { type = new GUIDUnion(hex); }
                    catch { return; }
                    // Only ship types listed in FleetSlots.Types can be locked. An empty hex means
                    // "no lock".
                    if (!FleetSlots.Types.Contains(type)) return;
                }

                // In the Fleet Battle every slot must keep a type, so a request to clear one is
                // ignored.
                if (type.IsNull && Variant == HubVariant.FleetBattle) return;
                SetType(slot, type);
                // slot ^ 1 is the paired slot in the other team's pair (0 with 1, 2 with 3, 4 with
                // 5), so mirroring gives both teams the same ship at the same rank.
                if (Variant == HubVariant.FleetBattle && MirrorTypes) SetType(slot ^ 1, type);
                SaveTypes();
            });

            Net.On(Msg.HubShipsPerTeam, (sender, data) =>
            {
                if (!HostInHub() || !Net.FromHost(sender) || Variant != HubVariant.FleetBattle) return;
                SetShipsPerTeam(Mathf.Clamp(Net.Get<int>(data, 0, 1), 1, 3));
            });

            Net.On(Msg.HubMirror, (sender, data) =>
            {
                if (!HostInHub() || !Net.FromHost(sender)) return;
                // A missing flag reads as true, the same default MirrorTypes uses.
                bool on = Net.Get<bool>(data, 0, true);
                Set(KeyMirror, on);
                if (on)
                {
                    // Turning mirroring on copies each even slot's type onto its odd partner, so 0
                    // sets 1, 2 sets 3 and 4 sets 5.
                    for (int slot = 0; slot < 6; slot += 2) SetType(slot ^ 1, ForcedType(slot));
                    SaveTypes();
                }
            });

            Net.On(Msg.HubVariant, (sender, data) =>
            {
                if (!HostInHub()) return;
                var variant = (HubVariant)Net.Get<byte>(data, 0, 0);
                // A byte outside the three known variants is dropped before it is cast into the
                // room.
                if (variant != HubVariant.None && variant != HubVariant.FleetPilgrimage && variant != HubVariant.FleetBattle) return;
                // Picking the current variant again does nothing. Otherwise SelectVariantAsHost
                // would clear the Fleet Battle's crews, types and teams a second time.
                if (variant == Variant) return;

                SelectVariantAsHost(variant);
            });
        }

        /// <summary>
        /// Why a ship's chosen loadout can't be used, or null when it's fine.
        /// Any loadout the game or Ship Customizer knows is accepted, as long as
        /// it fits the ship's team and locked type.
        /// </summary>
        private static string CheckLoadout(int slot, GUIDUnion guid, int sender)
        {
            var def = LoadoutDef(guid);
            // A def with no Asset is refused as well, since the ship plan later needs
            // Asset.ShipLoadout to build the ship.
            if (def == null || def.Asset == null)
            {
                Log.Warn("Ignored a " + ShipLabel(slot) + " choice neither the game nor the Ship Customizer knows ("
                    + guid.AsHex() + ").");
                // When Ship Customizer is installed but can't customize this ship, the message
                // says to update it instead of the generic refusal.
                return !CustomizerLink.Installed || CustomizerLink.CanCustomize(slot + 1)
                    ? ShipLabel(slot) + " can't use that loadout."
                    : ShipLabel(slot) + " can't have a CUSTOM loadout of its own with this version of Ship Customizer: update it.";
            }

            // In the Fleet Battle only members of the slot's own team may change that slot's
            // loadout.
            if (Variant == HubVariant.FleetBattle && FleetShips.TeamOfActor(sender) != FleetSlots.TeamOf(slot, true))
                return "Only " + PvpTeams.TeamName(FleetSlots.TeamOf(slot, true)) + " players can change the " + ShipLabel(slot) + " ship.";

            var forced = ForcedType(slot);
            if (!forced.IsNull && TypeOf(def) != forced)
                return ShipLabel(slot) + " must be a " + FleetSlots.TypeName(forced) + " (the host's choice).";

            // A custom loadout is Ship Customizer's to check.
            if (CustomizerLink.IsCustom(guid))
                return CustomizerLink.CheckShip(slot + 1, guid, sender);

            return null;
        }

        /// <summary>
        /// Records one extra ship's loadout choice (custom or not) in the room.
        /// </summary>
        private static void SetLoadout(int slot, GUIDUnion guid, ShipLoadoutDataDef def)
        {
            // An Empty guid clears both keys (null removes the choice), so the ship goes back to
            // copying or to its type default.
            Set(KeyLoad + (slot + 1), guid.IsNull ? null : guid.AsHex());
            Set(KeyLoadName + (slot + 1), def != null ? DescribeLoadout(def) : null);

            // Ship Customizer hears of it directly.
            CustomizerLink.SetShip(slot + 1, guid);
        }

        /// <summary>
        /// Applies a ship count from any source. A changed count undoes the
        /// confirmed crews, and crew members on a ship that's gone must pick again.
        /// </summary>
        private static void SetCoopShips(int ships)
        {
            // The count is read before Set, so it's the old value; TryGet would already return the
            // new one afterwards through HostLatest.
            int before = CoopShips;
            Set(KeyCount, ships);

            // Confirmed crews were for the old count.
            if (ships != before && PvpTeams.Locked && Variant != HubVariant.FleetBattle)
            {
                PvpTeams.Reset(false);
                if (ships > 1) Notice.ShowAll("The fleet now has " + ships + " ships: pick your ships again.");
            }

            // Keep the saved setting in step.
            if (Settings.Ships != null) Settings.Ships.Value = ships;

            // Crew members seated on a ship that's gone must pick again.
            var crews = FleetShips.Crews();
            bool dropped = false;
            foreach (var entry in crews.Values.ToList())
            {
                // The list is copied with ToList first, so removing from crews during the loop is
                // allowed. Slots at or above the new count no longer exist; for example, going to
                // 2 ships drops everyone on slot 2.
                if (entry.Slot >= ships) { crews.Remove(entry.Actor); dropped = true; }
            }

            if (dropped) FleetShips.PublishCrew(crews);
            Log.Info("Ships: " + ships + ".");
        }

        /// <summary>
        /// Locks a ship to one type, or frees it. Only Fleet Battle treats 'no type' as
        /// an error; the other two missions deliberately allow mixed ship types.
        /// A changed type clears that ship's loadout choice when its def no longer fits.
        /// </summary>
        private static void SetType(int slot, GUIDUnion type)
        {
            if (slot < 0 || slot >= 6) return;
            Set(KeyType + (slot + 1), type.IsNull ? null : type.AsHex());

            // Freeing a slot leaves its loadout choice and, for ship 1, the hub selection as they
            // are.
            if (type.IsNull) return;

            if (slot == 0)
            {
                // Locking ship 1 retypes it when the current one doesn't
                // match; a matching ship is left alone.
                var current = ShipADef;
                // A ship 1 that already has the locked type keeps its loadout, so a custom pick
                // isn't replaced by the default.
                if (current != null && TypeOf(current) == type) return;

                var forcedDef = FleetSlots.DefaultLoadout(type);
                if (forcedDef == null || HubShipManager.Instance == null) return;
                // SelectShip takes the guid as an int array; a failure is logged and ship 1 keeps
                // its current loadout.
                try { HubShipManager.Instance.SelectShip(forcedDef.AssetGuid.AsIntArray()); }
                catch (Exception ex) { Log.Failure("Giving ship 1 the forced type's loadout", ex); }
                return;
            }

            var chosen = ChosenLoadout(slot);
            if (chosen.IsNull) return;
            var def = LoadoutDef(chosen);
            // A choice that still fits the new type is kept; one whose def no longer resolves is
            // cleared along with mismatches.
            if (def != null && TypeOf(def) == type) return;
            SetLoadout(slot, GUIDUnion.Empty(), null);
        }

        /// <summary>
        /// Sets the Fleet Battle's ships per team (1..3). Crew members on a ship
        /// that's gone go back to their team's first ship.
        /// </summary>
        private static void SetShipsPerTeam(int ships)
        {
            Set(KeyPerTeam, ships);

            // Keep the saved setting in step.
            if (Settings.PvpShipsPerTeam != null) Settings.PvpShipsPerTeam.Value = ships;

            var crews = FleetShips.Crews();
            bool dropped = false;
            foreach (var entry in crews.Values.ToList())
            {
                // For example, going to 1 ship per team leaves slots 0 and 1. Anyone on slot 2 or
                // above is moved back, team 1 to slot 1 and every other team to slot 0, and set to
                // Playing.
                if (entry.Slot >= 2 * ships)
                {
                    crews[entry.Actor] = new CrewEntry
                    {
                        Actor = entry.Actor, Team = entry.Team, Slot = entry.Team == 1 ? 1 : 0,
                        State = CrewState.Playing
                    };
                    dropped = true;
                }
            }

            if (dropped) FleetShips.PublishCrew(crews);
            Log.Info("Fleet Battle: " + ships + " ships per team.");
        }

        private static void SaveTypes()
        {
            // Types are saved only while in the Fleet Battle, where they are restored by
            // PublishSavedFleetBattle.
            if (Variant != HubVariant.FleetBattle || Settings.PvpShipTypes == null) return;
            var parts = new string[6];
            // Six comma-separated hex ids, in slot order. An unlocked slot is stored as Empty's
            // hex and reads back as the team default on restore.
            for (int i = 0; i < parts.Length; i++) parts[i] = GetGuid(KeyType + (i + 1)).AsHex();
            Settings.PvpShipTypes.Value = string.Join(",", parts);
        }

        /// <summary>
        /// Publishes the Fleet Battle's saved ships per team and ship types from
        /// the host's settings.
        /// </summary>
        private static void PublishSavedFleetBattle()
        {
            // A saved value outside 1..3 is clamped, and a missing setting gives 1.
            int perTeam = Settings.PvpShipsPerTeam != null ? Mathf.Clamp(Settings.PvpShipsPerTeam.Value, 1, 3) : 1;
            Set(KeyPerTeam, perTeam);

            var saved = Settings.PvpShipTypes != null && !string.IsNullOrEmpty(Settings.PvpShipTypes.Value)
                ? Settings.PvpShipTypes.Value.Split(',')
                : new string[0];

            var known = FleetSlots.Types;
            for (int slot = 0; slot < 6; slot++)
            {
                var type = GUIDUnion.Empty();
                if (slot < saved.Length && !string.IsNullOrEmpty(saved[slot]))
                {
                    try { type = new GUIDUnion(saved[slot]); }
                    catch { type = GUIDUnion.Empty(); }
                }

                // An id the game doesn't know falls back to the team default.
                if (type.IsNull || !known.Contains(type)) type = FleetSlots.DefaultTeamType(slot / 2 + 1);
                SetType(slot, type);
            }
        }

        // ---------------------------------------------------------------
        // Ship Customizer
        // ---------------------------------------------------------------
        /// <summary>
        /// Ship Customizer's hook for a cancelled customization of ship N (host,
        /// in the hub): a custom loadout chosen for that ship falls back to its
        /// stand-in.
        /// </summary>
        public static void ShipCustomCancelled(int ship)
        {
            try
            {
                int slot = ship - 1;
                // ship is 1-based, so slot 0 (ship 1) is out of scope here.
                if (!HostInHub() || slot < 1) return;

                var guid = ChosenLoadout(slot);
                if (guid.IsNull || !CustomizerLink.IsCustom(guid)) return;

                var standIn = CustomizerLink.GetStandIn(guid);
                Set(KeyLoad + ship, standIn != null ? standIn.AssetGuid.AsHex() : null);
                Set(KeyLoadName + ship, standIn != null ? DescribeLoadout(standIn) : null);
                Log.Info(ShipLabel(slot) + "'s CUSTOM loadout was switched off by Ship Customizer; it is now "
                         + (standIn != null ? DescribeLoadout(standIn) : "back to its default") + ".");
            }
            catch (Exception ex) { Log.Failure("Switching a ship away from CUSTOM", ex); }
        }

        // ---------------------------------------------------------------
        // Reading the room (hub side)
        // ---------------------------------------------------------------
        /// <summary>
        /// Holds the quest start until several-ship co-op crews or Fleet Battle
        /// teams are confirmed. The Fleet Battle then starts once the host sits
        /// in the ready room; other clients don't run that countdown.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Quests.QuestStartProcess", "UpdateQuestProcess", PatchKind.Prefix)]
        private static bool StartCountdownPrefix(ref int playersInZoneCount)
        {
            // Returning true lets the game's countdown run; setting playersInZoneCount to 0 first
            // makes it see an empty zone, so the start is held.
            if (!HostHasFleet) return true;
            if (Variant != HubVariant.FleetBattle)
            {
                // Several-ship co-op waits for the confirmed crews.
                if (PlannedMode != FleetMode.Coop || PvpTeams.Locked) return true;

                playersInZoneCount = 0;
                try
                {
                    // The reminder shows only on the host, at most once every 10 seconds, while it
                    // is seated.
                    if (PhotonNetwork.IsMasterClient && HostSeatedInReadyRoom()
                        && Time.unscaledTime - _lastSeatNotice > 10f)
                    {
                        _lastSeatNotice = Time.unscaledTime;
                        Notice.Show("Confirm the crews first (CONFIRM CREWS on the crew screen; CREWS on the FLEET panel brings it back); then sit down here to start.");
                    }
                }
                catch (Exception ex) { Log.Failure("Holding the co-op start for the crews", ex); }
                return true;
            }
            // Returning false skips the game's countdown entirely, so only the host's countdown
            // can start the Fleet Battle.
            if (!PhotonNetwork.IsMasterClient) return false;

            try
            {
                bool seated = HostSeatedInReadyRoom();
                if (!PvpTeams.Locked)
                {
                    playersInZoneCount = 0;
                    if (seated && Time.unscaledTime - _lastSeatNotice > 10f)
                    {
                        _lastSeatNotice = Time.unscaledTime;
                        Notice.Show("Confirm the teams first (CONFIRM TEAMS on the team screen); then sit down here to start the match.");
                    }
                    return true;
                }

                // Once teams are confirmed, a seated host counts as the whole room (at least 1),
                // so a single chair starts the match. Standing up sets the count back to 0.
                playersInZoneCount = seated && PhotonNetwork.CurrentRoom != null ? Mathf.Max(1, PhotonNetwork.CurrentRoom.PlayerCount) : 0;
            }
            catch (Exception ex) { Log.Failure("Starting Fleet Battle from the ready room", ex); }
            return true;
        }

        /// <summary>
        /// True while the local player sits in one of the quest start zone's
        /// chairs.
        /// </summary>
        private static bool HostSeatedInReadyRoom()
        {
            var host = LocalPlayer.Instance;
            // Both chair fields are read by reflection; if either lookup failed, nobody counts as
            // seated.
            if (host == null || host.Locomotion == null || ZoneChairsField == null || SeatChairField == null) return false;

            var seated = host.Locomotion.GetAbility<SittingInChair>(-1);
            if (seated == null || !seated.IsActive) return false;
            var chair = SeatChairField.GetValue(seated);
            if (chair == null) return false;

            // The zone is looked up once and cached; a destroyed zone compares equal to null under
            // Unity's rules, so it is searched for again.
            if (_zone == null) _zone = UnityEngine.Object.FindObjectOfType<QuestStartZone>();
            var chairs = _zone != null ? ZoneChairsField.GetValue(_zone) as Array : null;
            if (chairs == null) return false;
            // The chair object is matched by reference among the zone's chairs.
            foreach (var value in chairs) if (value == chair) return true;
            return false;
        }

        private static bool HostInHub()
        {
            // GameSessionManager.InHub throwing counts as "not in the hub", so requests are then
            // ignored.
            try { return PhotonNetwork.IsMasterClient && GameSessionManager.InHub; }
            catch { return false; }
        }

        // ---------------------------------------------------------------
        // Room sync (host side, and readback everywhere)
        // ---------------------------------------------------------------
        /// <summary>
        /// Writes one choice into the room (host only). A null value clears it.
        /// Also remembered locally (HostLatest), so the host's next reading
        /// sees the change before the room's properties catch up.
        /// </summary>
        private static void Set(string key, object value)
        {
            try
            {
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
                // Moving to another room forgets the previous room's pending writes before this
                // one is recorded.
                if (PhotonNetwork.CurrentRoom.Name != _hostLatestRoom) { HostLatest.Clear(); _hostLatestRoom = PhotonNetwork.CurrentRoom.Name; }
                // The local copy is stored before the network call, so reads right after Set
                // already see it.
                HostLatest[key] = new KeyValuePair<object, float>(value, Time.unscaledTime);
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { key, value } });
            }
            catch (Exception ex) { Log.Failure("Updating the room's fleet choices", ex); }
        }

        /// <summary>
        /// Host side: the mission variant changed (normal, Fleet Pilgrimage or
        /// Fleet Battle). Entering or leaving the Fleet Battle clears its crews,
        /// types and teams, and a fleet mission gets at least two ships.
        /// </summary>
        private static void SelectVariantAsHost(HubVariant variant)
        {
            var previous = Variant;
            // The previous variant is read before the write, because Variant reads back the new
            // value from HostLatest straight after Set.
            Set(KeyVariant, (byte)variant);

            // Both entering and leaving the Fleet Battle reset crews, type locks and teams, since
            // its slots mean teams and co-op slots don't.
            if (previous == HubVariant.FleetBattle || variant == HubVariant.FleetBattle)
            {
                FleetShips.ClearCrews();
                ClearTypes();
                PvpTeams.Reset(false);
            }

            // Going back to a normal mission keeps the ship count and does not change the selected
            // quest.
            if (variant == HubVariant.None) return; // keep the current count

            if (variant == HubVariant.FleetBattle)
            {
                // The Fleet Battle restores the host's saved ship rules, ships per team and types
                // each time it's chosen.
                ShipRules.PublishSaved();
                PublishSavedFleetBattle();
            }
            else if (CoopShips < 2) SetCoopShips(2);

            try
            {
                // The flag is set around SelectQuest because that call fires
                // NotifyNewQuestSelected, whose postfix would otherwise reset the variant to None.
                // The finally clears it even if SelectQuest throws.
                _applyingVariant = true;
                var quests = DataTable<Gameplay.Quests.QuestTable>.Instance;
                if (HubQuestManager.Instance != null && quests.EndlessQuest != null)
                    HubQuestManager.Instance.SelectQuest(quests.EndlessQuest.AssetGuid);
            }
            finally
            {
                _applyingVariant = false;
            }

            Log.Info("Mission: "
                    + (variant == HubVariant.FleetBattle ? "Fleet Battle (PvP)"
                    : "Fleet Pilgrimage (several ships, more enemies)") + ".");
        }

        private static void ClearTypes()
        {
            for (var slot = 0; slot < 6; slot++) Set(KeyType + (slot + 1), null);
        }

        public static string DescribeLoadout(ShipLoadoutDataDef def)
        {
            // "none" stands for no def; a def that throws while described reads as "ship".
            if (def == null) return "none";
            try
            {
                var header = def.ShipContextInfo != null ? def.ShipContextInfo.HeaderText : "ship";
                var context = def.ContextInfo != null ? def.ContextInfo.HeaderText : "";
                return string.IsNullOrEmpty(context) ? header : header + " - " + context;
            }
            catch { return "ship"; }
        }

        /// <summary>
        /// Each hub visit (host): publishes whether fleets are ready, the saved
        /// ship count, clears a leftover mission variant, hands Ship Customizer
        /// the chosen loadouts and starts crews and teams over.
        /// </summary>
        [GamePatch(Feature, "HubShipManager", "Start", PatchKind.Postfix)]
        private static void HubStartPostfix()
        {
            try
            {
                // Only the host publishes; other clients just read the room.
                if (!PhotonNetwork.IsMasterClient) return;
                if (!FleetReady)
                {
                    // Writing 0 rather than leaving the key overrides a marker left by an earlier
                    // visit.
                    Set(KeyOn, 0);
                    Log.WarnOnce("fleet not ready", "Some of the patches several ships need didn't apply (a game update?), so missions use one ship.");
                    return;
                }

                Set(KeyOn, 4);
                // An existing count is kept; the saved setting fills it in only when the room has
                // none.
                if (!TryGet(KeyCount, out _))
                    Set(KeyCount, Settings.Ships != null ? Mathf.Clamp(Settings.Ships.Value, 1, 3) : 1);

                if (Variant != HubVariant.None)
                {
                    if (Variant == HubVariant.FleetBattle) ClearTypes();
                    // Every hub visit starts from a normal mission. Fleet Battle type locks go
                    // with it, while co-op locks stay.
                    Set(KeyVariant, (byte)HubVariant.None);
                }

                for (int slot = 1; slot < 6; slot++)
                {
                    var guid = ChosenLoadout(slot);
                    // Ship Customizer is given the stored choices again, for ships 2..6 (slot +
                    // 1).
                    if (!guid.IsNull) CustomizerLink.SetShip(slot + 1, guid);
                }

                // A fresh hub: nobody is abroad yet.
                FleetShips.ClearRoom();
                PvpRoster.ClearRoom();

                // Fleet Battle readiness starts over with each hub visit.
                PvpTeams.Reset(false);
            }
            catch (Exception ex) { Log.Failure("Publishing the room's fleet choices", ex); }
        }

        // A host picking another mission leaves the fleet variant; the fleet's
        // own mission switch (_applyingVariant) is ignored.
        [GamePatch(Feature, "Gameplay.Hub.HubQuestManager", "NotifyNewQuestSelected", PatchKind.Postfix)]
        private static void QuestSelectedPostfix()
        {
            // The fleet's own quest switch, other clients, and an already normal mission are all
            // ignored.
            if (_applyingVariant || !PhotonNetwork.IsMasterClient || Variant == HubVariant.None) return;
            SelectVariantAsHost(HubVariant.None);
        }

        // Picking a saved run leaves the fleet variant too.
        [GamePatch(Feature, "Gameplay.Hub.HubQuestManager", "NotifyPreservedQuestSelected", PatchKind.Postfix, Optional = true)]
        private static void PreservedSelectedPostfix()
        {
            try
            {
                if (!PhotonNetwork.IsMasterClient || Variant == HubVariant.None) return;
                SelectVariantAsHost(HubVariant.None);
                PvpTeams.Reset(false);
            }
            catch (Exception ex) { Log.Failure("Switching from a fleet mission to the saved run", ex); }
        }

        // The one place a mission starts (host), however it was chosen.
        [HarmonyAfter("com.dalvevel.voidcrew.shipcustomizer")]
        [GamePatch(Feature, "CG.GameLoopStateMachine.GameStates.GSIngame", "TransitionTo", PatchKind.Prefix)]
        private static void TransitionToPrefix(GameSession gameSession, PreservedGameSession preservedGameSession)
        {
            try
            {
                // Only the host plans, and only for a real mission; entering the hub passes
                // through unchanged.
                if (!PhotonNetwork.IsMasterClient || gameSession == null || gameSession.IsHub) return;

                // A continued saved run is always one ship; the notice tells the crew when a fleet
                // had been planned.
                if (preservedGameSession != null)
                {
                    FleetSession.Attach(gameSession, null);
                    if (PlannedMode != FleetMode.OneShip)
                        Notice.ShowAll("Saved runs continue with one ship: the game's save holds only one.");
                    return;
                }

                var mode = PlannedMode;
                int ships = PlannedShips;

                // A crew too large for its ships gets more of them (up to three),
                // except in the Fleet Battle.
                int crew = PhotonNetwork.PlayerList.Length;
                if (mode != FleetMode.PvP && HostHasFleet)
                {
                    // The count of ships the crew needs, capped at 3. For example, 17 players need
                    // CeilToInt(17 / 8.0) = 3 ships, and 9 players need 2.
                    int needed = Mathf.Min(3, Mathf.CeilToInt(crew / (float)MaxCrewPerShip));
                    if (needed > ships)
                    {
                        Notice.ShowAll(crew + " players is more than " + ships + (ships == 1 ? " ship's" : " ships'") + " crews of " + MaxCrewPerShip + ", so this mission uses " + needed + " ships.");
                        ships = needed;
                        // Raising the ship count turns a one-ship plan into Coop, so the extra
                        // ships are actually created.
                        if (mode == FleetMode.OneShip) mode = FleetMode.Coop;
                    }
                }

                if (mode == FleetMode.OneShip)
                {
                    FleetSession.Attach(gameSession, null);
                    return;
                }

                var plan = new FleetPlan
                {
                    Mode = mode,
                    ScaleEnemies = Variant == HubVariant.FleetPilgrimage, // more ships, more enemies
                    HackCost = Settings.HackTerminalCost.Value,
                    Arena = Settings.PvpArena.Value,
                    // Fleet Battle ships may carry extra hull; the other modes are untouched.
                    HullMultiplier = mode == FleetMode.PvP ? Mathf.Clamp(Settings.PvpHullMultiplier.Value, 1f, 10f) : 1f
                };
                bool pvp = mode == FleetMode.PvP;

                // Ship 1 always, with its forced type resolved into the session.
                var ship1 = PrepareShip1(gameSession, pvp);

                plan.Ships.Add(ship1);

                for (int slot = 1; slot < ships; slot++)
                {
                    var ship = PrepareShip(gameSession, slot, pvp);
                    if (ship == null)
                    {
                        // The Fleet Battle drops to one ship rather than continuing with uneven
                        // teams.
                        if (pvp)
                        {
                            // A Fleet Battle missing a ship starts as a one-ship mission.
                            FleetSession.Attach(gameSession, null);
                            Notice.ShowAll(ShipLabel(slot) + " could not be prepared, so this starts as a one-ship mission (details in the host's BepInEx log).");
                            return;
                        }
                        // Co-op keeps the ships already prepared; for example, failing at slot 2
                        // starts with 2 ships.
                        Notice.ShowAll("Ship " + (slot + 1) + " could not be prepared, so this mission starts with " + slot + (slot == 1 ? " ship." : " ships."));
                        break;
                    }

                    plan.Ships.Add(ship);
                }

                // A plan that ended with one ship is attached as no plan, the same as a one-ship
                // mission.
                if (plan.Ships.Count < 2) { FleetSession.Attach(gameSession, null); return; }

                FleetSession.Attach(gameSession, plan);
                var names = new StringBuilder();
                foreach (var ship in plan.Ships) names.Append(names.Length > 0 ? "; " : "").Append(FleetSlots.Name(ship.Slot, pvp)).Append(": ").Append(ship.Name);
                Log.Info("Starting a fleet mission: " + plan + ". " + names + ".");
            }
            catch (Exception ex)
            {
                // Any failure while planning still attaches a session, with no plan, so the
                // mission starts with one ship.
                FleetSession.Attach(gameSession, null);
                Log.Failure("Preparing the fleet mission (it starts with one ship instead)", ex);
                Notice.ShowAll("The fleet mission couldn't be prepared, so it starts with one ship (details in the host's BepInEx log).");
            }
        }

        private static ShipPlan PrepareShip1(GameSession session, bool pvp)
        {
            var plan = new ShipPlan { Slot = 0, Team = 0, Type = ForcedType(0) };
            // The session's own guid takes priority, since that is what the game will load; the
            // hub selection is the fallback.
            var def = LoadoutDef(session.ToLoadShipGuid) ?? ShipADef;
            if (!plan.Type.IsNull && def != null && TypeOf(def) != plan.Type)
            {
                var forced = FleetSlots.DefaultLoadout(plan.Type);
                if (forced != null && forced.Asset != null && forced.Asset.ShipLoadout != null)
                {
                    // Replace both the guid and the data, so ship 1 stays coherent.
                    session.ToLoadShipGuid = forced.AssetGuid;
                    // Replacing both the guid and the data keeps ship 1 coherent, since the game
                    // loads ToLoadShipData while the plan records ToLoadShipGuid.
                    session.ToLoadShipData = ShipLoadout.FromJObject(forced.Asset.ShipLoadout.AsJObject());
                    Notice.ShowAll(ShipLabel(0) + " must be a " + FleetSlots.TypeName(plan.Type) + ", so it starts with " + DescribeLoadout(forced) + ".");
                    def = forced;
                }
            }

            // Read after the swap above, so the plan records the loadout ship 1 will really get.
            plan.Loadout = session.ToLoadShipGuid;
            plan.Name = DescribeLoadout(def);
            return plan;
        }

        private static ShipPlan PrepareShip(GameSession session, int slot, bool pvp)
        {
            var plan = new ShipPlan { Slot = slot, Team = FleetSlots.TeamOf(slot, pvp), Type = ForcedType(slot) };

            // The ship's own choice when the game has it and it fits the locked
            // type; else its type's default, else a copy of ship 1.
            var chosen = LoadoutDef(ChosenLoadout(slot));
            // A choice that doesn't match the slot's locked type is dropped here, not refused.
            if (chosen != null && !plan.Type.IsNull && TypeOf(chosen) != plan.Type) chosen = null;
            // The quest's restriction is checked before a custom loadout is built, so a disallowed
            // pick never reaches Ship Customizer.
            if (chosen != null && !AllowedByQuest(session, chosen))
            {
                Notice.ShowAll("This mission only allows certain loadouts, so " + ShipLabel(slot) + " doesn't get " + DescribeLoadout(chosen) + ".");
                chosen = null;
            }
            if (chosen != null && CustomizerLink.IsCustom(chosen.AssetGuid))
            {
                // A custom loadout is built by Ship Customizer; failing that, the
                // ship takes its stand-in.
                var built = CustomizerLink.BuildShip(slot + 1, chosen.AssetGuid);
                if (built != null)
                {
                    plan.Loadout = chosen.AssetGuid;
                    plan.Name = DescribeLoadout(chosen);
                    plan.Built = built;
                    // A custom build's alloys are kept, with anything below -1 raised to -1.
                    // Prepared defs use -1 and a copy of ship 1 uses -2, so the three cases stay
                    // distinct.
                    plan.StartAlloys = Math.Max(-1, CustomizerLink.GetShipAlloys(slot + 1, chosen.AssetGuid));
                    plan.Homunculus = HomunculusOf(built);
                    return plan;
                }

                chosen = CustomizerLink.GetStandIn(chosen.AssetGuid);
            }

            var sessionDef = LoadoutDef(session.ToLoadShipGuid) ?? ShipADef;
            var sessionType = TypeOf(sessionDef);
            // In co-op, an unlocked ship or one locked to ship 1's type skips this step and ends
            // up copying ship 1.
            if (chosen == null && (pvp || (!plan.Type.IsNull && plan.Type != sessionType)))
            {
                // The Fleet Battle, and a ship locked to another type than ship 1's,
                // take that type's default loadout.
                var forced = FleetSlots.DefaultLoadout(plan.Type.IsNull ? sessionType : plan.Type);
                // A default the quest disallows leaves chosen null, so the ship becomes a copy of
                // ship 1.
                if (forced != null && AllowedByQuest(session, forced)) chosen = forced;
                else if (forced != null) Notice.ShowAll("This mission only allows certain loadouts, so " + ShipLabel(slot) + " is a copy of ship 1.");
            }

            if (chosen != null && chosen.Asset != null && chosen.Asset.ShipLoadout != null)
            {
                plan.Loadout = chosen.AssetGuid;
                plan.Name = DescribeLoadout(chosen);
                // Built is a fresh loadout parsed from the asset's JSON.
                plan.Built = ShipLoadout.FromJObject(chosen.Asset.ShipLoadout.AsJObject());
                plan.StartAlloys = -1;
                plan.Homunculus = HomunculusOf(plan.Built);
                return plan;
            }

            // Fallback: a copy of ship 1's session loadout.
            if (session.ToLoadShipData == null) return null;

            // Empty loadout, null Built and -2 alloys mark a copy of ship 1's session data.
            plan.Loadout = GUIDUnion.Empty();
            plan.Name = "a copy of ship 1 (" + DescribeLoadout(sessionDef) + ")";
            plan.Built = null;
            plan.StartAlloys = -2;
            plan.Homunculus = HomunculusOf(session.ToLoadShipData);
            return plan;
        }

        private static GUIDUnion HomunculusOf(ShipLoadout loadout)
            => loadout != null && loadout.HomunculusOverride != null && !loadout.HomunculusOverride.IsNull
                ? loadout.HomunculusOverride.AssetGuid
                : GUIDUnion.Empty();

        /// <summary>
        /// Whether the mission's loadout restrictions allow a ship's loadout:
        /// the restriction the hub's challenge seed picks must list it. Missions
        /// without restrictions allow everything.
        /// </summary>
        private static bool AllowedByQuest(GameSession session, ShipLoadoutDataDef chosen)
        {
            try
            {
                var quest = session.SessionQuestAsset != null ? session.SessionQuestAsset.Asset : null;
                // Missing quest data, no restrictions or no hub quest manager all allow the
                // loadout.
                if (quest == null || quest.ShipRestrictions == null || quest.ShipRestrictions.Count == 0 || HubQuestManager.Instance == null) return true;
                // The same challenge seed picks the same restriction entry, so every check in one
                // start agrees.
                var pick = quest.ShipRestrictions.Pick(HubQuestManager.Instance.ChallengeSeed);
                return pick.Loadouts.Exists(r => r.AssetGuid == chosen.AssetGuid);
            }
            catch (Exception ex) { Log.Failure("Checking a ship against the mission's loadout rules", ex); return true; }
        }

        // ---------------------------------------------------------------
        // Change detection (polled)
        // ---------------------------------------------------------------
        public static void Poll()
        {
            // Outside a room the signature is null, so leaving a room fires Changed once.
            string signature = null;
            if (PhotonNetwork.InRoom)
            {
                var ship1 = ShipADef;
                var b = new StringBuilder();
                // Every value the panels show is part of the signature: marker, counts, variant,
                // mirroring, ship 1's guid, and each slot's type and loadout. A change to any of
                // them fires Changed.
                b.Append(HostHasFleet ? '1' : '0').Append('|').Append(CoopShips).Append('|').Append(ShipsPerTeam).Append('|').Append((byte)Variant).Append('|').Append(MirrorTypes ? 'M' : '-');
                b.Append('|').Append(ship1 != null ? ship1.AssetGuid.AsHex() : "");
                for (int slot = 0; slot < 6; slot++)
                    b.Append('|').Append(GetGuid(KeyType + (slot + 1)).AsHex()).Append('/').Append(ChosenLoadout(slot).AsHex());
                signature = b.ToString();
            }

            if (signature == _lastSignature) return;
            _lastSignature = signature;

            // A failing handler is logged. _lastSignature is already updated, so the same state
            // doesn't fire again on the next poll.
            try { Changed?.Invoke(); }
            catch (Exception ex) { Log.Failure("Updating the hub for new fleet choices", ex); }
        }
    }
}

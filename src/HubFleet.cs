/*
 * Keeps the hub's fleet choices as Photon room custom properties that only the master client
 * writes: the co-op ship count, the mission variant, Fleet Battle's ships per team and type
 * mirroring, and each slot's type and loadout. Other players send requests through Net, and the
 * host's Listen handlers check them before publishing through Set. Set also records each value in
 * HostChoices, so KeepRoomCopies can put back any key another client overwrote. Harmony prefixes
 * refuse ship, mission and mutator changes from non-hosts and hold the ready room's countdown
 * until crews or teams are confirmed. Poll turns published changes into Changed events, and
 * TransitionToPrefix turns the choices into a FleetPlan when a mission begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;
using CG.Game;
using CG.Game.Player;
using CG.Client;
using CG.Client.Quests.Behaviours;
using Gameplay.Hub;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using UnityEngine.UIElements;
using Opsive.Shared.Events;

namespace VoidCrewFleet
{
    /// <summary>
    /// All state here is static and lives for the whole process. Writes take effect only on the
    /// master client inside a room, because Set returns early anywhere else, while the getters work
    /// on every client.
    /// </summary>
    internal static class HubFleet
    {
        /// <summary>
        /// Every GamePatch attribute in this class names this feature.
        /// </summary>
        public const string Feature = "Fleet choices in the hub";

        /// <summary>
        /// Room property keys. The slot keys add a 1-based number to KeyType, KeyLoad and
        /// KeyLoadName, so slot 0's type key is VCF_Type1 and slot 5's is VCF_Type6.
        /// </summary>
        const string KeyOn = "VCF_On";
        const string KeyCount = "VCF_Count";
        const string KeyPerTeam = "VCF_PerTeam";
        const string KeyVariant = "VCF_Var";
        const string KeyMirror = "VCF_Mirror";
        const string KeyType = "VCF_Type";
        const string KeyLoad = "VCF_Load";
        const string KeyLoadName = "VCF_LoadName";

        /// <summary>
        /// Sent as a notice to a non-host whose mission pick or variant request was refused. It is
        /// internal so other code can show the same text.
        /// </summary>
        internal const string OnlyHostChangesMission = "Only the host can choose the mission.";
        const string OnlyHostChangesMutators = "Only the host can choose the mission's mutators.";

        // Empty = the ship's own pick. One entry per slot.
        static readonly string[] TypeKeys = SlotKeys(KeyType);
        /// <summary>
        /// LoadKeys and LoadNameKeys are indexed by slot like TypeKeys, but the code here never
        /// writes their slot 0 entry. Ship 1's loadout lives in HubShipManager, and ChosenLoadout
        /// and ChosenName reject slot 0.
        /// </summary>
        static readonly string[] LoadKeys = SlotKeys(KeyLoad);
        static readonly string[] LoadNameKeys = SlotKeys(KeyLoadName);

        /// <summary>
        /// Builds six keys, the prefix followed by 1 to 6. Six matches the largest fleet: Fleet
        /// Battle's two teams of three ships.
        /// </summary>
        static string[] SlotKeys(string prefix)
        {
            var keys = new string[6];
            for (int i = 0; i < keys.Length; i++) keys[i] = prefix + (i + 1);
            return keys;
        }

        /// <summary>
        /// Every key the host remembers in HostChoices and checks for drift: the five single keys
        /// plus the 18 slot keys, 23 in all.
        /// </summary>
        static readonly string[] ChoiceKeys =
            new[] { KeyOn, KeyCount, KeyPerTeam, KeyVariant, KeyMirror }
            .Concat(TypeKeys).Concat(LoadKeys).Concat(LoadNameKeys).ToArray();

        // What the host publishes is remembered in the host's own memory, so that
        // a room copy changed by someone else can be put back.
        static readonly RoomChoices HostChoices = new RoomChoices();
        /// <summary>
        /// Reads a key straight from the room's properties, with no HostChoices lookup, and is
        /// handed to HostChoices so it can compare with the room. A missing room, missing key and
        /// stored null all give null.
        /// </summary>
        static readonly Func<string,object> RoomValue = key =>
        {
            var room = PhotonNetwork.CurrentRoom;
            object value;
            return room != null && room.CustomProperties != null && room.CustomProperties.TryGetValue(key, out value) ? value : null;
        };

        /// <summary>
        /// True only while SelectVariantAsHost itself selects the endless quest. SelectQuestPrefix
        /// then lets that call through, and QuestSelectedPostfix does not mistake it for the host
        /// leaving the fleet mission.
        /// </summary>
        static bool applyingVariant;
        /// <summary>
        /// The ready room's zone, found with FindObjectOfType, and its chairs, read by reflection.
        /// nextZoneSearch spaces out the searches while no zone is found.
        /// </summary>
        static QuestStartZone zone;
        static TakeoverChair[] zoneChairs;
        static float nextZoneSearch;
        /// <summary>
        /// Time of the last seat notice. Starting at -100 lets the first notice show at once,
        /// because every notice needs a gap of more than 10 seconds.
        /// </summary>
        static float lastSeatNotice = -100f;
        /// <summary>
        /// The room name and master client actor that WatchHost saw last. An actor of -1 means no
        /// host is known yet.
        /// </summary>
        static string hostRoom;
        static int hostActor = -1;
        /// <summary>
        /// False makes the next Poll report a change whatever it finds. It is cleared on leaving
        /// the room or hub, and when Fleet Battle is refused.
        /// </summary>
        static bool pollKnown;
        /// <summary>
        /// The last values Poll saw, one per watched choice, compared on every pass.
        /// </summary>
        static bool seenFleet;
        static bool seenSavedRun;
        static int seenCoopShips;
        static int seenPerTeam;
        static HubVariant seenVariant;
        static bool seenMirror;
        static int seenHost;
        static GUIDUnion seenShip1;
        /// <summary>
        /// The last raw strings of the 18 slot keys, three per slot in type, loadout, name order.
        /// For example, slot 2's loadout is at index 3 × 2 + 1 = 7.
        /// </summary>
        static readonly string[] SeenRaw = new string[18];

        /// <summary>
        /// Raised from Poll after Revision is bumped. A handler that throws is logged and not
        /// rethrown, so one bad listener doesn't stop the polling.
        /// </summary>
        public static event Action Changed;

        /// <summary>Bumped whenever the hub's fleet choices change.</summary>
        public static int Revision { get; private set; }

        // =====================================================================
        // THE ROOM'S PROPERTIES (all custom keys here are strings)
        // =====================================================================

        static bool TryGet(string key, out object value)
        {
            // On the host, a key that HostChoices remembers is answered from that copy, so a value
            // another client wrote into the room never reaches the getters. On a client, any copy
            // left from an earlier term as host is dropped and the room is read. On that room path
            // a stored null counts as missing, so the getters fall back to their defaults.
            value = null;
            var room = PhotonNetwork.CurrentRoom;
            if (!PhotonNetwork.InRoom || room == null) return false;
            if (PhotonNetwork.IsMasterClient)
            {
                HostCopy(room);
                if (HostChoices.Knows(key)) return HostChoices.TryGet(key, out value);
            }
            else if (HostChoices.Room != null) HostChoices.Forget();
            return room.CustomProperties != null && room.CustomProperties.TryGetValue(key, out value) && value != null;
        }

        /// <summary>
        /// Adopts a fresh copy, seeded from the room's current values, once per room name. Later
        /// calls in the same room do nothing, so the copy stays the reference that drift is
        /// measured against.
        /// </summary>
        static void HostCopy(Room room)
        {
            if (HostChoices.Room == room.Name) return;
            HostChoices.Adopt(room.Name, ChoiceKeys, RoomValue, Time.realtimeSinceStartup);
        }

        /// <summary>
        /// On each pass the host asks HostChoices.PutBack which keys differ from the room, then
        /// sends all of them back in one SetCustomProperties call and warns once per room. The last
        /// argument passes whether Photon's message queue is paused.
        /// </summary>
        static void KeepRoomCopies()
        {
            var room = PhotonNetwork.CurrentRoom;
            // Leaving the room or losing the host role drops the copy, so a later term as host
            // starts again from the room's values.
            if (!PhotonNetwork.InRoom || room == null || !PhotonNetwork.IsMasterClient) { if (HostChoices.Room != null) HostChoices.Forget(); return; }
            try
            {
                HostCopy(room);
                var drift = HostChoices.PutBack(RoomValue, Time.realtimeSinceStartup, !PhotonNetwork.IsMessageQueueRunning);
                if (drift.Count == 0) return;
                var wanted = new ExitGames.Client.Photon.Hashtable();
                foreach (var key in drift) wanted[key] = HostChoices.Value(key);
                room.SetCustomProperties(wanted);
                Log.WarnOnce("room choices " + room.Name,
                    "The room's fleet choices differed from the host's (another player changed them?); the host put its own back (" +
                    string.Join(", ", drift.ToArray()) + ").");
            }
            catch (Exception ex) { Log.Failure("Keeping the room's copy of the fleet choices", ex); }
        }

        /// <summary>
        /// Only a boxed int counts. A missing key or a value of any other type, such as a byte or a
        /// long, gives the fallback.
        /// </summary>
        static int GetInt(string key, int fallback)
        {
            object v; return TryGet(key, out v) && v is int ? (int)v : fallback;
        }

        /// <summary>
        /// Slot guids are stored as hex strings. A non-string, empty or unparsable value gives
        /// GUIDUnion.Empty(), so callers only need to test IsNull.
        /// </summary>
        static GUIDUnion GetGuid(string key)
        {
            object v;
            if (!TryGet(key, out v) || !(v is string)) return GUIDUnion.Empty();
            string s = (string)v;
            if (string.IsNullOrEmpty(s)) return GUIDUnion.Empty();
            try { return new GUIDUnion(s); } catch { return GUIDUnion.Empty(); }
        }

        // =====================================================================
        // WHAT THE HUB LOOKS LIKE (the host publishes it)
        // =====================================================================

        public static bool HostHasFleet
        { get { object v; return TryGet(KeyOn, out v) && v is int && (int)v == 6; } }

        /// <summary>All the patches several ships need; without them missions start
        /// with one ship.</summary>
        public static bool FleetReady
        {
            get
            {
                // Every named patch and ProgressionGuard.Complete must hold. HubStartPostfix
                // publishes the fleet switch only when this is true; otherwise it writes 0 to
                // KeyOn.
                return Patcher.IsReady("Fleet session data") && Patcher.IsReady("Several player ships")
                    && Patcher.IsReady("Ships jump together") && Patcher.IsReady("Ships kept apart")
                    && Patcher.IsReady("Per-ship resources") && Patcher.IsReady("Spectators")
                    && ProgressionGuard.Complete;
            }
        }

        /// <summary>All the patches FLEET BATTLE needs.</summary>
        public static bool PvpReady
        {
            get
            {
                // SelectVariantAsHost checks this before Fleet Battle can be chosen, and refuses
                // it for everyone when it is false.
                return Patcher.IsReady("PvP ship combat") && Patcher.IsReady("PvP match result")
                    && Patcher.IsReady("PvP boarding rules") && Patcher.IsReady("Spectators");
            }
        }

        public static HubVariant Variant
        {
            // The variant is published as a byte. Any other type, or a missing key, reads as None.
            get { object v; return TryGet(KeyVariant, out v) && v is byte ? (HubVariant)(byte)v : HubVariant.None; }
        }

        /// <summary>
        /// A missing key reads as 1, and stored values are clamped to 1-3, so a stored 5 reads as 3
        /// and a stored 0 reads as 1.
        /// </summary>
        public static int CoopShips
        { get { return Mathf.Clamp(GetInt(KeyCount, 1), 1, 3); } }

        /// <summary>Fleet Battle's ships per team (1-3), chosen by the host.</summary>
        public static int ShipsPerTeam
        { get { return Mathf.Clamp(GetInt(KeyPerTeam, 1), 1, 3); } }

        /// <summary>Fleet Battle's copy-all-types rule; defaults to ON for rooms that
        /// did not publish it yet.</summary>
        public static bool MirrorTypes
        {
            // A missing or non-bool value reads as true; only a stored false turns mirroring off.
            get { object v; return !TryGet(KeyMirror, out v) || !(v is bool) || (bool)v; }
        }

        public static bool SavedRunChosen
        {
            get
            {
                // Read from the game's own quest manager rather than the room, so it changes as
                // soon as the saved run is picked there.
                var manager = HubQuestManager.Instance;
                return manager != null && manager.QuestStartType == HubQuestManager.SessionStartType.SavedRun;
            }
        }

        /// <summary>What the fleet will fly: a chosen saved run beats every fleet pick.</summary>
        public static FleetMode PlannedMode
        {
            get
            {
                // Without the fleet switch, or with a saved run chosen, there is always one ship.
                // Otherwise the variant decides, and with no variant a count of 2 or 3 means
                // co-op.
                if (!HostHasFleet || SavedRunChosen) return FleetMode.OneShip;
                switch (Variant)
                {
                    case HubVariant.FleetPilgrimage: return FleetMode.Coop;
                    case HubVariant.FleetBattle: return FleetMode.PvP;
                    default: return CoopShips > 1 ? FleetMode.Coop : FleetMode.OneShip;
                }
            }
        }

        /// <summary>How many ships the next mission will have (PlannedMode's value).</summary>
        public static int PlannedShips
        {
            get
            {
                // Co-op never reports fewer than two ships: Fleet Pilgrimage with a count of 1
                // still gives 2. Fleet Battle has two teams, so 3 ships per team gives 6.
                switch (PlannedMode)
                {
                    case FleetMode.Coop: return Mathf.Max(CoopShips, 2);
                    case FleetMode.PvP: return 2 * ShipsPerTeam;
                    default: return 1;
                }
            }
        }

        /// <summary>
        /// Naming follows FleetApi.IsTeamMatch, not the hub's PlannedMode.
        /// </summary>
        public static string ShipLabel(int slot)
        {
            return FleetSlots.Name(slot, FleetApi.IsTeamMatch);
        }

        // =====================================================================
        // SHIP TYPES AND LOADOUTS
        // =====================================================================

        public static GUIDUnion ForcedType(int slot)
        {
            // Slots outside 0-5 have no type. In Fleet Battle a slot with no published type still
            // gets one: the default for pair slot / 2 + 1, so slots 4 and 5 both get
            // FleetSlots.DefaultTeamType(3).
            if (slot < 0 || slot >= 6) return GUIDUnion.Empty();
            var type = GetGuid(TypeKeys[slot]);
            if (type.IsNull && PlannedMode == FleetMode.PvP) type = FleetSlots.DefaultTeamType(slot / 2 + 1);
            return type;
        }

        /// <summary>The loadout a hub choice names: the game's own, then the Ship
        /// Customizer's CUSTOM ones.</summary>
        public static ShipLoadoutDataDef LoadoutDef(GUIDUnion guid)
        {
            // The game's container is asked first. If it throws or knows nothing,
            // CustomizerLink.GetDef gets the guid.
            if (guid.IsNull) return null;
            ShipLoadoutDataDef def = null;
            try { def = ShipLoadoutDataContainer.Instance.GetAssetDefById(guid, false); }
            catch { }
            return def != null ? def : CustomizerLink.GetDef(guid);
        }

        /// <summary>Which ship type a loadout flies; for a CUSTOM one, the type of its
        /// stand-in.</summary>
        public static GUIDUnion TypeOf(ShipLoadoutDataDef def)
        {
            // FleetSlots.TypeOf is tried first. When it finds no type, the loadout that
            // CustomizerLink.GetStandIn returns for the guid is typed instead, and Empty is
            // returned if there is none.
            if (def == null) return GUIDUnion.Empty();
            var type = FleetSlots.TypeOf(def);
            if (!type.IsNull) return type;
            var standIn = CustomizerLink.GetStandIn(def.AssetGuid);
            return standIn != null ? FleetSlots.TypeOf(standIn) : GUIDUnion.Empty();
        }

        /// <summary>Ship 1's loadout: the ship manager's own.</summary>
        public static ShipLoadoutDataDef ShipADef
        {
            get
            {
                // Prefers the manager's selected def. If there is none, it resolves the selected
                // guid through LoadoutDef, which can also find loadouts that only CustomizerLink
                // knows.
                var manager = HubShipManager.Instance;
                if (manager == null) return null;
                var def = manager.CurrentShipSelected;
                return def != null ? def : LoadoutDef(manager.SelectedShipGuid);
            }
        }

        public static GUIDUnion ChosenLoadout(int slot)
        {
            // Only slots 1-5 have a published loadout; ship 1's is HubShipManager's own.
            if (slot < 1 || slot >= 6) return GUIDUnion.Empty();
            return GetGuid(LoadKeys[slot]);
        }

        public static string ChosenName(int slot)
        {
            object v;
            // Uses the same 1-5 range as ChosenLoadout and returns null when no name string was
            // published.
            if (slot < 1 || slot >= 6 || !TryGet(LoadNameKeys[slot], out v) || !(v is string)) return null;
            return (string)v;
        }

        /// <summary>True when a ship copies ship 1. Fleet Battle has no copies.</summary>
        public static bool CopiesShip1(int slot)
        {
            // Ship 1 never copies itself, and Fleet Battle never copies. An explicit loadout wins;
            // otherwise a slot copies ship 1 when no type is forced or when the forced type equals
            // ship 1's type.
            if (slot < 1) return false;
            if (PlannedMode == FleetMode.PvP) return false;
            if (!ChosenLoadout(slot).IsNull) return false;
            var forced = ForcedType(slot);
            return forced.IsNull || forced == TypeOf(ShipADef);
        }

        public static ShipLoadoutDataDef ShipDef(int slot)
        {
            if (slot <= 0) return ShipADef; // ship 1 follows the terminal
            // Order of choice: a chosen loadout that resolves, then a copy of ship 1, then the
            // default loadout of the forced type, or of ship 1's type when none is forced. A
            // chosen guid that can't be resolved here falls through to those rules.
            var loadout = ChosenLoadout(slot);
            if (!loadout.IsNull)
            {
                var def = LoadoutDef(loadout);
                if (def != null) return def;
            }
            if (CopiesShip1(slot)) return ShipADef;
            var type = ForcedType(slot);
            return FleetSlots.DefaultLoadout(type.IsNull ? TypeOf(ShipADef) : type);
        }

        public static string ShipDescription(int slot)
        {
            // The published name wins when this client can't resolve the chosen guid, so such
            // players still see the name the host published. With no def and no name the text is
            // "-".
            var name = ChosenName(slot);
            var loadout = ChosenLoadout(slot);
            if (!loadout.IsNull && !string.IsNullOrEmpty(name) && LoadoutDef(loadout) == null) return name;
            var def = ShipDef(slot);
            if (def != null) return DescribeLoadout(def);
            return string.IsNullOrEmpty(name) ? "-" : name;
        }

        /// <summary>
        /// The Request methods only send to the host. Their effect comes from the matching Listen
        /// handler, which checks the sender and the values again.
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
            Net.ToHost(Msg.HubShipType, slot, type.IsNull ? "" : type.AsHex());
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
        /// Registers the host-side handlers. Each handler first requires this process to be the
        /// master client in the hub, so on other clients it returns at once. Requests for ship
        /// count, type, ships per team and mirroring are honoured only when they come from the
        /// host. Loadout and variant requests may come from anyone and are checked further.
        /// </summary>
        public static void Listen()
        {
            Net.On(Msg.HubShipCount, (sender, data) =>
            {
                if (!HostInHub() || !Net.FromHost(sender)) return;
                int asked = Net.Get<int>(data, 0, 1);
                int ships = Mathf.Clamp(asked, 1, 3);
                // Fleet Battle sizes its fleet through ships per team, so counts are ignored
                // there. Fleet Pilgrimage refuses one ship, with a notice shown on the host.
                if (Variant == HubVariant.FleetBattle) return;
                if (ships < 2 && Variant == HubVariant.FleetPilgrimage)
                {
                    Notice.Show("The Fleet Pilgrimage needs at least two ships. Choose one of the game's own missions on the galaxy map to fly with one ship.");
                    return;
                }
                // The count is remembered in Settings only when no clamping happened. A request
                // for 5 publishes 3 but saves nothing.
                SetCoopShips(ships, ships == asked);
            });

            Net.On(Msg.HubShipLoadout, (sender, data) =>
            {
                if (!HostInHub()) return;
                int slot = Net.Get<int>(data, 0, -1);
                string hex = Net.Get<string>(data, 1, null);
                // Only slots 1 to PlannedShips - 1 take a loadout. With three planned ships, those
                // are slots 1 and 2.
                if (slot < 1 || slot >= PlannedShips || string.IsNullOrEmpty(hex)) return;
                GUIDUnion guid;
                try { guid = new GUIDUnion(hex); } catch { return; }
                // A refusal goes back to the requester as a notice, and nothing is published.
                string refusal = CheckLoadout(slot, guid, sender);
                if (refusal != null) { Net.ToActor(sender, Msg.Notice, refusal); return; }
                var def = LoadoutDef(guid);
                SetLoadout(slot, guid, def);
                Log.Info(ShipLabel(slot) + " is now " + DescribeLoadout(def) + ".");
            });

            Net.On(Msg.HubShipType, (sender, data) =>
            {
                if (!HostInHub() || !Net.FromHost(sender)) return;
                int slot = Net.Get<int>(data, 0, -1);
                string hex = Net.Get<string>(data, 1, "");
                // An empty hex clears the slot's forced type. A non-empty hex must parse and be
                // one of FleetSlots.Types, or the request is dropped.
                if (slot < 0 || slot >= 6) return;
                GUIDUnion type = GUIDUnion.Empty();
                if (!string.IsNullOrEmpty(hex))
                {
                    try { type = new GUIDUnion(hex); } catch { return; }
                    if (!FleetSlots.Types.Contains(type)) return;
                }
                // Fleet Battle always keeps a type on every slot, so clearing is refused there.
                if (type.IsNull && Variant == HubVariant.FleetBattle) return;
                SetType(slot, type);
                // With mirroring on, slot ^ 1 gets the same type, pairing 0 with 1, 2 with 3 and 4
                // with 5, in either direction.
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
                // A missing argument reads as on.
                bool on = Net.Get<bool>(data, 0, true);
                Set(KeyMirror, on);
                if (on)
                {
                    // Turning it on copies each team's first ship type to its second ship.
                    for (int slot = 0; slot < 6; slot += 2) SetType(slot + 1, ForcedType(slot));
                    SaveTypes();
                }
            });

            Net.On(Msg.HubVariant, (sender, data) =>
            {
                if (!HostInHub()) return;
                var variant = (HubVariant)Net.Get<byte>(data, 0, 0);
                // Unknown byte values are dropped. Asking for the variant already set is ignored
                // even from non-hosts, who get the refusal notice only when they ask for a real
                // change.
                if (variant != HubVariant.None && variant != HubVariant.FleetPilgrimage && variant != HubVariant.FleetBattle) return;
                if (variant == Variant) return;
                if (!Net.FromHost(sender)) { Net.ToActor(sender, Msg.Notice, OnlyHostChangesMission); return; }
                SelectVariantAsHost(variant);
            });
        }

        /// <summary>
        /// Returns null to accept the loadout, or the refusal text. The checks run in order: the
        /// guid must resolve to a def with an asset; in Fleet Battle the sender's team must own the
        /// slot; a forced type must match; and a CUSTOM guid must also pass
        /// CustomizerLink.CheckShip, which takes the 1-based ship number.
        /// </summary>
        static string CheckLoadout(int slot, GUIDUnion guid, int sender)
        {
            var def = LoadoutDef(guid);
            if (def == null || def.Asset == null)
            {
                Log.Warn("Ignored a " + ShipLabel(slot) + " choice neither the game nor the Ship Customizer knows (" + guid.AsHex() + ").");
                // An unknown guid gets a specific message when CustomizerLink is installed but
                // can't customize this ship number, and a generic one otherwise.
                return CustomizerLink.Installed && !CustomizerLink.CanCustomize(slot + 1)
                    ? ShipLabel(slot) + " can't have a CUSTOM loadout of its own with this version of Ship Customizer: update it."
                    : ShipLabel(slot) + " can't use that loadout.";
            }
            if (Variant == HubVariant.FleetBattle && FleetShips.TeamOfActor(sender) != FleetSlots.TeamOf(slot, true))
            {
                var team = PvpTeams.TeamName(FleetSlots.TeamOf(slot, true));
                return "Only " + team + " players can change the " + ShipLabel(slot) + " ship.";
            }
            var type = ForcedType(slot);
            if (!type.IsNull && TypeOf(def) != type) return ShipLabel(slot) + " must be a " + FleetSlots.TypeName(type, "SHIP TYPE") + " (the host's choice).";
            return CustomizerLink.IsCustom(guid) ? CustomizerLink.CheckShip(slot + 1, guid, sender) : null;
        }

        /// <summary>Publishes a ship's loadout where every player sees it: the guid and
        /// the name shown for it.</summary>
        static void SetLoadout(int slot, GUIDUnion guid, ShipLoadoutDataDef def)
        {
            // Ship numbers here are 1-based (slot + 1). A null guid or def publishes null for that
            // key, and CustomizerLink is told the ship's guid in either case.
            SetLoadoutKeys(slot + 1, guid.IsNull ? null : guid.AsHex(), def != null ? DescribeLoadout(def) : null);
            CustomizerLink.SetShip(slot + 1, guid);
        }

        static void SetLoadoutKeys(int ship, string hex, string name)
        {
            // Both keys go out in one room setting, so the guid and its shown name change
            // together.
            Set(new[] { LoadKeys[ship - 1], LoadNameKeys[ship - 1] }, new object[] { hex, name });
        }

        // =====================================================================
        // THE TERMINAL: in Fleet Battle only ship 1's team changes its loadout
        // =====================================================================

        [GamePatch(HubFleet.Feature, "HubShipManager", "SelectShip", PatchKind.Prefix, Optional = true)]
        [HarmonyBefore("com.dalvevel.voidcrew.shipcustomizer")]
        static bool SelectShipPrefix(HubShipManager __instance)
        {
            // Returning false skips the game's SelectShip. An exception lets the game's call run
            // as usual.
            try
            {
                if (__instance == null || !HostInHub() || Variant != HubVariant.FleetBattle) return true; // game's own everywhere else
                int sender;
                // Calls with no known RPC sender, or made by the host's own player, are allowed.
                // Anyone else must be on ship 1's team, which is FleetSlots.TeamOf(0, true).
                if (!RpcSender.Of(__instance.photonView, out sender)
                    || (PhotonNetwork.LocalPlayer != null && sender == PhotonNetwork.LocalPlayer.ActorNumber)) return true;
                int team = FleetSlots.TeamOf(0, true);
                if (FleetShips.TeamOfActor(sender) == team) return true;
                Log.WarnOnce("ship 1 refused " + sender, "Refused a change of " + ShipLabel(0)
                    + "'s loadout from player " + sender + ", who isn't on the " + PvpTeams.TeamName(team) + " team.");
                Net.ToActor(sender, Msg.Notice, "Only " + PvpTeams.TeamName(team) + " players can change the " + ShipLabel(0) + " ship.");
                return false;
            }
            catch (Exception ex) { Log.Failure("Checking who changes ship 1's loadout", ex); return true; }
        }

        // =====================================================================
        // THE MISSION TERMINAL: only the host picks the mission
        // =====================================================================

        [GamePatch(HubFleet.Feature, "Gameplay.Hub.HubQuestManager", "SelectQuest", PatchKind.Prefix, Optional = true)]
        static bool SelectQuestPrefix(HubQuestManager __instance)
        {
            try
            {
                // applyingVariant lets the host's own switch to the endless quest through. On
                // clients, and outside the hub, the game's SelectQuest always runs.
                if (__instance == null || applyingVariant || !HostInHub()) return true;
                int sender;
                if (!RpcSender.Of(__instance.photonView, out sender)
                    || (PhotonNetwork.LocalPlayer != null && sender == PhotonNetwork.LocalPlayer.ActorNumber)) return true; // the host's own terminal use
                Log.WarnOnce("mission refused " + sender, "Refused a mission pick from player " + sender + ": only the host chooses the mission.");
                Net.ToActor(sender, Msg.Notice, OnlyHostChangesMission);
                return false;
            }
            catch (Exception ex) { Log.Failure("Checking who changes the mission", ex); return true; }
        }

        /// <summary>And the mutators: while the hub has a fleet, only the host's picks
        /// count; the refused sender gets the host's list back.</summary>
        [GamePatch(HubFleet.Feature, "Gameplay.Hub.HubMutatorManager", "AddMutator", PatchKind.Prefix, Arguments = new[] { "System.Int32[]" }, Optional = true)]
        [GamePatch(HubFleet.Feature, "Gameplay.Hub.HubMutatorManager", "RemoveMutator", PatchKind.Prefix, Arguments = new[] { "System.Int32[]" }, Optional = true)]
        static bool MutatorRpcPrefix(HubMutatorManager __instance)
        {
            try
            {
                // This applies only while the hub has the fleet switch on; otherwise mutator
                // changes from anyone go through as in the game.
                if (__instance == null || !HostInHub() || !HostHasFleet) return true;
                int sender;
                if (!RpcSender.Of(__instance.photonView, out sender)
                    || (PhotonNetwork.LocalPlayer != null && sender == PhotonNetwork.LocalPlayer.ActorNumber)) return true; // the host's own terminal use
                Log.WarnOnce("mutators refused " + sender, "Refused a mutator change from player " + sender + ": only the host chooses the mission's mutators.");
                Net.ToActor(sender, Msg.Notice, OnlyHostChangesMutators);
                var sending = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(sender) : null;
                // The refused sender gets an UpdateMutatorList RPC with the host's selection, so
                // its menu matches the host's list again.
                if (sending != null) __instance.photonView.RPC("UpdateMutatorList", sending, GUIDUnion.ToIntArray(__instance.SelectedMutators));
                return false;
            }
            catch (Exception ex) { Log.Failure("Checking who changes the mutators", ex); return true; }
        }

        [GamePatch(HubFleet.Feature, "MutatorsSelectionMenu", "SelectMutator", PatchKind.Prefix, Optional = true)]
        static bool MutatorPickPrefix(GUIDUnion guid, Dictionary<GUIDUnion, Toggle> ____mutatorToggles)
        {
            return KeepMutatorPick(guid, ____mutatorToggles, false);
        }

        [GamePatch(HubFleet.Feature, "MutatorsSelectionMenu", "UnselectMutator", PatchKind.Prefix, Optional = true)]
        static bool MutatorUnpickPrefix(GUIDUnion guid, Dictionary<GUIDUnion, Toggle> ____mutatorToggles)
        {
            return KeepMutatorPick(guid, ____mutatorToggles, true);
        }

        // On a client in a fleet hub the menu's toggle goes back to what it was.
        static bool KeepMutatorPick(GUIDUnion guid, Dictionary<GUIDUnion, Toggle> toggles, bool picked)
        {
            try
            {
                // On the host, or in a hub without the fleet switch, the game's menu handles the
                // pick.
                if (PhotonNetwork.IsMasterClient || !HostHasFleet) return true;
                Toggle toggle;
                // picked is the value the toggle is set back to: false when a select is refused,
                // true when an unselect is. SetValueWithoutNotify avoids firing the toggle's
                // change callback again.
                if (toggles != null && toggles.TryGetValue(guid, out toggle) && toggle != null) toggle.SetValueWithoutNotify(picked);
                Notice.Show(OnlyHostChangesMutators);
                return false;
            }
            catch (Exception ex) { Log.Failure("Checking who changes the mutators", ex); return true; }
        }

        // =====================================================================
        // THE START: the ready room's countdown
        // =====================================================================

        [GamePatch(HubFleet.Feature, "Gameplay.Quests.QuestStartProcess", "UpdateQuestProcess", PatchKind.Prefix)]
        static bool StartCountdownPrefix(ref int playersInZoneCount)
        {
            // The game's countdown update gets playersInZoneCount by ref. In a fleet hub, clients
            // skip the update entirely, while the host runs it after rewriting the count; writing
            // 0 stops the start. The blocking checks run in order: unconfirmed co-op crews,
            // unconfirmed Fleet Battle teams, a one-ship mission with too many players, and no
            // ship 1 loadout.
            if (!HostHasFleet) return true;
            if (!PhotonNetwork.IsMasterClient) return false;
            try
            {
                int seated = playersInZoneCount;
                if (Variant != HubVariant.FleetBattle && PlannedMode == FleetMode.Coop && !PvpTeams.Locked)
                {
                    playersInZoneCount = 0;
                    // Notices repeat at most every 10 seconds, and only while the host is seated.
                    // When the chairs can't be read, anyone seated counts.
                    if (Time.unscaledTime - lastSeatNotice > 10f && SeatedForNotice(seated))
                    {
                        lastSeatNotice = Time.unscaledTime;
                        Notice.Show("Confirm the crews first (CONFIRM CREWS on the crew screen; CREWS on the FLEET panel brings it back); then sit down here to start.");
                    }
                    return true;
                }
                if (Variant == HubVariant.FleetBattle && !PvpTeams.Locked)
                {
                    playersInZoneCount = 0;
                    if (Time.unscaledTime - lastSeatNotice > 10f && SeatedForNotice(seated))
                    {
                        lastSeatNotice = Time.unscaledTime;
                        Notice.Show("Confirm the teams first (CONFIRM TEAMS on the team screen); then sit down here to start the match.");
                    }
                    return true;
                }
                if (PlannedMode == FleetMode.OneShip && !SavedRunChosen)
                {
                    int players = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0;
                    // A non-null text from CrewRules.CoopOverflow, given the room's player count
                    // and 3, blocks the start and is shown as the reason.
                    string overflow = CrewRules.CoopOverflow(players, 3);
                    if (overflow != null)
                    {
                        playersInZoneCount = 0;
                        if (Time.unscaledTime - lastSeatNotice > 10f && SeatedForNotice(seated))
                        {
                            lastSeatNotice = Time.unscaledTime;
                            Notice.Show("This mission can't start: " + overflow);
                        }
                        return true;
                    }
                }
                var shipManager = HubShipManager.Instance;
                if (!SavedRunChosen && (shipManager == null || shipManager.CurrentShipSelected == null))
                {
                    playersInZoneCount = 0;
                    // A missing ship 1 loadout always blocks the start, but only Fleet Battle
                    // shows a notice explaining why.
                    if (Variant == HubVariant.FleetBattle && Time.unscaledTime - lastSeatNotice > 10f && SeatedForNotice(seated))
                    {
                        lastSeatNotice = Time.unscaledTime;
                        Notice.Show(ShipLabel(0) + " has no loadout, so the match can't start: a " + PvpTeams.TeamName(0) + " player picks one at the loadout terminal (FLEET panel, " + ShipLabel(0) + ").");
                    }
                    return true;
                }
                bool? hostSeated = HostSeat();
                // Unreadable chairs leave the game's own count untouched.
                if (!hostSeated.HasValue)
                {
                    Log.WarnOnce("ready room seats", "The ready room's seats couldn't be read (the game may have changed), so every seated player counts for the start, as in the game.");
                    return true;
                }
                // Otherwise the whole room counts once the host sits down. With 5 players, a
                // seated host gives 5 and a standing host gives 0, whoever else is seated.
                playersInZoneCount = hostSeated.Value && PhotonNetwork.CurrentRoom != null ? Mathf.Max(1, (int)PhotonNetwork.CurrentRoom.PlayerCount) : 0;
            }
            catch (Exception ex) { Log.Failure("Starting from the ready room", ex); }
            return true;
        }

        static bool SeatedForNotice(int seated)
        {
            bool? hostSeated = HostSeat();
            // Falls back to the game's seated count when HostSeat can't read the chairs.
            return hostSeated.HasValue ? hostSeated.Value : seated > 0;
        }

        // Whether the host sits in one of the ready room's chairs; null when the
        // chairs can't be read.
        static bool? HostSeat()
        {
            var local = CG.Game.Player.LocalPlayer.Instance;
            if (local == null || local.Locomotion == null) return false;
            var sitting = local.Locomotion.GetAbility<SittingInChair>();
            if (sitting == null || !sitting.IsActive) return false;
            var chair = sitting.Chair;
            if (chair == null) return false;
            // The zone is searched at most every 5 seconds while it is missing, and finding a new
            // zone clears the cached chairs.
            if (zone == null && Time.unscaledTime >= nextZoneSearch)
            {
                nextZoneSearch = Time.unscaledTime + 5f;
                zone = UnityEngine.Object.FindObjectOfType<QuestStartZone>();
                zoneChairs = null;
            }
            // A missing zone or reflected field gives null rather than false, so callers can fall
            // back to the game's own count.
            if (zone == null || ZoneChairsField == null) return null;
            if (zoneChairs == null) zoneChairs = GameMember.Read<TakeoverChair[]>(ZoneChairsField, zone, null);
            if (zoneChairs == null) return null;
            for (int i = 0; i < zoneChairs.Length; i++)
                if (ReferenceEquals(zoneChairs[i], chair)) return true;
            return false;
        }

        static bool HostInHub()
        {
            // Any exception from the session manager reads as not in the hub.
            try { return PhotonNetwork.IsMasterClient && GameSessionManager.InHub; }
            catch { return false; }
        }

        // =====================================================================
        // PUBLISHING: one room setting per change
        // =====================================================================
        static ExitGames.Client.Photon.Hashtable batch;

        /// <summary>
        /// Looked up once, when the class is first initialised. HostSeat treats a null field as
        /// unreadable chairs.
        /// </summary>
        static readonly System.Reflection.FieldInfo ZoneChairsField =
            GameMember.Field(typeof(QuestStartZone), "takeoverChairs");

        static void Set(string key, object value)
        {
            Set(new[] { key }, new[] { value });
        }

        /// <summary>Publishes values in ONE room setting, or adds them to the batch
        /// that is being collected.</summary>
        static void Set(string[] keys, object[] values)
        {
            // Non-hosts, and players outside a room, write nothing. Each value is first recorded
            // in HostChoices, so the remembered copy matches what goes out. With a batch open, the
            // values wait in it; otherwise they go out at once in one SetCustomProperties call.
            try
            {
                var room = PhotonNetwork.CurrentRoom;
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || room == null) return;
                HostCopy(room);
                var hashtable = batch != null ? batch : new ExitGames.Client.Photon.Hashtable();
                float at = Time.realtimeSinceStartup;
                for (int i = 0; i < keys.Length; i++) { HostChoices.Write(keys[i], values[i], at); hashtable[keys[i]] = values[i]; }
                if (batch == null) room.SetCustomProperties(hashtable);
            }
            catch (Exception ex) { Log.Failure("Updating the room's fleet choices", ex); }
        }

        static void SendBatch()
        {
            // The batch is cleared before sending, so a failed send never leaves later Set calls
            // collecting into a batch that is never sent.
            var hashtable = batch;
            batch = null;
            if (hashtable == null || hashtable.Count == 0) return;
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
                    PhotonNetwork.CurrentRoom.SetCustomProperties(hashtable);
            }
            catch (Exception ex) { Log.Failure("Updating the room's fleet choices", ex); }
        }

        /// <summary>
        /// Switching into or out of Fleet Battle clears every slot type, and after the batch it
        /// also clears the crews and team choices. Entering Fleet Battle republishes the saved
        /// ships per team and slot types. Any variant other than None then selects the endless
        /// quest and makes sure ship 1 has a loadout.
        /// </summary>
        static void SelectVariantAsHost(HubVariant variant)
        {
            if (variant == HubVariant.FleetBattle && !PvpReady)
            {
                Log.WarnOnce("fleet battle not ready",
                    "Some of the patches Fleet Battle needs didn't apply (a game update?), so FLEET BATTLE is off.");
                Notice.ShowAll("FLEET BATTLE can't be played with this host: some of the game parts it changes are different after a game update. Details in the host's BepInEx log.");
                // Clearing pollKnown makes the next Poll raise Changed, so the hub redraws with
                // the unchanged variant.
                pollKnown = false;
                return;
            }

            bool started = Variant == HubVariant.FleetBattle || variant == HubVariant.FleetBattle;
            // Every write of the switch goes out in one room setting.
            bool batching = batch == null;
            // A batch is opened only when none is open, so an outer caller's batch keeps ownership
            // and sends everything itself.
            if (batching) batch = new ExitGames.Client.Photon.Hashtable();
            try { Set(KeyVariant, (byte)variant); if (started) ClearTypes(); if (variant == HubVariant.FleetBattle) PublishSavedFleetBattle(); }
            finally { if (batching) SendBatch(); }
            // These run after the batch has gone out.
            if (started) { FleetShips.ClearCrews(); PvpTeams.Reset(false); }
            if (variant == HubVariant.FleetBattle) ShipRules.PublishSaved();
            if (variant == HubVariant.None) return;
            try
            {
                applyingVariant = true;
                // SelectQuest runs on the host here, so without applyingVariant the prefix and
                // postfix above would treat it as an ordinary mission change.
                var endless = DataTable<Gameplay.Quests.QuestTable>.Instance.EndlessQuest;
                if (HubQuestManager.Instance != null && endless != null) HubQuestManager.Instance.SelectQuest(endless.AssetGuid);
            }
            finally { applyingVariant = false; }
            EnsureShip1Loadout();
            Log.Info("Mission: " + (variant == HubVariant.FleetBattle ? "Fleet Battle (PvP)" : "Fleet Pilgrimage (several ships, more enemies)") + ".");
        }

        /// <summary>
        /// Acts only when the terminal has no selection. It picks the forced type's default
        /// loadout, or the container's default when no type is forced.
        /// </summary>
        static void EnsureShip1Loadout()
        {
            try
            {
                var manager = HubShipManager.Instance;
                if (manager == null || manager.CurrentShipSelected != null) return;
                var forced = ForcedType(0);
                var def = forced.IsNull ? DefaultableResourceAssetContainer<ShipLoadoutDataContainer, ShipLoadoutData, ShipLoadoutDataDef>.Instance.GetDefault() : FleetSlots.DefaultLoadout(forced);
                if (def == null) return;
                manager.SelectShip(def.AssetGuid.AsIntArray());
                Log.Info(ShipLabel(0) + " had no loadout after the mission changed; it is " + DescribeLoadout(def) + " now.");
            }
            catch (Exception ex) { Log.Failure("Giving ship 1 a loadout again", ex); }
        }

        /// <summary>
        /// Publishes null for all six type keys in one room setting, using an object array of six
        /// nulls.
        /// </summary>
        static void ClearTypes()
        {
            Set(TypeKeys, new object[TypeKeys.Length]);
        }

        /// <summary>
        /// Gives the ship's header text, joined with the sector's header text by " - " when that is
        /// non-empty. Any exception gives "ship".
        /// </summary>
        public static string DescribeLoadout(ShipLoadoutDataDef def)
        {
            if (def == null) return "none";
            try
            {
                string ship = def.ShipContextInfo != null ? def.ShipContextInfo.HeaderText : "ship";
                string sector = def.ContextInfo != null ? def.ContextInfo.HeaderText : "";
                return string.IsNullOrEmpty(sector) ? ship : ship + " - " + sector;
            }
            catch { return "ship"; }
        }

        /// <summary>
        /// PlannedShips is read before and after the write. If the size changed while teams are
        /// locked outside Fleet Battle, the teams are unlocked. Crews on slots the fleet no longer
        /// has are then dropped: going from 3 ships to 2 removes every crew entry on slot 2.
        /// </summary>
        static void SetCoopShips(int ships, bool remember)
        {
            int before = PlannedShips;
            Set(KeyCount, ships);
            int after = PlannedShips;
            if (after != before && PvpTeams.Locked && Variant != HubVariant.FleetBattle)
            {
                PvpTeams.Reset(false);
                if (after > 1) Notice.ShowAll("The fleet now has " + after + " ships: pick your ships again.");
            }
            if (remember && Settings.Ships != null) Settings.Ships.Value = ships;
            // A ship the fleet no longer has loses its crew.
            var crews = FleetShips.Crews();
            bool removed = false;
            // ToList copies the values, so entries can be removed from crews inside the loop.
            foreach (var entry in crews.Values.ToList())
            {
                if (entry.Slot >= after)
                {
                    crews.Remove(entry.Actor);
                    removed = true;
                }
            }
            if (removed) FleetShips.PublishCrew(crews);
            Log.Info("Ships: " + ships + ".");
        }

        /// <summary>
        /// Publishes one slot's type and brings the slot's loadout into line with it. For slot 0,
        /// the terminal switches to the type's default loadout unless ship 1 already flies that
        /// type. Other slots lose a chosen loadout of another type. A null type only clears the
        /// key.
        /// </summary>
        static void SetType(int slot, GUIDUnion type)
        {
            if (slot < 0 || slot >= 6) return;
            Set(TypeKeys[slot], type.IsNull ? null : type.AsHex());
            if (type.IsNull) return;
            if (slot == 0)
            {
                var current = ShipADef;
                if (current != null && TypeOf(current) == type) return;
                var def = FleetSlots.DefaultLoadout(type);
                if (def == null || HubShipManager.Instance == null) return;
                try { HubShipManager.Instance.SelectShip(def.AssetGuid.AsIntArray()); }
                catch (Exception ex) { Log.Failure("Giving ship 1 the forced type's loadout", ex); }
            }
            else
            {
                var loadout = ChosenLoadout(slot);
                if (loadout.IsNull) return;
                var def = LoadoutDef(loadout);
                if (def != null && TypeOf(def) == type) return;
                // The chosen loadout flies some other type: clear it.
                SetLoadout(slot, GUIDUnion.Empty(), null);
            }
        }

        /// <summary>
        /// Crews on slots at or beyond 2 × ships move to slot 1 if their team is 1, otherwise to
        /// slot 0, and are set to Playing. With one ship per team, a team 1 crew on slot 3 moves to
        /// slot 1.
        /// </summary>
        static void SetShipsPerTeam(int ships)
        {
            Set(KeyPerTeam, ships);
            if (Settings.PvpShipsPerTeam != null) Settings.PvpShipsPerTeam.Value = ships;
            // A ship no team has any more moves its crew to the team's first ship.
            var crews = FleetShips.Crews();
            bool moved = false;
            foreach (var entry in crews.Values.ToList())
            {
                if (entry.Slot >= 2 * ships)
                {
                    crews[entry.Actor] = new CrewEntry { Actor = entry.Actor, Team = entry.Team, Slot = entry.Team == 1 ? 1 : 0, State = CrewState.Playing };
                    moved = true;
                }
            }
            if (moved) FleetShips.PublishCrew(crews);
            Log.Info("Fleet Battle: " + ships + " ships per team.");
        }

        /// <summary>
        /// Only Fleet Battle types are saved, as six comma-joined entries in slot order.
        /// PublishSavedFleetBattle splits them back by position.
        /// </summary>
        static void SaveTypes()
        {
            if (Variant != HubVariant.FleetBattle || Settings.PvpShipTypes == null) return;
            var values = new string[6];
            for (int slot = 0; slot < values.Length; slot++) values[slot] = GetGuid(TypeKeys[slot]).AsHex();
            Settings.PvpShipTypes.Value = string.Join(",", values);
        }

        /// <summary>
        /// Ships per team is clamped to 1-3, or 1 without a setting. Each slot takes its saved type
        /// when it parses and is in FleetSlots.Types, otherwise its pair's default. With mirroring,
        /// each odd slot takes the type of the even slot before it, so saved types A,B,C,D,E,F
        /// publish as A,A,C,C,E,E.
        /// </summary>
        static void PublishSavedFleetBattle()
        {
            int shipsPerTeam = Settings.PvpShipsPerTeam != null ? Mathf.Clamp(Settings.PvpShipsPerTeam.Value, 1, 3) : 1;
            Set(KeyPerTeam, shipsPerTeam);
            var parts = Settings.PvpShipTypes != null && !string.IsNullOrEmpty(Settings.PvpShipTypes.Value) ? Settings.PvpShipTypes.Value.Split(',') : new string[0];
            var types = FleetSlots.Types;
            bool mirror = MirrorTypes;
            var teamLead = GUIDUnion.Empty();
            for (int slot = 0; slot < 6; slot++)
            {
                GUIDUnion type = GUIDUnion.Empty();
                // An unparsable entry becomes Empty and then the default type on the next line.
                if (slot < parts.Length && !string.IsNullOrEmpty(parts[slot])) { try { type = new GUIDUnion(parts[slot]); } catch { type = GUIDUnion.Empty(); } }
                if (type.IsNull || !types.Contains(type)) type = FleetSlots.DefaultTeamType(slot / 2 + 1);
                if (slot % 2 == 0) teamLead = type;
                else if (mirror) type = teamLead;
                SetType(slot, type);
            }
        }

        // When Ship Customizer switches a ship away from CUSTOM, the ship falls back
        // to the custom loadout's stand-in.
        public static void ShipCustomCancelled(int ship)
        {
            try
            {
                // ship is 1-based, and ship 1 is not handled here because its loadout lives in
                // HubShipManager.
                int slot = ship - 1;
                if (!HostInHub() || slot < 1) return;
                var loadout = ChosenLoadout(slot);
                if (loadout.IsNull || !CustomizerLink.IsCustom(loadout)) return;
                var standIn = CustomizerLink.GetStandIn(loadout);
                SetLoadoutKeys(ship, standIn != null ? standIn.AssetGuid.AsHex() : null, standIn != null ? DescribeLoadout(standIn) : null);
                Log.Info(ShipLabel(slot) + "'s CUSTOM loadout was switched off by Ship Customizer; it is now " + (standIn != null ? DescribeLoadout(standIn) : "back to its default") + ".");
            }
            catch (Exception ex) { Log.Failure("Switching a ship away from CUSTOM", ex); }
        }

        // =====================================================================
        // THE HUB OPENS AND THE MISSION CHANGES
        // =====================================================================

        [GamePatch(HubFleet.Feature, "HubShipManager", "Start", PatchKind.Postfix)]
        static void HubStartPostfix()
        {
            try
            {
                // Runs only on the host, and only in rooms that ModRegistration marks as fleet
                // rooms. HostHasFleet reads anything other than 6 in KeyOn as off, so missing
                // patches publish 0.
                if (!PhotonNetwork.IsMasterClient) return;
                if (!ModRegistration.IsFleetRoom) return;
                if (!FleetReady)
                {
                    Set(KeyOn, 0);
                    Log.WarnOnce("fleet not ready", "Some of the patches several ships need didn't apply (a game update?), so missions use one ship.");
                    return;
                }
                Set(KeyOn, 6);
                object count;
                // A count already in the room is kept; only a room without one takes the saved
                // setting.
                if (!TryGet(KeyCount, out count)) Set(KeyCount, Settings.Ships != null ? Mathf.Clamp(Settings.Ships.Value, 1, 3) : 1);
                // A hub that opens always starts with no variant, and a leftover Fleet Battle also
                // loses its forced types.
                if (Variant != HubVariant.None)
                {
                    if (Variant == HubVariant.FleetBattle) ClearTypes();
                    Set(KeyVariant, (byte)HubVariant.None);
                }
                TellCustomizerShips();
                FleetShips.ClearRoom();
                PvpRoster.ClearRoom();
                PvpTeams.Reset(false);
            }
            catch (Exception ex) { Log.Failure("Publishing the room's fleet choices", ex); }
        }

        /// <summary>
        /// Tells CustomizerLink each published slot loadout by 1-based ship number. Ship 1 is
        /// skipped.
        /// </summary>
        static void TellCustomizerShips()
        {
            for (int slot = 1; slot < 6; slot++)
            {
                var loadout = ChosenLoadout(slot);
                if (!loadout.IsNull) CustomizerLink.SetShip(slot + 1, loadout);
            }
        }

        [GamePatch(HubFleet.Feature, "Gameplay.Hub.HubQuestManager", "NotifyNewQuestSelected", PatchKind.Postfix)]
        static void QuestSelectedPostfix()
        {
            try
            {
                // Any mission picked while a fleet variant is set drops the variant, except the
                // variant's own switch to the endless quest.
                if (applyingVariant || !PhotonNetwork.IsMasterClient || Variant == HubVariant.None) return;
                SelectVariantAsHost(HubVariant.None);
            }
            catch (Exception ex) { Log.Failure("Switching from a fleet mission to another mission", ex); }
        }

        [GamePatch(HubFleet.Feature, "Gameplay.Hub.HubQuestManager", "NotifyPreservedQuestSelected", PatchKind.Postfix, Optional = true)]
        static void PreservedSelectedPostfix()
        {
            try
            {
                // Picking the saved run always drops a fleet variant.
                if (!PhotonNetwork.IsMasterClient || Variant == HubVariant.None) return;
                SelectVariantAsHost(HubVariant.None);
            }
            catch (Exception ex) { Log.Failure("Switching from a fleet mission to the saved run", ex); }
        }

        // =====================================================================
        // THE MISSION STARTS: the host prepares every ship
        // =====================================================================

        [HarmonyAfter("com.dalvevel.voidcrew.shipcustomizer")]
        [GamePatch(HubFleet.Feature, "CG.GameLoopStateMachine.GameStates.GSIngame", "TransitionTo", PatchKind.Prefix)]
        static void TransitionToPrefix(GameSession gameSession, PreservedGameSession preservedGameSession)
        {
            try
            {
                // Runs on the host only, and never for the hub session. A continued saved run
                // always gets no plan, because the game's save holds one ship.
                if (!PhotonNetwork.IsMasterClient || gameSession == null || gameSession.IsHub) return;
                if (preservedGameSession != null)
                {
                    FleetSession.Attach(gameSession, null);
                    if (HostHasFleet && CoopShips > 1) Notice.ShowAll("Saved runs continue with one ship: the game's save holds only one.");
                    return;
                }
                var mode = PlannedMode;
                int ships = PlannedShips;
                int players = PhotonNetwork.PlayerList.Length;
                // Outside Fleet Battle, a crowd too big for the planned ships adds ships. For
                // example, 9 players need ceil(9 / 8) = 2 ships and 17 need 3, and the count never
                // goes above 3.
                if (mode != FleetMode.PvP && HostHasFleet)
                {
                    // A crew holds at most 8 players.
                    int needed = Mathf.Min(3, Mathf.CeilToInt(players / 8f));
                    if (needed > ships)
                    {
                        Notice.ShowAll(players + " players is more than " + ships + (ships == 1 ? " ship's" : " ships'") + " crews of 8, so this mission uses " + needed + " ships.");
                        ships = needed;
                        mode = FleetMode.Coop;
                        EvenOutCrews(ships);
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
                    ScaleEnemies = Variant == HubVariant.FleetPilgrimage,
                    HackCost = Settings.HackTerminalCost.Value,
                    Arena = Settings.PvpArena.Value,
                    HullMultiplier = mode == FleetMode.PvP ? Mathf.Clamp(Settings.PvpHullMultiplier.Value, 1f, 10f) : 1f
                };
                bool pvp = mode == FleetMode.PvP;
                plan.Ships.Add(PrepareShip1(gameSession, pvp));
                // Slots after ship 1 are prepared in order. In Fleet Battle, one failure makes the
                // whole mission one-ship. In co-op the fleet stops at the ships prepared so far,
                // so a failure at slot 2 flies two ships.
                for (int slot = 1; slot < ships; slot++)
                {
                    var prepared = PrepareShip(gameSession, slot, pvp);
                    if (prepared == null)
                    {
                        if (pvp)
                        {
                            FleetSession.Attach(gameSession, null);
                            Notice.ShowAll(ShipLabel(slot) + " could not be prepared, so this starts as a one-ship mission (details in the host's BepInEx log).");
                            return;
                        }
                        Notice.ShowAll("Ship " + (slot + 1) + " could not be prepared, so this mission starts with " + slot + (slot == 1 ? " ship." : " ships."));
                        break;
                    }
                    plan.Ships.Add(prepared);
                }
                // A plan with fewer than two ships runs as a one-ship mission.
                if (plan.Ships.Count < 2)
                {
                    FleetSession.Attach(gameSession, null);
                    return;
                }
                if (!pvp)
                {
                    // In co-op, CrewRules.CoopWaiting may return a notice about the players and
                    // the ship count, which is shown to everyone.
                    string waiting = CrewRules.CoopWaiting(players, plan.Ships.Count);
                    if (waiting != null) Notice.ShowAll(waiting);
                }
                FleetSession.Attach(gameSession, plan);
                var names = new StringBuilder();
                foreach (var ship in plan.Ships)
                    names.Append(names.Length > 0 ? "; " : "").Append(FleetSlots.Name(ship.Slot, pvp)).Append(": ").Append(ship.Name);
                Log.Info("Starting a fleet mission: " + plan + ". " + names + ".");
            }
            catch (Exception ex)
            {
                // Any exception while planning attaches no plan, so the mission still starts.
                FleetSession.Attach(gameSession, null);
                Log.Failure("Preparing the fleet mission (it starts with one ship instead)", ex);
                Notice.ShowAll("The fleet mission couldn't be prepared, so it starts with one ship (details in the host's BepInEx log).");
            }
        }

        static void EvenOutCrews(int ships)
        {
            // CrewRules.Balance spreads the current crews and player actors over the ships.
            // Players whose known slot changed are told their new ship.
            var before = FleetShips.Crews();
            var after = CrewRules.Balance(before, ShipSpawn.PlayerActors(), ships, false);
            FleetShips.PublishCrew(after);
            foreach (var entry in after.Values)
            {
                CrewEntry old;
                if (before.TryGetValue(entry.Actor, out old) && old.Slot >= 0 && old.Slot != entry.Slot)
                    Net.ToActor(entry.Actor, Msg.Notice, "You fly " + ShipLabel(entry.Slot) + " in this mission: the crews were evened out over the added ship.");
            }
        }

        static ShipPlan PrepareShip1(GameSession session, bool pvp)
        {
            // Ship 1 starts from what the session will load, falling back to the terminal's
            // choice. When a forced type differs, the session's guid and loadout data are replaced
            // with the type's default, so the game itself spawns that loadout.
            var plan = new ShipPlan { Slot = 0, Team = 0, Type = ForcedType(0) };
            var def = LoadoutDef(session.ToLoadShipGuid) ?? ShipADef;
            if (!plan.Type.IsNull && def != null && TypeOf(def) != plan.Type)
            {
                var forced = FleetSlots.DefaultLoadout(plan.Type);
                if (forced != null && forced.Asset != null && forced.Asset.ShipLoadout != null)
                {
                    session.ToLoadShipGuid = forced.AssetGuid;
                    session.ToLoadShipData = ShipLoadout.FromJObject(forced.Asset.ShipLoadout.AsJObject());
                    Notice.ShowAll(ShipLabel(0) + " must be a " + FleetSlots.TypeName(plan.Type, "SHIP TYPE") + ", so it starts with " + DescribeLoadout(forced) + ".");
                    def = forced;
                }
            }
            plan.Loadout = session.ToLoadShipGuid;
            plan.Name = DescribeLoadout(def);
            return plan;
        }

        static ShipPlan PrepareShip(GameSession session, int slot, bool pvp)
        {
            // The slot keeps its chosen loadout only if it fits the forced type and the quest's
            // rules. A CUSTOM loadout is built by CustomizerLink, or replaced by GetStandIn's
            // loadout if building fails. With no loadout, Fleet Battle or a forced type unlike
            // ship 1's gets the type's default. Otherwise the slot copies the session's ship 1
            // data.
            var plan = new ShipPlan { Slot = slot, Team = FleetSlots.TeamOf(slot, pvp), Type = ForcedType(slot) };
            var def = LoadoutDef(ChosenLoadout(slot));
            // A chosen loadout of another type is dropped here, so the forced type wins.
            if (def != null && !plan.Type.IsNull && TypeOf(def) != plan.Type) def = null;
            if (def != null && !AllowedByQuest(session, def))
            {
                Notice.ShowAll("This mission only allows certain loadouts, so " + ShipLabel(slot) + " doesn't get " + DescribeLoadout(def) + ".");
                def = null;
            }
            if (def != null && CustomizerLink.IsCustom(def.AssetGuid))
            {
                var built = CustomizerLink.BuildShip(slot + 1, def.AssetGuid);
                if (built != null)
                {
                    plan.Loadout = def.AssetGuid;
                    plan.Name = DescribeLoadout(def);
                    plan.Built = built;
                    // StartAlloys never goes below -1 on this path; only the copy path at the end
                    // sets -2.
                    plan.StartAlloys = Math.Max(-1, CustomizerLink.GetShipAlloys(slot + 1, def.AssetGuid));
                    plan.Homunculus = HomunculusOf(built);
                    return plan;
                }
                def = CustomizerLink.GetStandIn(def.AssetGuid);
            }
            var ship1 = LoadoutDef(session.ToLoadShipGuid) ?? ShipADef;
            var ship1Type = TypeOf(ship1);
            if (def == null && (pvp || !plan.Type.IsNull && plan.Type != ship1Type))
            {
                var fallback = FleetSlots.DefaultLoadout(plan.Type.IsNull ? ship1Type : plan.Type);
                // The fallback is used only if the quest allows it. If it doesn't, the def stays
                // null and the slot ends up copying ship 1.
                if (fallback != null && AllowedByQuest(session, fallback)) def = fallback;
                else if (fallback != null) Notice.ShowAll("This mission only allows certain loadouts, so " + ShipLabel(slot) + " is a copy of ship 1.");
            }
            if (def != null && def.Asset != null && def.Asset.ShipLoadout != null)
            {
                plan.Loadout = def.AssetGuid;
                plan.Name = DescribeLoadout(def);
                plan.Built = ShipLoadout.FromJObject(def.Asset.ShipLoadout.AsJObject());
                plan.StartAlloys = -1;
                plan.Homunculus = HomunculusOf(plan.Built);
                return plan;
            }
            // With no ship 1 data to copy, the slot can't be prepared, and the caller handles the
            // null.
            if (session.ToLoadShipData == null) return null;
            plan.Loadout = GUIDUnion.Empty();
            plan.Name = "a copy of ship 1 (" + DescribeLoadout(ship1) + ")";
            plan.Built = null;
            plan.StartAlloys = -2;
            plan.Homunculus = HomunculusOf(session.ToLoadShipData);
            return plan;
        }

        static GUIDUnion HomunculusOf(ShipLoadout loadout)
        {
            // Empty unless the loadout carries a non-null override.
            if (loadout == null || loadout.HomunculusOverride == null || loadout.HomunculusOverride.IsNull) return GUIDUnion.Empty();
            return loadout.HomunculusOverride.AssetGuid;
        }

        static bool AllowedByQuest(GameSession session, ShipLoadoutDataDef chosen)
        {
            try
            {
                // No quest, no restrictions or no quest manager allows every loadout. Otherwise
                // one restriction is picked from the list using the hub's ChallengeSeed, and the
                // loadout must be among its loadouts. Any exception allows the loadout.
                var quest = session.SessionQuestAsset != null ? session.SessionQuestAsset.Asset : null;
                if (quest == null || quest.ShipRestrictions == null || quest.ShipRestrictions.Count == 0 || HubQuestManager.Instance == null) return true;
                var restriction = global::Client.Utils.ArrayExtensions.Pick(quest.ShipRestrictions, HubQuestManager.Instance.ChallengeSeed);
                return restriction.Loadouts.Exists(r => r.AssetGuid == chosen.AssetGuid);
            }
            catch (Exception ex) { Log.Failure("Checking a ship against the mission's loadout rules", ex); return true; }
        }

        // =====================================================================
        // WATCHING FOR CHANGES (the hub's UI refreshes on Changed)
        // =====================================================================

        public static void Poll()
        {
            // WatchHost and KeepRoomCopies run on every call, even outside the hub. Each Differs
            // call is joined with |=, which doesn't short-circuit, so every seen value is updated
            // even after the first difference. Any difference bumps Revision and raises Changed
            // once.
            WatchHost();
            KeepRoomCopies();
            if (!PhotonNetwork.InRoom || !InHub())
            {
                pollKnown = false;
                return;
            }
            bool changed = !pollKnown;
            changed |= Differs(ref seenFleet, HostHasFleet);
            changed |= Differs(ref seenSavedRun, SavedRunChosen);
            changed |= Differs(ref seenCoopShips, CoopShips);
            changed |= Differs(ref seenPerTeam, ShipsPerTeam);
            changed |= Differs(ref seenMirror, MirrorTypes);
            changed |= Differs(ref seenHost, hostActor);
            var variant = Variant;
            if (variant != seenVariant)
            {
                seenVariant = variant;
                changed = true;
            }
            var manager = HubShipManager.Instance;
            var ship1 = manager != null ? manager.SelectedShipGuid : GUIDUnion.Empty();
            if (ship1 != seenShip1)
            {
                seenShip1 = ship1;
                changed = true;
            }
            // Slot keys are compared as raw strings, so a change to only a name also refreshes the
            // hub.
            for (int slot = 0; slot < 6; slot++)
            {
                changed |= DiffersRaw(3 * slot, TypeKeys[slot]);
                changed |= DiffersRaw(3 * slot + 1, LoadKeys[slot]);
                changed |= DiffersRaw(3 * slot + 2, LoadNameKeys[slot]);
            }
            pollKnown = true;
            if (!changed) return;
            Revision++;
            var handler = Changed;
            if (handler == null) return;
            try { handler(); }
            catch (Exception ex) { Log.Failure("Updating the hub for new fleet choices", ex); }
        }

        /// <summary>
        /// Stores the new value and returns true when it changed.
        /// </summary>
        static bool Differs(ref bool seen, bool now)
        {
            if (seen == now) return false;
            seen = now;
            return true;
        }

        static bool Differs(ref int seen, int now)
        {
            if (seen == now) return false;
            seen = now;
            return true;
        }

        /// <summary>
        /// Non-string values read as null.
        /// </summary>
        static bool DiffersRaw(int index, string key)
        {
            object v;
            string now = TryGet(key, out v) ? v as string : null;
            if (string.Equals(now, SeenRaw[index])) return false;
            SeenRaw[index] = now;
            return true;
        }

        /// <summary>
        /// Unlike HostInHub, this doesn't require the host role.
        /// </summary>
        static bool InHub()
        {
            try { return GameSessionManager.Instance != null && GameSessionManager.InHub; }
            catch { return false; }
        }

        // A player who becomes the host in the same room tells Ship Customizer the
        // ships' loadouts.
        static void WatchHost()
        {
            // A change counts as a new host only inside the same room with a host already known;
            // joining a room, or the first pass, just records the values. Then only a new host in
            // the hub, with CustomizerLink linked, resends the ships' loadouts.
            string room = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : null;
            int actor = room != null && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : -1;
            if (actor == hostActor && room == hostRoom) return;
            bool hostChanged = room != null && room == hostRoom && hostActor >= 0;
            hostRoom = room;
            hostActor = actor;
            if (!hostChanged || !HostInHub() || !CustomizerLink.Linked) return;
            try
            {
                TellCustomizerShips();
                Log.Info("This player is the host now: Ship Customizer is told which loadout each ship uses.");
            }
            catch (Exception ex) { Log.Failure("Telling Ship Customizer the ships' loadouts after a host change", ex); }
        }
    }
}

/*
 * Keeps a separate alloy and biomass level for each ship slot, and makes the game's supply
 * manager, fabricator terminals, clone tubes, item rules and end-of-mission tally read and spend
 * those levels. Game methods that read or change the supply totals are rewritten to pass along the
 * object they run on, and that object is traced to its ship. On the host, a change is worked out
 * against that ship's stored level and broadcast through the game's own change RPCs, with the slot
 * appended to the item guid array. Every client strips that tag in the notify prefixes and stores
 * the level for that slot, so the game's own fields only follow the shown ship. Starting amounts
 * are split by crew when they are set, and all per-ship state is cleared when the manager wakes or
 * the fleet ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using CG.Client.UserData;
using CG.Game;
using CG.Game.Missions;
using CG.Network;
using CG.Objects;
using CG.Ship.Modules;
using CG.Ship.Object;
using CG.Space;
using ExitGames.Client.Photon;
using Gameplay.CompositeWeapons;
using Gameplay.Factory;
using Gameplay.Utilities;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using UnityEngine;

namespace VoidCrewFleet {
    // Each ship of the fleet keeps its own alloys and biomass.
    //
    //   • what a ship builds, upgrades or heals with is taken from that ship's own store, and what its
    //     terminals, clone tubes and item rules read is that ship's own level
    //   • the starting alloys and biomass are split between the ships by crew, and the game's own fields
    //     show the level of the ship in view
    internal static class ShipResources {
        /// <summary>
        /// The name every patch in this class is registered under; Patcher.IsReady(Feature) decides
        /// whether Active can ever be true.
        /// </summary>
        public const string Feature = "Per-ship resources";

        // Changes go out through the game's own messages to the whole room. The item guid array gets two
        // more places, this tag and the ship's slot, so that those who know to look can tell which ship a
        // message is about.
        private const int Tag = 0x5643_4652;       // "VCFR"
        /// <summary>
        /// Room custom property under which the host publishes each ship's measured starting value,
        /// read back by StartValues on the other clients.
        /// </summary>
        private const string KeyStart = "VCF_ResStart";
        /// <summary>
        /// Upper bound on ship slots; every per-ship array is this long and Valid rejects any slot
        /// outside 0..Slots-1.
        /// </summary>
        private const int Slots = 6;

        // The alloy / biomass level each ship has left in it.
        private static readonly int[] Alloy = new int[Slots];
        /// <summary>
        /// Levels are only set from tagged notifications, KeepSurvivorCount, or zeroed by Reset;
        /// Biomass is always stored clamped to zero or more.
        /// </summary>
        private static readonly int[] Biomass = new int[Slots];
        /// <summary>
        /// Tells "no level received yet" apart from a level of zero; readers fall back to the
        /// game's own number while the flag is false.
        /// </summary>
        private static readonly bool[] HasAlloy = new bool[Slots];
        private static readonly bool[] HasBiomass = new bool[Slots];

        // The ships a resource cost is currently being taken from, or an empty list when it is not.
        private static readonly List<int> Attributed = new List<int>();

        // The ship whose level the game's own fields show, and the ship it is pinned to, if any.
        private static int _shown = -1;
        /// <summary>
        /// Set by OnShipLost and GameEndedPrefix and overrides the ship in view in Desired; only
        /// Reset clears it.
        /// </summary>
        private static int _pinned = -1;

        // The one ship left when the others have gone, and the ship the end-of-mission tally is taken for.
        private static int _survivor = -1;
        /// <summary>
        /// Non-negative only while OnGameEnded runs, which is when the bonus postfixes cut the room
        /// total down to one ship's share.
        /// </summary>
        private static int _tallySlot = -1;

        /// <summary>
        /// Private backing fields written directly by Show, so the shown ship's level is put in
        /// place without any change RPC; a null field just skips that write.
        /// </summary>
        private static readonly FieldInfo AlloyField = GameMember.Field(typeof(GameSessionSuppliesManager), "_alloyAmount");
        private static readonly FieldInfo BiomassField = GameMember.Field(typeof(GameSessionSuppliesManager), "_biomassAmount");

        /// <summary>
        /// Builds a fast field accessor, or logs and returns null when the field is missing or
        /// can't be bound; every user checks for null before calling it.
        /// </summary>
        private static AccessTools.FieldRef<T, F> InstanceRef<T, F>(FieldInfo field) {
            if (field == null) return null;
            try { return AccessTools.FieldRefAccess<T, F>(field); }
            catch (Exception e) { Log.Warn("Game field " + field.DeclaringType.Name + "." + field.Name + " can't be read directly (" + e.Message + "); the game may have changed."); }
            return null;
        }

        // The game's own fields that lead from a question to the ship it is about.
        private static readonly AccessTools.FieldRef<FabricatorActionTab, FabricatorData> TabData =
            InstanceRef<FabricatorActionTab, FabricatorData>(GameMember.Field(typeof(FabricatorActionTab), "data"));
        /// <summary>
        /// These accessors let SlotOf walk from a terminal tab to its data and then to the factory
        /// logic, or from a clone tube's state to its tube.
        /// </summary>
        private static readonly AccessTools.FieldRef<FabricatorData, CarryableFactoryLogic> DataLogic =
            InstanceRef<FabricatorData, CarryableFactoryLogic>(GameMember.Field(typeof(FabricatorData), "logic"));
        private static readonly AccessTools.FieldRef<CloneTubeState, CloneTube> StateTube =
            InstanceRef<CloneTubeState, CloneTube>(GameMember.Field(typeof(CloneTubeState), "CloneTube"));
        /// <summary>
        /// The getters and modify methods that ResourceTranspiler looks for in call instructions; a
        /// null here means that kind of call is never matched.
        /// </summary>
        private static readonly MethodInfo GetAlloy = GameMember.Property(typeof(GameSessionSuppliesManager), "AlloyAmount")?.GetGetMethod(true);
        private static readonly MethodInfo GetBiomass = GameMember.Property(typeof(GameSessionSuppliesManager), "BiomassAmount")?.GetGetMethod(true);
        private static readonly MethodInfo ModAlloy = GameMember.Method(typeof(GameSessionSuppliesManager), "ModifyAlloyCount");
        private static readonly MethodInfo ModBiomass = GameMember.Method(typeof(GameSessionSuppliesManager), "ModifyBiomassCount");

        /// <summary>
        /// Called by reflection in BiomassBonusOf to read one player's biomass bonus.
        /// </summary>
        private static readonly MethodInfo PlayerBiomass = GameMember.Method(typeof(GameSessionSuppliesManager), "PlayerBiomassBonus");

        // The helpers the replaced calls redirect to.
        private static readonly MethodInfo AlloyForMethod = AccessTools.Method(typeof(ShipResources), nameof(AlloyFor));
        private static readonly MethodInfo BiomassForMethod = AccessTools.Method(typeof(ShipResources), nameof(BiomassFor));
        private static readonly MethodInfo ModifyAlloyForMethod = AccessTools.Method(typeof(ShipResources), nameof(ModifyAlloyFor));
        private static readonly MethodInfo ModifyBiomassForMethod = AccessTools.Method(typeof(ShipResources), nameof(ModifyBiomassFor));

        /// <summary>
        /// Per-ship handling only applies while the fleet is active and this feature's patches are
        /// ready; otherwise every patch falls back to the game's own behaviour.
        /// </summary>
        public static bool Active => FleetShips.Active && Ready();
        private static bool Ready() {
            // Cached tri-state: 0 is unchecked, 1 ready, -1 not ready. It is worked out on the
            // first call and never reset.
            if (_ready == 0) _ready = Patcher.IsReady(Feature) ? 1 : -1;
            return _ready > 0;
        }
        private static int _ready;

        /// <summary>
        /// Debug text listing each ship's levels, with the shown ship given 1-based, so an unset
        /// _shown of -1 prints as 0.
        /// </summary>
        public static string Describe() {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < ShipSlots; i++)
                sb.Append("ship ").Append(i + 1).Append(' ').Append(Alloy[i]).Append(" alloys / ")
                  .Append(Biomass[i]).Append(" biomass, ");
            return sb.Append("shown ").Append(_shown + 1).ToString();
        }

        /// <summary>
        /// Number of ships in play: the larger of the published and session counts, kept within
        /// 1..Slots. For example, published 0 and session 3 gives 3, and a count of 8 gives 6.
        /// </summary>
        private static int ShipSlots => Mathf.Clamp(Mathf.Max(FleetShips.PublishedCount, FleetSession.ShipCount), 1, Slots);
        private static bool Valid(int slot) => slot >= 0 && slot < Slots;

        // Which ship a question is about: through a fabricator tab's data, a fabricator's logic or a clone
        // tube's state, to the ship that owns the component (or its outer component).
        private static int SlotOf(object context) {
            // The three conversions run in order on the same variable, so a tab goes to its data
            // and then to the factory logic in a single call; a missing accessor turns the context
            // into null and the answer into -1.
            if (context is FabricatorActionTab tab) context = TabData == null ? null : TabData(tab);
            if (context is FabricatorData data) context = DataLogic == null ? null : DataLogic(data);
            if (context is CloneTubeState state) context = StateTube == null ? null : StateTube(state);
            if (context == null) return -1;
            Component component = context as Component;
            // Objects that aren't Components, such as the state object of a coroutine or lambda
            // body, are resolved to the component they belong to through
            // ShipRedirect.OuterComponent.
            if (component == null) component = ShipRedirect.OuterComponent(context);
            PlayerControlledShip ship = component != null ? FleetShips.OwnerOf(component) : null;
            return ship != null ? FleetShips.Slot(ship) : -1;
        }

        // The ship this player's amounts are shown for: the pinned one, else the one in view, else ship 0.
        private static int Desired() {
            // A pin wins over the view so the survivor or the tallied ship stays shown; an invalid
            // view slot falls back to ship 0.
            if (_pinned >= 0) return _pinned;
            int desired = FleetShips.Slot(FleetShips.ViewShip);
            return Valid(desired) ? desired : 0;
        }
        private static int Shown() {
            // Filled in lazily on first use; after that Frame and Show keep it current, and Reset
            // sets it back to -1.
            if (_shown < 0) _shown = Desired();
            return _shown;
        }

        // ===================================================================== //
        //  What one ship's own fabricator shows, spends and downloads           //
        // ===================================================================== //

        // The level of the ship a question is about, or the game's own while that ship has none yet.
        public static int AlloyFor(GameSessionSuppliesManager manager, object context) {
            // Falls back to the game's shared number when inactive, when the context has no known
            // ship, or when that ship has had no level yet.
            if (!Active) return manager.AlloyAmount;
            int slot = SlotOf(context);
            return Valid(slot) && HasAlloy[slot] ? Alloy[slot] : manager.AlloyAmount;
        }

        public static int BiomassFor(GameSessionSuppliesManager manager, object context) {
            if (!Active) return manager.BiomassAmount;
            int slot = SlotOf(context);
            return Valid(slot) && HasBiomass[slot] ? Biomass[slot] : manager.BiomassAmount;
        }

        // A change made from a ship's own object is attributed to that ship while the game's own method runs.
        public static void ModifyAlloyFor(GameSessionSuppliesManager manager, int add, ResourceChangeAlloy cause, GUIDUnion guid, object context) {
            // Attributed works as a stack, so a nested modify call sees its own slot and the outer
            // slot comes back afterwards; inactive calls push -1, which leaves AttributedSlot to
            // choose the ship.
            Attributed.Add(Active ? SlotOf(context) : -1);
            // The game's method is what reaches ModifyAlloyPrefix, which reads the top of
            // Attributed; the finally block pops the entry even if that call throws.
            try { manager.ModifyAlloyCount(add, cause, guid); }
            finally { Attributed.RemoveAt(Attributed.Count - 1); }
        }
        public static void ModifyBiomassFor(GameSessionSuppliesManager manager, int add, ResourceChangeBiomass cause, GUIDUnion guid, object context) {
            // Same push, call and pop as ModifyAlloyFor, but for biomass.
            Attributed.Add(Active ? SlotOf(context) : -1);
            try { manager.ModifyBiomassCount(add, cause, guid); }
            finally { Attributed.RemoveAt(Attributed.Count - 1); }
        }

        /// <summary>
        /// Optional targets may be missing in the game without the feature failing; coroutine and
        /// lambda targets patch the body that actually runs the code.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Factory.CarryableFactoryLogic", "Print", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.Factory.CarryableFactoryLogic", "DoPrintProcess", PatchKind.Transpiler, Coroutine = true)]
        [GamePatch(Feature, "Gameplay.Factory.CarryableFactoryLogic", "DoPrintProcess", PatchKind.Transpiler, Lambda = 1)]
        [GamePatch(Feature, "Gameplay.Factory.CarryableFactoryLogic", "DoRecycleProcess", PatchKind.Transpiler, Coroutine = true)]
        [GamePatch(Feature, "CG.Ship.Modules.FabricatorModule", "Upgrade", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.FabricatorModule", "UpgradeInternal", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Hull.HomunculusAndBiomassSocket", "Start", PatchKind.Transpiler, Lambda = 0)]
        [GamePatch(Feature, "CloneTubeHealing", "RemainingBiomass", PatchKind.Transpiler)]
        [GamePatch(Feature, "CloneTubeHealing", "DeductBiomass", PatchKind.Transpiler)]
        [GamePatch(Feature, "FabricatorData", "CanPrint", PatchKind.Transpiler)]
        [GamePatch(Feature, "FabricatorData", "PrintNow", PatchKind.Transpiler)]
        [GamePatch(Feature, "FabricationTab", ".ctor", PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "FabricationTab", "CheckErrors", PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "FabricationTab", "CanAfford", PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "UpgradeTab", ".ctor", PatchKind.Transpiler, Optional = true)]
        [GamePatch(Feature, "UpgradeTab", "CheckErrors", PatchKind.Transpiler, Optional = true)]
        static IEnumerable<CodeInstruction> ResourceTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original) {
            // Counts the swapped calls so a target where nothing matched can be reported.
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions) {
                MethodInfo called = instruction.operand as MethodInfo;
                MethodInfo helper = null;
                // Only direct or virtual calls whose target is one of the four supply members are
                // swapped; all other instructions pass through unchanged.
                if (called != null && (instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)) {
                    if (called == GetAlloy) helper = AlloyForMethod;
                    else if (called == GetBiomass) helper = BiomassForMethod;
                    else if (called == ModAlloy) helper = ModifyAlloyForMethod;
                    else if (called == ModBiomass) helper = ModifyBiomassForMethod;
                }
                // The matched call instruction itself is never emitted; the Ldarg_0 and the helper
                // call take its place.
                if (helper == null) { yield return instruction; continue; }
                // Pushes argument 0 of the patched method (its instance, or the state object in a
                // coroutine or lambda) as the helper's context. The manager and the call arguments
                // are already on the stack beneath it.
                CodeInstruction owner = new CodeInstruction(OpCodes.Ldarg_0);
                // Branch labels and exception blocks move onto the first new instruction, so jumps
                // and try regions that pointed at the old call still start in the right place.
                owner.labels.AddRange(instruction.labels);
                owner.blocks.AddRange(instruction.blocks);
                yield return owner;
                yield return new CodeInstruction(OpCodes.Call, helper);
                replaced++;
                helper = null;
            }
            // Logged when a target had none of the four calls, so the patch would have no effect
            // there.
            if (replaced == 0) Patcher.NothingReplaced(Feature, original, "uses the resources");
        }

        /// <summary>
        /// Appends the tag and the slot after the guid's four ints. For example, guid {g0,g1,g2,g3}
        /// for slot 2 becomes {g0,g1,g2,g3,Tag,2}.
        /// </summary>
        private static int[] Tagged(GUIDUnion guid, int slot) {
            int[] a = guid.AsIntArray();
            return new int[] { a[0], a[1], a[2], a[3], Tag, slot };
        }

        // Undoes `Tagged`, telling which ship a message is about.
        private static bool Untag(ref int[] guid, out int slot) {
            slot = -1;
            int[] a = guid;
            // Accepts only arrays of exactly six ints with the tag in place and a valid slot;
            // anything else is treated as the game's own untagged message.
            if (a == null || a.Length != 6 || a[4] != Tag || !Valid(a[5])) return false;
            slot = a[5];
            // Swaps the caller's array back to the four guid ints, so when the game's notify
            // method goes on to run it sees an ordinary guid.
            guid = new int[] { a[0], a[1], a[2], a[3] };
            return true;
        }

        /// <summary>
        /// Sends the new absolute level, not the change, to every client including this one, so the
        /// host also stores it through the notify prefixes; invalid slots send nothing.
        /// </summary>
        private static void Send(GameSessionSuppliesManager manager, int slot, bool alloy, int value, bool voice, byte cause, GUIDUnion guid) {
            if (!Valid(slot)) return;
            // Biomass never goes below zero.
            if (!alloy) value = Mathf.Max(0, value);
            // Goes through the game's own notify RPCs, with the slot riding inside the guid array
            // so other code can tell the ship.
            manager.photonView.RPC(alloy ? "NotifyAlloyChange" : "NotifyBiomassChange", RpcTarget.All,
                value, voice, cause, Tagged(guid, slot));
        }

        // A change that did not say which ship it is for goes to the player ship, else to ship 0. Logged once.
        private static int AttributedSlot() {
            // Takes the innermost attributed slot first; an empty stack or a -1 entry goes on to
            // the player ship, then to ship 0.
            int slot = Attributed.Count > 0 ? Attributed[Attributed.Count - 1] : -1;
            if (Valid(slot)) return slot;
            slot = FleetShips.Slot(ClientGame.Current != null ? ClientGame.Current.PlayerShip : null);
            if (!Valid(slot)) slot = 0;
            Log.WarnOnce("resources unattributed", "A resource change did not say which ship it is for; it goes to ship " + (slot + 1) + ".");
            return slot;
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "ModifyAlloyCount", PatchKind.Prefix)]
        static bool ModifyAlloyPrefix(GameSessionSuppliesManager __instance, int alloyAddition,
            ResourceChangeAlloy resourceChangeAlloy, GUIDUnion itemGuid) {

            // Inactive: the game's own method runs as usual.
            if (!Active) return true;
            // Only the client that owns the manager's view works out and sends changes; on every
            // other client the game's method is skipped, and the level arrives later by RPC.
            if (!__instance.photonView.IsMine) return false;
            // For example, if ship 1 holds 30 alloys and a print costs 12, the value 18 is sent
            // for slot 1 with voice on. A ship with no level yet starts from the game's own, as
            // AlloyFor shows it.
            int slot = AttributedSlot();
            Send(__instance, slot, true, (HasAlloy[slot] ? Alloy[slot] : __instance.AlloyAmount) + alloyAddition, true, (byte)resourceChangeAlloy, itemGuid);
            return false;
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "ModifyBiomassCount", PatchKind.Prefix)]
        static bool ModifyBiomassPrefix(GameSessionSuppliesManager __instance, int biomassAddition,
            ResourceChangeBiomass resourceChangeBiomass, GUIDUnion itemGuid) {

            if (!Active) return true;
            // Same ownership rule as for alloys; Send clamps the resulting biomass at zero.
            if (!__instance.photonView.IsMine) return false;
            int slot = AttributedSlot();
            Send(__instance, slot, false, (HasBiomass[slot] ? Biomass[slot] : __instance.BiomassAmount) + biomassAddition, true, (byte)resourceChangeBiomass, itemGuid);
            return false;
        }

        // A set amount goes to every ship, each with its own start value (see `StartAlloys`); at mission end
        // only the shown ship is set.
        [GamePatch(Feature, "GameSessionSuppliesManager", "SetAlloyAmountNoNotification", PatchKind.Prefix)]
        static bool SetAlloyPrefix(GameSessionSuppliesManager __instance, int alloyAmount, ResourceChangeAlloy changeCause) {
            // The game's own set is always replaced while active, so the shared field only changes
            // through the tagged notifications.
            if (!Active) return true;
            if (!__instance.photonView.IsMine) return false;
            // Shares are worked out once, by the first slot that needs them, and reused by the
            // rest of the loop through the ref parameter.
            int[] shares = null;
            for (int slot = 0; slot < ShipSlots; slot++) {
                // At mission end only the shown ship is set; the other ships keep the levels they
                // had.
                if (changeCause == ResourceChangeAlloy.AtMissionEnd && slot != Shown()) continue;
                int mine = StartAlloys(__instance, slot, alloyAmount, changeCause, ref shares);
                Send(__instance, slot, true, mine, false, (byte)changeCause, GUIDUnion.Empty());
            }
            return false;
        }

        // What a ship starts with: the amount its plan sets, else its crew's share of the players' bonus —
        // unless, at mission start, its plan sets nothing, when it is the game's own amount. Any other cause
        // keeps the game's own amount.
        private static int StartAlloys(GameSessionSuppliesManager manager, int slot, int sessionAmount, ResourceChangeAlloy changeCause, ref int[] shares) {
            // PlayerBonus amounts are always split; mission-start amounts are split only when a
            // plan entry asks for it; any other cause keeps the game's amount for every ship.
            bool splitIt = changeCause == ResourceChangeAlloy.PlayerBonus;
            if (!splitIt && changeCause != ResourceChangeAlloy.AtMissionStart) return sessionAmount;

            FleetPlan plan = FleetSession.Current;
            // Slot 0 never reads a plan, so it always takes either the game's amount or its share.
            // A missing plan or ship entry is marked with -2.
            ShipPlan ship = slot > 0 && plan != null ? plan.Ship(slot) : null;
            int set = ship != null ? ship.StartAlloys : -2;
            if (set >= 0) {
                Log.Info("Ship " + (slot + 1) + " starts with " + set + " alloys (its CUSTOM loadout's).");
                return set;
            }
            // At mission start a ship with no plan entry takes the game's amount; one whose entry
            // is negative but not -2 takes a crew share instead.
            if (set == -2 && !splitIt) return sessionAmount;

            if (shares == null) {
                // At mission start the amount to split is the players' total bonus from the game,
                // not the amount being set.
                int roomBonus = splitIt ? sessionAmount : manager.GetTotalPlayerAlloyBonus();
                shares = BonusShares(manager, true, roomBonus);
                LogShares(true, roomBonus, shares);
            }
            // Slots beyond the computed shares get 0.
            return slot < shares.Length ? shares[slot] : 0;
        }

        // Same for biomass: at the start of a new run each ship gets its crew's share; otherwise every ship
        // gets the game's amount, and at mission end only the shown ship is set.
        [GamePatch(Feature, "GameSessionSuppliesManager", "SetBiomassAmountNoNotification", PatchKind.Prefix)]
        static bool SetBiomassPrefix(GameSessionSuppliesManager __instance, int biomassAmount, ResourceChangeBiomass changeCause) {
            if (!Active) return true;
            if (!__instance.photonView.IsMine) return false;
            // Biomass is only split on a new run's mission start; at other times every ship is set
            // to the game's amount.
            int[] split = null;
            if (changeCause == ResourceChangeBiomass.AtMissionStart && NewRunBiomass()) {
                split = BonusShares(__instance, false, biomassAmount);
                LogShares(false, biomassAmount, split);
            }
            for (int slot = 0; slot < ShipSlots; slot++) {
                if (changeCause == ResourceChangeBiomass.AtMissionEnd && slot != Shown()) continue;
                // For example, a new run with 90 biomass over three ships and no crew bonuses
                // gives each ship 30.
                int mine = split != null && slot < split.Length ? split[slot] : biomassAmount;
                Send(__instance, slot, false, mine, false, (byte)changeCause, GUIDUnion.Empty());
            }
            return false;
        }

        // Whether the session has not had its initial biomass yet, i.e. this is a new run.
        private static bool NewRunBiomass() {
            GameSession session = GameSessionManager.ActiveSession;
            // An InitialBiomass of -1 means the session hasn't recorded a starting biomass yet.
            return session != null && session.InitialBiomass == -1;
        }

        // Shares of `roomBonus`: each player's own bonus goes to the ship they crew, and what is left is split
        // equally between the ships. If the players' bonuses don't add up to the game's, all of it is split
        // equally.
        private static int[] BonusShares(GameSessionSuppliesManager manager, bool alloy, int roomBonus) {
            // One share per ship in play; BonusShares always returns an array of exactly ShipSlots
            // entries.
            int n = ShipSlots;
            int[] shares = new int[n];
            int inShare = 0;
            try {
                Dictionary<int, CrewEntry> crews = FleetShips.Crews();
                int toRoom = 0;
                // Every player's bonus counts toward the room total, but only crewmates with a
                // slot in range add to a ship's share.
                foreach (Player player in PhotonNetwork.PlayerList) {
                    int share = alloy ? AlloyBonusOf(player) : BiomassBonusOf(manager, player);
                    toRoom += share;
                    if (crews.TryGetValue(player.ActorNumber, out CrewEntry e)
                        && e.State == CrewState.Playing && e.Slot >= 0 && e.Slot < n) {
                        shares[e.Slot] += share;
                        inShare += share;
                    }
                }
                // If the players' bonuses don't add up to the room bonus, all crew shares are
                // cleared and the whole amount is split equally below.
                if (toRoom != roomBonus) {
                    Log.WarnOnce("starting bonus " + alloy, "The game's starting " + (alloy ? "alloys" : "biomass")
                        + " (" + roomBonus + ") is not the sum of the players' (" + toRoom + "); every ship gets an equal part. The game may have changed.");
                    Array.Clear(shares, 0, n);
                    inShare = 0;
                }
            } catch (Exception e) {
                Log.Failure("Sharing out the starting " + (alloy ? "alloys" : "biomass") + " by crew", e);
                Array.Clear(shares, 0, n);
                inShare = 0;
            }

            // Whatever crew shares don't cover is split as evenly as possible, with the first
            // slots taking one extra. For example, room 100 over three ships with crew shares
            // [30,0,20] leaves 50, giving 17, 17 and 16, so the result is [47,17,36].
            int left = Mathf.Max(0, roomBonus - inShare);
            for (int i = 0; i < n; i++) shares[i] += left / n + (i < left % n ? 1 : 0);
            return shares;
        }

        /// <summary>
        /// Logs each ship's share, numbered from 1.
        /// </summary>
        private static void LogShares(bool alloy, int roomBonus, int[] shares) {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < shares.Length; i++) sb.Append(i > 0 ? ", " : "").Append("ship ").Append(i + 1).Append(' ').Append(shares[i]);
            Log.Info("Starting " + (alloy ? "alloys" : "biomass") + " by crew (" + roomBonus + " for the room): " + sb + ".");
        }

        // The alloy rewards the player has unlocked up to the rank in their properties.
        private static int AlloyBonusOf(Player player) {
            // Players without that property count 0. The property is unboxed as an int rank, so
            // any other type throws to the caller.
            if (player == null || player.CustomProperties == null
                || !player.CustomProperties.TryGetValue("RP_PR", out object rank)) {
                return 0;
            }
            int bonus = 0;
            // Sums the alloys of every alloy reward unlocked by player rank from 0 up to the
            // player's rank.
            foreach (UnlockItemDef unlock in UnlockContainer.Instance.GetUnlocksInCategory(
                AlloyRewardContainer.Instance, 0, (int)rank, UnlockCriteriaType.PlayerRank, false)) {
                bonus += ((AlloyReward)unlock.Asset).Alloys;
            }
            return bonus;
        }

        private static int BiomassBonusOf(GameSessionSuppliesManager manager, Player player) {
            // Without the game's per-player method, every player counts 0, so BonusShares can only
            // split equally or fall back.
            if (PlayerBiomass == null) {
                return 0;
            }
            // A result that isn't an int counts as 0.
            object value = PlayerBiomass.Invoke(manager, new object[] { player });
            return value is int biomass ? biomass : 0;
        }

        // ===================================================================== //
        //  Everyone's own levels, on joining a room                             //
        // ===================================================================== //

        // The game's own catch-up gives one number for every ship; this sends every ship's own instead,
        // through the same RPCs, tagged with its slot.
        [GamePatch(Feature, "GameSessionSuppliesManager", "OnPlayerEnteredRoom", PatchKind.Prefix)]
        static bool PlayerEnteredPrefix(GameSessionSuppliesManager __instance, Player newPlayer) {
            // Inactive: the game's own catch-up runs.
            if (!Active) return true;
            // Only the view owner sends the catch-up; it is skipped elsewhere.
            if (!__instance.photonView.IsMine) return false;
            // Walks every slot up to Slots, not only ShipSlots, and sends only the levels this
            // client has, to the new player alone.
            for (int slot = 0; slot < Slots; slot++) {
                if (HasAlloy[slot]) {
                    __instance.photonView.RPC("NotifyAlloyChange", newPlayer, Alloy[slot], false,
                        (byte)ResourceChangeAlloy.PlayerEnteringRoom, Tagged(GUIDUnion.Empty(), slot));
                }
                if (HasBiomass[slot]) {
                    __instance.photonView.RPC("NotifyBiomassChange", newPlayer, Biomass[slot], false,
                        (byte)ResourceChangeBiomass.PlayerEnteringRoom, Tagged(GUIDUnion.Empty(), slot));
                }
            }
            // The game's own single-number catch-up is always skipped here.
            return false;
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "NotifyAlloyChange", PatchKind.Prefix)]
        static bool NotifyAlloyPrefix(GameSessionSuppliesManager __instance, int newAlloyAmount, ref int[] itemGuidArray) {
            // An untagged message may set the survivor's level, and then the game's own method
            // always runs with it.
            if (!Untag(ref itemGuidArray, out int slot)) { KeepSurvivorCount(true, newAlloyAmount); return true; }
            Alloy[slot] = newAlloyAmount;
            HasAlloy[slot] = true;
            // Item rules on that ship are told of its new level before deciding whether the shared
            // field changes.
            RefreshRules(slot, false);
            // For the shown ship the game's method runs with the untagged guid, putting the level
            // into the shared field and its events.
            if (slot == Shown()) return true;
            // Another ship's level: the game's own stays the shown ship's, and the terminals are told to
            // redraw, so they read their own ship's.
            try {
                // Republishes the unchanged shown amount as a silent event; the label prefixes
                // then redraw each terminal with AlloyFor for its own ship.
                if (ClientGame.Current != null)
                    ClientGame.Current.ModelEventBus.OnAlloysChangedSilent.Publish(__instance.AlloyAmount);
            }
            catch (Exception e) { Log.Failure("Refreshing another ship's fabricator", e); }
            // Skipping the game's method keeps the shared field on the shown ship's level.
            return false;
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "NotifyBiomassChange", PatchKind.Prefix)]
        static bool NotifyBiomassPrefix(int newBiomassAmount, ref int[] itemGuidArray) {
            if (!Untag(ref itemGuidArray, out int slot)) { KeepSurvivorCount(false, newBiomassAmount); return true; }
            // Stored clamped at zero, as Send also clamps.
            Biomass[slot] = Mathf.Max(0, newBiomassAmount);
            HasBiomass[slot] = true;
            RefreshRules(slot, true);
            // The game's own level is only changed when this is the shown ship.
            return slot == Shown();
        }

        // An untagged change, after the fleet was active, belongs to the one ship that is left.
        private static void KeepSurvivorCount(bool alloy, int value) {
            // Only used once the fleet has been active, so untagged messages in an ordinary
            // single-ship game are left alone.
            if (!_wasActive) return;
            int survivor = _survivor;
            // Without a recorded survivor, a single alive slot is taken as the survivor; none or
            // several leave the level unassigned.
            if (survivor < 0) {
                List<int> alive = FleetShips.AliveSlots();
                survivor = alive.Count == 1 ? alive[0] : -1;
            }
            if (!Valid(survivor)) return;
            if (alloy) { Alloy[survivor] = value; HasAlloy[survivor] = true; }
            else { Biomass[survivor] = Mathf.Max(0, value); HasBiomass[survivor] = true; }
            // Passes biomass as !alloy so the matching rules are refreshed.
            RefreshRules(survivor, !alloy);
        }

        // ===================================================================== //
        //  The fabricator terminals read the ship they are on                   //
        // ===================================================================== //

        // Writes a ship's own levels into the game's own fields, and tells the screens.
        private static void Show(GameSessionSuppliesManager manager, int slot) {
            // The shown slot is recorded even when there is no manager to write into.
            _shown = slot;
            if (manager == null) return;
            ModelEventBus bus = ClientGame.Current != null ? ClientGame.Current.ModelEventBus : null;
            // Only levels already received are written, so a ship with none keeps the field's
            // current value.
            if (HasAlloy[slot] && AlloyField != null) {
                // Written by reflection, not through the game's setter, so nothing is broadcast
                // and the number only changes locally.
                AlloyField.SetValue(manager, Alloy[slot]);
                if (bus != null) bus.OnAlloysChangedSilent.Publish(Alloy[slot]);
            }
            if (HasBiomass[slot] && BiomassField != null) {
                BiomassField.SetValue(manager, Biomass[slot]);
                if (bus != null) bus.OnBiomassChangedSilent.Publish(Biomass[slot]);
            }
        }

        private static bool _wasActive;

        /// <summary>
        /// While active, keeps the shown ship in line with Desired; on the first call after the
        /// fleet stops, hands the survivor's levels back to the game and clears all per-ship state.
        /// </summary>
        public static void Frame() {
            GameSessionSuppliesManager manager = GameSessionSuppliesManager.Instance;
            if (manager == null) return;
            if (Active) {
                _wasActive = true;
                int desired = Desired();
                // Show runs only when the wanted ship differs, so the fields are not rewritten
                // while nothing changes.
                if (desired != _shown) Show(manager, desired);
                return;
            }
            if (!_wasActive) return;
            // Cleared at once so the handover below happens only on the first inactive call.
            _wasActive = false;
            // The fleet is gone: the one ship left keeps its own levels as the game's.
            if (_survivor < 0) {
                IList<PlayerControlledShip> ships = FleetShips.All;
                // If OnShipLost recorded no survivor, a fleet that is down to one ship picks that
                // ship.
                int alone = ships.Count == 1 ? FleetShips.Slot(ships[0]) : -1;
                if (Valid(alone)) _survivor = alone;
            }
            if (_survivor >= 0) {
                if (_shown != _survivor)
                    Show(GameSessionSuppliesManager.Instance, _survivor);
                // Active is false by now, so these sets pass through the prefixes and the game's
                // own methods keep the survivor's levels; only the view owner does this.
                if (manager.photonView.IsMine) {
                    manager.SetAlloyAmountNoNotification(Alloy[_survivor], ResourceChangeAlloy.AtMissionStart);
                    manager.SetBiomassAmountNoNotification(Biomass[_survivor], ResourceChangeBiomass.AtMissionStart);
                }
            }
            // Clears levels, pins and the survivor, after the handover above has used them.
            Reset();
        }

        // When only one ship is left, it is remembered as the survivor and shown.
        public static void OnShipLost(PlayerControlledShip ship) {
            if (!Active) return;
            int slot = FleetShips.Slot(ship);
            if (!Valid(slot)) return;
            // The lost ship may still be listed as alive, so it is removed before counting. For
            // example, alive [0,2] losing 2 leaves [0], so ship 0 becomes the survivor and is
            // pinned.
            List<int> alive = FleetShips.AliveSlots();
            alive.Remove(slot);
            if (alive.Count != 1) return;
            _survivor = alive[0];
            _pinned = _survivor;
        }

        // ===================================================================== //
        //  On joining a room, every ship starts with its own value              //
        // ===================================================================== //

        // What each ship is worth in recycled alloys, as the host measured it.
        private static int[] _hostStart;

        [GamePatch(Feature, "GameSessionSuppliesManager", "Awake", PatchKind.Postfix)]
        static void ManagerAwakePostfix() {
            // A new manager starts with no per-ship levels and no measured starting values.
            Reset();
            _hostStart = null;
        }

        /// <summary>
        /// Sets every per-ship level and flag back to empty and drops rules whose object or ship is
        /// gone; live rules, the tab cache, the tally slot and the host's starting values are kept.
        /// </summary>
        private static void Reset() {
            for (int i = 0; i < Slots; i++) { Alloy[i] = 0; Biomass[i] = 0; HasAlloy[i] = false; HasBiomass[i] = false; }
            Attributed.Clear();
            _shown = -1;
            _pinned = -1;
            _survivor = -1;
            _wasActive = false;
            ForgetGoneRules();
        }

        private static void ForgetGoneRules() {
            // Walks backwards so RemoveAt doesn't skip entries.
            for (int i = Rules.Count - 1; i >= 0; i--) if (Rules[i].Rule.Target == null || Rules[i].Ship == null) Rules.RemoveAt(i);
        }

        // What each tab last showed.
        private static readonly ConditionalWeakTable<FabricatorActionTab, TabShown> TabsShown = new ConditionalWeakTable<FabricatorActionTab, TabShown>();
        /// <summary>
        /// A class holder, so the value stored in the weak table can be updated in place.
        /// </summary>
        private sealed class TabShown { public long State; }

        // A tab is only redrawn when what it shows is no longer what was last drawn.
        private static bool TabChanged(FabricatorActionTab tab, long state) {
            // A tab seen for the first time is always drawn; the table holds tabs weakly, so
            // entries go with their tabs.
            if (!TabsShown.TryGetValue(tab, out TabShown last)) { TabsShown.Add(tab, new TabShown { State = state }); return true; }
            if (last.State == state) return false;
            last.State = state;
            return true;
        }

        // ===================================================================== //
        //  UI: which ship a terminal's number is about                          //
        // ===================================================================== //

        [GamePatch(Feature, "FabricationTab", "UpdateAlloyLabel", PatchKind.Prefix, Optional = true)]
        static bool FabricationLabelPrefix(FabricatorActionTab __instance, ref int obj) {
            // Any failure lets the game draw its own number.
            try {
                if (!Active) return true;
                // Replaces the number passed in with this terminal's own ship's alloys.
                obj = AlloyFor(GameSessionSuppliesManager.Instance, __instance);
                // Returning false skips the game's redraw when that number is unchanged.
                return TabChanged(__instance, obj);
            } catch (Exception e) { Log.Failure("Showing a fabricator terminal its own ship's alloys", e); }
            return true;
        }
        [GamePatch(Feature, "UpgradeTab", "OnAlloysUpdated", PatchKind.Prefix, Optional = true)]
        static bool UpgradeLabelPrefix(FabricatorActionTab __instance, FabricatorModule ____module, ref int alloys) {
            // Same as the fabrication label, but the key also covers the upgrade cost.
            try {
                if (!Active) return true;
                alloys = AlloyFor(GameSessionSuppliesManager.Instance, __instance);
                // The injected module field may be null; the cost then counts as 0.
                int cost = ____module != null ? ____module.CurrentUpgradeCost : 0;
                // One deduplication key, so a changed cost re-draws the unchanged alloys beside it too.
                return TabChanged(__instance, ((long)cost << 32) | (uint)alloys);
            } catch (Exception e) { Log.Failure("Showing a fabricator terminal its own ship's alloys", e); }
            return true;
        }

        // ===================================================================== //
        //  The and-requirements, on a fleet's own shared learning pool          //
        // ===================================================================== //

        // Learning an item runs with the fabricator's own ship as the ambient ship.
        [GamePatch(Feature, "CG.Ship.Modules.FabricatorModule", "TryAddItemToSharedUnlockPool", PatchKind.Prefix)]
        static void LearnPrefix(Component __instance, out bool __state) {
            // Always opens an override, with null when the fleet is off, so the finalizer's
            // EndOverride always has one to close.
            ShipRedirect.BeginOverride(FleetShips.Active ? FleetShips.OwnerOf(__instance) : null);
            __state = true;
        }
        [GamePatch(Feature, "CG.Ship.Modules.FabricatorModule", "TryAddItemToSharedUnlockPool", PatchKind.Finalizer)]
        static void LearnFinalizer(bool __state) { if (__state) ShipRedirect.EndOverride(); }

        // A player's perk unlocks only go to the pool of the ship they crew (or to any, when they crew none).
        [GamePatch(Feature, "CG.Ship.Modules.FabricatorModule", "TryAddPlayerPerkUnlocksToSharedUnlocks", PatchKind.Prefix)]
        static bool PerkUnlocksPrefix(Component __instance, CG.Game.Player.Player playerCharacter) {
            // Outside a fleet, or with no player, the game's own handling runs.
            if (!FleetShips.Active || playerCharacter == null) return true;
            int slot = FleetShips.CrewSlot(playerCharacter.ActorId);
            // A player crewing no ship adds to any fabricator; otherwise only to a fabricator on
            // their own ship.
            return slot < 0 || slot == FleetShips.Slot(FleetShips.OwnerOf(__instance));
        }

        // The announcement of a learned item names the fabricator's own ship.
        [GamePatch(Feature, "CG.Ship.Modules.FabricatorModule", "ItemAddedToSharedUnlockPool", PatchKind.Prefix)]
        static void LearnedPrefix(Component __instance, out bool __state) {
            // Opened around the announcement and closed in the finalizer, even if the method
            // throws.
            ShipEvents.BeginFor(__instance);
            __state = true;
        }
        [GamePatch(Feature, "CG.Ship.Modules.FabricatorModule", "ItemAddedToSharedUnlockPool", PatchKind.Finalizer)]
        static void LearnedFinalizer(bool __state) { if (__state) ShipEvents.End(); }

        // Another ship's learned item is not announced on this one.
        [GamePatch(Feature, "CG.Ship.Status.SharedUnlockPoolEvent", "ItemAddedToSharedUnlockPoolFired", PatchKind.Prefix)]
        static bool LearnedEventPrefix() => !ShipEvents.ForeignToLocal();

        // The host measures what each ship is worth in recycled alloys and shares it with the room.
        [GamePatch(Feature, "GameSessionSuppliesManager", "Start", PatchKind.Postfix, Optional = true)]
        static void ManagerStartPostfix(GameSessionSuppliesManager __instance) {
            try {
                // Only the master client, in a mission room, with the feature active, measures the
                // values.
                if (GameSessionManager.InHub || !PhotonNetwork.IsMasterClient || !Active || PhotonNetwork.CurrentRoom == null) return;
                // One entry per ship in play; a slot with no ship keeps 0.
                int[] start = new int[ShipSlots];
                for (int i = 0; i < start.Length; i++) {
                    PlayerControlledShip ship = FleetShips.BySlot(i);
                    if (ship == null) continue;
                    // Each ship in turn is made the ambient ship, so the game's count is taken for
                    // that ship; the finally block ends the override even if the count throws.
                    ShipRedirect.BeginOverride(ship);
                    try { start[i] = __instance.GetPlayerShipRecycledAlloyValue(); }
                    finally { ShipRedirect.EndOverride(); }
                }
                // Kept locally for StartValues and stored in the room so the other clients get the
                // same numbers.
                _hostStart = start;
                Room room = PhotonNetwork.CurrentRoom;
                Hashtable table = new Hashtable();
                table.Add(KeyStart, start);
                room.SetCustomProperties(table);
                Log.Info("Each ship's starting value in alloys: " + string.Join(", ",
                    start.Select((v, i) => "ship " + (i + 1) + " " + v).ToArray()) + ".");
            } catch (Exception e) { Log.Failure("Working out each ship's starting value", e); }
        }

        // When the game's own count throws (an item without crafting data), it is counted again with such
        // items as 0 alloys.
        [GamePatch(Feature, "GameSessionSuppliesManager", "GetPlayerShipRecycledAlloyValue", PatchKind.Finalizer, Optional = true)]
        static Exception RecycledValueFinalizer(Exception __exception, ref int __result) {
            // No exception: the game's own result stands.
            if (__exception == null) return null;
            try {
                // Recounts and replaces the result; returning null swallows the original
                // exception.
                __result = RecycledValueSkippingUnknown();
                Log.WarnOnce("recycled value", "The game could not count what the player ship would recycle for ("
                    + __exception.GetType().Name + ": " + __exception.Message
                    + "); it is counted with items that have no crafting data as 0 alloys.");
            }
            catch (Exception e) { __result = 0; Log.Failure("Counting what the player ship would recycle for", e); }
            return null;
        }

        // The player ship's deconstructible modules and the carryables on it, counted from the crafting
        // catalogue, skipping items that are not in it.
        private static int RecycledValueSkippingUnknown() {
            // Counts alloys from the crafting catalogue.
            CraftingDataContainer data = CraftingDataContainer.Instance;
            int total = 0;
            PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
            CraftableItemDef moduleDef = null;
            if (ship != null) {
                foreach (CellModule cell in ship.GetAllModules()) {
                    // Only modules that may be deconstructed and have a build box are counted.
                    if (cell == null || !cell.BuildingConstraints.AllowDeconstruction || cell.BuildBoxRef == null) continue;
                    // Composite weapons are looked up by their composite data guid; the shared
                    // moduleDef is filled by each lookup.
                    if (cell is CompositeWeaponModule weapon && data.TryGetByGuid(weapon.CompositeDataRef.AssetGuid, ref moduleDef)) {
                        total += moduleDef.CraftingRules.Recycle.Amount;
                    } else if (data.TryGetByGuid(cell.BuildBoxRef.AssetGuid, ref moduleDef) && moduleDef.Asset != null) {
                        total += moduleDef.CraftingRules.Recycle.Amount;
                    }
                }
            }
            CraftableItemDef itemDef = null;
            // Carryables the game reports on the ship; weapon crates are looked up by their weapon
            // data guid.
            foreach (CarryableObject carryable in MissionHelper.GetAllCarryablesOnShip()) {
                if (carryable is CompositeWeaponBuildBox crate && data.TryGetByGuid(crate.WeaponDataRef.AssetGuid, ref itemDef)) {
                    total += itemDef.CraftingRules.Recycle.Amount;
                } else if (carryable == null) {
                    continue;
                } else if ((itemDef = data.GetAssetDefById(carryable.assetGuid, false)) != null) {
                    total += itemDef.CraftingRules.Recycle.Amount;
                } else {
                    // Items missing from the catalogue add nothing and are logged once per guid.
                    Log.InfoOnce("no recycle value " + carryable.assetGuid.AsHex(),
                        "The end-of-mission tally counts " + carryable.name + " (" + carryable.assetGuid.AsHex()
                        + ") as 0 alloys: it has no crafting data, so it isn't one of the game's items.");
                }
            }
            return total;
        }

        private static int[] StartValues() {
            // The host uses what it measured; everyone else reads it from the room.
            if (_hostStart != null && PhotonNetwork.IsMasterClient) return _hostStart;
            // A missing property, or one that isn't an int array, gives null.
            if (PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeyStart, out object value))
                return value as int[];
            return null;
        }

        // With more than one ship, the player ship's starting value is the one measured for that ship.
        [GamePatch(Feature, "GameSessionSuppliesManager", "GetPlayerShipStartingAlloyValue", PatchKind.Postfix)]
        static void StartingValuePostfix(ref int __result) {
            // With fewer than two ships, the game's own value stands.
            if (FleetSession.ShipCount < 2) return;
            int[] starts = StartValues();
            int slot = FleetShips.Slot(ClientGame.Current != null ? ClientGame.Current.PlayerShip : null);
            // Used only when values exist and the player ship's slot is within them; otherwise the
            // game's value stays.
            if (starts != null && slot >= 0 && slot < starts.Length) __result = starts[slot];
        }

        // The end-of-mission tally is taken for the player's own crew ship (else the one in view): it is
        // pinned and shown, the tally runs with it as the ambient ship, and the players' bonuses are cut
        // down to that ship's share.
        [GamePatch(Feature, "CG.GameLoopStateMachine.GameStates.GSIngame", "OnGameEnded", PatchKind.Prefix)]
        static void GameEndedPrefix(ClientGameState state, out bool __state) {
            // Stays false until the override is opened, so the finalizer never ends one that was
            // not begun.
            __state = false;
            PlayerControlledShip ensure = null;
            try {
                // Only the mission-result ending takes the tally for one ship.
                if (state == ClientGameState.MissionResult && Active) {
                    // The local player's crew ship first, then the ship in view.
                    int alloy = FleetShips.CrewSlot(FleetShips.LocalActor);
                    if (alloy < 0) alloy = FleetShips.Slot(FleetShips.ViewShip);
                    if (Valid(alloy)) {
                        // Pinning keeps Frame from switching away while the tally reads the shared
                        // fields.
                        _pinned = alloy;
                        _tallySlot = alloy;
                        Show(GameSessionSuppliesManager.Instance, alloy);
                        ensure = FleetShips.BySlot(alloy);
                    }
                }
            }
            catch (Exception e) { Log.Failure("Tallying the player's own ship", e); }
            // Opened even when ensure is null, to pair with the finalizer's EndOverride.
            ShipRedirect.BeginOverride(ensure);
            __state = true;
        }
        [GamePatch(Feature, "CG.GameLoopStateMachine.GameStates.GSIngame", "OnGameEnded", PatchKind.Finalizer)]
        static void GameEndedFinalizer(bool __state) {
            // Cleared whether or not the tally ran or threw, so the bonus postfixes return to
            // normal.
            _tallySlot = -1;
            if (__state) ShipRedirect.EndOverride();
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "GetTotalPlayerAlloyBonus", PatchKind.Postfix, Optional = true)]
        static void AlloyBonusPostfix(GameSessionSuppliesManager __instance, ref int __result) {
            // During the tally, the room-wide alloy bonus is replaced by the tallied ship's crew
            // share.
            if (_tallySlot >= 0) __result = TallyShare(__instance, true, __result);
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "GetTotalPlayerBiomassBonus", PatchKind.Postfix, Optional = true)]
        static void BiomassBonusPostfix(GameSessionSuppliesManager __instance, ref int __result) {
            // Same as for alloys, with biomass bonuses.
            if (_tallySlot >= 0) __result = TallyShare(__instance, false, __result);
        }

        private static int TallyShare(GameSessionSuppliesManager manager, bool alloy, int roomBonus) {
            try {
                int[] shares = BonusShares(manager, alloy, roomBonus);
                // Uses the same crew split as the starting amounts; an out-of-range slot keeps the
                // room total.
                return _tallySlot < shares.Length ? shares[_tallySlot] : roomBonus;
            }
            catch (Exception e) { Log.Failure("Tallying the player's own ship's starting bonus", e); }
            // On failure the room total stands.
            return roomBonus;
        }

        // ===================================================================== //
        //  Item upgrades that need a number (air tanks, cloning bays)           //
        // ===================================================================== //

        // The game's own methods, called to tell a rule that its ship's level changed.
        private static readonly Action<ModDynamicCondition> RuleCheck = ShipRedirect.Bind<Action<ModDynamicCondition>>(
            GameMember.Method(typeof(ModDynamicCondition), "CheckIfActive"));
        /// <summary>
        /// Bound delegates may be null when the method is missing; RefreshRules then skips that
        /// kind of rule.
        /// </summary>
        private static readonly Action<ModValueResourceCount, int> RuleAmountChanged = ShipRedirect.Bind<Action<ModValueResourceCount, int>>(
            GameMember.Method(typeof(ModValueResourceCount), "OnResourceChanged"));

        /// <summary>
        /// Rules tied to one ship that read its alloys or biomass; a weak reference keeps this list
        /// from holding rules alive.
        /// </summary>
        private static readonly List<ResourceRule> Rules = new List<ResourceRule>();
        private sealed class ResourceRule { public WeakReference Rule; public PlayerControlledShip Ship; public bool Biomass; }

        // A rule's own ship's level, when that ship has one; otherwise the game's own number stays.
        private static bool OwnAmount(object rule, ResourceType type, out int amount) {
            // Returns false, so the caller keeps the game's number, for other resource types, an
            // inactive fleet, a rule with no known ship, or a ship with no level yet.
            amount = 0;
            bool biomass = type == ResourceType.Biomass;
            if (!biomass && type != ResourceType.Alloys) return false;
            if (!Active) return false;
            int slot = FleetShips.Slot(ShipStatRules.RuleShip(rule));
            if (!Valid(slot) || !(biomass ? HasBiomass[slot] : HasAlloy[slot])) return false;
            amount = biomass ? Biomass[slot] : Alloy[slot];
            return true;
        }

        private static void Register(object rule, ResourceType type) {
            bool biomass = type == ResourceType.Biomass;
            if (!biomass && type != ResourceType.Alloys) return;
            // Removing any earlier entry first means a rule that initializes again is listed once.
            Unregister(rule);
            PlayerControlledShip ship = ShipStatRules.RuleShip(rule);
            // Rules without a ship are not tracked and keep following the game's shared number.
            if (ship != null) Rules.Add(new ResourceRule { Rule = new WeakReference(rule), Ship = ship, Biomass = biomass });
        }

        private static void Unregister(object rule) {
            for (int i = Rules.Count - 1; i >= 0; i--) if (Rules[i].Rule.Target == rule) Rules.RemoveAt(i);
        }

        [GamePatch(Feature, "Gameplay.Utilities.ResourceCountModRule", "OnDestroy", PatchKind.Postfix, Optional = true)]
        [GamePatch(Feature, "Gameplay.Utilities.ModValueResourceCount", "OnDestroy", PatchKind.Postfix, Optional = true)]
        static void RuleDestroyPostfix(object __instance) { if (Rules.Count > 0) Unregister(__instance); }

        // A change to one ship's own stored level is told to every rule that reads that ship's store, by
        // the game's own methods, with only the number swapped.
        private static void RefreshRules(int slot, bool biomass) {
            // Nothing is registered: nothing to tell.
            if (Rules.Count == 0) return;
            int own = biomass ? Biomass[slot] : Alloy[slot];
            // Walks backwards so dead entries can be removed in place.
            for (int i = Rules.Count - 1; i >= 0; i--) {
                ResourceRule r = Rules[i];
                object target = r.Rule.Target;
                if (target == null || r.Ship == null) { Rules.RemoveAt(i); continue; }
                // Only rules reading this resource on the changed ship are told.
                if (r.Biomass != biomass || FleetShips.Slot(r.Ship) != slot) continue;
                try {
                    // Conditions are asked to recheck themselves; per-item counters are given the
                    // new level. A failure in one rule is logged and the loop goes on.
                    if (target is ModDynamicCondition condition) { if (RuleCheck != null) RuleCheck(condition); }
                    else if (target is ModValueResourceCount perItem) { if (RuleAmountChanged != null) RuleAmountChanged(perItem, own); }
                }
                catch (Exception e) { Log.Failure("Updating an item rule that counts " + (biomass ? "biomass" : "alloys"), e); }
            }
        }

        // A "more than / less than" rule compares against its own ship's level.
        [GamePatch(Feature, "Gameplay.Utilities.ResourceCountModRule", "ShouldApply", PatchKind.Prefix, Optional = true)]
        static bool CountRulePrefix(ResourceCountModRule __instance, bool ___isLess, ref bool __result) {
            if (!OwnAmount(__instance, __instance.ResourceType, out int own)) return true;
            // For example, with Value 20 and an own level of 15, a less-than rule applies and a
            // more-than rule doesn't.
            __result = ___isLess ? own < __instance.Value : own > __instance.Value;
            return false;
        }

        // Rules are registered when they start, and per-item amounts start at and follow their own ship's level.
        [GamePatch(Feature, "Gameplay.Utilities.ResourceCountModRule", "OnInitialize", PatchKind.Postfix, Optional = true)]
        static void CountRuleInitPostfix(ResourceCountModRule __instance) { Register(__instance, __instance.ResourceType); }
        /// <summary>
        /// Registers the rule and, when its ship has a level, starts its count from that level
        /// rather than the shared number.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Utilities.ModValueResourceCount", "OnInitialize", PatchKind.Postfix, Optional = true)]
        static void PerRuleInitPostfix(ModValueResourceCount __instance, ref int ____currentAmount) {
            Register(__instance, __instance.ResourceType);
            if (OwnAmount(__instance, __instance.ResourceType, out int own)) ____currentAmount = own;
        }
        [GamePatch(Feature, "Gameplay.Utilities.ModValueResourceCount", "OnResourceChanged", PatchKind.Prefix, Optional = true)]
        static void PerRuleChangedPrefix(ModValueResourceCount __instance, ref int newAmount) {
            // Whatever number the game passes in, a rule whose ship has a level gets that ship's
            // own level.
            if (OwnAmount(__instance, __instance.ResourceType, out int own)) newAmount = own;
        }
    }
}

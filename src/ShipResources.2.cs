using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using CG;
using CG.Ship.Modules;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// The alloys and biomass each ship carries, and the two ways they are spent: made, and put into an upgrade.
    ///
    /// The game's supply manager holds one alloy figure and one biomass figure. Every read of those figures that the game's fabricator, upgrade and
    /// clone-tube code makes is pointed at the ship it is reading beside, and every change made through the two Modify methods lands on one ship and is
    /// notified to every seat, tagged with that ship, so all seats hold the same per-ship figures. The manager's own fields hold the figures of the ship
    /// being looked at.
    ///
    /// When only one ship is left, what it holds becomes the session's single figure again.
    /// </summary>
    internal static class ShipResources
    {
        public const string Feature = "Per-ship resources";
        private const int Tag = 1447249490; // "VCFS"
        // Each ship's starting alloy value, worked out by the host and published in the room's properties for anyone joining later.
        private const string KeyStart = "VCF_ResStart";
        private const int Slots = 6;
        private static int[] _hostStart; // each ship's value, as worked out by this seat while it is the host
        private static bool _wasActive;

        // The figure each ship holds, as last notified.
        private static readonly int[] Alloy = new int[Slots];
        private static readonly int[] Biomass = new int[Slots];
        private static readonly bool[] HasAlloy = new bool[Slots];
        private static readonly bool[] HasBiomass = new bool[Slots];

        // What a change is being made FOR right now: one entry per nested change, -1 where the change named no ship.
        private static readonly List<int> Attributed = new List<int>();

        private static int _shown = -1; // what the manager's own fields hold now; -1 until anything is shown
        private static int _pinned = -1; // the ship whose figures are shown whatever is being looked at; -1 when none
        private static int _survivor = -1; // the ship left alone when the others were lost

        private static readonly FieldInfo AlloyField = GameMember.Field(typeof(GameSessionSuppliesManager), "_alloyAmount");
        private static readonly FieldInfo BiomassField = GameMember.Field(typeof(GameSessionSuppliesManager), "_biomassAmount");
        private static readonly FieldInfo TabData = GameMember.Field(typeof(FabricatorActionTab), "data");
        private static readonly FieldInfo DataLogic = GameMember.Field(typeof(FabricatorData), "logic");
        private static readonly FieldInfo StateTube = GameMember.Field(typeof(CloneTubeState), "CloneTube");
        private static readonly MethodInfo GetAlloy = AccessTools.PropertyGetter(typeof(GameSessionSuppliesManager), "AlloyAmount");
        private static readonly MethodInfo GetBiomass = AccessTools.PropertyGetter(typeof(GameSessionSuppliesManager), "BiomassAmount");
        private static readonly MethodInfo ModAlloy = AccessTools.Method(typeof(GameSessionSuppliesManager), "ModifyAlloyCount");
        private static readonly MethodInfo ModBiomass = AccessTools.Method(typeof(GameSessionSuppliesManager), "ModifyBiomassCount");
        private static readonly MethodInfo AlloyForMethod = AccessTools.Method(typeof(ShipResources), nameof(AlloyFor));
        private static readonly MethodInfo BiomassForMethod = AccessTools.Method(typeof(ShipResources), nameof(BiomassFor));
        private static readonly MethodInfo ModifyAlloyForMethod = AccessTools.Method(typeof(ShipResources), nameof(ModifyAlloyFor));
        private static readonly MethodInfo ModifyBiomassForMethod = AccessTools.Method(typeof(ShipResources), nameof(ModifyBiomassFor));


        /// <summary>
        /// Whether the figures this mod holds, and shares between the seats, are the ones playing.
        /// </summary>
        public static bool Active => FleetShips.Active && Patcher.IsReady(Feature);


        /// <summary>
        /// The per-ship alloys and biomass, for the dump: what each ship is holding, and which ship is shown.
        /// </summary>
        public static string Describe()
        {
            var text = new StringBuilder();
            for (var slot = 0; slot < ShipSlots; slot++) text.Append("ship ").Append(slot + 1).Append(' ').Append(Alloy[slot]).Append(" alloys / ").Append(Biomass[slot]).Append(" biomass, ");
            return text.Append("shown ").Append(_shown + 1).ToString();
        }

        /// <summary>
        /// The ships in use are the larger of the published and planned counts, held between 1 and
        /// the six slots.
        /// </summary>
        private static int ShipSlots => Mathf.Clamp(Mathf.Max(FleetShips.PublishedCount, FleetSession.ShipCount), 1, Slots);
        private static bool Valid(int slot) => slot >= 0 && slot < Slots;


        // ===================================================================
        // Which ship it is for
        // ===================================================================

        /// <summary>
        /// The ship whose own figures a reader's numbers are: a fabricator tab goes through its data, the data through its logic, a clone tube's state
        /// through its tube, and the component that is left through the ship that owns it. -1 is no owner.
        /// </summary>
        private static int SlotOf(object context)
        {
            // Tab to data to logic, and clone-tube state to tube, are unwrapped in that order; a
            // missing link ends as no owner.
            if (context is FabricatorActionTab) context = GameMember.Read<object>(TabData, context, null);
            if (context is FabricatorData) context = GameMember.Read<object>(DataLogic, context, null);
            if (context is CloneTubeState) context = GameMember.Read<object>(StateTube, context, null);
            if (context == null) return -1;

            var component = context as Component;
            // A reader that is not a component, such as a compiler-made class, is resolved through
            // its outer component.
            if (component == null) component = ShipRedirect.OuterComponent(context);
            var owner = component != null ? FleetShips.OwnerOf(component) : null;

            return owner != null ? FleetShips.Slot(owner) : -1;
        }

        /// <summary>
        /// The ship whose figures should be shown: the pinned ship, else the ship being looked at, else the first.
        /// </summary>
        private static int Desired()
        {
            // A pinned ship outranks what is being looked at; with no valid view, ship 1 is shown.
            if (_pinned >= 0) return _pinned;
            var slot = FleetShips.Slot(FleetShips.ViewShip);
            return Valid(slot) ? slot : 0;
        }

        private static int Shown() { if (_shown < 0) _shown = Desired(); return _shown; }


        // ===================================================================
        // The supply manager's reads and changes
        //
        // These stand in for the manager's own members wherever the patched game code calls them; the context they are given is the reader's own
        // first argument.
        // ===================================================================

        public static int AlloyFor(GameSessionSuppliesManager manager, object context)
        {
            if (!Active) return manager.AlloyAmount;
            var slot = SlotOf(context);
            // A reader with no ship, or a ship not yet notified, sees the session's single figure.
            if (!Valid(slot) || !HasAlloy[slot]) return manager.AlloyAmount;
            return Alloy[slot];
        }

        public static int BiomassFor(GameSessionSuppliesManager manager, object context)
        {
            if (!Active) return manager.BiomassAmount;
            var slot = SlotOf(context);
            if (!Valid(slot) || !HasBiomass[slot]) return manager.BiomassAmount;
            return Biomass[slot];
        }

        public static void ModifyAlloyFor(GameSessionSuppliesManager manager, int add, ResourceChangeAlloy cause, GUIDUnion guid, object context)
        {
            // The slot is pushed before the game's change and popped in finally, so a nested
            // change or a throwing one never leaves a stale ship behind for the next change.
            Attributed.Add(Active ? SlotOf(context) : -1);
            try { manager.ModifyAlloyCount(add, cause, guid); }
            finally { Attributed.RemoveAt(Attributed.Count - 1); }
        }

        public static void ModifyBiomassFor(GameSessionSuppliesManager manager, int add, ResourceChangeBiomass cause, GUIDUnion guid, object context)
        {
            Attributed.Add(Active ? SlotOf(context) : -1);
            try { manager.ModifyBiomassCount(add, cause, guid); }
            finally { Attributed.RemoveAt(Attributed.Count - 1); }
        }

        [GamePatch(Feature, "Gameplay.Factory.CarryableFactoryLogic", "Print", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.Factory.CarryableFactoryLogic+<DoPrintProcess>d__47", "MoveNext", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.Factory.CarryableFactoryLogic+<>c__DisplayClass47_0", "<DoPrintProcess>b__1", PatchKind.Transpiler)]
        [GamePatch(Feature, "Gameplay.Factory.CarryableFactoryLogic+<DoRecycleProcess>d__50", "MoveNext", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.FabricatorModule", "Upgrade", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Modules.FabricatorModule", "UpgradeInternal", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Ship.Hull.HomunculusAndBiomassSocket", "<Start>b__12_0", PatchKind.Transpiler)]
        [GamePatch(Feature, "CloneTubeHealing", "RemainingBiomass", PatchKind.Transpiler)]
        [GamePatch(Feature, "CloneTubeHealing", "DeductBiomass", PatchKind.Transpiler)]
        [GamePatch(Feature, "FabricatorData", "CanPrint", PatchKind.Transpiler)]
        [GamePatch(Feature, "FabricatorData", "PrintNow", PatchKind.Transpiler)]
        [GamePatch(Feature, "FabricationTab", ".ctor", PatchKind.Transpiler)]
        [GamePatch(Feature, "FabricationTab", "CheckErrors", PatchKind.Transpiler)]
        [GamePatch(Feature, "FabricationTab", "CanAfford", PatchKind.Transpiler)]
        [GamePatch(Feature, "UpgradeTab", ".ctor", PatchKind.Transpiler)]
        [GamePatch(Feature, "UpgradeTab", "CheckErrors", PatchKind.Transpiler)]
        private static IEnumerable<CodeInstruction> ResourceTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var replaced = 0;
            foreach (var instruction in instructions)
            {
                MethodInfo helper = null;
                // Only direct calls and virtual calls are swapped; the helper is static, so the
                // receiver already on the stack becomes its first argument, and the context pushed
                // next becomes its last.
                if (instruction.operand is MethodInfo called && (instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call))
                {
                    if (called == GetAlloy) helper = AlloyForMethod;
                    else if (called == GetBiomass) helper = BiomassForMethod;
                    else if (called == ModAlloy) helper = ModifyAlloyForMethod;
                    else if (called == ModBiomass) helper = ModifyBiomassForMethod;
                }

                if (helper == null)
                {
                    yield return instruction;
                    continue;
                }

                // The reader itself is the context: load it before the call, which takes the call's labels and blocks.
                var context = new CodeInstruction(OpCodes.Ldarg_0);
                context.labels.AddRange(instruction.labels);
                context.blocks.AddRange(instruction.blocks);
                yield return context;
                yield return new CodeInstruction(OpCodes.Call, helper);
                replaced++;
            }

            // A patched method that no longer touches the four members is reported, because its
            // reads would quietly go back to the single session figure.
            if (replaced == 0)
                Log.Warn("Per-ship resources: " + original.DeclaringType.FullName + "." + original.Name + " no longer uses the resources; the game may have changed.");
        }


        // ===================================================================
        // Notifying the seats
        //
        // A change for one ship is sent as the game's own notification, with the item guid extended by the tag and the ship's slot.
        // ===================================================================

        private static int[] Tagged(GUIDUnion guid, int slot)
        {
            var parts = guid.AsIntArray();
            return new[] { parts[0], parts[1], parts[2], parts[3], Tag, slot };
        }

        private static bool Untag(ref int[] guid, out int slot)
        {
            slot = -1;
            var parts = guid;
            // A guid is taken as tagged only when it has six parts, the tag in the fifth and a
            // valid slot in the sixth. The four-part guid is restored for the game's code.
            if (parts == null || parts.Length != 6 || parts[4] != Tag || !Valid(parts[5])) return false;
            slot = parts[5];
            guid = new[] { parts[0], parts[1], parts[2], parts[3] };
            return true;
        }

        private static void Send(GameSessionSuppliesManager manager, int slot, bool alloy, int value, bool voice, byte cause, GUIDUnion guid)
        {
            if (!Valid(slot)) return;
            // Biomass never goes below zero; alloys are sent as worked out, negative included.
            if (!alloy) value = Mathf.Max(0, value);
            manager.photonView.RPC(alloy ? "NotifyAlloyChange" : "NotifyBiomassChange", RpcTarget.All, value, voice, cause, Tagged(guid, slot));
        }

        /// <summary>
        /// The innermost change wins. A change that named no ship goes to the local player's ship,
        /// else the first, and is warned about once.
        /// </summary>
        private static int AttributedSlot()
        {
            var slot = Attributed.Count > 0 ? Attributed[Attributed.Count - 1] : -1;
            if (Valid(slot)) return slot;
            slot = FleetShips.Slot(CG.Game.ClientGame.Current != null ? CG.Game.ClientGame.Current.PlayerShip : null);
            if (!Valid(slot)) slot = 0;
            Log.WarnOnce("resources unattributed", "A resource change did not say which ship it is for; it goes to ship " + (slot + 1) + ".");
            return slot;
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "ModifyAlloyCount", PatchKind.Prefix)]
        private static bool ModifyAlloyPrefix(GameSessionSuppliesManager __instance, int alloyAddition, ResourceChangeAlloy resourceChangeAlloy, GUIDUnion itemGuid)
        {
            if (!Active) return true;
            // Only the manager's owner sends notifications; every other seat drops the change,
            // since the owner's broadcast will carry it back with the ship's slot.
            if (!__instance.photonView.IsMine) return false;
            var slot = AttributedSlot();
            // The new figure is sent as an absolute value worked from the ship's own last notified
            // figure, or the session's figure while none has been notified. Ship 2 with 40 alloys
            // given 10 sends 50, whatever ship 1 shows.
            Send(__instance, slot, true, (HasAlloy[slot] ? Alloy[slot] : __instance.AlloyAmount) + alloyAddition, true, (byte)resourceChangeAlloy, itemGuid);
            return false;
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "ModifyBiomassCount", PatchKind.Prefix)]
        private static bool ModifyBiomassPrefix(GameSessionSuppliesManager __instance, int biomassAddition, ResourceChangeBiomass resourceChangeBiomass, GUIDUnion itemGuid)
        {
            if (!Active) return true;
            if (!__instance.photonView.IsMine) return false;
            var slot = AttributedSlot();
            Send(__instance, slot, false, (HasBiomass[slot] ? Biomass[slot] : __instance.BiomassAmount) + biomassAddition, true, (byte)resourceChangeBiomass, itemGuid);
            return false;
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "SetAlloyAmountNoNotification", PatchKind.Prefix)]
        private static bool SetAlloyPrefix(GameSessionSuppliesManager __instance, int alloyAmount, ResourceChangeAlloy changeCause)
        {
            if (!Active) return true;
            if (!__instance.photonView.IsMine) return false;
            // Every ship in use is given the game's new figure. A Debug change touches only the
            // shown ship, so a debug edit lands where the player is looking.
            for (var slot = 0; slot < ShipSlots; slot++)
            {
                if (changeCause == ResourceChangeAlloy.Debug && slot != Shown()) continue;
                // Ship 1 always takes the game's amount; the others may have their own starting
                // numbers at session start or load.
                var amount = slot > 0 ? StartAlloys(__instance, slot, alloyAmount, changeCause) : alloyAmount;
                Send(__instance, slot, true, amount, false, (byte)changeCause, GUIDUnion.Empty());
            }
            return false;
        }

        /// <summary>
        /// What a ship other than the first starts with: its plan's own number, the game's own amount where the plan asks for it, else the session's.
        /// </summary>
        private static int StartAlloys(GameSessionSuppliesManager manager, int slot, int sessionAmount, ResourceChangeAlloy changeCause)
        {
            // Only session start and loaded saves use a plan's number; any other cause sets every
            // ship to the session's amount.
            if (changeCause != ResourceChangeAlloy.SessionStart && changeCause != ResourceChangeAlloy.LoadedSave) return sessionAmount;

            var plan = FleetSession.Current;
            var ship = plan != null ? plan.Ship(slot) : null;
            // -2 means the plan follows the session amount; any other negative means the game's
            // own player alloy bonus.
            if (ship == null || ship.StartAlloys == -2) return sessionAmount;

            var amount = ship.StartAlloys >= 0 ? ship.StartAlloys : manager.GetTotalPlayerAlloyBonus();
            Log.Info("Ship " + (slot + 1) + " starts with " + amount + " alloys (" + (ship.StartAlloys >= 0 ? "its CUSTOM loadout's" : "the game's own amount") + "); ship 1 with " + sessionAmount + ".");
            return amount;
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "SetBiomassAmountNoNotification", PatchKind.Prefix)]
        private static bool SetBiomassPrefix(GameSessionSuppliesManager __instance, int biomassAmount, ResourceChangeBiomass changeCause)
        {
            if (!Active) return true;
            if (!__instance.photonView.IsMine) return false;
            for (var slot = 0; slot < ShipSlots; slot++)
            {
                if (changeCause == ResourceChangeBiomass.Debug && slot != Shown()) continue;
                Send(__instance, slot, false, biomassAmount, false, (byte)changeCause, GUIDUnion.Empty());
            }
            return false;
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "OnPlayerEnteredRoom", PatchKind.Prefix)]
        private static bool PlayerEnteredPrefix(GameSessionSuppliesManager __instance, Photon.Realtime.Player newPlayer)
        {
            if (!Active) return true;
            if (!__instance.photonView.IsMine) return false;
            // A joining player is sent every ship that has a figure, not just the ships in use, so
            // it holds the same per-ship figures as the host.
            for (var slot = 0; slot < Slots; slot++)
            {
                if (HasAlloy[slot])
                    __instance.photonView.RPC("NotifyAlloyChange", newPlayer, Alloy[slot], false, (byte)2, Tagged(GUIDUnion.Empty(), slot));
                if (HasBiomass[slot])
                    __instance.photonView.RPC("NotifyBiomassChange", newPlayer, Biomass[slot], false, (byte)2, Tagged(GUIDUnion.Empty(), slot));
            }
            return false;
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "NotifyAlloyChange", PatchKind.Prefix)]
        private static bool NotifyAlloyPrefix(GameSessionSuppliesManager __instance, int newAlloyAmount, ref int[] itemGuidArray)
        {
            // Untagged notifications are the game's own and go through untouched. Tagged ones
            // always update the per-ship figures first.
            if (!Untag(ref itemGuidArray, out var slot)) return true;
            Alloy[slot] = newAlloyAmount;
            HasAlloy[slot] = true;
            // Only the shown ship's notification reaches the manager's fields; the others are
            // stored and swallowed.
            if (slot == Shown()) return true;

            // Another ship's figure changed: the shown figure stays, but the fabricators are told to look again.
            try
            {
                if (CG.Game.ClientGame.Current != null)
                    CG.Game.ClientGame.Current.ModelEventBus.OnAlloysChangedSilent.Publish(__instance.AlloyAmount);
            }
            catch (Exception e)
            {
                Log.Failure("Refreshing the other ship's fabricator", e);
            }
            return false;
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "NotifyBiomassChange", PatchKind.Prefix)]
        private static bool NotifyBiomassPrefix(int newBiomassAmount, ref int[] itemGuidArray)
        {
            if (!Untag(ref itemGuidArray, out var slot)) return true;
            Biomass[slot] = Mathf.Max(0, newBiomassAmount);
            HasBiomass[slot] = true;
            // As with alloys, only the shown ship's biomass goes on to the manager.
            return slot == Shown();
        }


        // ===================================================================
        // What is shown
        // ===================================================================

        /// <summary>
        /// Puts a ship's figures into the manager's own fields without notifying anyone.
        /// </summary>
        private static void Show(GameSessionSuppliesManager manager, int slot)
        {
            // _shown is set even with no manager, so Frame does not keep retrying the same ship.
            _shown = slot;
            if (manager == null) return;
            var events = CG.Game.ClientGame.Current != null ? CG.Game.ClientGame.Current.ModelEventBus : null;
            // A ship with no notified figure leaves the manager's field as it is, rather than
            // showing a zero that was never sent.
            if (HasAlloy[slot] && AlloyField != null)
            {
                AlloyField.SetValue(manager, Alloy[slot]);
                if (events != null) events.OnAlloysChangedSilent.Publish(Alloy[slot]);
            }
            if (HasBiomass[slot] && BiomassField != null)
            {
                BiomassField.SetValue(manager, Biomass[slot]);
                if (events != null) events.OnBiomassChangedSilent.Publish(Biomass[slot]);
            }
        }

        /// <summary>
        /// Once a frame: shows the ship that should be shown, and when the scheme stops, leaves the surviving ship's figures as the session's.
        /// </summary>
        public static void Frame()
        {
            var manager = GameSessionSuppliesManager.Instance;
            if (manager == null) return;

            if (Active)
            {
                _wasActive = true;
                var desired = Desired();
                // Showing happens only on a change of ship, so the silent events fire once a
                // switch, not every frame.
                if (desired != _shown) Show(manager, desired);
                return;
            }

            // The hand-back below runs once, on the first frame after the scheme goes off.
            if (!_wasActive) return;
            _wasActive = false;

            // When no ship loss was seen, a lone ship left in the list is taken as the survivor.
            if (_survivor < 0)
            {
                var ships = FleetShips.All;
                var only = ships.Count == 1 ? FleetShips.Slot(ships[0]) : -1;
                if (Valid(only)) _survivor = only;
            }
            if (_survivor >= 0)
            {
                Show(manager, _survivor);
                // The owner writes the survivor's figures back as the session's. Active is false
                // by now, so the Set prefixes let the game's own code run and notify everyone.
                if (manager.photonView.IsMine)
                {
                    manager.SetAlloyAmountNoNotification(Alloy[_survivor], ResourceChangeAlloy.SessionStart);
                    manager.SetBiomassAmountNoNotification(Biomass[_survivor], ResourceChangeBiomass.SessionStart);
                }
            }
            // All per-ship figures are cleared afterwards; a later run starts from fresh
            // notifications.
            Reset();
        }

        public static void OnShipLost(CG.Space.PlayerControlledShip ship)
        {
            if (!Active) return;
            var slot = FleetShips.Slot(ship);
            if (!Valid(slot)) return;
            var alive = FleetShips.AliveSlots();
            alive.Remove(slot);
            // Only losing the last but one ship pins anything. The survivor is shown from then on,
            // whatever is being looked at.
            if (alive.Count != 1) return;
            _survivor = alive[0];
            _pinned = _survivor;
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "Awake", PatchKind.Postfix)]
        private static void ManagerAwakePostfix()
        {
            // A new manager means a new session. The host's worked-out starting values go too, so
            // StartValues falls back to the room's published ones.
            Reset();
            _hostStart = null;
        }

        private static void Reset()
        {
            for (var slot = 0; slot < Slots; slot++)
            {
                Alloy[slot] = 0;
                Biomass[slot] = 0;
                HasAlloy[slot] = false;
                HasBiomass[slot] = false;
            }
            Attributed.Clear();
            _shown = -1;
            _pinned = -1;
            _survivor = -1;
            _wasActive = false;
        }

        [GamePatch(Feature, "FabricationTab", "UpdateAlloyLabel", PatchKind.Prefix)]
        private static void FabricationLabelPrefix(FabricatorActionTab __instance, ref int obj)
        {
            if (Active) obj = AlloyFor(GameSessionSuppliesManager.Instance, __instance);
        }

        [GamePatch(Feature, "UpgradeTab", "OnAlloysUpdated", PatchKind.Prefix)]
        private static void UpgradeLabelPrefix(FabricatorActionTab __instance, ref int alloys)
        {
            if (Active) alloys = AlloyFor(GameSessionSuppliesManager.Instance, __instance);
        }


        // ===================================================================
        // Learning at a fabricator
        // ===================================================================

        [GamePatch(Feature, "CG.Ship.Modules.FabricatorModule", "TryAddItemToSharedUnlockPool", PatchKind.Prefix)]
        private static void AttributedPatch(Component __instance) => ShipRedirect.BeginOverride(
                FleetShips.Active ? FleetShips.OwnerOf(__instance) : null);

        [GamePatch(Feature, "CG.Ship.Modules.FabricatorModule", "TryAddItemToSharedUnlockPool", PatchKind.Finalizer)]
        private static void AttributedFinalizer() => ShipRedirect.EndOverride();

        /// <summary>
        /// A player's perks are added only at the fabricator of the ship they crew.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.FabricatorModule", "TryAddPlayerPerkUnlocksToSharedUnlocks", PatchKind.Prefix)]
        private static bool PerkUnlocksPrefix(Component __instance, CG.Game.Player.Player playerCharacter)
        {
            if (!FleetShips.Active || playerCharacter == null) return true;
            var slot = FleetShips.CrewSlot(playerCharacter.ActorId);
            // A player with no crew slot is allowed at any fabricator.
            return slot < 0 || slot == FleetShips.Slot(FleetShips.OwnerOf(__instance));
        }

        [GamePatch(Feature, "CG.Ship.Modules.FabricatorModule", "ItemAddedToSharedUnlockPool", PatchKind.Prefix)]
        private static void LearnedPrefix(Component __instance) => ShipEvents.BeginFor(__instance);

        [GamePatch(Feature, "CG.Ship.Modules.FabricatorModule", "ItemAddedToSharedUnlockPool", PatchKind.Finalizer)]
        private static void LearnedFinalizer() => ShipEvents.End();

        [GamePatch(Feature, "CG.Ship.Status.SharedUnlockPoolEvent", "ItemAddedToSharedUnlockPoolFired", PatchKind.Prefix)]
        private static bool LearnedEventPrefix() => !ShipEvents.ForeignToLocal();


        // ===================================================================
        // Starting values
        // ===================================================================

        /// <summary>
        /// On the host, works out each ship's starting alloy value against that ship, and publishes them in the room.
        /// </summary>
        [GamePatch(Feature, "GameSessionSuppliesManager", "Start", PatchKind.Postfix)]
        private static void ManagerStartPostfix(GameSessionSuppliesManager __instance)
        {
            try
            {
                // Only the host works these out, in a session rather than the hub, and only while
                // the scheme is on.
                if (GameSessionManager.InHub || !PhotonNetwork.IsMasterClient || !Active || PhotonNetwork.CurrentRoom == null) return;

                var values = new int[ShipSlots];
                for (var slot = 0; slot < values.Length; slot++)
                {
                    var ship = FleetShips.BySlot(slot);
                    if (ship == null) continue;
                    // The recycled value is read with the redirect pointing at that ship, so each
                    // ship is valued on its own; a slot with no ship stays 0.
                    ShipRedirect.BeginOverride(ship);
                    // EndOverride sits in finally so one failing ship does not leave the redirect
                    // in place for the rest.
                    try { values[slot] = __instance.GetPlayerShipRecycledAlloyValue(); }
                    finally { ShipRedirect.EndOverride(); }
                }

                _hostStart = values;
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { KeyStart, values } });
                Log.Info("Each ship's starting value in alloys: " + string.Join(", ", values.Select((v, i) => "ship " + (i + 1) + " " + v).ToArray()) + ".");
            }
            catch (Exception e)
            {
                Log.Failure("Working out each ship's starting value", e);
            }
        }

        private static int[] StartValues()
        {
            // The host uses its own copy; everyone else reads the room property, which joiners
            // also see.
            if (_hostStart != null && PhotonNetwork.IsMasterClient) return _hostStart;
            if (PhotonNetwork.CurrentRoom == null || !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeyStart, out var values)) return null;
            // Anything in the property that is not an int array counts as no values.
            return values as int[];
        }

        [GamePatch(Feature, "GameSessionSuppliesManager", "GetPlayerShipStartingAlloyValue", PatchKind.Postfix)]
        private static void StartingValuePostfix(ref int __result)
        {
            // A single-ship session keeps the game's own starting value.
            if (FleetSession.ShipCount < 2) return;
            var values = StartValues();
            var slot = FleetShips.Slot(CG.Game.ClientGame.Current != null ? CG.Game.ClientGame.Current.PlayerShip : null);
            // A slot past the published values, or no player ship, leaves the game's result.
            if (values != null && slot >= 0 && slot < values.Length) __result = values[slot];
        }


        // ===================================================================
        // The end of a game
        // ===================================================================

        /// <summary>
        /// When the game is won, the player's own ship is shown and tallied.
        /// </summary>
        [GamePatch(Feature, "CG.GameLoopStateMachine.GameStates.GSIngame", "OnGameEnded", PatchKind.Prefix)]
        private static void GameEndedPrefix(CG.Game.ClientGameState state)
        {
            CG.Space.PlayerControlledShip ship = null;
            try
            {
                if (state == CG.Game.ClientGameState.Won && Active)
                {
                    var slot = FleetShips.CrewSlot(FleetShips.LocalActor);
                    if (slot < 0) slot = FleetShips.Slot(FleetShips.ViewShip);
                    if (Valid(slot))
                    {
                        // Pinning keeps Frame from switching away while the end-of-game tally
                        // runs.
                        _pinned = slot;
                        Show(GameSessionSuppliesManager.Instance, slot);
                        ship = FleetShips.BySlot(slot);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Failure("Tallying the player's own ship", e);
            }
            // The override is begun even when ship is null, so the finalizer's EndOverride always
            // has one to close.
            ShipRedirect.BeginOverride(ship);
        }

        [GamePatch(Feature, "CG.GameLoopStateMachine.GameStates.GSIngame", "OnGameEnded", PatchKind.Finalizer)]
        private static void GameEndedFinalizer() => ShipRedirect.EndOverride();


        /// <summary>
        /// Gives a ship alloys and biomass; while the scheme is off, they go to the session's single figures.
        /// </summary>
        public static void Give(CG.Space.PlayerControlledShip ship, int alloys, int biomass)
        {
            var manager = GameSessionSuppliesManager.Instance;
            if (manager == null || !manager.photonView.IsMine) return;

            if (!Active)
            {
                if (alloys != 0) manager.ModifyAlloyCount(alloys, ResourceChangeAlloy.Reward, GUIDUnion.Empty());
                if (biomass != 0) manager.ModifyBiomassCount(biomass, ResourceChangeBiomass.Reward, GUIDUnion.Empty());
                return;
            }

            var slot = FleetShips.Slot(ship);
            if (!Valid(slot)) return;
            // 5 is passed as the change cause, the same cause sent for a Reward through the game's
            // own path.
            if (alloys != 0) Send(manager, slot, true, (HasAlloy[slot] ? Alloy[slot] : manager.AlloyAmount) + alloys, true, 5, GUIDUnion.Empty());
            if (biomass != 0) Send(manager, slot, false, (HasBiomass[slot] ? Biomass[slot] : manager.BiomassAmount) + biomass, true, 5, GUIDUnion.Empty());
        }
    }
}

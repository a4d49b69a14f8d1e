/*
 * Keeps a registration per clone tube module (its ship, the ship's view id and its tubes) and
 * rebuilds the game's SpawnSystem tube list from them whenever a module registers or clears,
 * numbering each tube Slot * SlotStride + position. Transpilers swap the game's list indexing for
 * lookups by that number, so a tube index sent by the host finds the same tube on every client.
 * Around TrySpawnPlayer, CheckSpawningFromQueue and SpawnPlayer, a prefix records the player being
 * spawned in _spawning and opens a ShipRedirect override for their ship, and a finalizer closes
 * it. NextFreeTubePrefix reads _spawning to hand out a tube of that player's own ship. Most of
 * this applies only while FleetMission holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Game.Player;
using CG.Ship.Modules;
using CG.Space;
using CG.Subsystems;
using FMODUnity;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Player = Photon.Realtime.Player;

namespace VoidCrewFleet
{
    /// <summary>
    /// How a ship's clone tubes are kept separate, and which ship a character spawns on.
    ///
    /// Each ship's tubes are given their own index range (`Slot * 100 + Tube`) in one list,
    /// and the game's spawn code runs on that list: a spawning player is given a tube of their
    /// own ship, and the character is built under that ship's scope. With one ship nothing
    /// changes.
    /// </summary>
    internal static class CloneTubes
    {
        public const string Feature = "Several player ships";

        /// <summary>
        /// Set only for the duration of a CloneTubeModule.OnDisable call, so ClearPrefix can tell a
        /// single module's clear from a full clear.
        /// </summary>
        private static CloneTubeModule _disabling;

        /// <summary>
        /// The player whose spawn is in progress; set by the TrySpawnPlayer and queue prefixes,
        /// read by NextFreeTubePrefix, and reset to null by their finalizers.
        /// </summary>
        private static Player _spawning;

        /// <summary>
        /// Count of respawns refused in a row by RespawnPrefix, used to space out the warnings;
        /// reset to 0 by the first accepted one.
        /// </summary>
        private static int _refused;

        /// <summary>
        /// While this answers true, the host hands out no clone tube.
        /// </summary>
        public static Func<bool> HoldSpawns;
        private static bool FleetMission
        {
            get
            {
                // Needs both the session's configured ship count and the count of published ships
                // above one, so the fleet logic stays off until a second ship actually exists.
                return FleetSession.ShipCount > 1 && FleetShips.PublishedCount > 1;
            }
        }

        /// <summary>
        /// Swallows the `NullReferenceException` `CloneTubeHealing.OnEnter` throws when the
        /// tube's occupant hasn't loaded on this client yet. Anything else propagates.
        /// </summary>
        [GamePatch(Feature, "CloneTubeHealing", nameof(CloneTubeHealing.OnEnter), PatchKind.Finalizer)]
        private static Exception HealingEnterFinalizer(Exception __exception, CloneTube cloneTube)
        {
            // Returning the exception from a Harmony finalizer rethrows it; only a
            // NullReferenceException with a tube to inspect is considered further.
            if (!(__exception is NullReferenceException) || cloneTube == null)
            {
                return __exception;
            }

            try
            {
                // The exception is swallowed only when the occupant really is missing; a present
                // occupant means the fault lies elsewhere.
                if (cloneTube.GetOccupant() != null)
                {
                    return __exception;
                }
            }
            catch
            {
                // If reading the occupant itself throws, the original exception is rethrown rather
                // than the new one.
                return __exception;
            }

            Log.WarnOnce(
                "tube occupant",
                "A clone tube's occupant hadn't loaded yet on this client; skipped its healing set-up.");
            // Returning null from the finalizer suppresses the exception.
            return null;
        }

        /// <summary>
        /// Called once per module, when its tubes are found. The registration replaces any
        /// earlier one of the same module, and the game's list is rebuilt from all of them.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "RegisterCloneTubes", PatchKind.Prefix)]
        private static bool RegisterPrefix(List<CloneTube> cts, ref List<CloneTube> ___clonetubes)
        {
            try
            {
                // An empty list, or one whose first tube is null, is left to the game, because the
                // module and ship are found from the first tube.
                if (cts == null || cts.Count == 0 || cts[0] == null)
                {
                    return true;
                }

                var module = cts[0].GetComponentInParent<CloneTubeModule>();
                var ship = FleetShips.OwnerOf(cts[0]);
                // Also drops registrations whose module has been destroyed, which Unity's ==
                // reports as null. When the new registration has no module, this removes earlier
                // module-less registrations too.
                Registered.RemoveAll(r => r.Module == null || (module != null && r.Module == module));
                Registered.Add(new ShipTubes
                {
                    Ship = ship,
                    ShipView = FleetShips.ViewId(ship),
                    Module = module,
                    Tubes = new List<CloneTube>(cts),
                });

                // The game's list is replaced rather than appended to, and false skips the
                // original, which would otherwise add the tubes a second time.
                ___clonetubes = Rebuild();
                return false;
            }
            catch (Exception e)
            {
                Log.Failure("Registering a ship's clone tubes", e);
                return true;
            }
        }

        /// <summary>
        /// Records which module is turning off, for `ClearCloneTubes`.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.CloneTubeModule", "OnDisable", PatchKind.Prefix)]
        private static void ModuleDisablePrefix(CloneTubeModule __instance)
        {
            // A Harmony finalizer runs even when OnDisable throws, so the paired finalizer always
            // clears this and a stale module is never left behind.
            _disabling = __instance;
        }

        [GamePatch(Feature, "CG.Ship.Modules.CloneTubeModule", "OnDisable", PatchKind.Finalizer)]
        private static void ModuleDisableFinalizer()
        {
            _disabling = null;
        }
        
        /// <summary>
        /// Throws the disabling module's tubes away and keeps everyone else's; outside a
        /// module's disable, every registration goes.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", nameof(SpawnSystem.ClearCloneTubes), PatchKind.Prefix)]
        private static bool ClearPrefix(ref List<CloneTube> ___clonetubes)
        {
            try
            {
                if (_disabling != null)
                {
                    var module = _disabling;
                    // Only the disabling module's tubes, plus any registrations whose module is
                    // already destroyed, are dropped; other ships keep their tubes in the rebuilt
                    // list.
                    Registered.RemoveAll(r => r.Module == null || r.Module == module);
                }
                else
                {
                    // A clear outside a module's disable forgets every ship.
                    Registered.Clear();
                }

                ___clonetubes = Rebuild();
                return false;
            }
            catch (Exception e)
            {
                Log.Failure("Removing a ship's clone tubes", e);
                return true;
            }
        }

        /// <summary>
        /// Every registered tube on every ship, or null when none are registered.
        /// </summary>
        public static List<CloneTube> RegisteredTubes()
        {
            // Null rather than an empty list when nothing has registered; callers must check for
            // it.
            if (Registered.Count == 0)
            {
                return null;
            }

            var result = new List<CloneTube>();
            foreach (var registration in Registered)
            {
                foreach (var tube in registration.Tubes)
                {
                    if (tube != null)
                    {
                        result.Add(tube);
                    }
                }
            }

            return result;
        }

        private static readonly List<ShipTubes> Registered = new List<ShipTubes>();

        // Each ship's tubes, in the ranges this mod gives them - rebuilt from the registrations, so
        // clearing the game's list is rebuilding it, and a tube's number is its ship's own.
        private static List<CloneTube> Rebuild()
        {
            var result = new List<CloneTube>();
            // Ships with a slot come first, so the tubes numbered by their list position don't take
            // slot 0's numbers; then ordering by ShipView gives every client the same list order,
            // whatever order the modules registered in.
            foreach (var registration in System.Linq.Enumerable.ThenBy(
                System.Linq.Enumerable.OrderBy(Registered, r => r.Ship == null || FleetShips.Slot(r.Ship) < 0), r => r.ShipView))
            {
                // Slot -1 marks a registration that has no ship yet.
                var slot = registration.Ship != null ? FleetShips.Slot(registration.Ship) : -1;
                for (int i = 0; i < registration.Tubes.Count; i++)
                {
                    var tube = registration.Tubes[i];
                    if (tube == null)
                    {
                        continue;
                    }

                    // Without a ship, the tube is numbered by its position in the list.
                    tube.Index = slot >= 0 ? slot * SlotStride + i : result.Count;
                    result.Add(tube);
                }
            }

            return result;
        }

        /// <summary>
        /// Renumbers the tubes once ships are known: a registration without a ship looks its
        /// ship up by its module, and each ship's tubes get that ship's range.
        /// </summary>
        public static void Recode()
        {
            try
            {
                // With fewer than two registrations, the numbers Rebuild gave are left as they
                // are.
                if (Registered.Count < 2)
                {
                    return;
                }

                foreach (var registration in Registered)
                {
                    if (registration.Ship == null && registration.Module != null)
                    {
                        // Registrations made before their ship was known get their ship and view
                        // id now, so later Rebuild calls sort and number them by ship.
                        registration.Ship = FleetShips.OwnerOf(registration.Module);
                        if (registration.Ship != null)
                        {
                            registration.ShipView = FleetShips.ViewId(registration.Ship);
                        }
                    }

                    var slot = registration.Ship != null ? FleetShips.Slot(registration.Ship) : -1;
                    // A registration whose ship still has no slot keeps its current numbers.
                    if (slot < 0)
                    {
                        continue;
                    }

                    for (int i = 0; i < registration.Tubes.Count; i++)
                    {
                        var tube = registration.Tubes[i];
                        if (tube != null)
                        {
                            // Only tube.Index changes here; the game's list keeps its current
                            // order until the next Rebuild.
                            tube.Index = slot * SlotStride + i;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Failure("Numbering the clone tubes", e);
            }
        }

        /// <summary>
        /// One registration: the module's tubes in the order they were registered, with their ship
        /// and that ship's view id; Ship and ShipView can be filled in later by Recode.
        /// </summary>
        private sealed class ShipTubes
        {
            public PlayerControlledShip Ship;
            public int ShipView;
            public CloneTubeModule Module;
            public List<CloneTube> Tubes;
        }

        /// <summary>
        /// The size of each ship's tube index range.
        /// </summary>
        private const int SlotStride = 100;

        /// <summary>
        /// A tube lookup by the tube's own number rather than its position in the list.
        /// With several ships an unknown number finds nothing; with one ship the lookup falls
        /// back to the list position.
        /// </summary>
        public static CloneTube TubeAt(List<CloneTube> list, int index)
        {
            if (list == null)
            {
                return null;
            }

            // Matching by tube.Index, so with ships in slots 0 and 1, number 101 finds the second
            // tube of slot 1 wherever it sits in the list.
            foreach (var tube in list)
            {
                if (tube != null && tube.Index == index)
                {
                    return tube;
                }
            }

            // With several ships, falling back to the list position could pick another ship's
            // tube, so an unknown number finds nothing.
            if (FleetMission)
            {
                return null;
            }

            if (index < 0 || index >= list.Count)
            {
                return null;
            }

            // With one ship, an unmatched index 1 returns list[1], the game's own behaviour, and
            // out-of-range indexes return null.
            return list[index];
        }

        /// <summary>
        /// The spawn path's lookup. When the number is unknown with several ships, the
        /// character starts in a free tube of the local ship, else in any free tube, else in
        /// the first tube there is.
        /// </summary>
        public static CloneTube SpawnTubeAt(List<CloneTube> list, int index)
        {
            var found = TubeAt(list, index);
            if (found != null || !FleetMission)
            {
                return found;
            }

            try
            {
                var ship = FleetShips.LocalShip;
                // First choice is the local ship's free tube, or that ship's first tube when none
                // is free.
                found = ship != null ? FreeTubeOf(ship, true) : null;
                if (found == null && list != null)
                {
                    foreach (var tube in list)
                    {
                        if (tube == null)
                        {
                            continue;
                        }

                        // In the whole list, the first available tube wins; otherwise the first
                        // non-null tube is kept as a last resort.
                        if (tube.IsAvailable())
                        {
                            found = tube;
                            break;
                        }

                        if (found == null)
                        {
                            found = tube;
                        }
                    }
                }

                // Logged on every fallback, including when no tube was found and null is returned.
                Log.Warn(
                    "The host sent clone tube " + index + " for this player's first spawn, " +
                    "which this client doesn't know; they start in tube " +
                    (found != null ? found.Index + " of " + FleetShips.Describe(FleetShips.OwnerOf(found)) : "none") +
                    " instead.");
            }
            catch (Exception e)
            {
                Log.Failure("Choosing a clone tube for a new character", e);
            }

            return found;
        }

        /// <summary>
        /// The getter of List&lt;CloneTube&gt;'s indexer, which the transpilers look for; when it
        /// can't be found, no call is replaced.
        /// </summary>
        private static readonly MethodInfo ListGetItem = GameMember.Property(typeof(List<CloneTube>), "Item")?.GetGetMethod(true);

        /// <summary>
        /// Delegates used only to obtain MethodInfo handles for the static lookups the transpilers
        /// emit.
        /// </summary>
        private static readonly MethodInfo TubeAtMethod = ((Func<List<CloneTube>, int, CloneTube>)TubeAt).Method;

        private static readonly MethodInfo SpawnTubeAtMethod = ((Func<List<CloneTube>, int, CloneTube>)SpawnTubeAt).Method;

        /// <summary>
        /// Makes the game's respawn look its tube up by number.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "RespawnPlayer", PatchKind.Transpiler)]
        private static IEnumerable<CodeInstruction> TubeLookupTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // Every list indexing in RespawnPlayer becomes TubeAt, so the host's tube number is
            // matched by Index rather than by position.
            return ReplaceTubeLookup(instructions, original, TubeAtMethod);
        }

        /// <summary>
        /// Makes a new character's set-up look its tube up by number, with the spawn fallback.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "InitializeCharacter", PatchKind.Transpiler)]
        private static IEnumerable<CodeInstruction> SpawnTubeLookupTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            return ReplaceTubeLookup(instructions, original, SpawnTubeAtMethod);
        }

        private static IEnumerable<CodeInstruction> ReplaceTubeLookup(IEnumerable<CodeInstruction> instructions, MethodBase original, MethodInfo lookup)
        {
            int replaced = 0;
            foreach (var instruction in instructions)
            {
                // Both call and callvirt to the indexer getter are matched. The instance call
                // takes the list and the int index from the stack, the same arguments the static
                // (List, int) lookup takes, so the stack stays balanced.
                if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call) &&
                    ListGetItem != null && Equals(instruction.operand, ListGetItem))
                {
                    var redirected = new CodeInstruction(OpCodes.Call, lookup);
                    // Labels and exception blocks are copied over so that jumps and try regions
                    // that targeted the indexer call still land on its replacement.
                    redirected.labels.AddRange(instruction.labels);
                    redirected.blocks.AddRange(instruction.blocks);
                    yield return redirected;
                    replaced++;
                    continue;
                }

                yield return instruction;
            }

            // A method that no longer indexes the list is reported through Patcher.NothingReplaced
            // instead of failing silently.
            if (replaced == 0)
            {
                Patcher.NothingReplaced(Feature, original, "looks a tube up by index");
            }
        }

        /// <summary>
        /// One ship's free tube, read from the registrations; with `orAny`, its first tube
        /// when none is free.
        /// </summary>
        private static CloneTube FreeTubeOf(PlayerControlledShip ship, bool orAny)
        {
            CloneTube any = null;
            // Registrations are scanned in stored order, not Rebuild's order; the first available
            // tube of the ship is returned at once.
            foreach (var registration in Registered)
            {
                if (registration.Ship != ship)
                {
                    continue;
                }

                foreach (var tube in registration.Tubes)
                {
                    if (tube == null)
                    {
                        continue;
                    }

                    if (tube.IsAvailable())
                    {
                        return tube;
                    }

                    if (any == null)
                    {
                        any = tube;
                    }
                }
            }

            // Without orAny, a ship with only occupied tubes gives null, so callers treat it as
            // having no room.
            return orAny ? any : null;
        }

        /// <summary>
        /// The ship a player's character should spawn on: the ship of their crew slot, unless
        /// they are a spectator or that ship is being destroyed.
        /// </summary>
        private static PlayerControlledShip SpawnShipFor(Player player)
        {
            if (player == null)
            {
                return null;
            }
            CrewEntry entry;
            // A player with no crew entry, or a spectator, has no ship of their own.
            if (!FleetShips.TryGetEntry(player.ActorNumber, out entry) || entry.IsSpectator)
            {
                return null;
            }

            var ship = FleetShips.BySlot(entry.Slot);
            // A ship that has begun its death is treated as no ship, so no one spawns on it.
            return ship != null && !ship.StartedDeath ? ship : null;
        }

        private static PlayerControlledShip FirstLivingShip()
        {
            var slots = FleetShips.AliveSlots();
            // Uses the first entry of FleetShips.AliveSlots; null when no slot is alive.
            return slots.Count > 0 ? FleetShips.BySlot(slots[0]) : null;
        }

        /// <summary>
        /// Refuses a spawn request from a player whose character is alive; otherwise frees
        /// any tube still held for them and scopes the spawn to their ship.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "TrySpawnPlayer", PatchKind.Prefix)]
        private static bool TrySpawnPrefix(Player player, out bool __state)
        {
            __state = false;
            // Recorded before anything can throw, so NextFreeTubePrefix sees the requesting player
            // during this call.
            _spawning = player;

            PlayerControlledShip choice = null;
            bool refuse = false;
            try
            {
                if (FleetMission)
                {
                    if (AliveCharacter(player))
                    {
                        // Refusing skips TrySpawnPlayer entirely, so a player whose character is
                        // alive can't take a second tube.
                        refuse = true;
                        Log.WarnOnce(
                            "spawn while alive " + player.ActorNumber,
                            player.NickName + " asked for a clone tube while their character is alive; refused.");
                    }
                    else
                    {
                        // Tubes still closed on this player's old character are freed first, so
                        // they don't count as taken when a tube is chosen.
                        ReleaseTubesOf(player);

                        choice = SpawnShipFor(player);
                        if (choice == null)
                        {
                            // A player with no usable ship of their own is sent to the first
                            // living ship.
                            choice = FirstLivingShip();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Failure("Reading a spawn request", e);
            }

            // The override is always begun (with a null choice when nothing applies) and __state
            // set, so the finalizer always ends exactly one override.
            ShipRedirect.BeginOverride(choice);

            __state = true;
            return !refuse;
        }

        private static bool AliveCharacter(Player player)
        {
            CG.Game.Player.Player character = player != null ? FleetShips.CharacterOf(player.ActorNumber) : null;
            // Without a character the player counts as not alive, so their request goes ahead.
            return character != null && !PlayerLife.IsDead(character);
        }

        /// <summary>
        /// Frees the tubes this client controls that still hold the player's character.
        /// </summary>
        private static void ReleaseTubesOf(Player player)
        {
            CG.Game.Player.Player character = player != null ? FleetShips.CharacterOf(player.ActorNumber) : null;
            if (character == null)
            {
                return;
            }

            foreach (var registration in Registered)
            {
                foreach (var tube in registration.Tubes)
                {
                    // Only tubes whose photon view this client controls are changed, since state
                    // changes are made by the view's controller.
                    if (tube == null || tube.GetOccupant() != character ||
                        tube.photonView == null || !tube.photonView.AmController)
                    {
                        continue;
                    }

                    tube.ReleaseOccupant();
                    // Releasing the occupant and then setting the open-available state is what
                    // makes IsAvailable true again for FreeTubeOf and the game.
                    tube.ChangeState(tube.StateOpenAvailable);
                    Log.Info(
                        "Clone tube " + tube.Index + " was still closed on " + player.NickName +
                        ", who never reached it; it is free again.");
                }
            }
        }

        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "TrySpawnPlayer", PatchKind.Finalizer)]
        private static void TrySpawnFinalizer(bool __state)
        {
            // Ends the override only when the prefix reached BeginOverride; this finalizer runs
            // even if TrySpawnPlayer throws.
            if (__state)
            {
                ShipRedirect.EndOverride();
            }

            _spawning = null;
        }

        /// <summary>
        /// With several ships, moves the first queued player whose ship has a free tube to the
        /// front of the queue (unless spawns are held), and scopes the spawn to their ship.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "CheckSpawningFromQueue", PatchKind.Prefix)]
        private static void QueuePrefix(Queue<Player> ___playersQueuedToSpawn, out bool __state)
        {
            __state = false;

            // Reset first, so a previous spawn's player never leaks into this pass.
            _spawning = null;
            PlayerControlledShip choice = null;
            try
            {
                if (___playersQueuedToSpawn != null && ___playersQueuedToSpawn.Count > 0)
                {
                    // Reordering is needed only with several ships and at least two players
                    // waiting, and never while spawns are held.
                    if (FleetMission && ___playersQueuedToSpawn.Count > 1)
                    {
                        if (HoldSpawns == null || !HoldSpawns())
                        {
                            FrontLoad(___playersQueuedToSpawn);
                        }
                    }

                    // After any reordering, the player at the front is the one the game will
                    // serve, so they become _spawning.
                    _spawning = ___playersQueuedToSpawn.Peek();
                }

                if (FleetMission && _spawning != null)
                {
                    choice = SpawnShipFor(_spawning);
                }
            }
            catch (Exception e)
            {
                Log.Failure("Reading the spawn queue", e);
            }

            ShipRedirect.BeginOverride(choice);
            __state = true;
        }

        private static void FrontLoad(Queue<Player> queue)
        {
            var players = queue.ToArray();
            int front = -1;
            // Example: with queue [A, B, C], if A's ship has no free tube and B's has one, front
            // becomes 1 and the queue is rebuilt as [B, A, C]; the others keep their order.
            for (int i = 0; i < players.Length && front < 0; i++)
            {
                var ship = SpawnShipFor(players[i]);
                if (ship != null && FreeTubeOf(ship, false) != null)
                {
                    front = i;
                }
            }

            // Nobody eligible (-1) or the first player already eligible (0) leaves the queue
            // untouched.
            if (front <= 0)
            {
                return;
            }

            queue.Clear();
            queue.Enqueue(players[front]);
            for (int i = 0; i < players.Length; i++)
            {
                if (i != front)
                {
                    queue.Enqueue(players[i]);
                }
            }
        }

        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "CheckSpawningFromQueue", PatchKind.Finalizer)]
        private static void QueueFinalizer(bool __state)
        {
            if (__state)
            {
                ShipRedirect.EndOverride();
            }

            _spawning = null;
        }

        /// <summary>
        /// The tube handed to a spawning player: none while the host holds spawns, and with
        /// several ships a free tube of the player's own ship.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "GetNextFreeCloneTube", PatchKind.Prefix)]
        private static bool NextFreeTubePrefix(ref CloneTube __result)
        {
            try
            {
                // Held spawns apply only on the master client; a null result gives the player no
                // tube.
                if (HoldSpawns != null && PhotonNetwork.IsMasterClient && HoldSpawns.Invoke())
                {
                    __result = null;
                    return false;
                }

                // Outside a fleet mission, or with no spawning player recorded, the game picks the
                // tube.
                if (!FleetMission || _spawning == null)
                {
                    return true;
                }

                var spawn = SpawnShipFor(_spawning);
                // With several ships, a player gets only a free tube of their own ship, or none;
                // never a tube on another ship.
                __result = spawn != null ? FreeTubeOf(spawn, false) : null;
                return false;
            }
            catch (Exception e)
            {
                Log.Failure("Choosing a clone tube", e);
                return true;
            }
        }

        /// <summary>
        /// Scopes a character's spawn to the ship its tube belongs to.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "SpawnPlayer", PatchKind.Prefix)]
        private static void SpawnPlayerPrefix(CloneTube tube, out bool __state)
        {
            __state = false;

            PlayerControlledShip owner = null;
            try
            {
                if (FleetMission && tube != null)
                {
                    // The tube's owner ship decides the scope, whatever the player's crew slot
                    // says.
                    owner = FleetShips.OwnerOf(tube);
                }
            }
            catch (Exception e)
            {
                Log.Failure("Reading which ship a new character spawns on", e);
            }

            // Always begun, with null when no owner was found, so the finalizer's EndOverride
            // stays paired with it.
            ShipRedirect.BeginOverride(owner);

            __state = true;
        }

        /// <summary>
        /// Close that scope.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "SpawnPlayer", PatchKind.Finalizer)]
        private static void SpawnPlayerFinalizer(bool __state)
        {
            if (__state)
            {
                ShipRedirect.EndOverride();
            }
        }

        /// <summary>
        /// Whether the tube the host sent may be acted on: it must be known here and not on a
        /// ship being destroyed. Otherwise the respawn is skipped and asked for again.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "RespawnPlayer", PatchKind.Prefix)]
        private static bool RespawnPrefix(int clonetubeIndex, List<CloneTube> ___clonetubes)
        {
            try
            {
                var tube = TubeAt(___clonetubes, clonetubeIndex);
                var ship = tube != null && FleetMission ? FleetShips.OwnerOf(tube) : null;
                // Accepted when the tube is known and either has no owner ship or its ship has not
                // started dying; an unknown tube, or one on a dying ship, is refused.
                if ((tube == null || ship == null || !ship.StartedDeath) && tube != null)
                {
                    _refused = 0;
                    return true;
                }

                _refused++;
                // Warns on the 1st refusal and on every 10th after it (10, 20, 30, ...), so a long
                // streak doesn't flood the log.
                if (_refused == 1 || _refused % 10 == 0)
                {
                    string times = _refused > 1 ? " (" + _refused + " times in a row)" : "";
                    if (tube == null)
                    {
                        Log.Warn(
                            "The host sent clone tube " + clonetubeIndex +
                            " but this client knows " + (___clonetubes?.Count ?? 0) +
                            " tubes and none with that number; asking to spawn again" + times + ".");
                    }
                    else
                    {
                        Log.Warn(
                            "The host sent clone tube " + clonetubeIndex +
                            " of " + FleetShips.Describe(ship) +
                            ", which is being destroyed; asking to spawn again" + times + ".");
                    }
                }

                // Through the runtime's coroutine the request is repeated a second later; without
                // a runtime it is asked for again at once.
                if (FleetRuntime.Instance != null)
                {
                    FleetRuntime.Instance.StartCoroutine(RequestSpawnLater());
                }
                else if (SpawnSystem.Instance != null)
                {
                    SpawnSystem.Instance.RequestSpawn();
                }

                // Skips RespawnPlayer, so nothing happens with the refused tube.
                return false;
            }
            catch (Exception e)
            {
                Log.Failure("Checking the clone tube the host sent", e);
                return true;
            }
        }

        /// <summary>
        /// Asks again a second later, and only if the local player is still dead or has no
        /// character yet.
        /// </summary>
        private static IEnumerator RequestSpawnLater()
        {
            yield return new WaitForSeconds(1.0f);
            var player = LocalPlayer.Instance;
            // If the player has respawned by other means during the wait, the request is not
            // repeated.
            if (SpawnSystem.Instance != null && PlayerLife.IsDead(player))
            {
                SpawnSystem.Instance.RequestSpawn();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using CG.OLD;
using CG.Ship.Modules;
using CG.Space;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// Gives every ship's clone tubes numbers of their own, so that a player respawns in a tube
    /// of the ship they crew, and every lookup by number finds the right ship's tube.
    /// </summary>
    internal static class CloneTubes
    {
        public const string Feature = "Two player ships";

        /// <summary>
        /// Tube numbers must be unique between ships: each ship's tubes are numbered from its
        /// slot times this.
        /// </summary>
        private const int SlotStride = 100;

        /// <summary>
        /// Every ship with tubes, with the view number it was registered under (used to order
        /// them) and the module the tubes came from, so that registering a module again
        /// replaces its old entry.
        /// </summary>
        private sealed class ShipTubes
        {
            public PlayerControlledShip Ship;
            public int ShipView;
            public CloneTubeModule Module;
            public List<CloneTube> Tubes;
        }

        private static readonly List<ShipTubes> Registered = new List<ShipTubes>();

        /// <summary>
        /// The clone tube module being disabled, so that clearing the tubes removes only its
        /// own rather than every ship's.
        /// </summary>
        private static CloneTubeModule _disabling;

        /// <summary>
        /// The player whose spawn is being placed, so that the tube picked for them is on
        /// their own ship.
        /// </summary>
        private static Photon.Realtime.Player _spawning;

        /// <summary>
        /// Lets a host hold spawns back: while it returns true, no tube is offered and
        /// everyone queues. Only the master client is consulted.
        /// </summary>
        public static Func<bool> HoldSpawns;

        /// <summary>
        /// Swallows the null reference the healing set-up throws when a clone tube's occupant
        /// has not loaded yet on this client.
        /// </summary>
        [GamePatch(Feature, "CloneTubeHealing", "OnEnter", PatchKind.Finalizer)]
        private static Exception HealingEnterFinalizer(Exception __exception, CloneTube cloneTube)
        {
            // Only a null reference is swallowed, and only when the tube's occupant is still
            // missing; every other failure is passed on.
            if (!(__exception is NullReferenceException)) return __exception;
            if (cloneTube == null) return __exception;
            // If reading the occupant fails too, the original exception is kept instead of being
            // hidden.
            try { if (cloneTube.GetOccupant() != null) return __exception; } catch { return __exception; }

            Log.WarnOnce(
                "tube occupant",
                "A clone tube's occupant hadn't loaded yet on this client; skipped its healing set-up.");
            // A null return from a finalizer drops the exception, so the rest of the game carries
            // on.
            return null;
        }

        /// <summary>
        /// Records a ship's tubes, keeping them apart from the others', gives them numbers, and
        /// replaces the game's list with one containing all the ships'.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "RegisterCloneTubes", PatchKind.Prefix)]
        private static bool RegisterPrefix(
            List<CloneTube> cts, ref List<CloneTube> ___clonetubes)
        {
            try
            {
                // An empty list or a null first tube gives nothing to find a module or ship from,
                // so the game handles it as before.
                if (cts == null || cts.Count == 0 || cts[0] == null) return true;
                var module = cts[0].GetComponentInParent<CloneTubeModule>();
                var ship = FleetShips.OwnerOf(cts[0]);

                // Drop whatever this module registered before, and any entries whose module is gone.
                Registered.RemoveAll(r => r.Module == null || module != null && r.Module == module || r.Tubes == cts);
                Registered.Add(new ShipTubes {
                    Ship = ship, ShipView = FleetShips.ViewId(ship),
                    Module = module, Tubes = new List<CloneTube>(cts),
                });

                // The game's field is replaced by the merged list of every ship, so its lookups
                // see all tubes, not just the last module's.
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
        /// Remembers which module is being disabled, so that clearing removes only its tubes.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.CloneTubeModule", "OnDisable", PatchKind.Prefix)]
        private static void ModuleDisablePrefix(CloneTubeModule __instance) { _disabling = __instance; }

        /// <summary>
        /// Cleared in a finalizer so it runs even when OnDisable throws; a leftover value would
        /// make a later full clear remove only one module's tubes.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Modules.CloneTubeModule", "OnDisable", PatchKind.Finalizer)]
        private static void ModuleDisableFinalizer() { _disabling = null; }

        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "ClearCloneTubes", PatchKind.Prefix)]
        private static bool ClearPrefix(ref List<CloneTube> ___clonetubes)
        {
            try
            {
                // A clear during a module's OnDisable removes only that module's entries, plus any
                // whose module was destroyed. Any other clear empties everything.
                if (_disabling != null)
                {
                    var module = _disabling;
                    Registered.RemoveAll(r => r.Module == null || r.Module == module);
                }
                else Registered.Clear();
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
        /// Builds one list covering every ship's tubes, numbering each tube by its ship's slot,
        /// or by its position in the list when its ship has no slot.
        /// </summary>
        private static List<CloneTube> Rebuild()
        {
            var all = new List<CloneTube>();
            // Ships with a slot come first, then each group by the ship's view number, so every
            // client builds the same list and slotless tubes are numbered after the slotted ones.
            foreach (var r in Registered
                .OrderBy(r => r.Ship == null || FleetShips.Slot(r.Ship) < 0)
                .ThenBy(r => r.ShipView))
            {
                // A ship with no slot gets -1, and its tubes fall back to their list position.
                int slot = r.Ship != null ? FleetShips.Slot(r.Ship) : -1;
                for (int i = 0; i < r.Tubes.Count; i++)
                {
                    var tube = r.Tubes[i];
                    if (tube == null) continue;
                    // For example, slot 1 with stride 100 gives its third tube the number 102.
                    // Slotless tubes take their list position, which could clash with a
                    // slot-numbered tube once there are 100 or more tubes.
                    tube.Index = slot >= 0 ? slot * SlotStride + i : all.Count;
                    all.Add(tube);
                }
            }
            return all;
        }

        /// <summary>
        /// Numbers the tubes again by the current slot of each ship.
        ///
        /// Nothing runs when fewer than two ships have registered tubes.
        /// </summary>
        public static void Recode()
        {
            try
            {
                // With one ship the numbers from Rebuild are kept, so a single ship keeps the
                // game's usual numbering.
                if (Registered.Count < 2) return;
                foreach (var r in Registered)
                {
                    int slot = r.Ship != null ? FleetShips.Slot(r.Ship) : -1;
                    // Tubes of ships with no slot keep the numbers they already have.
                    if (slot < 0) continue;
                    for (int i = 0; i < r.Tubes.Count; i++)
                    {
                        var tube = r.Tubes[i];
                        if (tube != null) tube.Index = slot * SlotStride + i;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Failure("Numbering the clone tubes", e);
            }
        }

        /// <summary>
        /// Looks a clone tube up by its number rather than by its position in the list. The
        /// position is used where the list has no tube of that number.
        /// </summary>
        public static CloneTube TubeAt(List<CloneTube> list, int index)
        {
            if (list == null) return null;
            foreach (var tube in list)
                if (tube != null && tube.Index == index) return tube;
            // The fallback keeps the game's own indexing working where numbers were never
            // assigned. Out of range gives null rather than throwing.
            return index >= 0 && index < list.Count ? list[index] : null;
        }

        /// <summary>
        /// Replaces the game's lookups of a tube by list position with <see cref="TubeAt"/>.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "RespawnPlayer", PatchKind.Transpiler)]
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "InitializeCharacter", PatchKind.Transpiler)]
        private static IEnumerable<CodeInstruction> TubeLookupTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            int replaced = 0;
            foreach (var instruction in instructions)
            {
                // Every List<CloneTube> indexer call in these methods is replaced. Both take the
                // list and the index from the stack, matching TubeAt's static signature.
                if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                    && ListGetItem != null && Equals(instruction.operand, ListGetItem))
                {
                    var call = new CodeInstruction(OpCodes.Call, TubeAtMethod);
                    // Labels and exception blocks are carried over, so jumps and try regions aimed
                    // at the old call still land on the new one.
                    call.labels.AddRange(instruction.labels);
                    call.blocks.AddRange(instruction.blocks);
                    yield return call;
                    replaced++;
                    continue;
                }
                yield return instruction;
            }
            // With no match the method runs unchanged, so a changed game method only gives a
            // warning.
            if (replaced == 0)
                Log.Warn("Clone tubes: " + original.DeclaringType.FullName + "." + original.Name + " no longer looks a tube up by index; the game may have changed.");
        }

        private static readonly MethodInfo ListGetItem =
            AccessTools.PropertyGetter(typeof(List<CloneTube>), "Item");

        private static readonly MethodInfo TubeAtMethod =
            AccessTools.Method(typeof(CloneTubes), nameof(TubeAt));

        /// <summary>
        /// One ship's registered tubes.
        /// </summary>
        private static List<CloneTube> TubesOf(PlayerControlledShip ship)
        {
            var all = new List<CloneTube>();
            foreach (var r in Registered)
                if (r.Ship == ship)
                    all.AddRange(r.Tubes.Where(t => t != null));
            return all;
        }

        /// <summary>
        /// The ship a player should respawn on. Null when the game must be left to decide for
        /// itself: no player, no crew entry or a spectator, no ship in their slot, or a ship
        /// that has started dying.
        /// </summary>
        private static PlayerControlledShip SpawnShipFor(Photon.Realtime.Player player)
        {
            if (player == null) return null;
            // An actor with no entry, or one who is not playing, gets no ship and so no redirect.
            if (!FleetShips.TryGetEntry(player.ActorNumber, out var entry) || entry.IsSpectator)
                return null;
            var ship = FleetShips.BySlot(entry.Slot);
            // A ship being destroyed takes no more spawns.
            if (ship == null || ship.StartedDeath) return null;
            return ship;
        }

        /// <summary>
        /// Points the game at the spawning player's own ship while their spawn is tried.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "TrySpawnPlayer", PatchKind.Prefix)]
        private static void TrySpawnPrefix(Photon.Realtime.Player player)
        {
            _spawning = player;
            // BeginOverride is called even with null, so that the finalizer's EndOverride always
            // has a matching call.
            ShipRedirect.BeginOverride(FleetShips.Active ? SpawnShipFor(player) : null);
        }

        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "TrySpawnPlayer", PatchKind.Finalizer)]
        private static void TrySpawnFinalizer()
        {
            ShipRedirect.EndOverride();
            _spawning = null;
        }

        /// <summary>
        /// Before the game spawns from its queue, moves to the front the first queued player
        /// whose own ship has a free tube (unless spawns are being held), and points the game
        /// at that player's ship.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "CheckSpawningFromQueue", PatchKind.Prefix)]
        private static void QueuePrefix(Queue<Photon.Realtime.Player> ___playersQueuedToSpawn)
        {
            // Reset first, so a player left over from an earlier call cannot steer this tube
            // choice.
            _spawning = null;
            try
            {
                if (___playersQueuedToSpawn != null && ___playersQueuedToSpawn.Count > 0)
                {
                    // A reorder only helps with at least two queued players, and is skipped while
                    // spawns are held so the queue keeps its order.
                    if (FleetShips.Active && ___playersQueuedToSpawn.Count > 1
                        && (HoldSpawns == null || !HoldSpawns()))
                        FrontLoad(___playersQueuedToSpawn);
                    // The player at the front is the one the game spawns next, so the tube and
                    // ship lookups follow them.
                    _spawning = ___playersQueuedToSpawn.Peek();
                }
            }
            catch (Exception e) { Log.Failure("Reading the spawn queue", e); }
            // Called outside the try, so the finalizer's EndOverride is always paired even when
            // reading the queue failed.
            ShipRedirect.BeginOverride(
                FleetShips.Active && _spawning != null ? SpawnShipFor(_spawning) : null);
        }

        private static void FrontLoad(Queue<Photon.Realtime.Player> queue)
        {
            var heads = queue.ToArray();
            // Only the first player whose own ship has an available tube is moved forward. Players
            // whose ship has none wait behind them without blocking them.
            int hers = Array.FindIndex(heads, player =>
            {
                var ship = SpawnShipFor(player);
                return ship != null && TubesOf(ship).Any(t => t.IsAvailable());
            });
            // -1 means nobody can spawn and 0 means the front player already can; either way the
            // order is left alone.
            if (hers <= 0) return;

            queue.Clear();
            queue.Enqueue(heads[hers]);
            // Everyone else keeps their relative order behind the moved player.
            for (int i = 0; i < heads.Length; i++)
                if (i != hers) queue.Enqueue(heads[i]);
        }

        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "CheckSpawningFromQueue", PatchKind.Finalizer)]
        private static void QueueFinalizer()
        {
            ShipRedirect.EndOverride();
            _spawning = null;
        }

        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "GetNextFreeCloneTube", PatchKind.Prefix)]
        private static bool NextFreeTubePrefix(ref CloneTube __result)
        {
            try
            {
                // While the host holds spawns back, no tube is free; a null makes the game wait.
                if (HoldSpawns != null && PhotonNetwork.IsMasterClient && HoldSpawns())
                {
                    __result = null;
                    return false;
                }

                if (!FleetShips.Active || _spawning == null) return true;
                var ship = SpawnShipFor(_spawning);
                // Only the spawner's own ship is searched. With no ship, the result is null, so
                // the player waits rather than spawning on another crew's ship.
                __result = ship == null ? null : TubesOf(ship).FirstOrDefault(t => t.IsAvailable());
                return false;
            }
            catch (Exception e)
            {
                Log.Failure("Choosing a clone tube", e);
                return true;
            }
        }

        /// <summary>
        /// Points the game at the ship owning the tube a player is spawned in, for the
        /// duration of the spawn.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "SpawnPlayer", PatchKind.Prefix)]
        private static void SpawnPlayerPrefix(CloneTube tube)
        {
            // The ship is taken from the tube itself, not from the player's entry, so the ship
            // chosen always matches where the body appears.
            ShipRedirect.BeginOverride(FleetShips.Active && tube != null
                ? FleetShips.OwnerOf(tube) : null);
        }

        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "SpawnPlayer", PatchKind.Finalizer)]
        private static void SpawnPlayerFinalizer() { ShipRedirect.EndOverride(); }

        /// <summary>
        /// When the host names a clone tube this client does not know, skips the respawn and
        /// asks to spawn again instead.
        /// </summary>
        [GamePatch(Feature, "CG.Game.Player.SpawnSystem", "RespawnPlayer", PatchKind.Prefix)]
        private static bool RespawnPrefix(int clonetubeIndex, List<CloneTube> ___clonetubes)
        {
            // The same number-first lookup the transpiled code uses, so the check and the respawn
            // agree on which tube is meant.
            if (TubeAt(___clonetubes, clonetubeIndex) != null) return true;
            Log.Warn("The host sent clone tube " + clonetubeIndex + " but this client knows "
                + (___clonetubes != null ? ___clonetubes.Count : 0) + " tubes and none with that number; asking to spawn again.");
            if (CG.Game.Player.SpawnSystem.Instance != null)
                CG.Game.Player.SpawnSystem.Instance.RequestSpawn();
            // Skipping the respawn avoids a bad index or null tube in the original method; the new
            // request makes the host choose again.
            return false;
        }

    }
}

/*
 * Turns a player's use of an enemy ship's panel during PvP combat into a timed shutdown of that
 * panel. Prefixes on the activator methods record which enemy panel is in use. The panel's own
 * state-change prefix swallows the change and sends a request to the host instead. The host checks
 * team, reach and duplicates, then appends a four-int entry (view id, child index, end timestamp,
 * drain-was-on flag) to a room property. Apply compares those entries with the panels applied
 * locally, starting, enforcing and restoring them, and on the host it also prunes expired entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CG.Ship.Modules;
using CG.Space;
using Gameplay.Enhancements;
using Gameplay.Power;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace VoidCrewFleet
{
    /// <summary>
    /// PvP sabotage: an enemy panel or switch that a player uses during combat is switched off for
    /// <see cref="DisableSeconds"/> seconds instead.  The host checks the request and records it in a room
    /// property, and every machine applies the recorded entries.
    /// </summary>
    internal static class PvpSabotage
    {
        /// <summary>
        /// Passed as the first argument of every GamePatch attribute in this class.
        /// </summary>
        public const string Feature = "PvP panel sabotage";

        /// <summary>How long a panel stays down.</summary>
        public const int DisableSeconds = 120;

        /// <summary>How far from a panel a player may stand to sabotage it, in metres.</summary>
        const float MaxReach = 8f;

        /// <summary>
        /// Room custom property holding a flat int array, four ints per entry; it is removed
        /// entirely when the list becomes empty.
        /// </summary>
        private const string KeySabotage = "VCF_Sab";

        /// <summary>The enemy panel whose activator is being used right now.</summary>
        private static Enhancement _context;
        /// <summary>
        /// True when the context came from a switch click, so RequestStatePrefix forwards any state
        /// change rather than only a switch-off.
        /// </summary>
        private static bool _contextIsSwitch;

        /// <summary>
        /// Called from the activator prefixes. It clears the context first so a rejected activator
        /// never inherits the previous panel, and it records a panel only during PvP combat and
        /// only when the activator's own Enhancement sits on an enemy ship.
        /// </summary>
        private static void SetContext(Component activator, bool isSwitch)
        {
            _context = null;

            if (!PvpCombat.Active || activator == null)
            {
                return;
            }

            Enhancement panel = activator.GetComponent<Enhancement>();
            if (panel == null || !PvpBoarding.IsEnemyShip(FleetShips.OwnerOf(panel)))
            {
                return;
            }

            _context = panel;
            _contextIsSwitch = isSwitch;
        }

        /// <summary>
        /// Sends the panel's view id and child index to the host. A panel that cannot be identified
        /// produces no request at all.
        /// </summary>
        private static void Request(Enhancement panel)
        {
            int view;
            int index;
            if (!Identify(panel, out view, out index))
            {
                return;
            }

            Log.Info("PvP: sabotaging an enemy panel (view " + view + ", panel " + index + ").");
            Net.ToHost(Msg.Sabotage, view, index);
        }

        /// <summary>The panel's view id and its place in its view's children, which both machines agree on.</summary>
        private static bool Identify(Enhancement panel, out int view, out int index)
        {
            view = 0;
            index = -1;
            PhotonView owner = panel != null ? panel.photonView : null;
            if (owner == null)
            {
                return false;
            }

            view = owner.ViewID;
            // Counts inactive Enhancements too (the true argument), so hiding a panel does not
            // shift the indices. The result is -1 when the panel is not under its own view, and
            // then Identify fails.
            index = Array.IndexOf(owner.GetComponentsInChildren<Enhancement>(true), panel);
            return index >= 0;
        }

        /// <summary>
        /// Inverse of Identify: finds the view and takes the child at the same position. It returns
        /// null for an unknown view or an out-of-range index, for example index 5 on a view with 3
        /// panels.
        /// </summary>
        private static Enhancement Resolve(int view, int index)
        {
            PhotonView owner = PhotonView.Find(view);
            if (owner == null)
            {
                return null;
            }

            Enhancement[] panels = owner.GetComponentsInChildren<Enhancement>(true);
            return index >= 0 && index < panels.Length ? panels[index] : null;
        }

        /// <summary>
        /// Builds a dictionary key with the view in the upper bits and the index in the low 16
        /// bits. View 1001 and index 3 give 1001 × 65536 + 3 = 65601539; an index above 65535 keeps
        /// only its low 16 bits.
        /// </summary>
        private static long Key(int view, int index)
        {
            return ((long)view << 16) | (uint)(index & 0xffff);
        }

        // ----- the two switch entry points -----

        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementCrypticActivator", "OnCrypticSuccess", PatchKind.Prefix)]
        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementCrypticActivator", "OnCrypticFail", PatchKind.Prefix)]
        static void CrypticPrefix(Component __instance) => SetContext(__instance, false);

        /// <summary>
        /// Switch clicks set the switch flag, but cryptic success and failure do not, which changes
        /// which state requests RequestStatePrefix turns into sabotage.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementSwitchActivator", "OnSwitchClicked", PatchKind.Prefix)]
        static void SwitchPrefix(Component __instance) => SetContext(__instance, true);

        /// <summary>
        /// Clears the context after each activator method, so it cannot leak into a later state
        /// request from somewhere else.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementCrypticActivator", "OnCrypticSuccess", PatchKind.Finalizer)]
        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementCrypticActivator", "OnCrypticFail", PatchKind.Finalizer)]
        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementSwitchActivator", "OnSwitchClicked", PatchKind.Finalizer)]
        static void ActivatorFinalizer() => _context = null;

        // ----- the panel's own state request -----

        [GamePatch(Feature, "Gameplay.Enhancements.Enhancement", "RequestStateChange", PatchKind.Prefix)]
        static bool RequestStatePrefix(Enhancement __instance, EnhancementState newState)
        {
            // Any state request made outside an enemy activator call runs normally.
            if (_context == null || !ReferenceEquals(_context, __instance))
            {
                return true;
            }

            // From a cryptic activator, only a switch-off counts as sabotage; from a switch, any
            // new state counts. In both cases returning false skips the original, so the enemy
            // panel never changes state directly.
            if (newState == EnhancementState.Off || _contextIsSwitch)
            {
                Request(__instance);
            }

            return false;
        }

        // ----- switch values -----

        [GamePatch(Feature, "Gameplay.Enhancements.Enhancement", "TryRequestChange", PatchKind.Prefix)]
        static bool SwitchValuePrefix(Enhancement __instance, bool oldVal, bool newVal, ref bool __result)
        {
            // Only enemy ships during PvP combat are intercepted; anything else runs the original
            // method.
            if (!PvpCombat.Active || !PvpBoarding.IsEnemyShip(FleetShips.OwnerOf(__instance)))
            {
                return true;
            }

            // With no local player, or when the player is farther than MaxReach from the panel's
            // interactable point, the switch behaves normally. The host repeats this same distance
            // check.
            if (CG.Game.Player.LocalPlayer.Instance == null ||
                Vector3.Distance(CG.Game.Player.LocalPlayer.Instance.transform.position,
                                 __instance.InteractableTransform.position) > MaxReach)
            {
                return true;
            }

            // Only flipping a switch on becomes a request. __result reports the old value and
            // false skips the original, so the switch itself stays unchanged.
            if (newVal)
            {
                Request(__instance);
            }

            __result = oldVal;
            return false;
        }

        [GamePatch(Feature, "Gameplay.Enhancements.Enhancement", "CanBeLocallyUsed", PatchKind.Postfix)]
        static void CanUsePostfix(Enhancement __instance, ref bool __result)
        {
            // Only widens usability. Panels that are already usable, panels outside combat and
            // locked panels are left alone. An enemy panel the game would refuse becomes usable,
            // so that the activator and request patches above get to run.
            if (__result || !PvpCombat.Active || __instance.State == EnhancementState.Locked)
            {
                return;
            }

            if (PvpBoarding.IsEnemyShip(FleetShips.OwnerOf(__instance)))
            {
                __result = true;
            }
        }

        // ----- the host decides -----

        public static void Listen()
        {
            // Host-side handler for sabotage requests. Every failed check drops the request
            // silently, except the reach check, which logs. A missing index defaults to -1, and
            // Resolve rejects that.
            Net.On(Msg.Sabotage, delegate(int sender, object[] data)
            {
                if (!PhotonNetwork.IsMasterClient || !PvpCombat.Active)
                {
                    return;
                }

                int view = Net.Get<int>(data, 0);
                int index = Net.Get<int>(data, 1, -1);
                Enhancement panel = Resolve(view, index);
                if (panel == null)
                {
                    return;
                }

                PlayerControlledShip ship = FleetShips.OwnerOf(panel);
                // The sender must be an enemy of the panel's ship, and locked panels cannot be
                // sabotaged.
                if (!PvpBoarding.IsEnemyOf(sender, ship) || panel.State == EnhancementState.Locked)
                {
                    return;
                }

                CG.Game.Player.Player requester = FleetShips.CharacterOf(sender);
                if (requester == null ||
                    Vector3.Distance(requester.transform.position, panel.InteractableTransform.position) > MaxReach)
                {
                    Log.Warn("PvP: ignored a sabotage request from player " + sender + ", who is not at that panel.");
                    return;
                }

                List<int> entries = ReadRoom();
                // An existing entry for this panel, even an expired one that has not been pruned
                // yet, blocks a second one, so repeated use does not extend the timer.
                for (int i = 0; i + 3 < entries.Count; i += 4)
                {
                    if (entries[i] == view && entries[i + 1] == index)
                    {
                        return;
                    }
                }

                // The drain's current state is recorded now, so that Restore later knows whether
                // to switch it back on.
                PowerDrain drain = panel.GetComponentInParent<PowerDrain>();
                entries.Add(view);
                entries.Add(index);
                // End time in server milliseconds: a timestamp of 5,000,000 gives 5,120,000.
                entries.Add(PhotonNetwork.ServerTimestamp + DisableSeconds * 1000);
                entries.Add(drain != null && drain.IsOn.Value ? 1 : 0);
                WriteRoom(entries);

                int team = FleetShips.TeamOfActor(sender);
                Notice.ShowAll("SABOTAGE! The " + PvpTeams.TeamName(team) + " team switched off "
                               + FleetShips.Describe(ship) + "'s " + Describe(panel) + " for " + DisableSeconds + " seconds.");

                // The host applies at once instead of waiting for its own property write to come
                // back.
                Apply();
            });
        }

        /// <summary>
        /// Returns the enclosing module's name in upper case, or "equipment" when there is no
        /// module, the name is empty, or reading it throws.
        /// </summary>
        private static string Describe(Enhancement panel)
        {
            try
            {
                CellModule module = panel.GetComponentInParent<CellModule>();
                if (module != null && !string.IsNullOrEmpty(module.DisplayName))
                {
                    return module.DisplayName.ToUpperInvariant();
                }
            }
            catch
            {
            }

            return "equipment";
        }

        // The host keeps the entries it last wrote; clients read the room property.
        private static int _hostActor = -1;
        /// <summary>
        /// The array this host last wrote, read back instead of the room property while
        /// HostHasLatest accepts it.
        /// </summary>
        private static int[] _hostEntries;
        private static string _hostRoom;

        /// <summary>
        /// Trusts the cache only while it exists and this machine is still master, under the
        /// recorded actor number, in the recorded room. Otherwise it drops the cache, so later
        /// reads fall back to the room property.
        /// </summary>
        private static bool HostHasLatest()
        {
            if (_hostEntries == null)
            {
                return false;
            }

            Room room = PhotonNetwork.CurrentRoom;
            Photon.Realtime.Player master = PhotonNetwork.MasterClient;
            if (room != null && PhotonNetwork.IsMasterClient && master != null &&
                master.ActorNumber == _hostActor && room.Name == _hostRoom)
            {
                return true;
            }

            _hostEntries = null;
            return false;
        }

        /// <summary>
        /// Returns a new list that the caller may change freely. A missing property, or a value
        /// that is not an int array, yields an empty list.
        /// </summary>
        private static List<int> ReadRoom()
        {
            List<int> entries = new List<int>();
            if (HostHasLatest())
            {
                entries.AddRange(_hostEntries);
                return entries;
            }

            object value;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null &&
                PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeySabotage, out value))
            {
                int[] array = value as int[];
                if (array != null)
                {
                    entries.AddRange(array);
                }
            }

            return entries;
        }

        /// <summary>
        /// Only the master writes. An empty list is stored as null, which removes the property,
        /// while the cache keeps an empty array so that HostHasLatest still trusts it.
        /// </summary>
        private static void WriteRoom(List<int> entries)
        {
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null)
            {
                return;
            }

            int[] array = entries.Count > 0 ? entries.ToArray() : null;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KeySabotage, array } });

            _hostEntries = array ?? new int[0];
            _hostRoom = PhotonNetwork.CurrentRoom.Name;
            _hostActor = FleetShips.LocalActor;
        }

        /// <summary>Clears every sabotage entry.</summary>
        public static void ResetRoom()
        {
            WriteRoom(new List<int>());
        }

        /// <summary>
        /// Compares by subtraction so that wraparound of the int timestamp works: an end of
        /// 2147483640 and a wrapped now of -2147483646 differ by 10, so the entry counts as
        /// expired.
        /// </summary>
        private static bool Expired(int end)
        {
            return PhotonNetwork.ServerTimestamp - end >= 0;
        }

        // ----- applying (on every machine) -----

        private static readonly Dictionary<long, Applied> Active = new Dictionary<long, Applied>();

        /// <summary>
        /// Local record of one sabotaged panel, holding exactly what Start changed so that Restore
        /// can undo it.
        /// </summary>
        private sealed class Applied
        {
            public Enhancement Panel;
            public PowerDrain Drain;
            public PowerProvider Provider;
            /// <summary>
            /// The same delegate instance is kept so that Restore can remove it from the validator
            /// list.
            /// </summary>
            public Func<bool, bool, bool> Validator;
            /// <summary>
            /// Whether the drain was on when the host recorded the entry.
            /// </summary>
            public bool WasOn;

            /// <summary>The panel has no drain and is switched off directly.</summary>
            public bool PanelOnly;
        }

        public static void Apply()
        {
            // Called only for its side effect of dropping a stale host cache before the entries
            // are read.
            HostHasLatest();

            // With nothing applied and nothing to apply, Apply returns early. Once combat ends
            // while panels are still applied, the entries are treated as empty, so every applied
            // panel is restored below.
            if (Active.Count == 0 && (!PvpCombat.Active || !PhotonNetwork.InRoom))
            {
                return;
            }

            List<int> entries = PvpCombat.Active ? ReadRoom() : new List<int>();
            HashSet<long> wanted = new HashSet<long>();
            bool pruneExpired = false;

            // Expired entries never reach the wanted set, so their panels are restored below even
            // before the host prunes them.
            for (int i = 0; i + 3 < entries.Count; i += 4)
            {
                if (Expired(entries[i + 2]))
                {
                    pruneExpired = true;
                    continue;
                }

                long key = Key(entries[i], entries[i + 1]);
                wanted.Add(key);

                Applied applied;
                if (!Active.TryGetValue(key, out applied))
                {
                    // A panel that cannot be resolved yet is not recorded, so the next Apply tries
                    // again.
                    applied = Start(entries[i], entries[i + 1], entries[i + 3] == 1);
                    if (applied == null)
                    {
                        continue;
                    }

                    Active[key] = applied;
                }

                // Enforce runs on every Apply, not only at the start, so equipment switched on in
                // between goes off again.
                Enforce(applied);
            }

            // Iterates over a copy of the keys because entries are removed inside the loop.
            foreach (long key in new List<long>(Active.Keys))
            {
                if (wanted.Contains(key))
                {
                    continue;
                }

                Restore(Active[key]);
                Active.Remove(key);
            }

            // Only the host deletes expired entries.
            if (pruneExpired && PhotonNetwork.IsMasterClient)
            {
                // Rebuilds the list from whole four-int groups only; a trailing partial group is
                // dropped.
                List<int> kept = new List<int>();
                for (int i = 0; i + 3 < entries.Count; i += 4)
                {
                    if (!Expired(entries[i + 2]))
                    {
                        kept.Add(entries[i]);
                        kept.Add(entries[i + 1]);
                        kept.Add(entries[i + 2]);
                        kept.Add(entries[i + 3]);
                    }
                }

                WriteRoom(kept);
            }
        }

        private static Applied Start(int view, int index, bool wasOn)
        {
            Enhancement panel = Resolve(view, index);
            if (panel == null)
            {
                return null;
            }

            Applied applied = new Applied { Panel = panel, WasOn = wasOn, Drain = panel.GetComponentInParent<PowerDrain>() };

            if (applied.Drain != null)
            {
                // Rejects any change to on and allows changes to off.
                applied.Validator = delegate(bool oldValue, bool newValue) { return !newValue; };
                applied.Drain.IsOn.ChangeValidators.Add(applied.Validator);

                // Also block what the drain's generator provides.
                PowerGeneratorModule generator = applied.Drain.GetComponentInParent<PowerGeneratorModule>()
                                                 ?? applied.Drain.GetComponentInChildren<PowerGeneratorModule>();
                if (generator != null)
                {
                    applied.Provider = generator.GetComponentInChildren<PowerProvider>(true);
                    if (applied.Provider != null)
                    {
                        applied.Provider.SetPowerProvidedExternallyBlocked(true);
                    }
                }
            }
            else
            {
                // No drain to drive: switch the panel itself off.
                applied.PanelOnly = true;
            }

            Log.Info("PvP: " + Describe(panel) + " of " + FleetShips.Describe(FleetShips.OwnerOf(panel)) + " is sabotaged.");
            return applied;
        }

        /// <summary>
        /// Only the machine that owns the drain's or the panel's view changes anything; other
        /// machines just keep the record. Exceptions are logged, so one failing panel does not stop
        /// Apply from handling the rest.
        /// </summary>
        private static void Enforce(Applied applied)
        {
            try
            {
                if (applied.Drain != null)
                {
                    PhotonView owner = applied.Drain.photonView;
                    if (owner != null && owner.AmOwner && applied.Drain.IsOn.Value)
                    {
                        applied.Drain.IsOn.ForceChange(false);
                    }
                }
                else if (applied.Panel != null && applied.Panel.photonView != null &&
                         applied.Panel.photonView.AmOwner && applied.Panel.State != EnhancementState.Locked)
                {
                    applied.Panel.SetPowered(false);
                }
            }
            catch (Exception exception)
            {
                Log.Failure("Keeping sabotaged equipment off", exception);
            }
        }

        /// <summary>
        /// Undoes Start: it unblocks the provider, removes the validator, and puts the drain or
        /// panel back on.
        /// </summary>
        private static void Restore(Applied applied)
        {
            try
            {
                if (applied.Provider != null)
                {
                    applied.Provider.SetPowerProvidedExternallyBlocked(false);
                }

                if (applied.Drain != null)
                {
                    applied.Drain.IsOn.ChangeValidators.Remove(applied.Validator);

                    PhotonView owner = applied.Drain.photonView;
                    // The drain goes back on only through its owner, only if it is off, only if it
                    // powers on by itself or was on when sabotaged, and only if it can turn on
                    // now.
                    if (owner != null && owner.AmOwner && !applied.Drain.IsOn.Value &&
                        (applied.Drain.AutoPowerOn || applied.WasOn) && applied.Drain.CanTurnOn())
                    {
                        applied.Drain.IsOn.RequestChange(true, false);
                    }
                }
                else if (applied.PanelOnly && applied.Panel != null && applied.Panel.photonView != null && applied.Panel.photonView.AmOwner)
                {
                    applied.Panel.SetPowered(true);
                }

                if (applied.Panel != null)
                {
                    Log.Info("PvP: " + Describe(applied.Panel) + " of " + FleetShips.Describe(FleetShips.OwnerOf(applied.Panel))
                             + " works again.");
                }
            }
            catch (Exception exception)
            {
                Log.Failure("Switching sabotaged equipment back on", exception);
            }
        }
    }
}

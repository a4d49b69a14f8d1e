/*
 * Lets a player switch off equipment aboard a rival crew's ship, with the host checking each
 * request and every client keeping the outage in step. Harmony prefixes on the panel activators
 * note which enemy panel is being used. Further prefixes then swallow that panel's own change and
 * send a request to the host. The host checks the request, appends a four-int entry (view, panel
 * index, end time, was-on flag) to a room property and calls Apply. Each call to Apply, on any
 * client, compares that list with the Active map: it starts new entries, enforces running ones and
 * restores those no longer listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CG.Game.Player;
using CG.Space;
using Gameplay.Enhancements;
using Gameplay.Power;
using Photon.Pun;
using PalPowerProvider = Gameplay.Power.PowerProvider;

namespace VoidCrewFleet
{
    // Sabotaging a panel for 2 minutes. Using a panel aboard a rival crew's
    // ship stops that equipment working for a while, then switches it back
    // on by itself. Same team's own ships aren't affected.
    //
    // The use doesn't change the panel itself: a request goes to the host,
    // which checks it, records the sabotage in the room's properties and
    // keeps the equipment off until the time runs out.
    internal static class PvpSabotage
    {
        public const string Feature = "PvP panel sabotage";
        /// <summary>
        /// Converted to milliseconds for the end time, which is kept on the server clock.
        /// </summary>
        public const int DisableSeconds = 120;
        /// <summary>
        /// Same limit for the local check and the host's check on the sender's character.
        /// </summary>
        private const float MaxReach = 8f;
        /// <summary>
        /// Room custom property holding the flat list of four-int entries.
        /// </summary>
        private const string KeySabotage = "VCF_Sab";

        /// <summary>
        /// Holds the enemy panel whose activator method is running, set by its prefix and cleared
        /// by its finalizer. RequestStatePrefix acts only inside that call.
        /// </summary>
        private static Enhancement _context;
        /// <summary>
        /// Set when the context comes from a switch; it lets RequestStatePrefix forward non-Powered
        /// requests too.
        /// </summary>
        private static bool _contextIsSwitch;

        // Host's own copy of the entries it last wrote, used while it is
        // still the host of the same room.
        private static int[] _hostEntries;
        /// <summary>
        /// Room name and actor recorded when the cache was written; HostHasLatest drops the cache
        /// when either no longer matches.
        /// </summary>
        private static string _hostRoom;
        private static int _hostActor = -1;

        /// <summary>
        /// Local record of what Start changed for one sabotaged panel, so Restore can undo exactly
        /// that.
        /// </summary>
        private sealed class Applied
        {
            public Enhancement Panel;
            public PowerDrain Drain;
            public PalPowerProvider Provider;
            /// <summary>
            /// The exact delegate added to the drain's validators; it is kept because Remove needs
            /// this same instance.
            /// </summary>
            public Func<bool, bool, bool> Validator;
            /// <summary>
            /// Taken from the entry's fourth int, which holds the host's reading of the drain when
            /// the sabotage was recorded.
            /// </summary>
            public bool WasOn;
            public bool PanelOnly;
        }

        /// <summary>
        /// Keyed by Key(view, index); holds the panels this client is currently keeping off.
        /// </summary>
        private static readonly Dictionary<long, Applied> Active = new Dictionary<long, Applied>();
        /// <summary>
        /// Scratch sets for one Apply pass. Ended is gathered first and removed afterwards, because
        /// a Dictionary can't be modified while it is enumerated.
        /// </summary>
        private static readonly HashSet<long> Listed = new HashSet<long>();
        private static readonly List<long> Ended = new List<long>();

        // --- What was just clicked ---

        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementCrypticActivator", "OnCrypticSuccess", PatchKind.Prefix)]
        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementCrypticActivator", "OnCrypticFail", PatchKind.Prefix)]
        private static void CrypticPrefix(Component __instance)
        {
            SetContext(__instance, false);
        }

        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementSwitchActivator", "OnSwitchClicked", PatchKind.Prefix)]
        private static void SwitchPrefix(Component __instance)
        {
            SetContext(__instance, true);
        }

        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementCrypticActivator", "OnCrypticSuccess", PatchKind.Finalizer)]
        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementCrypticActivator", "OnCrypticFail", PatchKind.Finalizer)]
        [GamePatch(Feature, "Gameplay.Enhancements.EnhancementSwitchActivator", "OnSwitchClicked", PatchKind.Finalizer)]
        private static void ActivatorFinalizer()
        {
            // A Harmony finalizer runs even when the patched method throws, so a context can't
            // outlive its activator call and catch an unrelated state change.
            _context = null;
        }

        private static void SetContext(Component activator, bool isSwitch)
        {
            // Cleared first so every early return leaves no context.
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

        // --- The panel refuses its own change while it's the context ---

        [GamePatch(Feature, "Gameplay.Enhancements.Enhancement", "RequestStateChange", PatchKind.Prefix)]
        private static bool RequestStatePrefix(Enhancement __instance, EnhancementState newState)
        {
            // Other panels, and changes made outside an activator call, go through untouched.
            if (_context == null || !ReferenceEquals(_context, __instance))
            {
                return true;
            }
            // A cryptic activator asking for any state other than Powered is swallowed without a
            // request; switches forward every state.
            if (newState != EnhancementState.Powered && !_contextIsSwitch)
            {
                return false;
            }
            // Returning false skips the original, so the panel never changes locally; only the
            // host's entry switches it off.
            Request(__instance);
            return false;
        }

        // Switches change their value through TryRequestChange rather than
        // RequestStateChange, so they are caught here.
        [GamePatch(Feature, "Gameplay.Enhancements.Enhancement", "TryRequestChange", PatchKind.Prefix)]
        private static bool SwitchValuePrefix(Enhancement __instance, bool oldVal, bool newVal, ref bool __result)
        {
            // Needs no context: any value change on an enemy panel during PvP is caught here.
            if (!PvpCombat.Active || !PvpBoarding.IsEnemyShip(FleetShips.OwnerOf(__instance)))
            {
                return true;
            }
            // Beyond reach, or with no local player, the switch behaves normally.
            if (LocalPlayer.Instance == null || Vector3.Distance(LocalPlayer.Instance.transform.position, __instance.InteractableTransform.position) > MaxReach)
            {
                return true;
            }
            // Only turning the switch on sends a request; turning it off is just swallowed. Either
            // way __result reports the old value, so the switch stays where it was.
            if (newVal)
            {
                Request(__instance);
            }
            __result = oldVal;
            return false;
        }

        // Enemy panels can be used locally, so that using them reaches the
        // hooks above.
        [GamePatch(Feature, "Gameplay.Enhancements.Enhancement", "CanBeLocallyUsed", PatchKind.Postfix)]
        private static void CanUsePostfix(Enhancement __instance, ref bool __result)
        {
            // Panels that are already usable keep their result, and panels in Fixing stay
            // unusable.
            if (__result || !PvpCombat.Active || __instance.State == EnhancementState.Fixing)
            {
                return;
            }
            if (PvpBoarding.IsEnemyShip(FleetShips.OwnerOf(__instance)))
            {
                __result = true;
            }
        }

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

        // A panel is named by its photon view and its position among that
        // view's panels.
        private static bool Identify(Enhancement panel, out int view, out int index)
        {
            // Resolve rebuilds the same array, inactive children included, so the pair finds the
            // panel again on the host. An index of -1 means the panel isn't under its own view.
            view = 0;
            index = -1;
            PhotonView photon = panel != null ? panel.photonView : null;
            if (photon == null)
            {
                return false;
            }
            view = photon.ViewID;
            index = Array.IndexOf(photon.GetComponentsInChildren<Enhancement>(true), panel);
            return index >= 0;
        }

        private static Enhancement Resolve(int view, int index)
        {
            PhotonView photon = PhotonView.Find(view);
            if (photon == null)
            {
                return null;
            }
            Enhancement[] all = photon.GetComponentsInChildren<Enhancement>(true);
            // Out-of-range indexes, including the -1 default from Net.Get, give null.
            return index >= 0 && index < all.Length ? all[index] : null;
        }

        private static long Key(int view, int index)
        {
            // View in the high bits, index masked to the low 16. For example, view 1001 and index
            // 3 give 1001 × 65536 + 3 = 65601539.
            return ((long)view << 16) | unchecked((uint)(index & 0xFFFF));
        }

        public static void Listen()
        {
            Net.On(Msg.Sabotage, delegate (int sender, object[] data)
            {
                // Only the master client records sabotage; other clients ignore the message.
                if (!PhotonNetwork.IsMasterClient || !PvpCombat.Active)
                {
                    return;
                }
                int view = Net.Get(data, 0, 0);
                int index = Net.Get(data, 1, -1);
                Enhancement panel = Resolve(view, index);
                if (panel == null)
                {
                    return;
                }
                PlayerControlledShip ship = FleetShips.OwnerOf(panel);
                if (!PvpBoarding.IsEnemyOf(sender, ship) || panel.State == EnhancementState.Fixing)
                {
                    return;
                }
                // Reach is checked here too, against the sender's character.
                Player character = FleetShips.CharacterOf(sender);
                // The sender must be alive, aboard the same ship as the panel and within MaxReach
                // of it, checked on the host's copy of their character.
                if (character == null || PlayerLife.IsDead(character) || FleetShips.AboardShip(character) != ship || Vector3.Distance(character.transform.position, panel.InteractableTransform.position) > MaxReach)
                {
                    Log.Warn("PvP: ignored a sabotage request from player " + sender + ", who is not alive at that panel aboard " + FleetShips.Describe(ship) + ".");
                    return;
                }
                List<int> entries = ReadRoom();
                // Don't chain a second window onto one already running.
                for (int i = 0; i + 3 < entries.Count; i += 4)
                {
                    if (entries[i] == view && entries[i + 1] == index)
                    {
                        return;
                    }
                }
                PowerDrain drain = panel.GetComponentInParent<PowerDrain>();
                entries.Add(view);
                entries.Add(index);
                // End time in server milliseconds. For example, a timestamp of 500000 gives
                // 620000.
                entries.Add(PhotonNetwork.ServerTimestamp + DisableSeconds * 1000);
                // Records whether the drain was on, so Restore can decide whether to switch it
                // back on.
                entries.Add(drain != null && drain.IsOn.Value ? 1 : 0);
                WriteRoom(entries);
                int team = FleetShips.TeamOfActor(sender);
                Notice.ShowAll("SABOTAGE! The " + PvpTeams.TeamName(team) + " team switched off " + FleetShips.Describe(ship) + "'s " + Describe(panel) + " for " + DisableSeconds + " seconds.");
                // Run at once so the host applies the new entry without waiting for another call.
                Apply();
            });
        }

        // The name of the module the panel belongs to. Falls back if there
        // isn't one.
        private static string Describe(Enhancement panel)
        {
            // Any failure while looking up the module falls through to the generic name.
            try
            {
                global::CG.Ship.Modules.CellModule cell = panel.GetComponentInParent<global::CG.Ship.Modules.CellModule>();
                if (cell != null && !string.IsNullOrEmpty(cell.DisplayName))
                {
                    return cell.DisplayName.ToUpperInvariant();
                }
            }
            catch
            {
            }
            return "equipment";
        }

        // --- The shared list, for late joiners ---

        private static bool HostHasLatest()
        {
            // A cache exists only after this client has written the property.
            if (_hostEntries == null)
            {
                return false;
            }
            Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
            Photon.Realtime.Player master = PhotonNetwork.MasterClient;
            // The cache counts only while this client is still master, of the same room, under the
            // actor number recorded at write time. Otherwise it is discarded and the room property
            // is read instead.
            if (room != null && PhotonNetwork.IsMasterClient && master != null && master.ActorNumber == _hostActor && room.Name == _hostRoom)
            {
                return true;
            }
            _hostEntries = null;
            return false;
        }

        private static int[] RoomEntries()
        {
            if (HostHasLatest())
            {
                // Lets the host work from what it last wrote rather than from the room property.
                return _hostEntries;
            }
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                object stored;
                if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeySabotage, out stored))
                {
                    // A value that isn't an int[] reads as null, as if no list existed.
                    return stored as int[];
                }
            }
            return null;
        }

        private static List<int> ReadRoom()
        {
            List<int> list = new List<int>();
            int[] entries = RoomEntries();
            if (entries != null)
            {
                list.AddRange(entries);
            }
            return list;
        }

        private static void WriteRoom(List<int> entries)
        {
            // Only the master writes; on other clients this is a no-op.
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null)
            {
                return;
            }
            // An empty list is written as null, which removes the property from the room.
            int[] array = entries.Count > 0 ? entries.ToArray() : null;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { KeySabotage, array } });
            // The cache holds an empty array rather than null, so HostHasLatest still treats it as
            // current.
            _hostEntries = array ?? new int[0];
            _hostRoom = PhotonNetwork.CurrentRoom.Name;
            _hostActor = FleetShips.LocalActor;
        }

        // Clears the shared list, so the next room doesn't inherit the
        // previous one's.
        public static void ResetRoom()
        {
            WriteRoom(new List<int>());
        }

        private static bool Expired(int end)
        {
            // Server clock, so every computer agrees on when a sabotage runs
            // out.
            return PhotonNetwork.ServerTimestamp - end >= 0;
        }

        // --- Applying ---

        public static void Apply()
        {
            // Drops a stale host cache, for example after the master changes, before entries are
            // read.
            HostHasLatest();
            if (Active.Count == 0 && (!PvpCombat.Active || !PhotonNetwork.InRoom))
            {
                return;
            }
            // With PvP off, the list counts as empty, so every active sabotage below is restored.
            int[] entries = PvpCombat.Active ? RoomEntries() : null;
            int count = entries != null ? entries.Length : 0;
            if (count < 4 && Active.Count == 0)
            {
                return;
            }
            Listed.Clear();
            bool pruneHost = false;
            for (int i = 0; i + 3 < count; i += 4)
            {
                if (Expired(entries[i + 2]))
                {
                    // Host sweeps the fully-expired entries out at the end of
                    // Apply(), so they don't linger forever.
                    pruneHost = true;
                    continue;
                }
                long key = Key(entries[i], entries[i + 1]);
                Listed.Add(key);
                Applied applied;
                if (!Active.TryGetValue(key, out applied))
                {
                    // If Start returns null, the panel could not be resolved; the key stays out of
                    // Active, so the next Apply tries again.
                    applied = Start(entries[i], entries[i + 1], entries[i + 3] == 1);
                    if (applied == null)
                    {
                        continue;
                    }
                    Active[key] = applied;
                }
                Enforce(applied);
            }
            // Keys that are active but no longer listed, whether expired or removed from the room,
            // are restored and forgotten.
            if (Active.Count > 0)
            {
                Ended.Clear();
                foreach (KeyValuePair<long, Applied> pair in Active)
                {
                    if (!Listed.Contains(pair.Key))
                    {
                        Ended.Add(pair.Key);
                    }
                }
                for (int i = 0; i < Ended.Count; i++)
                {
                    Restore(Active[Ended[i]]);
                    Active.Remove(Ended[i]);
                }
            }
            // Only the host rewrites the property, keeping the unexpired entries from the list
            // read at the start of this pass.
            if (pruneHost && PhotonNetwork.IsMasterClient)
            {
                List<int> live = new List<int>();
                for (int i = 0; i + 3 < count; i += 4)
                {
                    if (!Expired(entries[i + 2]))
                    {
                        live.Add(entries[i]);
                        live.Add(entries[i + 1]);
                        live.Add(entries[i + 2]);
                        live.Add(entries[i + 3]);
                    }
                }
                WriteRoom(live);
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
                // Can't be turned on by anything while the window is open.
                applied.Validator = delegate (bool oldValue, bool newValue) { return !newValue; };
                // The validator refuses any change to on but lets the drain switch off.
                applied.Drain.IsOn.ChangeValidators.Add(applied.Validator);
                // If the drain belongs to a generator, the power it provides
                // is blocked as well.
                CG.Ship.Modules.PowerGeneratorModule generator = applied.Drain.GetComponentInParent<CG.Ship.Modules.PowerGeneratorModule>() ?? applied.Drain.GetComponentInChildren<CG.Ship.Modules.PowerGeneratorModule>();
                if (generator != null)
                {
                    applied.Provider = generator.GetComponentInChildren<PalPowerProvider>(true);
                    if (applied.Provider != null)
                    {
                        applied.Provider.SetPowerProvidedExternallyBlocked(true);
                    }
                }
            }
            else
            {
                // No power drain: the panel itself is switched off instead.
                applied.PanelOnly = true;
            }
            Log.Info("PvP: " + Describe(panel) + " of " + FleetShips.Describe(FleetShips.OwnerOf(panel)) + " is sabotaged.");
            return applied;
        }

        // Re-checked on every sweep. Only the owner of the photon view
        // switches the equipment off.
        private static void Enforce(Applied applied)
        {
            try
            {
                if (applied.Drain != null)
                {
                    if (applied.Drain.photonView != null && applied.Drain.photonView.AmOwner && applied.Drain.IsOn.Value)
                    {
                        // Non-owners leave the drain alone.
                        applied.Drain.IsOn.ForceChange(false);
                    }
                }
                else if (applied.Panel != null && applied.Panel.photonView != null && applied.Panel.photonView.AmOwner && applied.Panel.State != EnhancementState.Fixing)
                {
                    applied.Panel.SetPowered(false);
                }
            }
            catch (Exception e)
            {
                // The exception stays inside Enforce, so Apply's loop goes on to the next entry.
                Log.Failure("Keeping sabotaged equipment off", e);
            }
        }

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
                    // The validator is removed before RequestChange, which it would otherwise
                    // refuse.
                    applied.Drain.IsOn.ChangeValidators.Remove(applied.Validator);
                    // Switched back on only by the view's owner, when the drain is off, turns on
                    // automatically or was on before, and can turn on.
                    if (applied.Drain.photonView != null && applied.Drain.photonView.AmOwner && !applied.Drain.IsOn.Value && (applied.Drain.AutoPowerOn || applied.WasOn) && applied.Drain.CanTurnOn())
                    {
                        applied.Drain.IsOn.RequestChange(true);
                    }
                }
                else if (applied.PanelOnly && applied.Panel != null && applied.Panel.photonView != null && applied.Panel.photonView.AmOwner)
                {
                    // Only panels that Start switched off directly are powered again here.
                    applied.Panel.SetPowered(true);
                }
                if (applied.Panel != null)
                {
                    Log.Info("PvP: " + Describe(applied.Panel) + " of " + FleetShips.Describe(FleetShips.OwnerOf(applied.Panel)) + " works again.");
                }
            }
            catch (Exception e)
            {
                Log.Failure("Switching sabotaged equipment back on", e);
            }
        }
    }
}

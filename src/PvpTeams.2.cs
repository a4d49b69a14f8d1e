/*
 * Assigns connected players to ship slots and, in team matches, to two teams. Clients send join
 * requests; host-side handlers registered by Listen validate them through CrewRules and republish
 * the whole crew map through FleetShips. A boolean room property marks the picks as confirmed,
 * which ends the picking phase that the Choosing, HubChoosing and Picking properties derive from
 * the session, the hub plan and that lock. Reset clears the lock and the room state of the match,
 * sabotage and hack features.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CG;
using Photon.Pun;
using Photon.Realtime;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace VoidCrewFleet
{
    /// <summary>
    /// Two fleets on one server: two teams, who joins which team and which ship, balancing.
    /// Fleet rules live in <see cref="CrewRules"/>.
    /// </summary>
    internal static class PvpTeams
    {
        /// <summary>
        /// Passed as the feature name wherever this feature's patches or checks refer to it.
        /// </summary>
        public const string Feature = "PvP teams";

        /// <summary>Set once the teams are confirmed.</summary>
        private const string KeyLocked = "VCF_TeamsLocked";

        /// <summary>
        /// True only when the room property holds boolean true; a missing, null or non-boolean
        /// value counts as unlocked.
        /// </summary>
        public static bool Locked
        {
            get
            {
                object value;
                return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null &&
                       PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KeyLocked, out value) && value is bool && (bool)value;
            }
        }

        /// <summary>A PvP fleet outside the hub whose teams are not locked yet.</summary>
        public static bool Choosing { get { return FleetSession.IsPvP && !Locked && !GameSessionManager.InHub; } }

        /// <summary>The host is planning a fleet at the hub.</summary>
        public static bool HubFleetPlanned
        {
            // Any error while reading the hub plan counts as no plan, and a Solo plan counts as
            // not planned.
            get { try { return GameSessionManager.InHub && HubFleet.HostHasFleet && HubFleet.PlannedMode != FleetMode.Solo; } catch { return false; } }
        }

        public static bool CoopPlanned
        {
            get { try { return GameSessionManager.InHub && HubFleet.HostHasFleet && HubFleet.PlannedMode == FleetMode.Coop; }
                  catch { return false; } }
        }

        public static bool HubChoosing { get { return HubFleetPlanned && !Locked; } }

        public static bool PickingTeams { get { return Choosing || HubChoosing; } }

        public static bool CoopPicking { get { return CoopPlanned && !Locked; } }

        /// <summary>Same as PickingTeams.</summary>
        public static bool Picking { get { return PickingTeams; } }

        /// <summary>How many ships the fleet has.</summary>
        public static int ShipCount
        {
            // In the hub this is the planned count, elsewhere the running session's count.
            get { return GameSessionManager.InHub ? HubFleet.PlannedShips : FleetSession.ShipCount; }
        }

        /// <summary>
        /// Team 0 is BLUE and team 1 is RED; every other value, -1 included, gives "NO TEAM".
        /// </summary>
        public static string TeamName(int team)
        {
            switch (team)
            {
                case 0: return "BLUE";
                case 1: return "RED";
                default: return "NO TEAM";
            }
        }

        /// <summary>The preset a ship slot is fighting as.</summary>
        public static string ShipName(int slot)
        {
            // Every description has "METEM " removed. If anything throws, the fallback is 1-based,
            // so slot 2 gives "ship 3".
            try
            {
                if (GameSessionManager.InHub)
                {
                    if (HubFleet.CopiesShip1(slot))
                    {
                        return "as ship 1 (" + HubFleet.DescribeLoadout(HubFleet.ShipADef).Replace("METEM ", "") + ")";
                    }

                    return HubFleet.ShipDescription(slot).Replace("METEM ", "");
                }

                FleetPlan plan = FleetSession.Current;
                ShipPlan ship = plan != null ? plan.Ship(slot) : null;
                if (ship != null && !string.IsNullOrEmpty(ship.Name))
                {
                    return ship.Name.Replace("METEM ", "");
                }

                var session = GameSessionManager.ActiveSession;
                // Falls back to the active session's ship guid, or to an empty GUID when there is
                // no session.
                return HubFleet.DescribeLoadout(HubFleet.LoadoutDef(session != null ? session.ToLoadShipGuid : GUIDUnion.Empty()))
                    .Replace("METEM ", "");
            }
            catch
            {
                return "ship " + (slot + 1);
            }
        }

        // ----- client side -----

        public static void Join(int slot)
        {
            // The client only sends the slot; the host decides in Listen.
            Net.ToHost(Msg.CrewRequest, slot);
        }

        /// <summary>Host only: put a player on a ship, or off the roster with a slot outside the fleet.</summary>
        public static void Move(int actor, int slot)
        {
            // Any machine can send this, but the handler ignores every sender except the host's
            // own actor.
            Net.ToHost(Msg.CrewMove, actor, slot);
        }

        // ----- host side -----

        private static string ShipLabel(int slot)
        {
            // Passed to CrewRules so that its messages name slots the same way as this class does.
            return FleetSlots.Name(slot, FleetApi.IsTeamMatch);
        }

        public static void Listen()
        {
            Net.On(Msg.CrewRequest, delegate(int sender, object[] data)
            {
                // Both handlers act only on the master and only during picking.
                if (!PhotonNetwork.IsMasterClient || !Picking)
                {
                    return;
                }

                int slot = Net.Get<int>(data, 0, -1);

                // Already playing on that ship: nothing to do.
                Dictionary<int, CrewEntry> current = FleetShips.Crews();
                CrewEntry existing;
                // Asking again for the seat the player already occupies changes nothing and
                // republishes nothing.
                if (current.TryGetValue(sender, out existing) && existing.Slot == slot && existing.State == CrewStates.Play)
                {
                    return;
                }

                bool isTeamMatch = FleetApi.IsTeamMatch;
                // CanJoin returns the refusal text, or null when the join is allowed.
                string refused = CrewRules.CanJoin(current, ShipSpawn.PlayerActors(), sender, slot, ShipCount,
                                                   isTeamMatch, ShipLabel, TeamName);
                if (refused != null)
                {
                    Net.ToActor(sender, Msg.Notice, refused);
                    return;
                }

                // The team is derived from the slot, and the whole map is republished.
                current[sender] = CrewEntry.Play(sender, CrewRules.TeamOf(slot, isTeamMatch), slot);
                FleetShips.PublishCrew(current);
            });

            Net.On(Msg.CrewMove, delegate(int sender, object[] data)
            {
                if (!PhotonNetwork.IsMasterClient || !Picking)
                {
                    return;
                }

                // Only the host moves players.
                if (PhotonNetwork.LocalPlayer == null || sender != PhotonNetwork.LocalPlayer.ActorNumber)
                {
                    return;
                }

                int actor = Net.Get<int>(data, 0, -1);
                int slot = Net.Get<int>(data, 1, -1);
                Dictionary<int, CrewEntry> current = FleetShips.Crews();

                // An out-of-range slot, such as -1 or ShipCount itself, takes the player off the
                // roster.
                if (slot >= 0 && slot < ShipCount)
                {
                    current[actor] = CrewEntry.Play(actor, CrewRules.TeamOf(slot, FleetApi.IsTeamMatch), slot);
                }
                else
                {
                    current.Remove(actor);
                }

                FleetShips.PublishCrew(current);
            });
        }

        public static void AutoBalance()
        {
            if (!PhotonNetwork.IsMasterClient || !Picking)
            {
                return;
            }

            // Replaces the current picks with CrewRules' balanced assignment in a single publish.
            FleetShips.PublishCrew(CrewRules.Balance(FleetShips.Crews(), ShipSpawn.PlayerActors(), ShipCount, FleetApi.IsTeamMatch));
        }

        /// <summary>Checks the teams of a team match.</summary>
        public static string CheckTeams()
        {
            return CrewRules.CheckTeams(FleetShips.Crews(), ShipSpawn.PlayerActors(), ShipCount, ShipLabel);
        }

        /// <summary>Co-op and anything that is not a team match: every connected player needs a seat.</summary>
        public static string CheckCrews()
        {
            return CrewRules.CheckCrews(FleetShips.Crews(), ShipSpawn.PlayerActors(), ShipCount, ShipLabel);
        }

        /// <summary>The check that applies to the plan being confirmed.</summary>
        public static string CheckPicks()
        {
            // Returns a problem description, or null when the picks can be confirmed; Confirm
            // relies on that null.
            return FleetApi.IsTeamMatch ? CheckTeams() : CheckCrews();
        }

        public static void Confirm()
        {
            if (!PhotonNetwork.IsMasterClient || !PickingTeams)
            {
                return;
            }

            // Read before the lock is written, because HubChoosing depends on Locked.
            bool hub = HubChoosing;
            bool pvp = FleetApi.IsTeamMatch;
            string problem = CheckPicks();
            if (problem != null)
            {
                Notice.Show("Can't confirm yet: " + problem);
                return;
            }

            Dictionary<int, CrewEntry> crews = FleetShips.Crews();
            // The confirmed map is republished just before the lock is set.
            FleetShips.PublishCrew(crews);
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KeyLocked, true } });

            if (!pvp)
            {
                List<int> humans = ShipSpawn.PlayerActors();
                Notice.ShowAll("Crews confirmed: " + string.Join(", ", Enumerable.Range(0, ShipCount).Select(delegate(int slot)
                {
                    // Counts the crew of each slot for the co-op summary, for example "2 players
                    // on" followed by the slot's label.
                    int crew = CrewRules.CrewOf(crews, humans, slot, int.MinValue);
                    return crew + (crew == 1 ? " player on " : " players on ") + ShipLabel(slot);
                }).ToArray()) + ". Set up your ship at the loadout terminal, then sit in the ready room to start.");
                return;
            }

            // Counts crew entries per team for the team-match summary.
            int blue = Enumerable.Count(crews.Values, delegate(CrewEntry entry) { return entry.Team == 0; });
            int red = Enumerable.Count(crews.Values, delegate(CrewEntry entry) { return entry.Team == 1; });
            Notice.ShowAll("Teams confirmed: " + TeamName(0) + " " + blue + " against " + TeamName(1) + " " + red + ". "
                           + (hub ? "Set up your ship at the loadout terminal (the FLEET panel lists every ship). The host starts the match by sitting in the ready room."
                                  : "Destroy every enemy ship to win!"));
        }

        /// <summary>Locks the teams without the checks, for automated tests.</summary>
        public static void ForceConfirm()
        {
            if (!PhotonNetwork.IsMasterClient || !PickingTeams)
            {
                return;
            }

            FleetShips.PublishCrew(FleetShips.Crews());
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KeyLocked, true } });
            // CheckPicks still runs, so the log records whether the checks would have refused the
            // picks.
            Log.Info("[autotest] Teams locked without the checks: " + (CheckPicks() ?? "they would have passed") + ".");
        }

        // ----- hub fleets -----

        /// <summary>A member who joined after the teams were confirmed gets a ship.</summary>
        public static void KeepHubTeamsComplete()
        {
            try
            {
                // Acts only on the master, only with a hub fleet planned, and only after the lock
                // is set.
                if (!PhotonNetwork.IsMasterClient || !HubFleetPlanned || !Locked)
                {
                    return;
                }

                bool pvp = FleetApi.IsTeamMatch;
                Dictionary<int, CrewEntry> crews = FleetShips.Crews();
                List<int> humans = ShipSpawn.PlayerActors();
                List<int> slots = Enumerable.Range(0, ShipCount).ToList();
                bool changed = false;

                // Goes through players by ascending actor number, so the placement order is
                // stable.
                foreach (Player player in PhotonNetwork.PlayerList.OrderBy(delegate(Player p) { return p.ActorNumber; }))
                {
                    CrewEntry entry;
                    // Players who already hold a valid slot are skipped.
                    if (crews.TryGetValue(player.ActorNumber, out entry) && entry.Slot >= 0 && entry.Slot < ShipCount)
                    {
                        continue;
                    }

                    // A negative result means no seat was found, and the player stays unseated.
                    int slot = CrewRules.PlaceFor(crews, humans, slots, pvp, -1);
                    if (slot < 0)
                    {
                        continue;
                    }

                    crews[player.ActorNumber] = CrewEntry.Play(player.ActorNumber, CrewRules.TeamOf(slot, pvp), slot);
                    changed = true;
                    Net.ToActor(player.ActorNumber, Msg.Notice, pvp
                        ? "You joined the " + TeamName(slot % 2) + " team on " + FleetSlots.Name(slot, true)
                          + " (the teams were already confirmed). Set it up at the loadout terminal."
                        : "You fly " + FleetSlots.Name(slot, false) + " (the crews were already confirmed). Set it up at the loadout terminal.");
                }

                if (changed)
                {
                    // A single publish covers every player placed in this pass.
                    FleetShips.PublishCrew(crews);
                }
            }
            catch (Exception exception)
            {
                Log.Failure("Giving a late joiner a ship", exception);
            }
        }

        /// <summary>
        /// Clears the team lock, unless it is kept, and the match, sabotage and hack state of the room.
        /// </summary>
        public static void Reset(bool keepTeams = false)
        {
            // Only the master in a room resets anything.
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null)
            {
                return;
            }

            if (!keepTeams)
            {
                // Setting the property to null removes it, so Locked reads false afterwards.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KeyLocked, null } });
            }

            PvpMatch.ResetRoom();
            PvpSabotage.ResetRoom();
            PvpHack.ResetRoom();
        }
    }
}

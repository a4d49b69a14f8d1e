using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CG.Game;
using CG.Space;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UI.ObjectMarker;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    /// <summary>
    /// PvP marks ships by side: the local team's own ships are allies, crewless
    /// derelicts get no affiliation, and the ships of any other team are enemies.
    ///
    /// Every player ship, including the ones already out when PvP starts, is put on
    /// the map as it appears. Player name tags are coloured by team, carry a team
    /// badge, and an enemy's tag is only drawn while the local player can see them.
    /// </summary>
    internal static class PvpMarkers
    {
        public const string Feature = "PvP enemy markers";

        private static readonly MethodInfo AddMarkerMethod =
            AccessTools.Method(typeof(SectorMarkersProvider), "AddMarker");

        private static readonly FieldInfo SpeakingField =
            GameMember.Field(typeof(PlayerMarkerVE), "_speaking");

        // The tag's name label, coloured by team.
        private static readonly FieldInfo NameField =
            GameMember.Field(typeof(PlayerMarkerVE), "_playerName");

        // A red name tag that keeps being drawn through walls gives its position away;
        // an enemy's tag is only drawn while the local player can see their suit.
        private const float EnemyTagRange = 35f;
        private const int SightMask = 134222848;

        /// <summary>
        /// Weak references keep a remembered provider from holding a torn-down sector UI alive;
        /// Tick skips any whose target is gone.
        /// </summary>
        private static readonly List<WeakReference> Providers = new List<WeakReference>();

        private static readonly Dictionary<PlayerMarkerVE, int> NameTags =
            new Dictionary<PlayerMarkerVE, int>();

        private static readonly Dictionary<PlayerMarkerVE, Label> Badges =
            new Dictionary<PlayerMarkerVE, Label>();

        private static int LocalTeam => FleetShips.TeamOfActor(FleetShips.LocalActor);

        private static bool Relative => PvpCombat.Active && LocalTeam >= 0;

        private static bool IsEnemyActor(int actor)
        {
            var local = LocalTeam;
            var theirs = FleetShips.TeamOfActor(actor);
            // A player with no team (-1) on either side is never an enemy.
            return local >= 0 && theirs >= 0 && local != theirs;
        }

        [GamePatch(Feature, "UI.ObjectMarker.ObjectMarkerHelpers", "GetAffiliationBasedOnFaction", PatchKind.Postfix)]
        private static void AffiliationPostfix(OrbitObject obj,
            ref ObjectMarkerData.EAffiliation __result)
        {
            if (obj == null || !Relative) return;
            var local = PvpCombat.FactionOfTeam(LocalTeam);
            // Own faction is tested before faction 0, so if the local team's faction were 0 its
            // ships would still show as allies.
            if (obj.faction == local)
            {
                __result = ObjectMarkerData.EAffiliation.Ally;       // our own ship
            }
            else if (obj.faction == 0)
            {
                __result = ObjectMarkerData.EAffiliation.None;       // derelict
            }
            else
            {
                __result = ObjectMarkerData.EAffiliation.Enemy;      // any other team
            }
        }

        [GamePatch(Feature, "UI.ObjectMarker.OrbitObjectMarker", ".ctor", PatchKind.Postfix)]
        private static void MarkerCtorPostfix(OrbitObjectMarker __instance, OrbitObject obj)
        {
            // Player ships are classed by PvpBoarding.IsEnemyShip rather than by faction, and
            // always get the ship marker type.
            if (!(obj is PlayerControlledShip ship) || !Relative) return;
            __instance.MarkerType = ObjectMarkerData.EMarkerType.Ship;
            __instance.Affiliation = PvpBoarding.IsEnemyShip(ship)
                ? ObjectMarkerData.EAffiliation.Enemy
                : ObjectMarkerData.EAffiliation.Ally;
        }

        /// <summary>Remember every marker provider so ships that appeared without a
        /// marker can be marked later.</summary>
        [GamePatch(Feature, "UI.ObjectMarker.SectorMarkersProvider", ".ctor", PatchKind.Postfix)]
        private static void ProviderCtorPostfix(SectorMarkersProvider __instance)
        {
            // Dead entries are pruned only when a new provider is built, so the list holds the
            // live providers plus any collected since the last constructor.
            Providers.RemoveAll(r => !r.IsAlive);
            Providers.Add(new WeakReference(__instance));
        }

        [GamePatch(Feature, "UI.ObjectMarker.SectorMarkersProvider", "OnSectorObjectAdded", PatchKind.Postfix)]
        private static void ObjectAddedPostfix(SectorMarkersProvider __instance, CG.Utils.IBaseObject baseObject)
        {
            if (baseObject is PlayerControlledShip ship) MarkShip(__instance, ship);
        }

        private static void MarkShip(SectorMarkersProvider provider, PlayerControlledShip ship)
        {
            try
            {
                if (provider == null || ship == null || AddMarkerMethod == null) return;
                if (!Relative || ship == FleetShips.LocalShip) return;
                // This check makes MarkShip repeatable: Tick calls it for every ship on every
                // tick, and without it a ship would get a new marker each time.
                if (!provider.CanAddNewMarkers || provider.Markers.ContainsKey(ship)) return;
                // A ship that has started dying gets no fresh marker, which would otherwise be
                // re-added on every tick until the ship is removed.
                if (ship.StartedDeath) return;
                // AddMarker is reached by reflection; if the lookup failed, AddMarkerMethod is
                // null and the first check skips marking altogether.
                AddMarkerMethod.Invoke(provider, new object[] { ship, new OrbitObjectMarker(ship) });
                Log.Info("PvP: " + FleetShips.Describe(ship) + " is marked (" +
                         (PvpBoarding.IsEnemyShip(ship) ? "enemy" : "ally") + ").");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so one bad ship does not stop Tick from
                // marking the rest.
                Log.Failure("Marking a ship", ex);
            }
        }

        /// <summary>Remember which player each tag belongs to.</summary>
        [GamePatch(Feature, "UI.ObjectMarker.PlayerMarkerVE", "Init", PatchKind.Postfix)]
        private static void NameTagPostfix(PlayerMarkerVE __instance, Photon.Realtime.Player player)
        {
            if (player == null) return;
            // The indexer overwrites, so a tag initialised again for another player follows the
            // newest one.
            NameTags[__instance] = player.ActorNumber;
        }

        /// <summary>An enemy's speaking indicator is hidden.</summary>
        [GamePatch(Feature, "UI.ObjectMarker.PlayerMarkerVE", "SpeechDetected", PatchKind.Postfix)]
        private static void SpeechPostfix(PlayerMarkerVE __instance)
        {
            // Only tags seen through Init are known; a speaking indicator on any other tag is left
            // alone.
            if (!Relative || !NameTags.TryGetValue(__instance, out var actor)) return;
            if (!IsEnemyActor(actor)) return;
            if (SpeakingField?.GetValue(__instance) is VisualElement voice)
            {
                // This only hides the indicator; nothing here shows it again for an ally.
                voice.style.display = DisplayStyle.None;
            }
        }

        /// <summary>Mark ships that are still missing a marker, then update the
        /// name tags.</summary>
        public static void Tick()
        {
            if (Providers.Count > 0 && Relative)
            {
                foreach (var reference in Providers)
                {
                    if (!(reference.Target is SectorMarkersProvider provider)) continue;
                    foreach (var ship in FleetShips.All) MarkShip(provider, ship);
                }
            }

            UpdateNameTags();
        }

        /// <summary>Each ship's tag gets its battle badge, and an enemy's tag is drawn
        /// only while the local player can see the suit: a red tag that keeps showing
        /// through the hull gives the position away even when nobody can see the
        /// player.</summary>
        private static void UpdateNameTags()
        {
            if (NameTags.Count == 0) return;
            var camera = UnityEngine.Camera.main;
            var stale = new List<PlayerMarkerVE>();
            foreach (var pair in NameTags)
            {
                var tag = pair.Key;
                // Gone or detached tags are collected and removed after the loop, since the
                // dictionary cannot change while it is enumerated.
                if (tag == null || tag.panel == null) { stale.Add(tag); continue; }
                var enemy = Relative && IsEnemyActor(pair.Value);
                var team = FleetApi.TeamOf(pair.Value);

                // The name gets its colour from the player: the team colour in a team
                // fight, red for an enemy otherwise; any other name keeps its style.
                if (NameField?.GetValue(tag) is Label label)
                {
                    // Team 1 gets its team colour whether enemy or not; no team and enemy gets the
                    // warning colour; no team and not enemy clears the inline colour back to the
                    // stylesheet.
                    label.style.color = team >= 0
                        ? new StyleColor(FleetApi.TeamColor(team))
                        : enemy ? new StyleColor(Ui.Warning) : new StyleColor(StyleKeyword.Null);
                }

                SetBadge(tag, team);

                // Allies, and everyone outside a relative PvP view, are always shown; only an
                // enemy depends on line of sight.
                var shown = !enemy || CanSee(camera, tag);
                tag.style.visibility = shown ? Visibility.Visible : Visibility.Hidden;
            }

            foreach (var tag in stale) { NameTags.Remove(tag); Badges.Remove(tag); }
        }

        /// <summary>The badge is our own label at the top of the nameplate, ignored by
        /// the pointer, showing the player's team name; it is hidden for players
        /// without a team.</summary>
        private static void SetBadge(PlayerMarkerVE tag, int team)
        {
            // A badge is rebuilt when none is stored or the stored one is no longer a child of
            // this tag; a player without a team gets none created.
            if (!Badges.TryGetValue(tag, out var badge) || badge.parent != tag)
            {
                if (team < 0) return;
                badge = Ui.Label("", 13, Color.white, true);
                badge.pickingMode = PickingMode.Ignore;
                badge.style.unityTextAlign = TextAnchor.MiddleCenter;
                // Index 0 puts the badge first among the tag's children, above the name.
                tag.Insert(0, badge);
                Badges[tag] = badge;
            }

            if (team < 0)
            {
                badge.style.display = DisplayStyle.None;
                return;
            }

            badge.text = PvpTeams.TeamName(team) + " TEAM";
            badge.style.color = FleetApi.TeamColor(team);
            badge.style.display = DisplayStyle.Flex;
        }

        private static bool CanSee(UnityEngine.Camera camera, PlayerMarkerVE tag)
        {
            try
            {
                // A missing camera or marker data counts as unseen, so an enemy tag stays hidden;
                // any exception does the same.
                if (camera == null || tag.Data == null) return false;
                var eye = camera.transform.position;
                // The ray aims 1.2 units above the marker's world position.
                var target = tag.Data.WorldPos + Vector3.up * 1.2f;
                // For example, an enemy 40 units away is hidden even with a clear line, since the
                // limit is 35.
                if ((eye - target).magnitude > EnemyTagRange) return false;
                // Any collider on the mask between eye and target hides the tag; trigger colliders
                // are ignored so they never block sight.
                return !UnityEngine.Physics.Linecast(eye, target, SightMask,
                    UnityEngine.QueryTriggerInteraction.Ignore);
            }
            catch { return false; }
        }
    }
}

/*
 * Makes the game's object markers and player name tags show sides in PvP, relative to the local
 * player's team. Harmony postfixes rewrite affiliations and marker types as markers are built.
 * They also keep weak references to every sector markers provider and note which actor each name
 * tag shows. Tick, run each frame, walks the live providers to add a marker for every other ship
 * that still lacks one. It then restyles the noted tags: name colour, a team heading at the top of
 * the tag, and the visibility of enemy tags by line of sight. The patches and Tick share state
 * through the static collections below.
 */
using System.Collections.Generic;
using System.Reflection;
using CG.Game.Player;
using CG.Space;
using UI.ObjectMarker;
using UnityEngine;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    // PvP: other ships are marked like crew, with their side's affiliation, and the
    // players' name tags show their team. An enemy's talking indicator is hidden, and
    // so is an enemy's tag while they can't be seen.
    internal static class PvpMarkers
    {
        public const string Feature = "PvP enemy markers";

        private const float EnemyTagRange = 35f;

        // Markers are relative to a team only in PvP, once the local player has one.
        private static bool Relative => PvpCombat.Active && PvpCombat.LocalTeam >= 0;

        // Our faction is ours, faction 0 is neutral, every other faction is the enemy.
        [GamePatch(Feature, "UI.ObjectMarker.ObjectMarkerHelpers", "GetAffiliationBasedOnFaction", PatchKind.Postfix)]
        private static void AffiliationPostfix(OrbitObject obj, ref ObjectMarkerData.EAffiliation __result)
        {
            // Outside PvP, or before the local player has a team, the game's own affiliation is
            // kept.
            if (obj == null || !Relative) return;
            // For example, with local team 1, any object whose faction equals FactionOfTeam(1)
            // becomes Self.
            int ours = PvpCombat.FactionOfTeam(PvpCombat.LocalTeam);
            if (obj.faction == ours)
                __result = ObjectMarkerData.EAffiliation.Self; // ours
            else if (obj.faction == 0)
                __result = ObjectMarkerData.EAffiliation.NomadNeutral; // neutral
            else
                __result = ObjectMarkerData.EAffiliation.NomadEnemy; // theirs
        }

        // A ship gets the marker of a crew member, while its affiliation still says
        // which side it is on.
        [GamePatch(Feature, "UI.ObjectMarker.OrbitObjectMarker", ".ctor", PatchKind.Postfix)]
        private static void MarkerCtorPostfix(OrbitObjectMarker __instance, OrbitObject obj)
        {
            PlayerControlledShip ship = obj as PlayerControlledShip;
            // Objects that are not player ships keep the marker the game built.
            if (ship == null || !Relative) return;

            // The crew marker type gives the ship the player look, and the next line picks the
            // side from IsEnemyShip rather than from the faction.
            __instance.MarkerType = ObjectMarkerData.EMarkerType.Player;
            __instance.Affiliation = PvpBoarding.IsEnemyShip(ship) ? ObjectMarkerData.EAffiliation.NomadEnemy
                                                                   : ObjectMarkerData.EAffiliation.Self;
        }

        // Each provider is remembered as it is created, so every pass can sweep them all.
        [GamePatch(Feature, "UI.ObjectMarker.SectorMarkersProvider", ".ctor", PatchKind.Postfix)]
        private static void ProviderCtorPostfix(SectorMarkersProvider __instance)
        {
            // Dead entries are pruned whenever a provider is created, so the list only grows by
            // providers that are still alive; weak references let collected providers go.
            Providers.RemoveAll(reference => !reference.IsAlive);
            Providers.Add(new System.WeakReference(__instance));
        }

        // Ships the game knows about already are marked when they arrive in view.
        [GamePatch(Feature, "UI.ObjectMarker.SectorMarkersProvider", "OnSectorObjectAdded", PatchKind.Postfix)]
        private static void ObjectAddedPostfix(SectorMarkersProvider __instance, CG.Utils.IBaseObject baseObject)
        {
            // Only player ships are handled here; every other added object is left to the game.
            if (baseObject is PlayerControlledShip ship) MarkShip(__instance, ship);
        }

        /// <summary>
        /// These reflection lookups can come back null, so MarkShip checks AddMarkerMethod, and the
        /// tag code checks Speaking and PlayerName before use.
        /// </summary>
        private static readonly MethodInfo AddMarkerMethod = GameMember.Method(typeof(SectorMarkersProvider), "AddMarker");
        private static readonly FieldInfo SpeakingField = GameMember.Field(typeof(PlayerMarkerVE), "_speaking");
        private static readonly FieldInfo NameField = GameMember.Field(typeof(PlayerMarkerVE), "_playerName");

        /// <summary>
        /// Filled by NameTagPostfix and emptied by UpdateNameTags once a tag has left its panel.
        /// </summary>
        private static readonly Dictionary<PlayerMarkerVE, NameTag> NameTags = new Dictionary<PlayerMarkerVE, NameTag>();
        private static readonly HarmonyLib.AccessTools.FieldRef<PlayerMarkerVE, VisualElement> Speaking = PvpCombat.FieldRef<PlayerMarkerVE, VisualElement>(SpeakingField);
        private static readonly HarmonyLib.AccessTools.FieldRef<PlayerMarkerVE, Label> PlayerName = PvpCombat.FieldRef<PlayerMarkerVE, Label>(NameField);
        private static readonly List<System.WeakReference> Providers = new List<System.WeakReference>();

        // What a name tag is like now, noted when its player's name lands in it.
        private sealed class NameTag
        {
            /// <summary>
            /// The Photon actor number of the tag's player.
            /// </summary>
            public int Actor;
            public Label Badge;
            public Label Named; // the name's text element
            /// <summary>
            /// The colour label last applied: a team number, or -1 for none.
            /// </summary>
            public int Team;
            public bool Enemy;
            /// <summary>
            /// Null until the first pass, so the first visibility is always written.
            /// </summary>
            public bool? Shown;
            /// <summary>
            /// -2 matches neither a team nor the -1 of "no heading", so a new heading is always
            /// filled on its first SetBadge.
            /// </summary>
            public int BadgeTeam = -2;
        }

        // Every other ship that is not dying and has no marker yet gets one.
        private static void MarkShip(SectorMarkersProvider provider, PlayerControlledShip ship)
        {
            try
            {
                if (provider == null || ship == null) return;
                // The local ship never gets a marker, and nothing is added outside relative mode.
                if (AddMarkerMethod == null || !Relative || ship == FleetShips.LocalShip) return;
                // Tick calls this every frame for every ship, so the ContainsKey check is what
                // keeps a ship from getting a second marker.
                if (!provider.CanAddNewMarkers || provider.Markers.ContainsKey(ship) || ship.StartedDeath) return;
                // The new OrbitObjectMarker passes through MarkerCtorPostfix, which makes it a
                // player marker with the ship's side.
                AddMarkerMethod.Invoke(provider, new object[] { ship, new OrbitObjectMarker(ship) });
                Log.Info("PvP: " + FleetShips.Describe(ship) + " is marked (" + (PvpBoarding.IsEnemyShip(ship) ? "enemy" : "ally") + ").");
            }
            catch (System.Exception exception) { Log.Failure("Marking a ship", exception); }
        }

        // Each frame every live provider is given a marker for every ship that still
        // has none, and the name tags are updated.
        public static void Tick()
        {
            // ObjectAddedPostfix fires only when a ship arrives, and MarkShip refuses until the
            // local player has a team. Ships that arrived earlier are therefore marked only by
            // this sweep.
            if (Providers.Count > 0 && Relative)
                foreach (System.WeakReference reference in Providers)
                    if (reference.Target is SectorMarkersProvider provider)
                        foreach (PlayerControlledShip ship in FleetShips.All)
                            MarkShip(provider, ship);

            // Runs outside relative mode too, because team colours depend on IsTeamMatch, not on
            // the local team.
            UpdateNameTags();
        }

        // The actor a name tag belongs to is taken when the name lands in it
        // (PlayerMarkerVE.Init).
        private static readonly List<PlayerMarkerVE> GoneTags = new List<PlayerMarkerVE>();

        [GamePatch(Feature, "UI.ObjectMarker.PlayerMarkerVE", nameof(PlayerMarkerVE.Init), PatchKind.Postfix)]
        private static void NameTagPostfix(PlayerMarkerVE __instance, Photon.Realtime.Player player)
        {
            // An Init without a player leaves any existing entry as it is.
            if (player == null) return;
            try
            {
                // Only the Badge carries over, so a re-initialised tag reuses its heading instead
                // of inserting a second one. Every other field starts fresh, so colour, heading
                // text and visibility are all re-applied on the next pass.
                NameTags.TryGetValue(__instance, out NameTag previous);
                NameTags.Remove(__instance);
                NameTags.Add(__instance, new NameTag { Actor = player.ActorNumber, Badge = previous?.Badge });
            }
            catch (System.Exception exception) { Log.Failure("Noting a player's name tag", exception); }
        }

        // The talking indicator would give an enemy's position away, so it is hidden
        // for enemies.
        [GamePatch(Feature, "UI.ObjectMarker.PlayerMarkerVE", "SpeechDetected", PatchKind.Postfix)]
        private static void SpeechPostfix(PlayerMarkerVE __instance)
        {
            try
            {
                // Only tags whose actor is an enemy are affected, and only in relative mode.
                if (Relative && NameTags.TryGetValue(__instance, out NameTag state) && PvpCombat.IsEnemyActor(state.Actor))
                {
                    VisualElement arc = Speaking != null ? Speaking.Invoke(__instance) : null;
                    // The postfix runs after each SpeechDetected call, so the indicator is hidden
                    // again every time the game shows it.
                    if (arc != null) arc.style.display = DisplayStyle.None;
                }
            }
            catch (System.Exception exception) { Log.Failure("Hiding an enemy's talking indicator", exception); }
        }

        // Names are coloured by team in a team match, and enemies' names in the warning
        // colour otherwise. Tags that have left the panel are dropped.
        private static void UpdateNameTags()
        {
            if (NameTags.Count == 0) return;

            Camera camera = Camera.main;
            int local = PvpCombat.LocalTeam;
            // Same condition as Relative: an enemy exists only once the local player has a team.
            bool enemies = PvpCombat.Active && local >= 0;
            bool colours = FleetApi.IsTeamMatch;

            GoneTags.Clear();
            foreach (var pair in NameTags)
            {
                var tag = pair.Key;
                var state = pair.Value;
                // A tag without a panel has been detached. It is collected here and removed after
                // the loop, because the dictionary can't change while it is enumerated.
                if (tag == null || tag.panel == null) { GoneTags.Add(tag); continue; } // left the room

                int team = FleetShips.TeamOfActor(state.Actor);
                // Outside a team match the label is -1, so neither a team colour nor a heading is
                // shown.
                int label = colours ? team : -1;
                // With local team 0, a tag whose actor is on team 1 is an enemy; an actor with no
                // team (-1) never is.
                bool enemy = enemies && team >= 0 && team != local;

                Label name = PlayerName != null ? PlayerName.Invoke(tag) : null;
                // The colour is written only when the name element, the label or the enemy flag
                // has changed since the last pass.
                if (name != null && (name != state.Named || label != state.Team || enemy != state.Enemy))
                    name.style.color = label >= 0 ? new StyleColor(FleetApi.TeamColor(label))
                                     : enemy ? new StyleColor(Ui.Warning) : new StyleColor(StyleKeyword.Null);
                state.Named = name;
                state.Team = label;
                state.Enemy = enemy;

                // The heading follows the same label, so it appears only in a team match.
                SetBadge(tag, state, label);

                // An enemy's tag shows only while the enemy can be seen; our own
                // crew keep theirs.
                bool shown = !enemy || CanSee(camera, tag);
                // Visibility, unlike display, keeps the tag's layout space, and it is written only
                // when the result flips.
                if (state.Shown != shown) { state.Shown = shown; tag.style.visibility = shown ? Visibility.Visible : Visibility.Hidden; }
            }
            foreach (PlayerMarkerVE tag in GoneTags) NameTags.Remove(tag);
        }

        // The TEAM heading in the team's colour. It is an element of the tag, so it
        // goes where the tag goes; it is inserted first, so it sits above the name.
        private static void SetBadge(PlayerMarkerVE tag, NameTag state, int team)
        {
            Label label = state.Badge;
            // A heading is built when there is none yet, or when the one held is no longer a child
            // of this tag.
            if (label == null || label.parent != tag)
            {
                // When no heading is wanted and none exists, nothing is created.
                if (team < 0) return;
                label = Ui.Label("", 13, Color.white, true);
                label.pickingMode = PickingMode.Ignore; // a label over a marker, not a button in its way
                label.style.unityTextAlign = TextAnchor.MiddleCenter;
                tag.Insert(0, label);
                state.Badge = label;
                // Resetting to -2 makes the fresh label get its text and colour below.
                state.BadgeTeam = -2;
            }
            // Unchanged team: the heading already shows it.
            if (team == state.BadgeTeam) return;
            state.BadgeTeam = team;
            // A team of -1 hides the heading with display None, so it takes no layout space.
            if (team < 0)
                label.style.display = DisplayStyle.None;
            else
            {
                label.text = PvpTeams.TeamName(team) + " TEAM";
                label.style.color = FleetApi.TeamColor(team);
                label.style.display = DisplayStyle.Flex;
            }
        }

        // A straight line from the camera to the player's head. A player out of range
        // or off screen counts as unseen.
        private static bool CanSee(Camera camera, PlayerMarkerVE tag)
        {
            try
            {
                if (camera == null || tag.Data == null) return false;
                Vector3 from = camera.transform.position;
                // The target is 1.2 units above the marker's world position.
                Vector3 to = tag.Data.WorldPos + Vector3.up * 1.2f;
                // Compares squared lengths to avoid a square root: a player 40 units away gives
                // 1600, above 35 × 35 = 1225, so they count as unseen.
                if ((to - from).sqrMagnitude > 35f * 35f) return false;

                // The marker's anchor is offset by the local player's rotation, when
                // there is a local player.
                LocalPlayer body = LocalPlayer.Instance;
                Vector3 anchor = body != null ? tag.Data.WorldPos + body.transform.rotation * tag.Offset : tag.Data.WorldPos;
                Vector3 onscreen = camera.WorldToViewportPoint(anchor);
                // A z of zero or less is behind the camera, and x or y outside 0 to 1 is off
                // screen.
                if (onscreen.z <= 0f || onscreen.x < 0f || onscreen.x > 1f || onscreen.y < 0f || onscreen.y > 1f) return false;

                // Any collider on the masked layers between the camera and the head blocks sight;
                // trigger colliders are ignored. Because the catch below returns false, an error
                // also hides an enemy's tag.
                return !Physics.Linecast(from, to, 0x08001400, QueryTriggerInteraction.Ignore);
            }
            catch { return false; }
        }
    }
}

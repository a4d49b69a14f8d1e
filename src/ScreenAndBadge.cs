/*
 * Keeps one shared clone-tube screen alive across a fleet of player ships, shows each player the
 * biomass of the ship whose tube they stand in, and draws a HUD row for the local player's ship.
 * When a ship is lost, OnShipLost and the screen's OnDestroy prefix both hand the active screen
 * over to a living ship's tube. The tube's OnDestroy prefix skips the game's cleanup for lost
 * tubes so the shared view survives. Lost tubes and handed-over screens are tracked by Unity
 * instance ID in sets that are cleared whenever the session object changes. CrewBadge is driven by
 * Tick every frame: it builds and places the row, then repaints it only when what it shows has
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using CG.Game.Player;
using CG.GameLoopStateMachine;
using CG.GameLoopStateMachine.GameStates;
using CG.Network;
using CG.Space;
using HarmonyLib;
using Photon.Pun;
using UI.CharacterHUD;
using UI.MainHUD;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UIElements;

namespace VoidCrewFleet
{
    /// <summary>
    /// The clone tube screen when there is more than one player ship.
    ///
    /// There is one active screen (ClonetubeUIController._activeController) for every ship's clone
    /// tube. When the ship that screen belongs to is lost, another living ship's screen takes over,
    /// a lost ship's tube is kept from tearing the shared view down, and the screen shows the
    /// biomass of the ship whose tube the local player stands in.
    /// </summary>
    internal static class CloneTubeScreen
    {
        /// <summary>
        /// The feature name the three screen patches are registered under; the biomass transpiler
        /// is registered under its own feature name.
        /// </summary>
        public const string Feature = "Several player ships";

        /// <summary>
        /// A static field, so it is read below with a null target.
        /// </summary>
        private static readonly FieldInfo ActiveScreenField = GameMember.Field(typeof(ClonetubeUIController), "_activeController");
        private static readonly FieldInfo TextTableField = GameMember.Field(typeof(UILocalizationProvider), "localizationData");
        /// <summary>
        /// Looked up including non-public getters; it stays null if the property isn't found, and
        /// the transpiler then replaces nothing.
        /// </summary>
        private static readonly MethodInfo GetBiomass = GameMember.Property(typeof(GameSessionSuppliesManager), "BiomassAmount")?.GetGetMethod(true);
        /// <summary>
        /// Taken from a delegate so it is the exact static method. It takes the manager and returns
        /// an int, the same stack shape as the instance getter, so a call to it can stand where the
        /// getter's call was.
        /// </summary>
        private static readonly MethodInfo ScreenBiomassMethod = new Func<GameSessionSuppliesManager, int>(ScreenBiomass).Method;

        private static ClonetubeUIController ActiveScreen
        {
            get { return GameMember.Read<ClonetubeUIController>(ActiveScreenField, null, null); }
        }

        // -- what's checked, between missions ------------------------------------------------

        /// <summary>
        /// The session the lost tubes and handed-over screens belong to; both are cleared when
        /// the session changes.
        /// </summary>
        private static object _mission;
        /// <summary>
        /// Instance IDs of tubes that OnShipLost marked as lost; TubeDestroyPrefix removes each one
        /// as that tube is destroyed.
        /// </summary>
        private static readonly HashSet<int> LostTubes = new HashSet<int>();
        /// <summary>
        /// Instance IDs of screens already handed over, so a screen is handed over at most once.
        /// </summary>
        private static readonly HashSet<int> HandedOver = new HashSet<int>();

        /// <summary>
        /// Compares sessions by reference and clears both sets on any change, so IDs recorded in an
        /// earlier session are dropped before any lookup. Every entry point calls this first.
        /// </summary>
        private static void ThisMission()
        {
            object session = GameSessionManager.ActiveSession;
            if (session == _mission)
            {
                return;
            }
            _mission = session;
            LostTubes.Clear();
            HandedOver.Clear();
        }

        /// <summary>
        /// A ship was just lost. Its clone tubes are marked as lost, and if the active screen is
        /// its own, another ship's screen takes over now.
        /// </summary>
        public static void OnShipLost(PlayerControlledShip ship)
        {
            if (ship == null)
            {
                return;
            }
            try
            {
                ThisMission();
                // Marks the tubes before the screen moves, so the destroy prefix later recognises
                // them even if the ship's StartedDeath isn't set yet.
                foreach (CloneTube tube in ActiveTubes())
                {
                    if (tube != null && FleetShips.OwnerOf(tube) == ship)
                    {
                        LostTubes.Add(tube.GetInstanceID());
                    }
                }
                ClonetubeUIController active = ActiveScreen;
                if (active != null && FleetShips.OwnerOf(active) == ship)
                {
                    // The screen isn't being destroyed yet, so HandOver disables and destroys it
                    // itself.
                    HandOver(active, ship, goingAlready: false);
                }
            }
            catch (Exception exception)
            {
                Log.Failure("Keeping the clone tube screen when a ship is lost", exception);
            }
        }

        // -- what the screen takes on -------------------------------------------------------

        /// <summary>Keep the tube's localization table on the screen to take it across when its tube goes.</summary>
        [GamePatch(Feature, "ClonetubeUIController", "Setup", PatchKind.Postfix, Optional = true)]
        private static void ScreenSetupPostfix(ClonetubeUIController __instance)
        {
            try
            {
                // Each set-up screen overwrites the kept table, so _textTable holds the most
                // recent non-null one. HandOver falls back to it when the screen's own provider
                // has none.
                UILocalizationProvider provider = __instance.Doc != null ? __instance.Doc.GetComponent<UILocalizationProvider>() : null;
                LocalizedStringTable table = provider != null ? GameMember.Read<LocalizedStringTable>(TextTableField, provider, null) : null;
                if (table != null)
                {
                    _textTable = table;
                }
            }
            catch (Exception exception)
            {
                Log.Failure("Reading the clone tube screen's texts", exception);
            }
        }

        private static LocalizedStringTable _textTable;

        /// <summary>
        /// The active screen being destroyed while its ship is dying is taken over by another
        /// living ship's screen.
        /// </summary>
        [GamePatch(Feature, "ClonetubeUIController", "OnDestroy", PatchKind.Prefix, Optional = true)]
        private static void ScreenDestroyPrefix(ClonetubeUIController __instance)
        {
            try
            {
                ThisMission();
                // HandOver's own Destroy of an old screen calls back into this prefix; the
                // HandedOver check keeps that call from starting a second hand-over.
                if (!FleetShips.Active || HandedOver.Contains(__instance.GetInstanceID()))
                {
                    return;
                }
                // Only the screen held in the static field matters; other screens are destroyed
                // normally.
                if (!ReferenceEquals(ActiveScreen, __instance))
                {
                    return;
                }
                PlayerControlledShip lost = FleetShips.OwnerOf(__instance);
                // Hands over only while the owner is dying and another ship lives. The prefix
                // returns nothing, so the game's OnDestroy always runs after it.
                if (lost == null || !lost.StartedDeath || !FleetShips.AnotherLivingShip(lost))
                {
                    return;
                }
                // Unity is already destroying this screen, so HandOver must not destroy it again.
                HandOver(__instance, lost, goingAlready: true);
            }
            catch (Exception exception)
            {
                Log.Failure("Keeping the clone tube screen when a ship is lost", exception);
            }
        }

        /// <summary>The screen goes to the clone tube of whichever fleet ship is left alive.</summary>
        private static void HandOver(ClonetubeUIController screen, PlayerControlledShip lost, bool goingAlready)
        {
            // Add returns false for an ID already present. The ID is recorded before the spare is
            // searched, so a screen with no spare isn't tried again.
            if (!HandedOver.Add(screen.GetInstanceID()))
            {
                return;
            }
            UIDocument spare = SpareScreen(screen.Doc, lost);
            if (spare == null)
            {
                Log.Warn("No clone tube screen of another ship was found to take over from " + FleetShips.Describe(lost) + "'s.");
                return;
            }
            // Takes the screen's own localization table first, so the spare shows the same texts.
            UILocalizationProvider from = screen.Doc != null ? screen.Doc.GetComponent<UILocalizationProvider>() : null;
            LocalizedStringTable texts = from != null ? GameMember.Read<LocalizedStringTable>(TextTableField, from, null) : null;
            if (texts == null)
            {
                texts = _textTable;
            }
            if (!goingAlready)
            {
                // Disabling the document hides the old view now. Destroy removes only the
                // controller component, and Unity defers it to the end of the frame.
                if (screen.Doc != null)
                {
                    screen.Doc.enabled = false;
                }
                UnityEngine.Object.Destroy(screen);
            }
            spare.enabled = true;
            // A spare that already has a provider keeps its own.
            if (texts != null && spare.GetComponent<UILocalizationProvider>() == null)
            {
                UILocalizationProvider.AddUILocalizationProviderAtRuntime(spare.gameObject, texts, null);
            }
            // The new controller is bound to the spare's document directly on the same line it is
            // added.
            spare.gameObject.AddComponent<ClonetubeUIController>().Doc = spare;
            Log.Info("The clone tube screen is drawn on " + FleetShips.Describe(FleetShips.OwnerOf(spare)) + " now (" + FleetShips.Describe(lost) + " is lost).");
        }

        /// <summary>
        /// Another living ship's clone tube screen to take over with, found by the screen's
        /// layout asset: the lowest ship slot first, and an active document before an inactive one.
        /// </summary>
        private static UIDocument SpareScreen(UIDocument current, PlayerControlledShip lost)
        {
            // With a current document, spares must use its exact layout asset; without one, only
            // the asset name "Clonetube" can match.
            VisualTreeAsset tree = current != null ? current.visualTreeAsset : null;
            UIDocument spare = null;
            int best = int.MaxValue;
            foreach (CloneTube tube in ActiveTubes())
            {
                PlayerControlledShip owner = tube != null ? FleetShips.OwnerOf(tube) : null;
                // Only tubes of ships other than the lost one that aren't dying can supply a
                // spare.
                if (owner == null || owner == lost || owner.StartedDeath)
                {
                    continue;
                }
                int slot = FleetShips.Slot(owner);
                foreach (UIDocument candidate in tube.GetComponentsInChildren<UIDocument>(true))
                {
                    // A document that already carries a controller is in use.
                    if (candidate == null || candidate == current || candidate.GetComponent<ClonetubeUIController>() != null)
                    {
                        continue;
                    }
                    if (tree != null ? candidate.visualTreeAsset != tree : candidate.visualTreeAsset == null || candidate.visualTreeAsset.name != "Clonetube")
                    {
                        continue;
                    }
                    // Lower scores win. Slot 0 active scores 0, slot 0 inactive 1, slot 1 active
                    // 2. A negative slot counts as 99, giving 198 or 199. The strict comparison
                    // keeps the first candidate on a tie.
                    int candidateBest = ((slot >= 0 ? slot : 99) * 2) + (candidate.gameObject.activeInHierarchy ? 0 : 1);
                    if (candidateBest < best)
                    {
                        spare = candidate;
                        best = candidateBest;
                    }
                }
            }
            return spare;
        }

        private static List<CloneTube> ActiveTubes()
        {
            // A null registry falls back to FindObjectsOfType, which finds only active objects;
            // inactive tubes are removed from the registry list to match.
            List<CloneTube> registered = CloneTubes.RegisteredTubes();
            if (registered == null)
            {
                return new List<CloneTube>(UnityEngine.Object.FindObjectsOfType<CloneTube>());
            }
            registered.RemoveAll(tube => !tube.gameObject.activeInHierarchy);
            return registered;
        }

        /// <summary>
        /// A lost ship's tube skips the game's cleanup while another ship is still alive (that
        /// cleanup would take the shared screen down) and only drops its own listeners; otherwise
        /// the game's cleanup runs.
        /// </summary>
        [GamePatch(Feature, "CloneTube", "OnDestroy", PatchKind.Prefix, Optional = true)]
        private static bool TubeDestroyPrefix(CloneTube __instance, AutoUnsubscribeCollection ____listeners)
        {
            try
            {
                ThisMission();
                // Remove both tests the mark and consumes it, so each lost tube is handled once.
                bool lost = LostTubes.Remove(__instance.GetInstanceID());
                PlayerControlledShip owner = FleetShips.OwnerOf(__instance);
                if (!lost)
                {
                    // A tube destroyed before OnShipLost marked it still counts as lost if its
                    // owner is dying.
                    lost = owner != null && owner.StartedDeath;
                }
                // Returning true lets the game's cleanup run. That happens for a living ship's
                // tube, and also when no other ship is alive.
                if (!lost || !FleetShips.AnotherLivingShip(owner))
                {
                    return true;
                }
                // Harmony fills the four-underscore parameter with the tube's private _listeners
                // field; dropping them is the only cleanup kept.
                if (____listeners != null)
                {
                    ____listeners.UnsubscribeAll();
                }
                // False skips the game's OnDestroy.
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Removing a lost ship's clone tube", exception);
                // On failure the game's cleanup still runs.
                return true;
            }
        }

        // -- the biomass it's bought with ---------------------------------------------------

        /// <summary>Every read of the biomass in the clone tube screen is the local player's own ship's.</summary>
        [GamePatch("Per-ship resources", "ClonetubeUIController", "Update", PatchKind.Transpiler, Optional = true)]
        private static IEnumerable<CodeInstruction> ScreenBiomassTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Both call forms are matched, since the getter may be called either way.
                if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                    && GetBiomass != null && Equals(instruction.operand, GetBiomass))
                {
                    // The manager already on the stack becomes ScreenBiomass's argument, so no
                    // other instruction changes.
                    CodeInstruction call = new CodeInstruction(OpCodes.Call, ScreenBiomassMethod);
                    // Copying labels and exception blocks keeps branches and try regions that
                    // pointed at the old call valid.
                    call.labels.AddRange(instruction.labels);
                    call.blocks.AddRange(instruction.blocks);
                    yield return call;
                    replaced++;
                    continue;
                }
                yield return instruction;
            }
            // A game version whose Update no longer reads the getter is reported, not silently
            // ignored.
            if (replaced == 0)
            {
                Patcher.NothingReplaced("Per-ship resources", original, "reads the biomass");
            }
        }

        /// <summary>The biomass the local player's own clone tube buys with.</summary>
        public static int ScreenBiomass(GameSessionSuppliesManager manager)
        {
            try
            {
                CloneTube mine = LocalTube();
                if (mine != null)
                {
                    // Only a player standing in a tube sees a per-ship amount.
                    return ShipResources.BiomassFor(manager, mine);
                }
            }
            catch (Exception exception)
            {
                Log.Failure("Showing the biomass on the clone tube screen", exception);
            }
            // Outside a tube, or on failure, the manager's own total is shown. This read is in
            // ScreenBiomass, not Update, so the transpiler doesn't touch it.
            return manager.BiomassAmount;
        }

        /// <summary>
        /// The ability is looked up again only when the LocalPlayer instance changes; a null result
        /// stays cached until then.
        /// </summary>
        private static LocalPlayer _tubePlayer;
        private static InClonetube _tubeAbility;

        /// <summary>The clone tube the local player is standing in, if any.</summary>
        private static CloneTube LocalTube()
        {
            LocalPlayer player = LocalPlayer.Instance;
            if (player == null)
            {
                return null;
            }
            if (!ReferenceEquals(player, _tubePlayer))
            {
                _tubePlayer = player;
                _tubeAbility = player.Locomotion != null ? player.Locomotion.GetAbility<InClonetube>() : null;
            }
            // An inactive ability means the player isn't in a tube.
            if (_tubeAbility == null || !_tubeAbility.IsActive)
            {
                return null;
            }
            return _tubeAbility.ActiveClonetube;
        }
    }

    /// <summary>
    /// The HUD's own row for the local player's fleet ship: the ship's name, its class with the
    /// class's icon (a skull while the player is dead), and the team in a team match. It sits in
    /// the HUD's ShipInfo panel in a mission and in the TopPanel in the hub.
    /// </summary>
    internal static class CrewBadge
    {
        /// <summary>
        /// The fallback top inside the mission panel, used when the icons aren't laid out. In the
        /// hub the row sits in the flow, and this value is its top margin.
        /// </summary>
        private const float RowTopInPanel = 74f;
        private const float RowTopInHub = 26f;

        /// <summary>
        /// The HUD document and root the row was built for; a change to either triggers a rebuild.
        /// </summary>
        private static UIDocument _hud;
        private static VisualElement _hudRoot;
        private static VisualElement _shipInfo;
        private static VisualElement _topPanel;
        private static HudShipRow _row;
        /// <summary>
        /// The mode the row was last placed for, so switching between hub and mission moves it.
        /// </summary>
        private static bool _inHub;

        // The row's last position in the mission panel, so it is only moved when it changes.
        private static float _rowLeft = float.NaN;
        /// <summary>
        /// NaN means not placed yet, which forces the first write.
        /// </summary>
        private static float _rowTop = float.NaN;

        // What the row shows, so it's repainted only when one of it would change.
        private static bool _shown;
        /// <summary>
        /// A snapshot of the last painted values. _shown is false after Hide or a rebuild, which
        /// forces a repaint.
        /// </summary>
        private static int _shownSlot;
        private static bool _shownTeams;
        private static int _shownTeam;
        private static bool _shownLost;
        private static string _shownType;
        private static bool _shownInHub;

        /// <summary>Every frame in a room: the row up while this side shows one of its own ships.</summary>
        public static void Tick()
        {
            try
            {
                bool inHub = GameSessionManager.InHub;
                CrewEntry mine;
                bool teams;
                // Place runs only when the row is wanted, and either failing hides it.
                if (!Wanted(inHub, out mine, out teams) || !Place(inHub))
                {
                    Hide();
                    return;
                }

                // A team only in a team match; -1 for none.
                int team = teams && mine.Team >= 0 ? mine.Team : -1;
                // Lost comes from the crew entry's state, not from the player object.
                bool lost = mine.State == CrewState.Dead;
                string type = FleetSlots.TypeNameOf(mine.Slot, inHub);
                // Position is still followed every frame inside Place, but text and style are
                // rewritten only on a change.
                if (_shown && mine.Slot == _shownSlot && teams == _shownTeams && team == _shownTeam
                    && lost == _shownLost && type == _shownType && inHub == _shownInHub)
                {
                    return;
                }
                _shown = true;
                _shownSlot = mine.Slot;
                _shownTeams = teams;
                _shownTeam = team;
                _shownLost = lost;
                _shownType = type;
                _shownInHub = inHub;

                // Without a team the row is white.
                Color tint = team >= 0 ? FleetApi.TeamColor(team) : Color.white;
                string name = FleetSlots.Name(mine.Slot, teams);

                // In the hub the bold text is the team and the regular text the ship's name;
                // in a mission the bold text is the ship's name alone.
                _row.Bold.text = inHub ? (team >= 0 ? PvpTeams.TeamName(team) + " TEAM" : "") : name;
                _row.Bold.style.color = tint;
                _row.Bold.style.display = inHub && team < 0 ? DisplayStyle.None : DisplayStyle.Flex;
                _row.Regular.text = inHub ? name : "";
                _row.Regular.style.display = inHub ? DisplayStyle.Flex : DisplayStyle.None;

                // A null class name shows as empty text.
                _row.Value.text = lost ? "LOST" : (type ?? "");
                _row.Value.style.color = lost ? HudShipRow.LostRed : Color.white;

                // The class's icon: the skull while the player is dead.
                Sprite icon = FleetSlots.TypeIcon(FleetSlots.TypeOf(mine.Slot, inHub));
                // When not lost and no icon is found, the previous image is left in place.
                if (lost)
                {
                    _row.Icon.style.backgroundImage = Ui.GameArt(null, "icon_skull");
                }
                else if (icon != null)
                {
                    _row.Icon.style.backgroundImage = new StyleBackground(icon);
                }
                // The cast gives both branches of the conditional one type.
                _row.Icon.style.unityBackgroundImageTintColor = lost ? HudShipRow.LostRed : (StyleColor)tint;
                _row.Row.style.display = DisplayStyle.Flex;
            }
            catch (Exception exception)
            {
                Log.Failure("Showing the team and ship row", exception);
            }
        }

        /// <summary>
        /// A one-line state report: it counts as shown only when the display isn't None and the row
        /// is attached to a panel.
        /// </summary>
        internal static string Describe()
        {
            if (_row == null)
            {
                return "not built";
            }
            VisualElement row = _row.Row;
            bool shown = row.resolvedStyle.display != DisplayStyle.None && row.panel != null;
            return (shown ? "shown" : "hidden") + " in " + (row.parent != null ? row.parent.name : "nothing") + " at " + row.worldBound + ": " + _row.Bold.text + " / " + _row.Regular.text + " / " + _row.Value.text + ", ship icon " + (_row.Icon.resolvedStyle.backgroundImage.sprite != null);
        }

        /// <summary>
        /// Clearing _shown makes the next visible Tick repaint everything.
        /// </summary>
        private static void Hide()
        {
            if (_row != null)
            {
                _row.Row.style.display = DisplayStyle.None;
            }
            _shown = false;
        }

        private static bool Wanted(bool inHub, out CrewEntry entry, out bool teams)
        {
            entry = default(CrewEntry);
            teams = false;
            // No row outside a ready game, a Photon room or while spectating.
            if (!FleetRuntime.GameReady || !PhotonNetwork.InRoom || Spectator.Active)
            {
                return false;
            }
            GameStateMachine game = ToolClasses.Singleton<GameStateMachine>.Instance;
            if (game == null || !(game.CurrentState is GSIngame))
            {
                return false;
            }
            LocalPlayer player = LocalPlayer.Instance;
            if (player == null || player.IsDead)
            {
                return false;
            }
            // A player without an interaction state counts as having no modes, so the row stays
            // up.
            PlayerInteractionState.Mode modes = player.InteractionState != null ? player.InteractionState.ActiveModes : PlayerInteractionState.Mode.None;
            if ((modes & PlayerInteractionState.Mode.WindowOpen) != 0)
            {
                return false;
            }

            // Only with a fleet planned in the hub, or more than one ship in a mission.
            if (inHub ? !PvpTeams.HubFleetPlanned : FleetSession.ShipCount < 2)
            {
                return false;
            }
            // The local actor needs a crew entry with a slot and a state past Waiting.
            if (!FleetShips.TryGetEntry(FleetShips.LocalActor, out entry)
                || entry.Slot < 0 || entry.State == CrewState.Waiting)
            {
                return false;
            }
            teams = FleetApi.IsTeamMatch;
            return true;
        }

        /// <summary>
        /// Puts the row into the main HUD's TopPanel in the hub or its ShipInfo panel in a
        /// mission, building it again whenever the HUD document or its root changes.
        /// </summary>
        private static bool Place(bool inHub)
        {
            MainHUDUI mainHud = ToolClasses.Singleton<MainHUDUI>.Instance;
            UIDocument document = mainHud != null ? mainHud.GetComponent<UIDocument>() : null;
            VisualElement root = document != null ? document.rootVisualElement : null;
            if (root == null)
            {
                return false;
            }
            // Still parented but off any panel while the root is on one, the row's subtree has
            // been detached from the HUD, so it is rebuilt.
            bool detached = _row != null && _row.Row.parent != null && _row.Row.panel == null && root.panel != null;
            if (document != _hud || root != _hudRoot || _row == null || detached)
            {
                if (_row != null)
                {
                    // The old row is removed before its reference is replaced, so two rows never
                    // stay in the tree.
                    _row.Row.RemoveFromHierarchy();
                }
                _hud = document;
                _hudRoot = root;
                _shipInfo = root.Q("ShipInfo");
                _topPanel = root.Q("TopPanel");
                _row = new HudShipRow(root, "FleetCrew");
                // A new row starts unpainted.
                _shown = false;
            }

            VisualElement panel = inHub ? _topPanel : _shipInfo;
            if (panel == null)
            {
                if (inHub)
                {
                    // Each warning key is logged once, not every frame.
                    Log.WarnOnce("crew row hub", "The team and ship row has no place in the hub's HUD (no TopPanel), so it isn't shown there.");
                }
                else
                {
                    Log.WarnOnce("crew row mission", "The team and ship row has no place in a mission's HUD (no ShipInfo panel), so it isn't shown there.");
                }
                return false;
            }

            VisualElement row = _row.Row;
            // Already in the right panel for the same mode: in a mission it only follows the
            // icons.
            if (row.parent == panel && _inHub == inHub)
            {
                if (!inHub)
                {
                    FollowPanelRows(row);
                }
                return true;
            }

            _inHub = inHub;
            row.RemoveFromHierarchy();
            if (inHub)
            {
                // Right after the ShipInfo panel when it is in the TopPanel, else first.
                int place = _shipInfo != null && _shipInfo.parent == _topPanel ? _topPanel.IndexOf(_shipInfo) + 1 : 0;
                _topPanel.Insert(place, row);
                // In the panel's own flow, placed by its margins.
                row.style.position = Position.Relative;
                // Clears the absolute offsets a mission placement left, so the hub flow places it.
                row.style.left = StyleKeyword.Null;
                row.style.top = StyleKeyword.Null;
                row.style.marginLeft = 17f;
                row.style.marginTop = RowTopInHub;
                row.style.marginBottom = 12f;
            }
            else
            {
                _shipInfo.Insert(0, row);
                // Placed absolutely, following the panel's icons.
                row.style.position = Position.Absolute;
                row.style.marginLeft = 0f;
                row.style.marginTop = 0f;
                row.style.marginBottom = 0f;
                // Resetting the cache makes FollowPanelRows write both offsets after a move.
                _rowLeft = float.NaN;
                _rowTop = float.NaN;
                FollowPanelRows(row);
            }
            _row.StartAs(inHub);
            return true;
        }

        /// <summary>
        /// The mission panel's row goes at the left edge of the panel's hull icon, one icon step
        /// below the power icon; without both icons laid out, at a fixed place.
        /// </summary>
        private static void FollowPanelRows(VisualElement row)
        {
            // Fallback position in the panel.
            float left = 17f;
            float top = RowTopInPanel;
            // Both icons are looked up fresh on every call.
            VisualElement icons = _shipInfo.Q("HullIconBg");
            VisualElement second = _shipInfo.Q("PowerIconBg");
            if (icons != null && second != null)
            {
                Rect icon = icons.worldBound;
                Rect next = second.worldBound;
                // The icons must be laid out, with non-zero height, and the power icon must lie
                // below the hull icon.
                if (!float.IsNaN(icon.y) && !float.IsNaN(next.y) && icon.height > 0f && next.height > 0f && next.y > icon.y)
                {
                    // One icon step below the power icon. With the hull center at y 100 and the
                    // power center at 130, the edge is 160, in world coordinates.
                    float edge = next.center.y + (next.center.y - icon.center.y);
                    // Converted into the panel's local space at the hull icon's left edge.
                    Vector2 board = _shipInfo.WorldToLocal(new Vector2(icon.x, edge));
                    if (!float.IsNaN(board.x) && !float.IsNaN(board.y))
                    {
                        left = board.x;
                        // The row is lifted 11 above that point.
                        top = board.y - 11f;
                    }
                }
            }

            // Moved only when it changed by more than a quarter pixel.
            if (float.IsNaN(_rowLeft) || Mathf.Abs(left - _rowLeft) > 0.25f)
            {
                // From 74 to 74.2 nothing is written; from 74 to 74.3 the style is updated.
                _rowLeft = left;
                row.style.left = left;
            }
            if (float.IsNaN(_rowTop) || Mathf.Abs(top - _rowTop) > 0.25f)
            {
                _rowTop = top;
                row.style.top = top;
            }
        }
    }
}

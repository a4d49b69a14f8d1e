/*
 * Widens player limits across the game's room, UI, difficulty, tally and Steam code through
 * Harmony patches tagged with Feature. Limit, taken from the mod setting and capped by ReadyMax,
 * is the size a new room or the host menu gets. Ceiling is read on each call from the live Photon
 * room and is never below that room's size or headcount, so it bounds sliders and limit writes
 * from above. Constructor postfixes reset each slider to the room's limit, while read and open
 * prefixes only widen it. RoomSetupReadPrefix stores a frame number in _clampedReadFrame, which
 * SetLimitPrefix checks in that same frame before it lets a smaller limit through.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using CG.Game;
using CG.ObjectModel;
using CG.Utils;
using Extensions;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UI.Core;
using UI.Settings;
using UnityEngine;
using UnityEngine.UIElements;
using PhotonUtil = CG.Utils.PhotonUtil;

namespace VoidCrewFleet
{
    // Rooms past the game's six players. This raises the room PhotonService creates, the
    // player-limit sliders of the hub terminal, the lobby panel and the host menu, the
    // difficulty table lookup, the end-of-mission tally screen and the Steam lobby used for
    // invites.
    internal static class PlayerCap
    {
        /// <summary>
        /// Groups every patch in this class under one feature name in their GamePatch attributes.
        /// </summary>
        public const string Feature = "48-player rooms";
        /// <summary>
        /// Photon keeps a room's MaxPlayers as a byte, so 48 fits the cast in OnCreatedRoomPostfix.
        /// </summary>
        public const int MaxRoom = 48;
        private const int GameLimit = 6;
        /// <summary>
        /// Members found by reflection; each use below checks for null first, and skips that step
        /// when one is missing.
        /// </summary>
        static readonly FieldInfo ClampedMax = GameMember.Field(typeof(ClampedSetting<int>), "max");
        static readonly PropertyInfo SliderHighValue = GameMember.Property(
            typeof(SliderIntSettingEntryVE), "HighValue");
        static readonly PropertyInfo SliderDisplayMode = GameMember.Property(
            typeof(SliderIntSettingEntryVE), "DisplayMode");
        static readonly MethodInfo SliderUpdateLabels = GameMember.Method(
            typeof(SliderIntSettingEntryVE), "UpdateLabels");
        static readonly FieldInfo SliderSetting = GameMember.Field(typeof(SliderIntSettingEntryVE), "setting");

        // frame counter of the last matchmaking settings read that found the setting's maximum
        // below the current room limit; a limit write in that same frame is dropped.
        static int _clampedReadFrame = -1;

        /// <summary>
        /// The mod setting held between 4 and ReadyMax: a setting of 60 gives 48 once fleets are
        /// ready, 6 before progression is complete, and a setting of 2 gives 4.
        /// </summary>
        public static int Limit => Mathf.Clamp(Settings.MaxPlayers.Value, 4, ReadyMax);

        // Until progression is complete a room holds the game's six players; without the fleet
        // patches it holds one ship's crew.
        static int ReadyMax
        {
            get
            {
                if (!ProgressionGuard.Complete)
                    return GameLimit;
                if (!HubFleet.FleetReady)
                {
                    Log.WarnOnce("room size without fleets", "Some of the patches fleet missions need " +
                        "didn't apply (a game update?), so rooms you host hold one ship's crew: up to " +
                        8 + " players.");
                    return 8;
                }
                return MaxRoom;
            }
        }

        // The largest player limit the room stands for; the slider is widened to at least this.
        static int Ceiling
        {
            get
            {
                // Outside a room the sliders only need the host's own Limit.
                Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
                if (room == null)
                    return Limit;
                // A fleet room may grow to Limit, other rooms to the game's six, and neither goes
                // below the room's current MaxPlayers or PlayerCount. For example, a plain room
                // created at 20 with 3 players gives 20.
                return Mathf.Max(ModRegistration.IsFleetRoom ? Limit : GameLimit,
                    Mathf.Max(room.MaxPlayers, room.PlayerCount));
            }
        }

        [GamePatch(Feature, "PhotonService", "OnCreatedRoom", PatchKind.Postfix)]
        static void OnCreatedRoomPostfix()
        {
            try
            {
                // Only the master client may change the room's properties, and the room must
                // exist.
                if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
                // Only a room created at exactly the game's six is raised, so a room the host made
                // at another size keeps it.
                if (PhotonNetwork.CurrentRoom.MaxPlayers == GameLimit)
                    PhotonNetwork.CurrentRoom.MaxPlayers = (byte)Limit;
                Log.Info("Your room holds up to " + PhotonNetwork.CurrentRoom.MaxPlayers + " players.");
            }
            catch (Exception e)
            {
                Log.Failure("Raising the room's player limit", e);
            }
        }

        [GamePatch(Feature, "PhotonService", "SetCurrentRoomPlayerLimit", PatchKind.Prefix)]
        static bool SetLimitPrefix(ref int limit)
        {
            // a write in the frame the setting was found clamped would shrink the room
            if (Time.frameCount == _clampedReadFrame && limit < CurrentRoomLimit())
            {
                Log.WarnOnce("clamped room size", "The hub terminal's room-size slider couldn't be " +
                    "raised past " + limit + " (the game may have changed), so the room keeps its size " +
                    "of " + CurrentRoomLimit() + " instead of taking the slider's.");
                return false;
            }
            // A limit of 60 with a ceiling of 48 becomes 48, and 0 becomes 1.
            limit = Mathf.Clamp(limit, 1, Ceiling);
            return true;
        }

        [GamePatch(Feature, "MatchmakingRoomSetup", ".ctor", PatchKind.Postfix,
            Arguments = new[] { "UnityEngine.UIElements.VisualElement" })]
        static void RoomSetupPostfix(IntSetting ___playerLimit, SliderIntSettingEntryVE ___playerLimitVE)
        {
            // The constructor starts the terminal slider at the room's actual limit rather than
            // the game's default.
            RaiseSlider(___playerLimit, ___playerLimitVE, CurrentRoomLimit(), Ceiling,
                "hub matchmaking terminal");
        }

        [GamePatch(Feature, "MatchmakingRoomSetup", "RetrieveAndUpdateInfo", PatchKind.Prefix, Optional = true)]
        static void RoomSetupReadPrefix(IntSetting ___playerLimit, SliderIntSettingEntryVE ___playerLimitVE)
        {
            // The terminal rereads its info repeatedly, so the maximum is widened again here
            // without touching the chosen value.
            WidenSlider(___playerLimit, ___playerLimitVE, Ceiling, "hub matchmaking terminal");
            // If the maximum is still under the room's limit after widening, this frame is marked
            // so SetLimitPrefix refuses a shrinking write made from the clamped value; any other
            // read clears the mark.
            _clampedReadFrame = ___playerLimit != null && ___playerLimit.MaxValue < CurrentRoomLimit()
                ? Time.frameCount : -1;
        }

        [GamePatch(Feature, "LobbyPanel", ".ctor", PatchKind.Postfix,
            Arguments = new[] { "UnityEngine.UIElements.VisualElement", "UnityEngine.UIElements.VisualTreeAsset" })]
        static void LobbyPanelPostfix(IntSetting ____playerLimit, SliderIntSettingEntryVE ____playerLimitVE)
        {
            // Same reset as the terminal, applied when the lobby panel is built.
            RaiseSlider(____playerLimit, ____playerLimitVE, CurrentRoomLimit(), Ceiling, "lobby panel");
        }

        [GamePatch(Feature, "LobbyPanel", "OnConfigToggled", PatchKind.Prefix, Optional = true)]
        static void LobbyPanelOpenPrefix(IntSetting ____playerLimit, SliderIntSettingEntryVE ____playerLimitVE)
        {
            // Runs when the panel's config is toggled, keeping its slider at least as wide as the
            // room.
            WidenSlider(____playerLimit, ____playerLimitVE, Ceiling, "lobby panel");
        }

        [GamePatch(Feature, "MatchMakingMenu", "Init", PatchKind.Postfix)]
        static void HostMenuPostfix(IntSetting ____playerLimit, SliderIntSettingEntryVE ____playerLimitVE)
        {
            // The host menu is used before a room exists, so value and maximum both come from the
            // mod setting.
            RaiseSlider(____playerLimit, ____playerLimitVE, Limit, Limit, "host menu");
        }

        // The current room's limit, or this client's own limit outside a room
        static int CurrentRoomLimit()
        {
            // Outside a room there is no room limit to keep, so the host's own setting stands in.
            return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                ? PhotonNetwork.CurrentRoom.MaxPlayers
                : Limit;
        }

        // Sets the setting's maximum to the ceiling, stores the value and refits the slider.
        static void RaiseSlider(IntSetting setting, SliderIntSettingEntryVE slider, int value, int ceiling,
            string source)
        {
            try
            {
                // Without the reflected max field the maximum can't change, so nothing is written
                // at all.
                if (setting == null || ClampedMax == null) return;
                // The maximum is written unconditionally, so it can also go down, and it is set
                // before the value so that a value such as 20 is stored against the new maximum
                // rather than the old one.
                ClampedMax.SetValue(setting, ceiling);
                setting.SetValue(value, true);
                FitSlider(slider, ceiling);
            }
            catch (Exception e)
            {
                Log.Failure("Raising the player-limit slider (" + source + ")", e);
            }
        }

        // Raises the setting's maximum to the ceiling only if it is below it; the value is kept.
        static void WidenSlider(IntSetting setting, SliderIntSettingEntryVE slider, int ceiling, string source)
        {
            try
            {
                // Only a rise is applied; a ceiling at or under the current maximum leaves setting
                // and slider as they are.
                if (setting == null || ClampedMax == null || ceiling <= setting.MaxValue) return;
                ClampedMax.SetValue(setting, ceiling);
                FitSlider(slider, ceiling);
            }
            catch (Exception e)
            {
                Log.Failure("Raising the player-limit slider (" + source + ")", e);
            }
        }

        static void FitSlider(SliderIntSettingEntryVE slider, int ceiling)
        {
            if (slider == null || slider.slider == null) return;
            // The old top is needed so AddSteps knows which step selectors are new.
            int oldHigh = SliderHighValue != null
                ? (int)SliderHighValue.GetValue(slider, null)
                : slider.slider.highValue;
            // Both the inner slider and the wrapper's HighValue are set, so the drag range and the
            // wrapper's own bound agree.
            slider.slider.highValue = ceiling;
            if (SliderHighValue != null)
                SliderHighValue.SetValue(slider, ceiling, null);
            AddSteps(slider, oldHigh, ceiling);
            // Reload runs only once the wrapper has a setting bound, because the shown code reads
            // the value through that field.
            if (SliderSetting != null && SliderSetting.GetValue(slider) != null)
                slider.Reload();
            if (SliderUpdateLabels != null)
                SliderUpdateLabels.Invoke(slider, null);
        }

        // A slider that shows its values as steps gets a selector for every value above its old top.
        static void AddSteps(SliderIntSettingEntryVE slider, int oldHigh, int ceiling)
        {
            if (SliderDisplayMode == null) return;
            // Plain numeric sliders have no step markers, so only the two step modes go on.
            var mode = (SliderIntSettingEntryVE.NumberDisplayMode)SliderDisplayMode.GetValue(slider, null);
            if (mode != SliderIntSettingEntryVE.NumberDisplayMode.Steps &&
                mode != SliderIntSettingEntryVE.NumberDisplayMode.StepsWithValue)
                return;
            VisualElement stepContainer = slider.Q("StepContainer");
            if (stepContainer == null) return;
            // Raising from 6 to 48 adds selectors named 7 through 48; a selector that already
            // exists by name is skipped, so repeated widening never duplicates one.
            for (int step = oldHigh + 1; step <= ceiling; step++)
            {
                if (stepContainer.Q(step.ToString()) != null) continue;
                var selector = new VisualElement { name = step.ToString() };
                selector.focusable = true;
                selector.AddToClassList("step-selector");
                // A for loop shares one variable across iterations, so without this copy every
                // click handler would see the final value, ceiling plus one.
                int stepValue = step;
                Ui.Click(selector, () =>
                {
                    // The setting is looked up at click time rather than captured, so a slider
                    // rebound to another setting writes to the current one.
                    IntSetting setting = SliderSetting != null ? SliderSetting.GetValue(slider) as IntSetting : null;
                    if (setting != null)
                        setting.SetValue(stepValue, false);
                    slider.Reload();
                });
                stepContainer.Add(selector);
            }
        }

        // Maps the asked player count to a row the table has: an exact row if one exists,
        // otherwise the count clamped to the table's last row.
        [GamePatch(Feature, "Gameplay.MissionDifficulty.DifficultyPlayerCountTable", "GetConfig", PatchKind.Prefix)]
        static void GetConfigPrefix(Gameplay.MissionDifficulty.DifficultyPlayerCountTable __instance,
            ref int playerCount)
        {
            try
            {
                int asked = playerCount;
                // The count is first passed through FleetSession before any table row is matched.
                int extended = FleetSession.DifficultyPlayerCount(playerCount);
                // Starting at 1 means a null or empty table sends every count to row 1.
                int lastRow = 1;
                bool exactRow = false;
                if (__instance.setups != null)
                    foreach (var setup in __instance.setups)
                    {
                        if (setup == null)
                            continue;
                        // Rows may have gaps, so an exact match is searched for instead of
                        // assuming rows 1 to N.
                        if (setup.playerCount == extended)
                            exactRow = true;
                        if (setup.playerCount > lastRow)
                            lastRow = setup.playerCount;
                    }
                // With rows for 1 to 6 and an extended count of 12, no row matches and 6 is used;
                // a count of 0 or below becomes 1.
                playerCount = exactRow ? extended : Mathf.Clamp(extended, 1, lastRow);
                // Logged once for each asked-to-chosen pair, only when the row differs from the
                // count the game asked for.
                if (playerCount != asked)
                    Log.InfoOnce("difficulty " + asked + ">" + playerCount,
                        "Difficulty uses the " + playerCount + "-player settings for " + asked + " players.");
            }
            catch (Exception e)
            {
                Log.Failure("Choosing the difficulty row", e);
            }
        }

        // The tally screen has a fixed number of player places; with more players than places,
        // the existing places are filled with the first players and the game's setup is skipped.
        [GamePatch(Feature, "TallyScreenPlayerUI", "Setup", PatchKind.Prefix)]
        static bool TallySetupPrefix(TallyScreenPlayerUI __instance,
            Dictionary<Player, VisualElement> ___SpeakerElements, Dictionary<Player, bool> ___PlayersSpeaking)
        {
            try
            {
                List<Player> players = PhotonUtil.GetPlayers();
                int slots = __instance.TallyMenu.TallyPartySlots.Length;
                // When everyone fits, the game's own Setup runs unchanged.
                if (players.Count <= slots) return true;

                var root = __instance.Doc.rootVisualElement;
                // Because there are more players than slots here, players[i] always exists;
                // players past the last slot are not shown.
                for (int i = 0; i < slots; i++)
                {
                    VisualElement slot = root.Q("Player_" + i);
                    // A slot missing from the document is skipped, and its player is left out.
                    if (slot == null) continue;
                    Player player = players[i];
                    int rank = 0;
                    bool rankIsFree = false;
                    object val;
                    // the fleet rank overrides the player rank only when it is present and above zero
                    if (player.CustomProperties.TryGetValue("RP_PR", out val) && val is int)
                        rank = (int)val;
                    if (player.CustomProperties.TryGetValue("RP_FR", out val) && val is int && (int)val > 0)
                    {
                        rank = (int)val;
                        rankIsFree = true;
                    }
                    RankDisplayVE rankVE = slot.Q<RankDisplayVE>();
                    if (rankVE != null) rankVE.Show(rank, rankIsFree, false, default(Times));

                    Label nameLabel = slot.Q<Label>();
                    if (nameLabel != null)
                    {
                        // Cleared first so the slot shows no stale name while the nickname lookup
                        // completes through its callback.
                        nameLabel.text = "";
                        player.GetValidNickname(name => nameLabel.text = name);
                    }

                    // Setup can run more than once, and Dictionary.Add throws on a key that is
                    // already present, so existing entries are kept.
                    if (!___SpeakerElements.ContainsKey(player))
                        ___SpeakerElements.Add(player, slot.Q("Speaking"));
                    if (!___PlayersSpeaking.ContainsKey(player))
                        ___PlayersSpeaking.Add(player, false);

                    // The result arrives later; the continuation is scheduled on the
                    // synchronization context captured here, the one that called Setup.
                    Player blocked = player;
                    PhotonUtil.IsPlayerBlocked(player).ContinueWith(task =>
                    {
                        try { __instance.SetBlockState(blocked, task.Result); } catch { }
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }
                Log.Info("The tally screen shows " + slots + " of the " + players.Count +
                    " players (it has " + slots + " places).");
                // The places were filled by hand, so the game's Setup is skipped.
                return false;
            }
            catch (Exception e)
            {
                Log.Failure("Filling the tally screen", e);
                return false;
            }
        }

        // The Steam lobby used for invites has its own member limit; it is grown to the room's size.
        [GamePatch(Feature, "PlatformAbstractionLayer.Steam.SteamMatchmakingHandler", "OnLobbyCreatedInternal",
            PatchKind.Postfix, Optional = true)]
        static void SteamLobbyCreatedPostfix(Steamworks.LobbyCreated_t param)
        {
            try
            {
                // A lobby that wasn't created has no id to raise.
                if (param.m_eResult != Steamworks.EResult.k_EResultOK) return;
                var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
                // A lobby created before the room exists takes the host's own Limit.
                int roomSize = room != null ? room.MaxPlayers : Limit;
                RaiseSteamLobby(new Steamworks.CSteamID(param.m_ulSteamIDLobby), roomSize);
            }
            catch (Exception e)
            {
                Log.Failure("Raising the Steam lobby's member limit", e);
            }
        }

        // A room grown past six after the lobby was created grows the lobby too.
        [GamePatch(Feature, "PlatformAbstractionLayer.Steam.SteamMatchmakingHandler", "OnLobbyUpdated",
            PatchKind.Postfix, Optional = true)]
        static void SteamLobbyUpdatedPostfix(PlatformAbstractionLayer.IMatchmakingHandler __instance, int maxPlayers)
        {
            try
            {
                // At six or below the game's own lobby limit already fits, so only larger rooms
                // are handled.
                if (maxPlayers <= GameLimit || __instance == null) return;
                // the session id is the lobby's 64-bit id as decimal text
                ulong lobbyId;
                // An unparsable or zero id means there is no lobby to change.
                if (!ulong.TryParse(__instance.GetSessionID(), out lobbyId) || lobbyId == 0)
                    return;
                RaiseSteamLobby(new Steamworks.CSteamID(lobbyId), maxPlayers);
            }
            catch (Exception e)
            {
                Log.Failure("Raising the Steam lobby's member limit to the room's size", e);
            }
        }

        static void RaiseSteamLobby(Steamworks.CSteamID lobby, int roomSize)
        {
            // The lobby is never asked to hold fewer than the game's six.
            int want = Mathf.Max(GameLimit, roomSize);
            if (lobby.m_SteamID == 0) return;
            // only the lobby's owner may change its member limit
            if (Steamworks.SteamMatchmaking.GetLobbyOwner(lobby) !=
                Steamworks.SteamUser.GetSteamID())
                return;

            int current = Steamworks.SteamMatchmaking.GetLobbyMemberLimit(lobby);
            // Only a rise is requested: a lobby already at 48 for a 20-player room is left at 48,
            // while 6 for 48 is raised to 48.
            if (current >= want) return;
            if (Steamworks.SteamMatchmaking.SetLobbyMemberLimit(lobby, want))
                Log.Info("The Steam lobby for invites and joining friends holds up to " + want + " players.");
            else
                Log.WarnOnce("steam lobby limit", "Steam didn't let its lobby for invites grow from " +
                    current + " to " + want + " players; Steam invites may not work for everyone.");
        }

        // A failed lobby entry skips the game's handler and leaves the player in the room.
        [GamePatch(Feature, "PlatformAbstractionLayer.Steam.SteamMatchmakingHandler", "OnLobbyEnteredInternal",
            PatchKind.Prefix, Optional = true)]
        static bool SteamLobbyEnteredPrefix(Steamworks.LobbyEnter_t param)
        {
            // Any response other than 1 counts as a failed entry.
            if (param.m_EChatRoomEnterResponse == 1)
                return true;
            Log.Warn("Could not enter a friend's Steam lobby (response " + param.m_EChatRoomEnterResponse +
                "); staying in the room. Steam invites may not work this time.");
            // Returning false skips the game's handler for the failed entry.
            return false;
        }
    }
}

/*
 * Lets rooms hold up to Limit players, which is the MaxPlayers setting kept within 4 to 24.
 * Patches raise the Photon room limit after creation and cap later limit changes. They lift the
 * player-limit sliders on the host menu, hub matchmaking terminal and lobby panel, and map player
 * counts onto rows the difficulty table has. They also fill the tally screen when players
 * outnumber its places. As optional patches, they raise the Steam lobby size and skip the game's
 * handling when entering a Steam lobby fails. The slider work reaches game members through
 * reflection handles that are looked up once and checked for null before each use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Cinemachine;
using ExitGames.Client.Photon;
using Extensions;
using Gameplay.MissionDifficulty;
using HarmonyLib;
using Opsive.UltimateCharacterController.Inventory;
using Photon.Pun;
using Photon.Realtime;
using Platform;
using Steamworks;
using UI.Core;
using UI.Settings;
using UnityEngine;
using UnityEngine.UIElements;
using PA = PlatformAbstractionLayer;

namespace VoidCrewFleet
{
    internal static class PlayerCap
    {
        public const string Feature = "24-player rooms";

        public const int MaxRoom = 24;

        /// <summary>
        /// Reflection handles shared by the slider code; the code treats each as possibly null and
        /// checks before every use.
        /// </summary>
        private static readonly FieldInfo ClampedMax = GameMember.Field(typeof(ClampedSetting<int>), "max");

        private static readonly PropertyInfo SliderHighValue = GameMember.Property(typeof(SliderIntSettingEntryVE), "HighValue");

        private static readonly PropertyInfo SliderDisplayMode = GameMember.Property(typeof(SliderIntSettingEntryVE), "DisplayMode");

        private static readonly MethodInfo SliderUpdateLabels = GameMember.Method(typeof(SliderIntSettingEntryVE), "UpdateLabels");

        private static readonly FieldInfo SliderSetting = GameMember.Field(typeof(SliderIntSettingEntryVE), "setting");

        public static int Limit
        {
            get
            {
                // For example, a setting of 30 gives 24, and 2 gives 4.
                return Mathf.Clamp(Settings.MaxPlayers.Value, 4, MaxRoom);
            }
        }

        [GamePatch(Feature, "PhotonService", "OnCreatedRoom", PatchKind.Postfix)]
        private static void OnCreatedRoomPostfix()
        {
            try
            {
                if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null)
                {
                    return;
                }

                // Only a room created with a limit of exactly 6 is raised; any other limit is
                // kept. Limit is at most 24, so the byte cast cannot overflow.
                if (PhotonNetwork.CurrentRoom.MaxPlayers == 6)
                {
                    PhotonNetwork.CurrentRoom.MaxPlayers = (byte)Limit;
                }

                Log.Info("Your room holds up to " + PhotonNetwork.CurrentRoom.MaxPlayers + " players.");
            }
            catch (Exception e)
            {
                Log.Failure("Raising the room's player limit", e);
            }
        }

        [GamePatch(Feature, "PhotonService", "SetCurrentRoomPlayerLimit", PatchKind.Prefix)]
        private static void SetLimitPrefix(ref int limit)
        {
            // Runs before the game's setter, so any requested limit ends up between 1 and Limit.
            // For example, 30 with Limit 16 becomes 16, and 0 becomes 1.
            limit = Mathf.Clamp(limit, 1, Limit);
        }

        [GamePatch(Feature, "MatchmakingRoomSetup", ".ctor", PatchKind.Postfix, Arguments = new[] { "UnityEngine.UIElements.VisualElement" })]
        private static void RoomSetupPostfix(IntSetting ___playerLimit, SliderIntSettingEntryVE ___playerLimitVE)
        {
            // Inside a room the slider shows the room's actual limit, which may be lower than
            // Limit.
            RaiseSlider(___playerLimit, ___playerLimitVE, CurrentRoomLimit(), "hub matchmaking terminal");
        }

        [GamePatch(Feature, "LobbyPanel", ".ctor", PatchKind.Postfix, Arguments = new[] { "UnityEngine.UIElements.VisualElement", "UnityEngine.UIElements.VisualTreeAsset" })]
        private static void LobbyPanelPostfix(IntSetting ____playerLimit, SliderIntSettingEntryVE ____playerLimitVE)
        {
            RaiseSlider(____playerLimit, ____playerLimitVE, CurrentRoomLimit(), "lobby panel");
        }

        [GamePatch(Feature, "MatchMakingMenu", "Init", PatchKind.Postfix)]
        private static void HostMenuPostfix(IntSetting ____playerLimit, SliderIntSettingEntryVE ____playerLimitVE)
        {
            // Always starts at Limit, with no room's value taken into account.
            RaiseSlider(____playerLimit, ____playerLimitVE, Limit, "host menu");
        }

        private static int CurrentRoomLimit()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                return Limit;
            }

            return PhotonNetwork.CurrentRoom.MaxPlayers;
        }

        private static void RaiseSlider(IntSetting setting, SliderIntSettingEntryVE slider, int value, string where)
        {
            try
            {
                if (setting == null || ClampedMax == null)
                {
                    return;
                }

                // The setting's max is lifted before the value is written, so the write is made
                // against the new maximum.
                ClampedMax.SetValue(setting, Limit);
                setting.SetValue(value, true);

                if (slider == null || slider.slider == null)
                {
                    return;
                }

                // The old high end is read before it is overwritten; AddSteps needs it to know
                // which step markers are new.
                int oldHigh = SliderHighValue != null ? (int)SliderHighValue.GetValue(slider, null) : slider.slider.highValue;
                slider.slider.highValue = Limit;
                if (SliderHighValue != null)
                {
                    SliderHighValue.SetValue(slider, Limit, null);
                }

                AddSteps(slider, oldHigh);
                // Reload runs only once the slider has a setting bound to it.
                if (SliderSetting != null && SliderSetting.GetValue(slider) != null)
                {
                    slider.Reload();
                }

                if (SliderUpdateLabels != null)
                {
                    SliderUpdateLabels.Invoke(slider, null);
                }
            }
            catch (Exception e)
            {
                Log.Failure("Raising the player-limit slider (" + where + ")", e);
            }
        }

        private static void AddSteps(SliderIntSettingEntryVE slider, int oldHigh)
        {
            if (SliderDisplayMode == null)
            {
                return;
            }

            SliderIntSettingEntryVE.NumberDisplayMode mode = (SliderIntSettingEntryVE.NumberDisplayMode)SliderDisplayMode.GetValue(slider, null);
            if (mode != SliderIntSettingEntryVE.NumberDisplayMode.Steps &&
                mode != SliderIntSettingEntryVE.NumberDisplayMode.StepsAndValue)
            {
                return;
            }

            VisualElement container = slider.Q("StepContainer");
            if (container == null)
            {
                return;
            }

            // Adds one named step per value above the old high end and skips names already
            // present, so repeated calls add no duplicates. For example, old high 6 and Limit 10
            // add steps 7 to 10.
            for (int n = oldHigh + 1; n <= Limit; n++)
            {
                if (container.Q(n.ToString()) != null)
                {
                    continue;
                }

                VisualElement step = new VisualElement { name = n.ToString() };
                step.focusable = true;
                step.AddToClassList("step-selector");
                // A for loop shares one variable across iterations, so each callback keeps its own
                // copy of the number.
                int stepValue = n;
                Ui.Click(step, delegate ()
                {
                    // On click, the step writes its number to the bound setting, if there is one,
                    // and reloads the slider to show it.
                    IntSetting setting = SliderSetting != null ? SliderSetting.GetValue(slider) as IntSetting : null;
                    if (setting != null)
                    {
                        setting.SetValue(stepValue, false);
                    }

                    slider.Reload();
                });
                container.Add(step);
            }
        }

        [GamePatch(Feature, "Gameplay.MissionDifficulty.DifficultyPlayerCountTable", "GetConfig", PatchKind.Prefix)]
        private static void GetConfigPrefix(DifficultyPlayerCountTable __instance, ref int playerCount)
        {
            try
            {
                int original = playerCount;
                // FleetSession decides which player count the difficulty should use; the table
                // scan below then makes sure that count is usable.
                int wanted = FleetSession.DifficultyPlayerCount(playerCount);

                int largest = 1;
                bool exact = false;
                DifficultyPlayerCountTable.DifficultySetup[] setups = __instance.setups;
                if (setups != null)
                {
                    foreach (DifficultyPlayerCountTable.DifficultySetup setup in setups)
                    {
                        if (setup == null)
                        {
                            continue;
                        }

                        if (setup.playerCount == wanted) exact = true;
                        if (setup.playerCount > largest) largest = setup.playerCount;
                    }
                }

                // An exact row wins; otherwise the count is held between 1 and the largest row.
                // For example, rows 1 to 4 with wanted 8 give 4, rows 1, 2 and 4 with wanted 3
                // keep 3, and an empty table gives 1.
                playerCount = exact ? wanted : Mathf.Clamp(wanted, 1, largest);
                if (playerCount != original)
                {
                    // Keyed by the from and to counts, so each mapping is logged once per run.
                    Log.InfoOnce("difficulty " + original + ">" + playerCount, "Difficulty uses the " + playerCount + "-player settings for " + original + " players.");
                }
            }
            catch (Exception e)
            {
                Log.Failure("Choosing the difficulty row", e);
            }
        }

        // The tally screen has a fixed number of player places. This fills the places it has and leaves the other
        // players out rather than failing the whole screen.
        [GamePatch(Feature, "TallyScreenPlayerUI", "Setup", PatchKind.Prefix)]
        private static bool TallySetupPrefix(
            TallyScreenPlayerUI __instance,
            Dictionary<Player, VisualElement> ___SpeakerElements,
            Dictionary<Player, bool> ___PlayersSpeaking)
        {
            try
            {
                List<Player> players = CG.Utils.PhotonUtil.GetPlayers();
                // When all players fit, the game's own Setup runs unchanged.
                int places = __instance.TallyMenu.TallyPartySlots.Length;
                if (players.Count <= places)
                {
                    return true;
                }

                VisualElement root = __instance.Doc.rootVisualElement;
                for (int n = 0; n < places; n++)
                {
                    // Cards are named Player_0 upward and are paired with players in list order; a
                    // missing card just skips that player.
                    VisualElement card = root.Q("Player_" + n);
                    if (card == null)
                    {
                        continue;
                    }

                    Player player = players[n];

                    int rank = 0;
                    bool fleetRank = false;
                    object stored;
                    if (player.CustomProperties.TryGetValue("RP_PR", out stored) && stored is int)
                    {
                        rank = (int)stored;
                    }

                    // A positive value under RP_FR replaces the one under RP_PR and sets the
                    // fleetRank flag passed to the display.
                    if (player.CustomProperties.TryGetValue("RP_FR", out stored) && stored is int && (int)stored > 0)
                    {
                        rank = (int)stored;
                        fleetRank = true;
                    }

                    RankDisplayVE rankDisplay = card.Q<RankDisplayVE>();
                    if (rankDisplay != null)
                    {
                        rankDisplay.Show(rank, fleetRank, false, default(Times));
                    }

                    Label nameLabel = card.Q<Label>();
                    if (nameLabel != null)
                    {
                        // Cleared first because the nickname arrives through a callback that may
                        // come later.
                        nameLabel.text = "";
                        player.GetValidNickname(delegate (string name) { nameLabel.text = name; });
                    }

                    // Dictionary.Add throws on a key already present, so each player is added only
                    // when missing.
                    if (!___SpeakerElements.ContainsKey(player))
                    {
                        ___SpeakerElements.Add(player, card.Q("Speaking"));
                    }

                    if (!___PlayersSpeaking.ContainsKey(player))
                    {
                        ___PlayersSpeaking.Add(player, false);
                    }

                    Player blocked = player;
                    // The block check finishes later; its result is applied on the current
                    // synchronization context, and any failure is dropped.
                    CG.Utils.PhotonUtil.IsPlayerBlocked(player).ContinueWith(
                        delegate (System.Threading.Tasks.Task<bool> task)
                        {
                            try
                            {
                                __instance.SetBlockState(blocked, task.Result);
                            }
                            catch
                            {
                            }
                        },
                        System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                }

                Log.Info("The tally screen shows " + places + " of the " + players.Count + " players (it has " + places + " places).");
                // Returning false skips the game's Setup; the catch below does the same, so Setup
                // never runs for a party larger than its places.
                return false;
            }
            catch (Exception e)
            {
                Log.Failure("Filling the tally screen", e);
                return false;
            }
        }

        [GamePatch(Feature, "PlatformAbstractionLayer.Steam.SteamMatchmakingHandler", "OnLobbyCreatedInternal", PatchKind.Postfix, Optional = true)]
        private static void SteamLobbyCreatedPostfix(LobbyCreated_t param)
        {
            try
            {
                // Only a lobby that was created successfully gets its member limit raised to
                // Limit.
                if (param.m_eResult != EResult.k_EResultOK)
                {
                    return;
                }

                SteamMatchmaking.SetLobbyMemberLimit(new CSteamID(param.m_ulSteamIDLobby), Limit);
            }
            catch (Exception e)
            {
                Log.Failure("Raising the Steam lobby's member limit", e);
            }
        }

        [GamePatch(Feature, "PlatformAbstractionLayer.Steam.SteamMatchmakingHandler", "OnLobbyEnteredInternal", PatchKind.Prefix, Optional = true)]
        private static bool SteamLobbyEnteredPrefix(LobbyEnter_t param)
        {
            // On success the game's handler runs; any other response skips it and logs a warning
            // instead.
            if (param.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                return true;
            }

            Log.Warn("Could not enter a friend's Steam lobby (response " + param.m_EChatRoomEnterResponse + "); staying in the room. Steam invites may not work this time.");
            return false;
        }
    }
}

// Plain stand-in for the game's loading (its lasting services, its built-in content, and the scene of a
// session: the hub or a mission), written from the plug-in's calls; not the game's code.
using CG.Client.Quests.Behaviours;
using CG.Game.Player;
using Client.Player.Interactions;
using Gameplay.Chat;
using Gameplay.Hub;
using Gameplay.MissionDifficulty;
using Gameplay.NPC.AI;
using Gameplay.Quests;
using Opsive.UltimateCharacterController.Character.Abilities;
using Photon.Pun;
using ResourceAssets;
using UI.ShipLoadoutTerminal;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CG.Game.Loading
{
    // What the game does while it boots (GSLoading) and while it loads a session (GSLoadingGame).
    public static class GameLoading
    {
        private static bool booted;

        // The services that live as long as the game (kept across scene loads) and the built-in content.
        public static void Boot()
        {
            if (booted)
            {
                return;
            }
            booted = true;
            UnityEngine.Object.DontDestroyOnLoad(new GameObject("PhotonService").AddComponent<PhotonService>().gameObject);
            UnityEngine.Object.DontDestroyOnLoad(WithView<GameSessionManager>("GameSessionManager", 2).gameObject);
            // Voice chat: the voice service and the routing of each voice into the game's 3-D sound;
            // the player's settings are read from here on.
            var voice = new GameObject("Voice chat");
            voice.AddComponent<VivoxAdapter>();
            voice.AddComponent<VivoxTapManager>();
            UnityEngine.Object.DontDestroyOnLoad(voice);
            SettingsManager.IsRunning = true;
            UnityEngine.Object.DontDestroyOnLoad(new GameObject("InputService").AddComponent<CG.Input.InputService>().gameObject);
            BuiltInContent.Register();
        }

        // A new session this client starts: it lists the mods the players need.
        public static GameSession NewSession(bool hub)
        {
            var session = new GameSession { IsHub = hub };
            foreach (var mod in RuntimeAssetsRegister.Instance.GetRequiredExternalMods())
            {
                session.ExternalMods[mod.Key] = mod.Value;
            }
            return session;
        }

        // A new mission for a quest, flown with a loadout.
        public static GameSession NewMission(QuestAssetDef quest, ShipLoadoutDataDef ship)
        {
            GameSession session = NewSession(false);
            session.SessionQuestAsset = quest;
            if (ship != null)
            {
                session.ToLoadShipGuid = ship.AssetGuid;
                session.ToLoadShipData = ship.Asset != null && ship.Asset.ShipLoadout != null ? ShipLoadout.FromJObject(ship.Asset.ShipLoadout.AsJObject()) : null;
            }
            return session;
        }

        // The session's scene replaces the one before: the game objects, the chat, and the hub's rooms
        // (with this player's character) or the mission's director.
        public static void LoadScene(GameSession session)
        {
            SceneManager.LoadScene(session.IsHub ? "Hub" : "Mission");
            WithView<ClientGame>("ClientGame", 10);
            new GameObject("TextChat").AddComponent<TextChat>();
            if (session.IsHub)
            {
                BuildHub();
            }
            else
            {
                new GameObject("AIDirector").AddComponent<AIDirector>().Difficulty = new DifficultyState { Table = BuiltInContent.DifficultyTable };
            }
        }

        // The hub: its terminals, the ready room with its chairs, and this player's character at the entrance.
        private static void BuildHub()
        {
            WithView<HubShipManager>("HubShipManager", 11);
            WithView<HubQuestManager>("HubQuestManager", 12);
            WithView<HubMutatorManager>("HubMutatorManager", 13);
            new GameObject("Loadout terminal").AddComponent<ShipLoadoutTerminal>();
            new GameObject("Mission panel").AddComponent<HUBFlowDisplay>();
            new GameObject("Galaxy map").AddComponent<GalaxyMapUIController>();
            var readyRoom = new GameObject("Ready room");
            readyRoom.transform.position = new Vector3(0f, 0f, 20f);
            var chairs = new TakeoverChair[4];
            for (int i = 0; i < chairs.Length; i++)
            {
                chairs[i] = WithView<TakeoverChair>("Ready room chair " + (i + 1), 21 + i);
                chairs[i].transform.SetParent(readyRoom.transform, false);
                chairs[i].transform.localPosition = new Vector3(2f * i, 0f, 0f);
            }
            readyRoom.AddComponent<QuestStartProcess>();
            readyRoom.AddComponent<QuestStartZone>().takeoverChairs = chairs;

            var character = new GameObject("Player " + PhotonNetwork.NickName);
            var body = new GameObject("Character");
            body.transform.SetParent(character.transform, false);
            body.AddComponent<CustomCharacterLocomotion>().Abilities = new Ability[] { new SittingInChair() };
            character.AddComponent<LocalPlayer>();

            new GameObject("Other players").AddComponent<HubCharacters>();
        }

        // A scene object with its fixed view id.
        private static T WithView<T>(string name, int viewId) where T : Component
        {
            var gameObject = new GameObject(name);
            gameObject.AddComponent<PhotonView>().ViewID = viewId;
            return gameObject.AddComponent<T>();
        }
    }

    // The other players' characters in the hub, each owned by its player: those in the room when the hub
    // loads, then each player's as they join; a player's character goes when they leave.
    internal class HubCharacters : MonoBehaviourPunCallbacks
    {
        private void Awake()
        {
            foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerListOthers)
            {
                OnPlayerEnteredRoom(player);
            }
        }

        public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
            var other = new GameObject("Player " + newPlayer.NickName);
            var view = other.AddComponent<PhotonView>();
            view.OwnerActorNr = newPlayer.ActorNumber;
            view.ViewID = newPlayer.ActorNumber * 1000 + 1;
            other.AddComponent<CG.Game.Player.Player>();
        }

        public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
        {
            foreach (CG.Game.Player.Player other in FindObjectsOfType<CG.Game.Player.Player>())
            {
                if (other.photonView != null && other.photonView.OwnerActorNr == otherPlayer.ActorNumber)
                {
                    Destroy(other.gameObject);
                }
            }
        }
    }

    // The game's built-in content, registered once at boot: ship types and their loadouts, quests, the
    // difficulty table.
    public static class BuiltInContent
    {
        public static DifficultyPlayerCountTable DifficultyTable { get; private set; }

        private static GUIDUnion Id(int kind, int number) => new GUIDUnion(0x47414d45, kind, 0, number);

        internal static void Register()
        {
            ShipLoadoutDataContainer ships = ShipLoadoutDataContainer.Instance;
            GUIDUnion courier = Id(1, 1), warden = Id(1, 2), lancer = Id(1, 3);
            ships.Ships.Add(new CloneStarObjectRef(courier));
            ships.Ships.Add(new CloneStarObjectRef(warden));
            ships.Ships.Add(new CloneStarObjectRef(lancer));
            ships.DefaultGuid = Loadout(ships, Id(2, 1), courier, "Courier", "Standard");
            Loadout(ships, Id(2, 2), courier, "Courier", "Heavy");
            Loadout(ships, Id(2, 3), warden, "Warden", "Standard");
            Loadout(ships, Id(2, 4), lancer, "Lancer", "Standard");

            QuestAssetContainer quests = QuestAssetContainer.Instance;
            DataTable<QuestTable>.Instance.EndlessQuest = quests.Add(Id(3, 1), ScriptableObject.CreateInstance<QuestAsset>(), ContextInfo.Create(null, "Endless run", ""));
            quests.Add(Id(3, 2), ScriptableObject.CreateInstance<QuestAsset>(), ContextInfo.Create(null, "Salvage run", ""));

            DifficultyTable = ScriptableObject.CreateInstance<DifficultyPlayerCountTable>();
            for (int players = 1; players <= 4; players++)
            {
                DifficultyTable.setups.Add(new DifficultyPlayerCountSetup { playerCount = players, spawnGroupAmountMultiplier = 1f + 0.25f * (players - 1) });
            }
        }

        private static GUIDUnion Loadout(ShipLoadoutDataContainer ships, GUIDUnion id, GUIDUnion type, string ship, string name)
        {
            ShipLoadoutData data = ScriptableObject.CreateInstance<ShipLoadoutData>();
            data.name = ship + " " + name;
            data.ShipLoadout = new ShipLoadout { ShipGuid = type, ReferenceShip = new ScriptableObjectRef(type) };
            ships.Add(new ShipLoadoutDataDef
            {
                AssetGuid = id,
                Asset = data,
                ShipGuid = type,
                ShipContextInfo = ContextInfo.Create(null, ship, ""),
                ContextInfo = ContextInfo.Create(null, name, ""),
            });
            return id;
        }
    }
}

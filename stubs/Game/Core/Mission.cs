// Plain stand-in for the game's in-game scene set-up (what entering play loads), written from the
// plug-in's calls; not the game's code.
using System;
using CG.Game.Player;
using Gameplay.Quests;
using Photon.Pun;
using UnityEngine;

namespace CG.Game
{
    public static class InGameScene
    {
        // The scene's network views have fixed ids, below the ones handed out at run time (1001 on).
        public const int ClientGameView = 1;
        public const int SessionManagerView = 2;
        public const int SpawnSystemView = 3;
        public const int SuppliesView = 4;
        public const int PingsView = 7;
        public const int DamageView = 5;
        public const int ProjectilesView = 6;

        // The scene's managers and its chat; then, for a mission (not the hub), the master loads the player ship,
        // everyone enters the first sector, and the master hands the session to the others.
        public static void Load(GameSession session)
        {
            Ensure(ClientGame.Current, "ClientGame", ClientGameView, go => go.AddComponent<ClientGame>());
            Ensure(GameSessionManager.Instance, "GameSessionManager", SessionManagerView, go => go.AddComponent<GameSessionManager>());
            Ensure(SpawnSystem.Instance, "SpawnSystem", SpawnSystemView, go => go.AddComponent<SpawnSystem>());
            Ensure(GameSessionSuppliesManager.Instance, "GameSessionSuppliesManager", SuppliesView, go => go.AddComponent<GameSessionSuppliesManager>());
            if (GameSessionSectorManager.Instance == null)
            {
                new GameObject("GameSessionSectorManager").AddComponent<GameSessionSectorManager>();
            }
            if (Gameplay.Chat.TextChat.Instance == null)
            {
                new GameObject("TextChat").AddComponent<Gameplay.Chat.TextChat>();
            }
            // The HUD and the menus (the menu key opens and closes them).
            if (UI.MainHUD.MainHUDUI.Instance == null)
            {
                new GameObject("MainHUD").AddComponent<UI.MainHUD.MainHUDUI>();
            }
            if (MenuScreenController.Instance == null)
            {
                var menus = new GameObject("Menus");
                menus.AddComponent<MenuScreenController>();
                menus.AddComponent<ToggleInGameMenu>();
            }
            if (session == null || session.IsHub)
            {
                return;
            }
            // The mission's screens: the HUD (its power-recovery hint, quick warnings, camera shakes),
            // the crew's pings; and the enemy director.
            var hud = new GameObject("HUD");
            hud.AddComponent<UI.ObjectMarker.UrgencyMarkerProvider>();
            hud.AddComponent<HUD_QuickWarning>();
            hud.AddComponent<CameraShakeEffectController>();
            hud.AddComponent<UI.ObjectMarker.ObjectMarkerViewer>();
            hud.AddComponent<UI.MainHUD.ShipInfoHUD>();
            Ensure(null, "Pings", PingsView, go => go.AddComponent<UI.Ping.PingComponent>());
            if (Gameplay.NPC.AI.AIDirector.Instance == null)
            {
                new GameObject("AIDirector").AddComponent<Gameplay.NPC.AI.AIDirector>().Difficulty =
                    new Gameplay.MissionDifficulty.DifficultyState { Table = Loading.BuiltInContent.DifficultyTable };
            }
            // An endless run is played from its quest, built from the run's seed; it starts in the quest's first sector.
            bool endless = session.SessionQuestAsset != null && session.SessionQuestAsset == DataTable<QuestTable>.Instance.EndlessQuest;
            Quest quest = endless ? EndlessQuestGenerator.CreateEndlessQuest(session.QuestSeed) : null;
            // A mission's gunners report their hits through the damage distributor; synced projectiles
            // are fired for everyone and kept track of; the HUD shows.
            Ensure(UnityEngine.Object.FindObjectOfType<ProjectileDamageDistributor>(), "ProjectileDamageDistributor", DamageView, go => go.AddComponent<ProjectileDamageDistributor>());
            Ensure(UnityEngine.Object.FindObjectOfType<PlayerSyncedProjectilesShooter>(), "SyncedProjectiles", ProjectilesView, go =>
            {
                go.AddComponent<PlayerSyncedProjectilesShooter>();
                go.AddComponent<CG.Space.Projectiles.SyncedProjectilesSynchronizer>();
            });
            if (UI.MainHUD.MainHUDUI.Instance == null)
            {
                new GameObject("MainHUD").AddComponent<UI.MainHUD.MainHUDUI>();
            }
            if (PhotonNetwork.IsMasterClient)
            {
                session.LoadShip();
                // A new run starts with what the players' ranks bring.
                GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
                supplies.SetAlloyAmountNoNotification(supplies.GetTotalPlayerAlloyBonus(), ResourceChangeAlloy.PlayerBonus);
                supplies.SetBiomassAmountNoNotification(supplies.GetTotalPlayerBiomassBonus(), ResourceChangeBiomass.AtMissionStart);
            }
            GameSessionSectorManager sectors = GameSessionSectorManager.Instance;
            sectors.DestinationSector = quest != null ? quest.StartSector : new GameSessionSector { Id = 0, Name = "Sector 1" };
            sectors.EnterSectorInternal();
            GameSessionManager.Instance.DistributeSessionData();
        }

        private static void Ensure(UnityEngine.Object existing, string name, int viewId, Action<GameObject> add)
        {
            if (existing != null)
            {
                return;
            }
            var go = new GameObject(name);
            go.AddComponent<PhotonView>().ViewID = viewId;
            add(go);
        }
    }
}

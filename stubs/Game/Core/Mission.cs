// Plain stand-in for the game's in-game scene set-up (what entering play loads), written from the
// plug-in's calls; not the game's code.
using System;
using CG.Game.Player;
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
        public const int DamageView = 5;
        public const int ProjectilesView = 6;

        // The scene's managers; then, for a mission (not the hub), the master loads the player ship,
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
            if (session == null || session.IsHub)
            {
                return;
            }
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
            }
            GameSessionSectorManager sectors = GameSessionSectorManager.Instance;
            sectors.DestinationSector = new GameSessionSector { Id = 0, Name = "Sector 1" };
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

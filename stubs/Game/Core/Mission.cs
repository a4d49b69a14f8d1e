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

// Plain stand-in for the game's runtime asset loaders (RuntimeAssets), written from the plug-in's calls; not the game's code.
using System.Runtime.CompilerServices;
using CG;
using CG.Game;
using CG.Objects;
using CG.Space;
using Client.Player.Interactions;
using ResourceAssets;
using UnityEngine;

namespace RuntimeAssets
{
    // Loads the player ship's visuals once the ship is known.
    public class PlayerShipVisualsLoader : MonoBehaviour
    {
        private PlayerControlledShip _ship;

        public bool Loaded { get; private set; }

        private void Start()
        {
            TryLoadVisuals();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPlayerShipSet(PlayerControlledShip ship)
        {
            ClientGame game = ClientGame.Current;
            if (game != null && game.PlayerShip == ship)
            {
                TryLoadVisuals();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TryLoadVisuals()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            if (ship == null || ship == _ship)
            {
                return;
            }
            _ship = ship;
            Loaded = true;
        }
    }

    // Puts a runtime-registered carryable into the game's containers, so shops, unlocks and
    // context texts know it.
    public static class RuntimeAssetConverter
    {
        public static void RegisterCarryableToContainers(GUIDUnion guid, string header, string body, Sprite icon)
        {
            GameObject template = RuntimeAssetsRegister.Instance.GetAsset(guid) as GameObject;
            CarryableObject carryable = template != null ? template.GetComponent<CarryableObject>() : null;
            ContextInfo context = ContextInfo.Create(icon, header, body);
            CloneStarObjectContainer.Instance.Add(guid, carryable, context);
            CarryableContainer.Instance.Add(guid, carryable, context);
            CraftingDataContainer.Instance.Add(guid, carryable, context);
            UnlockContainer.Instance.Add(guid, carryable, context);
        }
    }
}

// Plain stand-in for the game's ship gameplay parts (Gameplay.Ship, Gameplay.Helm,
// Gameplay.TacticalTargeting, Gameplay.Defects, Gameplay.SectorGameplay, Gameplay.AstralMap),
// written from the plug-in's calls; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Game.Player;
using CG.Objects;
using CG.Ship.Modules;
using CG.Space;
using Gameplay.Ship.VoidJump;
using Gameplay.SpacePlatforms;
using UnityEngine;

namespace Gameplay.Ship
{
    // A ship's engine: the helm's input, the boost and silent running.
    public class ShipEngine : CellModule
    {
        public Vector3 TranslationInput { get; private set; }
        public Vector3 RotationInput { get; private set; }
        public bool BoosterActive { get; private set; }
        public bool Silent { get; private set; }

        public void SetInput(Vector3 translation, Vector3 rotation)
        {
            TranslationInput = translation;
            RotationInput = rotation;
        }

        public void SetBooster()
        {
            BoosterActive = true;
        }

        public void ClearBooster()
        {
            BoosterActive = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SilentModeChange(bool silent)
        {
            Silent = silent;
        }
    }

    // Tilts the player ship's interior with its motion.
    public class ShipAutoTilt : MonoBehaviour
    {
        public PlayerControlledShip Ship;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
        }
    }
}

namespace Gameplay.Helm
{
    // The outside view of a ship, shown at its helm or through a periscope.
    public class ShipExternalCamera : MonoBehaviour
    {
        public enum CameraType
        {
            Local,
            External,
        }

        public PlayerControlledShip Ship;

        public CameraType ActiveType { get; private set; } = CameraType.Local;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnShipExternalViewToggle(CameraType cameraType)
        {
            ActiveType = cameraType;
        }
    }

    // A handheld periscope: held up to a hull, it shows the outside through that ship's camera.
    public class Periscope : CarryableObject, IAbilityActivator
    {
        public ShipExternalCamera ExternalCamera;
    }
}

namespace Gameplay.TacticalTargeting
{
    // A player's tactical scan, run each frame for that player.
    public class TacticalScan : MonoBehaviour
    {
        private LocalPlayer LocalPlayer;

        public bool Scanning { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (LocalPlayer == null)
            {
                LocalPlayer = GetComponentInParent<LocalPlayer>();
            }
            Scanning = LocalPlayer != null;
        }
    }
}

namespace Gameplay.Defects
{
    public class Defect : MonoBehaviour
    {
        public bool IsActive { get; private set; }

        public void Trigger()
        {
            IsActive = true;
        }
    }

    // A ship's defects and how its hull damage raises them.
    public class PlayerShipDefectDamageController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetHullHealthFraction()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            return ship != null && ship.MaxHitPointsValue > 0f ? ship.HitPoints / ship.MaxHitPointsValue : 1f;
        }

        public void ActivateRandomDefect()
        {
            List<Defect> idle = new List<Defect>();
            foreach (Defect defect in GetComponentsInChildren<Defect>(true))
            {
                if (!defect.IsActive)
                {
                    idle.Add(defect);
                }
            }
            if (idle.Count > 0)
            {
                idle[Random.Range(0, idle.Count)].Trigger();
            }
        }
    }
}

namespace Gameplay.SectorGameplay
{
    // A black hole pulling the player ship's platform toward it.
    public class BlackHole : MonoBehaviour
    {
        public float Pull = 10f;

        private SpacePlatform _playerShipPlatform;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (_playerShipPlatform == null)
            {
                ClientGame game = ClientGame.Current;
                PlayerControlledShip ship = game != null ? game.PlayerShip : null;
                _playerShipPlatform = ship != null ? ship.Platform : null;
            }
            if (_playerShipPlatform == null)
            {
                return;
            }
            Vector3 toHole = transform.position - _playerShipPlatform.Position;
            if (toHole.sqrMagnitude > 0.01f)
            {
                _playerShipPlatform.Velocity += toHole.normalized * (Pull * Time.fixedDeltaTime);
            }
        }
    }
}

namespace Gameplay.AstralMap
{
    // The astral map's network part: the jump destination chosen for the player ship.
    public class AstralMapPUN : MonoBehaviour
    {
        private VoidJumpSystem _voidJumpSystem;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            _voidJumpSystem = ship != null ? ship.GetComponentInChildren<VoidJumpSystem>() : null;
            if (GameSessionSectorManager.Instance != null)
            {
                GameSessionSectorManager.Instance.DestinationChanged += DestinationSet;
            }
        }

        private void OnDestroy()
        {
            if (GameSessionSectorManager.Instance != null)
            {
                GameSessionSectorManager.Instance.DestinationChanged -= DestinationSet;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestinationSet(GameSessionSector sector)
        {
            if (_voidJumpSystem != null)
            {
                _voidJumpSystem.DestinationSector = sector;
            }
        }
    }
}

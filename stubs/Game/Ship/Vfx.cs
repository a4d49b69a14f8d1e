// Plain stand-in for the game's visual effects (VFX), written from the plug-in's calls; not the game's code.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Space;
using UnityEngine;

namespace VFX
{
    // The sparks of a module that is malfunctioning.
    public class MalfunctionEffect : MonoBehaviour
    {
        public bool Showing { get; private set; }

        public void ToggleMalfunctionEffect(bool on)
        {
            // This stub only stores the flag; no sparks are drawn.
            Showing = on;
        }
    }

    // The explosion of an orbit object; bigger near the player ship.
    public class OrbitObjectDeathEffect : MonoBehaviour
    {
        public bool NearPlayerShip { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTriggerDestroyEffects()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            // In this stub the effect only records whether the player ship is within this fixed
            // distance; nothing explodes or scales.
            NearPlayerShip = ship != null && (ship.WorldPosition - transform.position).sqrMagnitude < 1000f * 1000f;
        }
    }

    // The debris an orbit object leaves, in the player ship's sector.
    public class OrbitObjectSpawnSimpleDebrisOnDeath : MonoBehaviour
    {
        public int Spawned { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTriggerDestroyEffects()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            if (ship != null)
            {
                // This stub only counts calls while a player ship exists; no debris is spawned.
                Spawned++;
            }
        }
    }

    // Shakes and flashes when the player ship is hit.
    public class PlayerShipHitEffectObserver : MonoBehaviour
    {
        private PlayerControlledShip _playership;
        public int Hits { get; private set; }

        private void Start()
        {
            SubscribeToPlayerShipLoop();
        }

        private void OnDestroy()
        {
            if (_playership != null)
            {
                _playership.DamageReceived -= OnPlayerShipDamaged;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SubscribeToPlayerShipLoop()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            if (ship == null || ship == _playership)
            {
                return;
            }
            if (_playership != null)
            {
                _playership.DamageReceived -= OnPlayerShipDamaged;
            }
            _playership = ship;
            _playership.DamageReceived += OnPlayerShipDamaged;
        }

        private void OnPlayerShipDamaged(float damage, Vector3 point, OrbitObject attacker, Gameplay.Damage.DamageType damageType)
        {
            OnPlayerShipHit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPlayerShipHit()
        {
            // This stub only counts hits; there is no shake or flash.
            Hits++;
        }
    }

    // The booster flame follows the player ship's boost input.
    public class ThrusterEffectPlayerInput : MonoBehaviour
    {
        public CG.Ship.Modules.ThrusterBoosterController Booster { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeBoosterEffect()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            Booster = ship != null ? ship.GetComponentInChildren<CG.Ship.Modules.ThrusterBoosterController>(true) : null;
        }

        private void Start()
        {
            InitializeBoosterEffect();
        }
    }
}

// Plain stand-in for the game's ship status events (CG.Ship.Status), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Objects;
using CG.Ship.Hull;
using CG.Space;
using Gameplay.Carryables;
using UnityEngine;

namespace CG.Ship.Status
{
    // Says the ship's status lines: it sets up its events for the player ship and plays what they fire.
    public class ShipStatusNotificationController : MonoBehaviour
    {
        // The events this controller sets up (filled by the host's part, like the game's asset list).
        public List<AbstractShipStatusEvent> statusEvents = new List<AbstractShipStatusEvent>();
        private List<AbstractShipStatusEvent> activeEvents = new List<AbstractShipStatusEvent>();

        // What was said, in order.
        public readonly List<AbstractShipStatusEvent> Fired = new List<AbstractShipStatusEvent>();

        public PlayerControlledShip Ship { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeShipStatusEvents()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
            foreach (AbstractShipStatusEvent statusEvent in statusEvents)
            {
                if (statusEvent != null && !activeEvents.Contains(statusEvent))
                {
                    statusEvent.Controller = this;
                    activeEvents.Add(statusEvent);
                    statusEvent.Listen(Ship);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire(AbstractShipStatusEvent statusEvent)
        {
            if (statusEvent != null)
            {
                // This stub only appends the event to Fired; no status line is spoken or shown.
                Fired.Add(statusEvent);
            }
        }

        public void Destroy(AbstractShipStatusEvent statusEvent)
        {
            // In this stub, removing the event also destroys the ScriptableObject and clears its
            // Controller, so a later Fire on it does nothing.
            activeEvents.Remove(statusEvent);
            if (statusEvent != null)
            {
                statusEvent.Controller = null;
                UnityEngine.Object.Destroy(statusEvent);
            }
        }
    }

    // One kind of status line; its handlers fire it through its controller.
    public abstract class AbstractShipStatusEvent : ScriptableObject
    {
        public ShipStatusNotificationController Controller;

        // Starts listening to what it tells of, on the player ship.
        public virtual void Listen(PlayerControlledShip ship)
        {
        }

        protected void Fire()
        {
            if (Controller != null)
            {
                Controller.Fire(this);
            }
        }
    }

    public class CarrierActionEvent : AbstractShipStatusEvent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCarryablePickUp(ICarrier carrier, CarryableObject carryable) => Fire();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCarryableDropped(ICarrier carrier, CarryableObject carryable) => Fire();
    }

    public class CarryableActionEvent : AbstractShipStatusEvent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCarryableInserted(ICarryablesSocket socket) => Fire();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCarryableEjected(ICarryablesSocket socket) => Fire();
    }

    public class CarryableConsumedEvent : AbstractShipStatusEvent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCarryableConsumed(CarryableObject orbitObject) => Fire();
    }

    public class CruisingModeEvent : AbstractShipStatusEvent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCruisingModeStatusChanged(PlayerControlledShip playerShip) => Fire();
    }

    public class DoorEvent : AbstractShipStatusEvent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDoorChanged(AbstractDoor obj) => Fire();
    }

    public class ImpulseTravelEvent : AbstractShipStatusEvent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerShipVoidJumpStateChanged(PlayerControlledShip playerShip) => Fire();
    }

    public class PlayerShipJumpStateChangedEvent : AbstractShipStatusEvent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerShipVoidJumpStateChanged(PlayerControlledShip playerShip) => Fire();
    }

    public class LifeformStateEvent : AbstractShipStatusEvent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLifeformStateChanged(ILifeform lifeform) => Fire();
    }

    public class ObjectSpaceTransitionEvent : AbstractShipStatusEvent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnObjectEnteredSpace(IEnvironmentalObject environmentalObject) => Fire();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnObjectLeftSpace(IEnvironmentalObject environmentalObject) => Fire();
    }

    public class PlayerEnteringLeavingShipEvent : AbstractShipStatusEvent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnObjectEnteredSpace(IEnvironmentalObject environmentalObject) => Fire();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnObjectLeftSpace(IEnvironmentalObject environmentalObject) => Fire();
    }

    public class PowerBreakerEvent : AbstractShipStatusEvent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BreakerFlipDown() => Fire();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPowerDrainChanged() => Fire();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SystemForcedShutdown() => Fire();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable()
        {
            // In this stub, disabling a breaker event only drops its controller link, so that
            // event's handlers stop firing.
            Controller = null;
        }
    }

    public class SharedUnlockPoolEvent : AbstractShipStatusEvent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemAddedToSharedUnlockPoolFired() => Fire();
    }

    public class ShipHullEvent : AbstractShipStatusEvent
    {
        public override void Listen(PlayerControlledShip ship)
        {
            if (ship != null)
            {
                // ShipHullEvent is the only event in this stub that overrides Listen; it fires on
                // each DamageReceived of the ship that was current at setup.
                ship.DamageReceived += (damage, point, attacker, type) => OnHitpointsChanged(ship);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHitpointsChanged(IDamageable affectedObject) => Fire();
    }

    /// <summary>
    /// This class and the two after it have no handlers and keep the empty Listen, so in this stub
    /// they never fire.
    /// </summary>
    public class GravityScoopEvent : AbstractShipStatusEvent
    {
    }

    public class PlayerShipExitVectorSetEvent : AbstractShipStatusEvent
    {
    }

    public class JumpTargetChangeEvent : AbstractShipStatusEvent
    {
    }
}

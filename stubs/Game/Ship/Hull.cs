// Plain stand-in for the game's hull parts (CG.Ship.Hull), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Objects;
using CG.Ship.Modules;
using CG.Space;
using Gameplay.Atmosphere;
using Gameplay.Carryables;
using Gameplay.SpacePlatforms;
using Photon.Pun;
using ResourceAssets;
using RSG;
using UnityEngine;

namespace CG.Ship.Hull
{
    // The hull a ship's rooms are in; it may sit outside the ship's own object.
    public class ShipHull : MonoBehaviour
    {
        public PlayerControlledShip Ship;

        public RoomCollection RoomCollection => GetComponentInChildren<RoomCollection>(true);
    }

    // A door of the ship, opened and shut through its portal.
    public class AbstractDoor : MonoBehaviourPun
    {
        public RoomPortal Portal;
        public PlayerControlledShip Ship { get; private set; }

        public bool IsOpen { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Awake()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
            if (Portal == null)
            {
                Portal = GetComponentInChildren<RoomPortal>(true);
            }
        }
    }

    public enum AirlockDoorType
    {
        Inner = 0,
        Outer = 1,
        InternalDoor = Inner,
        ExternalDoor = Outer,
    }

    // One of an airlock's two doors.
    public class AirlockDoor : AbstractDoor
    {
        public AirlockDoorType airlockDoorType;
    }

    // A socket an item is put into: it holds one payload.
    public class CarryablesSocket : MonoBehaviourPun, ICarryablesSocket
    {
        private PlayerControlledShip ship;

        public CarryableObject Payload { get; private set; }

        public PlayerControlledShip Ship
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (ship == null)
                {
                    ClientGame game = ClientGame.Current;
                    ship = game != null ? game.PlayerShip : null;
                }
                return ship;
            }
        }

        public SpacePlatform Platform => GetComponentInParent<SpacePlatform>();

        public SpacePlatform ZonedPlatform => Platform;

        public event Action<CarryableObject> AcquiredCarryable;
        public event Action<CarryableObject> ReleasedCarryable;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Start()
        {
            ClientGame game = ClientGame.Current;
            ship = game != null ? game.PlayerShip : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool DoesAccept(CarryableObject carryable)
        {
            return carryable != null && Payload == null;
        }

        public bool TryInsert(CarryableObject carryable)
        {
            if (!DoesAccept(carryable))
            {
                return false;
            }
            Payload = carryable;
            AcquiredCarryable?.Invoke(carryable);
            return true;
        }

        public IPromise TryReleaseCarryable()
        {
            CarryableObject released = Payload;
            if (released == null)
            {
                return Promise.Rejected(new InvalidOperationException("The socket is empty."));
            }
            Payload = null;
            ReleasedCarryable?.Invoke(released);
            return Promise.Resolved();
        }
    }

    // A volume that hurts players standing in it (the demolition blast of a breach).
    public class PlayerDamageVolumeTrigger : MonoBehaviour
    {
        public float DamagePerSecond = 10f;
    }

    // Switches its object off after a while.
    public class DisableSelfTimer : MonoBehaviour
    {
        public float Seconds = 1f;
        private float started;

        private void OnEnable()
        {
            started = Time.time;
        }

        private void Update()
        {
            if (Time.time - started >= Seconds)
            {
                gameObject.SetActive(false);
            }
        }
    }

    // The crate a module is built from; it sits in a build socket.
    public class BuildBox : CarryableObject
    {
        public CarryableRef ModuleRef;
    }

    // A shelf of item sockets.
    public class CarryablesShelf : MonoBehaviour
    {
    }

    // The slot a module is built in: a build box goes in, a module comes out.
    public class BuildSocket : CarryablesSocket
    {
        public int Index;

        public CellModule InstalledModule { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetModule(CellModule module)
        {
            InstalledModule = module;
            if (module == null)
            {
                return;
            }
            ClientGame game = ClientGame.Current;
            PlayerControlledShip owner = game != null ? game.PlayerShip : null;
            if (owner != null)
            {
                owner.AddModule(module);
            }
        }
    }

    // The socket that takes biomass in and hands a homunculus out.
    public class HomunculusAndBiomassSocket : CarryablesSocket
    {
        public int BiomassPerItem = 1;

        // What was handed out, in order.
        public readonly List<CarryableRef> Dispensed = new List<CarryableRef>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Start()
        {
            base.Start();
            // An item put in is turned into the crew's biomass.
            AcquiredCarryable += carryable =>
            {
                GameSessionSuppliesManager supplies = GameSessionSuppliesManager.Instance;
                if (supplies != null && carryable != null)
                {
                    supplies.ModifyBiomassCount(BiomassPerItem, ResourceChangeBiomass.Other, carryable.assetGuid);
                }
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DispenseHomunculusNow()
        {
            GameSession session = GameSessionManager.ActiveSession;
            CarryableRef homunculus = session != null ? session.Homunculus : null;
            if (homunculus != null)
            {
                Dispensed.Add(homunculus);
            }
        }
    }
}

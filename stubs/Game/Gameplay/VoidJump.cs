// Plain stand-in for the game's void jump state machine (Gameplay.Ship.VoidJump) and its
// listeners, written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Ship.Modules;
using CG.Space;
using Gameplay.Ship.VoidJump;
using Gameplay.SpacePlatforms;
using Photon.Pun;
using UnityEngine;

// What a player or a drive asks of the jump system.
public enum VoidJumpSignal
{
    AimAtEscapeVector,
    AbortEscape,
}

// The charge meter on a ship's jump console.
public class VoidJumpChargeMeter : MonoBehaviour
{
    public VoidDriveModule Drive;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
        if (ship != null)
        {
            Drive = ship.GetModule<VoidDriveModule>();
        }
    }
}

// The jump screen's flow panel; it follows the jump system of the player's ship.
public class VoidJumpFlow : MonoBehaviour
{
    public VoidJumpSystem JumpSystem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetUp()
    {
        PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
        if (ship != null)
        {
            JumpSystem = ship.GetComponentInChildren<VoidJumpSystem>();
        }
    }
}

// Raises the jump tunnel's events when the ship's jump state changes.
public class VoidJumpStateEvents : MonoBehaviour
{
    private VoidJumpSystem voidJumpSystem;

    public event Action<VoidJumpState> StateChanged;

    private void Awake()
    {
        voidJumpSystem = GetComponentInParent<VoidJumpSystem>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnPreviousStateRelevantJumpStateChanged(PlayerControlledShip playerShip, VoidJumpState state)
    {
        StateChanged?.Invoke(state);
    }
}

namespace Gameplay.Ship.VoidJump
{
    // What a jump system drives through its states (the ship's void drive).
    public interface IVoidJumpSystemHook
    {
        void OnEnter(VoidJumpState jumpState) { }

        void UpdateState(VoidJumpState jumpState) { }
    }

    public abstract class VoidJumpState
    {
        protected VoidJumpSystem voidJumpSystem;

        // How long the state lasts before the system moves on to Next by itself (0: it waits).
        public virtual float Duration => 0f;

        public virtual Type Next => null;

        public void Bind(VoidJumpSystem system)
        {
            voidJumpSystem = system;
        }

        // Tells the hook (the drive) that this state began.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnEnter()
        {
            voidJumpSystem.ActiveSystemHook?.OnEnter(this);
        }

        public virtual void OnExit()
        {
        }

        public virtual void Update()
        {
            voidJumpSystem.ActiveSystemHook?.UpdateState(this);
        }
    }

    public class VoidJumpInactive : VoidJumpState
    {
        // Back in a sector: the drive is told and let go, and the jump's sectors are forgotten.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            if (voidJumpSystem.ActiveSystemHook != null)
            {
                voidJumpSystem.ActiveSystemHook.OnEnter(this);
                voidJumpSystem.ActiveSystemHook = null;
            }
            voidJumpSystem.FromSector = null;
            voidJumpSystem.DestinationSector = null;
        }

        public override void Update()
        {
        }
    }

    public class VoidJumpExitVectorSet : VoidJumpState { }

    public class VoidJumpAligning : VoidJumpState
    {
        public override float Duration => 2f;
        public override Type Next => typeof(VoidJumpSpinningUp);
    }

    public class VoidJumpSpinningUp : VoidJumpState
    {
        public override float Duration => 3f;
        public override Type Next => typeof(VoidJumpEnteringVoid);
    }

    public class VoidJumpEnteringVoid : VoidJumpState
    {
        public override float Duration => 1f;
        public override Type Next => typeof(VoidJumpTravellingStable);
    }

    // Travel lasts until a destination is chosen and some time has passed.
    public abstract class VoidJumpTravelling : VoidJumpState
    {
        public override float Duration => voidJumpSystem.DestinationSector != null ? 5f : 0f;
        public override Type Next => typeof(VoidJumpApproachingDestination);
    }

    public class VoidJumpTravellingStable : VoidJumpTravelling { }

    public class VoidJumpApproachingDestination : VoidJumpState
    {
        public override float Duration => 2f;
        public override Type Next => typeof(VoidJumpSpinningDown);
    }

    public class VoidJumpSpinningDown : VoidJumpState
    {
        public override float Duration => 2f;
        public override Type Next => typeof(VoidJumpInactive);
    }

    public class VoidJumpTravellingUnstable : VoidJumpTravelling { }

    public class VoidJumpInterdiction : VoidJumpState { }

    // A ship's jump: a list of states, one of them active, synced by its photon view.
    public class VoidJumpSystem : MonoBehaviourPun, IPunObservable
    {
        private readonly List<VoidJumpState> states = new List<VoidJumpState>
        {
            new VoidJumpInactive(),
            new VoidJumpExitVectorSet(),
            new VoidJumpAligning(),
            new VoidJumpSpinningUp(),
            new VoidJumpEnteringVoid(),
            new VoidJumpTravellingStable(),
            new VoidJumpApproachingDestination(),
            new VoidJumpSpinningDown(),
            new VoidJumpTravellingUnstable(),
            new VoidJumpInterdiction(),
        };

        private int activeStateIndex;
        private float enteredAt;

        // Raised when the ship enters the void.
        private Action OnVoidEntered;

        // Raised when the ship arrives in a sector.
        private Action OnSectorEntered;

        public PlayerControlledShip PlayerShip { get; private set; }

        public MovingSpacePlatform PlayerShipPlatform { get; private set; }

        public IVoidJumpSystemHook ActiveSystemHook { get; set; }

        public GameSessionSector FromSector { get; set; }

        public GameSessionSector DestinationSector { get; set; }

        public VoidJumpState ActiveState => activeStateIndex >= 0 && activeStateIndex < states.Count ? states[activeStateIndex] : null;

        public int ActiveStateIndex => activeStateIndex;

        public event Action VoidEntered
        {
            add { OnVoidEntered += value; }
            remove { OnVoidEntered -= value; }
        }

        public event Action SectorEntered
        {
            add { OnSectorEntered += value; }
            remove { OnSectorEntered -= value; }
        }

        public event Action<VoidJumpState> ActiveStateChanged;

        private void Awake()
        {
            foreach (VoidJumpState state in states)
            {
                state.Bind(this);
            }
            FindShip();
        }

        private void FindShip()
        {
            if (PlayerShip == null)
            {
                PlayerShip = GetComponentInParent<PlayerControlledShip>();
            }
            if (PlayerShipPlatform == null)
            {
                PlayerShipPlatform = PlayerShip != null ? PlayerShip.Platform : GetComponentInParent<MovingSpacePlatform>();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            FindShip();
            ChangeActiveStateByIndex(activeStateIndex);
        }

        // The state's own update, then (on the system's owner) the move to the next state once its time is up.
        private void Update()
        {
            VoidJumpState state = ActiveState;
            if (state == null)
            {
                return;
            }
            state.Update();
            bool owner = photonView == null || photonView.IsMine;
            if (owner && state.Next != null && state.Duration > 0f && Time.time - enteredAt >= state.Duration)
            {
                ChangeActiveStateByIndex(states.FindIndex(s => s.GetType() == state.Next));
            }
        }

        // Starts a jump without the drive's checks: the ship turns to the exit vector and goes on from there.
        public void DebugTransitionToRotatingState()
        {
            if (ActiveSystemHook == null && PlayerShip != null)
            {
                ActiveSystemHook = PlayerShip.GetComponentInChildren<IVoidJumpSystemHook>();
            }
            if (FromSector == null)
            {
                FromSector = GameSessionManager.ActiveSector;
            }
            ChangeActiveState<VoidJumpAligning>();
        }

        public T GetState<T>() where T : VoidJumpState
        {
            foreach (VoidJumpState state in states)
            {
                if (state is T found)
                {
                    return found;
                }
            }
            return null;
        }

        public int IndexOf<T>() where T : VoidJumpState
        {
            return states.IndexOf(GetState<T>());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeActiveStateByIndex(int newActiveStateIndex)
        {
            if (newActiveStateIndex < 0 || newActiveStateIndex >= states.Count)
            {
                return;
            }
            VoidJumpState old = ActiveState;
            old?.OnExit();
            activeStateIndex = newActiveStateIndex;
            enteredAt = Time.time;
            VoidJumpState entered = states[newActiveStateIndex];
            // Entering travel from the sector side means leaving the sector for the void.
            if (entered is VoidJumpTravelling && !(old is VoidJumpTravelling))
            {
                EnterVoid();
            }
            if (entered is VoidJumpInactive && old != null && !(old is VoidJumpInactive) && !(old is VoidJumpExitVectorSet))
            {
                EnterSector();
            }
            entered.OnEnter();
            ActiveStateChanged?.Invoke(entered);
        }

        public void ChangeActiveState<T>() where T : VoidJumpState
        {
            ChangeActiveStateByIndex(IndexOf<T>());
        }

        // Aim sets the escape vector from Inactive; abort drops it again.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSignal(VoidJumpSignal signal)
        {
            if (signal == VoidJumpSignal.AimAtEscapeVector && ActiveState is VoidJumpInactive)
            {
                ChangeActiveState<VoidJumpExitVectorSet>();
            }
            else if (signal == VoidJumpSignal.AbortEscape && ActiveState is VoidJumpExitVectorSet)
            {
                ChangeActiveState<VoidJumpInactive>();
            }
        }

        // The escape vector as another player's copy sets it.
        public void ExitVectorSet(bool set)
        {
            SendSignal(set ? VoidJumpSignal.AimAtEscapeVector : VoidJumpSignal.AbortEscape);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterVoid()
        {
            if (FromSector == null)
            {
                FromSector = GameSessionManager.ActiveSector;
            }
            GameSessionSectorManager sectors = GameSessionSectorManager.Instance;
            if (sectors != null)
            {
                sectors.ExitCurrentSector();
            }
            OnVoidEntered?.Invoke();
        }

        // Arrives at the destination, if the jump has one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterSector()
        {
            GameSessionSectorManager sectors = GameSessionSectorManager.Instance;
            if (sectors != null && DestinationSector != null)
            {
                sectors.DestinationSector = DestinationSector;
                sectors.EnterSectorInternal();
            }
            OnSectorEntered?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            if (stream.IsWriting)
            {
                stream.SendNext(activeStateIndex);
            }
            else if (stream.ReceiveNext() is int index && index != activeStateIndex)
            {
                ChangeActiveStateByIndex(index);
            }
        }
    }
}

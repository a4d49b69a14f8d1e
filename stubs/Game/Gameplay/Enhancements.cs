// Plain stand-in for the game's system enhancement panels (Gameplay.Enhancements), written from
// the plug-in's calls; not the game's code.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace Gameplay.Enhancements
{
    public enum EnhancementState
    {
        Off,
        Powered,
        Fixing,
    }

    // The puzzle core of a cryptic activator.
    public class CrypticCore : MonoBehaviour
    {
    }

    // A system enhancement panel: its state is changed through an RPC that every player runs.
    public class Enhancement : MonoBehaviourPun
    {
        public Transform InteractableTransform;

        public EnhancementState State { get; private set; }

        private void Awake()
        {
            if (InteractableTransform == null)
            {
                InteractableTransform = transform;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanBeLocallyUsed()
        {
            return State != EnhancementState.Fixing;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestStateChange(EnhancementState newState)
        {
            if (photonView != null)
            {
                photonView.RPC(nameof(StateChangePun), RpcTarget.All, (int)newState);
            }
            else
            {
                StateChangePun((int)newState);
            }
        }

        // A switch's value change; returns the value the switch keeps.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryRequestChange(bool oldVal, bool newVal)
        {
            if (!CanBeLocallyUsed())
            {
                return oldVal;
            }
            RequestStateChange(newVal ? EnhancementState.Powered : EnhancementState.Off);
            return newVal;
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StateChangePun(int newState)
        {
            State = (EnhancementState)newState;
        }

        public void SetPowered(bool powered)
        {
            State = powered ? EnhancementState.Powered : EnhancementState.Off;
        }
    }

    // Powers a panel when its cryptic puzzle is solved.
    public class EnhancementCrypticActivator : MonoBehaviour
    {
        private CrypticCore cryptic;
        private ClickerInteractable crypticClicker;
        private Enhancement enhancement;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            enhancement = GetComponent<Enhancement>();
            if (cryptic == null)
            {
                cryptic = GetComponentInChildren<CrypticCore>(true);
            }
            if (crypticClicker == null)
            {
                crypticClicker = GetComponentInChildren<ClickerInteractable>(true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCrypticSuccess()
        {
            if (enhancement != null)
            {
                enhancement.RequestStateChange(EnhancementState.Powered);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCrypticFail()
        {
            if (enhancement != null)
            {
                enhancement.RequestStateChange(EnhancementState.Off);
            }
        }
    }

    // Powers a panel from a switch.
    public class EnhancementSwitchActivator : MonoBehaviour
    {
        private SwitchClicker switchClicker;
        private Enhancement enhancement;

        public bool Value { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            enhancement = GetComponent<Enhancement>();
            if (switchClicker == null)
            {
                switchClicker = GetComponentInChildren<SwitchClicker>(true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSwitchClicked()
        {
            if (enhancement != null)
            {
                Value = enhancement.TryRequestChange(Value, !Value);
            }
        }
    }
}

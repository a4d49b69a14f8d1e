// Plain stand-in for the game's ship power (Gameplay.Power), written from the plug-in's calls;
// not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Gameplay.Utilities;
using Photon.Pun;
using UnityEngine;

namespace Gameplay.Power
{
    // A ship's power network.
    public class PowerSystem : MonoBehaviourPun
    {
        public bool IsPowered { get; protected set; } = true;

        public event Action<bool> PowerChanged;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestPowerChange(bool powered)
        {
            SetPowered(powered);
        }

        protected void SetPowered(bool powered)
        {
            if (IsPowered == powered)
            {
                return;
            }
            IsPowered = powered;
            PowerChanged?.Invoke(powered);
        }
    }

    // One breaker of a protected power system; a broken one cuts the power until it is reset.
    public class PowerBreaker
    {
        public bool IsBroken { get; private set; }

        public void Break()
        {
            IsBroken = true;
        }

        public void Reset()
        {
            IsBroken = false;
        }
    }

    // A power system behind breakers, which trip one by one under overload.
    public class ProtectedPowerSystem : PowerSystem, IPunObservable
    {
        public List<PowerBreaker> Breakers = new List<PowerBreaker> { new PowerBreaker(), new PowerBreaker(), new PowerBreaker() };

        public event Action ForcedShutDown;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BreakNextBreaker()
        {
            foreach (PowerBreaker breaker in Breakers)
            {
                if (!breaker.IsBroken)
                {
                    breaker.Break();
                    break;
                }
            }
            if (Breakers.TrueForAll(b => b.IsBroken))
            {
                NotifyForcedShutDown();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NotifyForcedShutDown()
        {
            SetPowered(false);
            ForcedShutDown?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            if (stream.IsWriting)
            {
                stream.SendNext(IsPowered);
                foreach (PowerBreaker breaker in Breakers)
                {
                    stream.SendNext(breaker.IsBroken);
                }
                return;
            }
            if (stream.ReceiveNext() is bool powered)
            {
                SetPowered(powered);
            }
            foreach (PowerBreaker breaker in Breakers)
            {
                if (stream.ReceiveNext() is bool broken)
                {
                    if (broken) breaker.Break();
                    else breaker.Reset();
                }
            }
        }
    }

    // A consumer of power (a module's power switch).
    public class PowerDrain : MonoBehaviourPun
    {
        public bool AutoPowerOn;

        public ValidatedValue<bool> IsOn { get; } = new ValidatedValue<bool>(false);

        public bool CanTurnOn()
        {
            PowerSystem system = GetComponentInParent<PowerSystem>();
            return system == null || system.IsPowered;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestSetPowerState(bool on)
        {
            IsOn.RequestChange(on);
        }
    }

    // A power line between parts of the network.
    public class PowerPropagator : MonoBehaviourPun
    {
        public bool IsOn { get; private set; } = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestSetPowerState(bool on)
        {
            IsOn = on;
        }
    }

    // A source of power (a generator's output).
    public class PowerProvider : MonoBehaviour
    {
        public bool PowerProvidedExternallyBlocked { get; private set; }

        public void SetPowerProvidedExternallyBlocked(bool blocked)
        {
            PowerProvidedExternallyBlocked = blocked;
        }
    }
}

// Plain stand-in for the game's carrying of items (Gameplay.Carryables), written from the
// plug-in's calls; not the game's code.
using System;
using System.Runtime.CompilerServices;
using CG.Client.Player.Interactions;
using CG.Objects;
using Gameplay.SpacePlatforms;
using Photon.Pun;
using RSG;
using UnityEngine;

namespace Gameplay.Carryables
{
    // Anything that holds an item: a character, a socket.
    public interface ICarrier
    {
        // The platform it stands on, and the platform of the zone it is in.
        SpacePlatform Platform { get; }

        SpacePlatform ZonedPlatform { get; }

        IPromise TryReleaseCarryable();
    }

    // A socket that items are inserted into and ejected from.
    public interface ICarryablesSocket : ICarrier
    {
    }

    // The part of a carrier that holds its payload.
    public interface ICarrierComponent
    {
        CarryableObject Payload { get; }

        void SetPayload(CarryableObject payload);
    }

    // A carrier's item slot, networked through its own view.
    public class Carrier : MonoBehaviourPun, ICarrierComponent
    {
        public ICarrier Owner;

        public CarryableObject Payload { get; private set; }

        public bool HasPayload => Payload != null;

        private void Awake()
        {
            if (Owner == null)
            {
                Owner = GetComponentInParent<ICarrier>();
            }
        }

        public void SetPayload(CarryableObject payload)
        {
            Payload = payload;
        }

        // Someone asks for the view of the item in this carrier; the carrier's owner hands it over.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnOwnershipRequest(PhotonView targetView, Photon.Realtime.Player requestingPlayer)
        {
            if (targetView != null && requestingPlayer != null && targetView.IsMine)
            {
                targetView.TransferOwnership(requestingPlayer);
            }
        }
    }

    // The handle a player grabs an item by.
    public class Grabbable : AbstractInteractable
    {
        public CarryableObject Carryable;

        private void Awake()
        {
            if (Carryable == null)
            {
                Carryable = GetComponentInParent<CarryableObject>();
            }
        }
    }

    // Puts items into a carrier, takes them out and throws them out, on request.
    public class CarrierCarryableHandler
    {
        private PhotonView photonView;
        private ICarrierComponent carrier;

        public CarrierCarryableHandler(PhotonView photonView, ICarrierComponent carrier)
        {
            this.photonView = photonView;
            this.carrier = carrier;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IPromise TryInsertCarryable(CarryableObject carryable)
        {
            if (carrier == null || carryable == null || carrier.Payload != null)
            {
                return Promise.Rejected(new InvalidOperationException("the carrier can't take the item"));
            }
            carrier.SetPayload(carryable);
            return Promise.Resolved();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IPromise TryReleaseCarryable()
        {
            if (carrier == null || carrier.Payload == null)
            {
                return Promise.Rejected(new InvalidOperationException("the carrier holds nothing"));
            }
            carrier.SetPayload(null);
            return Promise.Resolved();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IPromise TryEjectCarryable(Vector3 velocity)
        {
            return TryReleaseCarryable();
        }
    }
}

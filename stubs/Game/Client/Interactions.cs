// Plain stand-in for the game's client interaction classes (CG.Client.Player.Interactions(.Build),
// CG.Client.Player.Input and the interaction/seat/door components), written from the plug-in's calls;
// not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Client.Player.Interactions;
using CG.Client.Player.Interactions.Build;
using CG.Game;
using CG.Game.Player;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Space;
using Photon.Pun;
using UnityEngine;

namespace CG.Client.Player.Interactions
{
    // Anything the local player can aim at and use.
    public abstract class AbstractInteractable : MonoBehaviour
    {
        public bool IsInteractable = true;
        public float InteractionRange = 2.5f;
    }

    // The interactable of an item socket: taking out or putting in an item.
    public class SocketInteractable : AbstractInteractable
    {
    }

    // The local player's interaction raycast: picks the interactable the camera looks at.
    public class RaycastHandler : MonoBehaviour
    {
        public Transform cameraTransform;
        // How far from the view line (in metres, at the object) a hit still counts.
        public float aimTolerance = 0.4f;

        public AbstractInteractable Current { get; private set; }

        private void Update()
        {
            AbstractInteractable found;
            FindInteractable(out found);
            Current = found;
        }

        // A hit counts when the thing hit is an interactable that is enabled and within its range.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsValidInteractableHit(Transform hit, float distance, out AbstractInteractable interactable)
        {
            interactable = hit != null ? hit.GetComponentInParent<AbstractInteractable>() : null;
            if (interactable == null || !interactable.IsInteractable || !interactable.isActiveAndEnabled
                || distance > interactable.InteractionRange)
            {
                interactable = null;
                return false;
            }
            return true;
        }

        // The nearest valid interactable along the camera's forward line.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindInteractable(out AbstractInteractable interactable)
        {
            interactable = null;
            if (cameraTransform == null)
            {
                return;
            }
            Vector3 eye = cameraTransform.position;
            Vector3 forward = cameraTransform.forward;
            float best = float.MaxValue;
            foreach (AbstractInteractable candidate in UnityEngine.Object.FindObjectsOfType<AbstractInteractable>())
            {
                Vector3 to = candidate.transform.position - eye;
                float along = Vector3.Dot(to, forward);
                if (along <= 0f || (to - forward * along).magnitude > aimTolerance || along >= best)
                {
                    continue;
                }
                AbstractInteractable valid;
                if (IsValidInteractableHit(candidate.transform, along, out valid))
                {
                    best = along;
                    interactable = valid;
                }
            }
        }
    }
}

namespace CG.Client.Player.Interactions.Build
{
    // One build, upgrade or take-apart job on a socket; Run finishes it.
    public class BuildProcess
    {
        public enum Kind
        {
            Construct,
            Deconstruct
        }

        public BuildSocket Socket { get; private set; }
        public Kind Job { get; private set; }
        public float Duration { get; private set; }
        public float Elapsed { get; private set; }
        public bool Done { get; private set; }
        public event Action<BuildProcess> Finished;

        public BuildProcess(BuildSocket socket, Kind job, float duration)
        {
            Socket = socket;
            Job = job;
            Duration = duration;
        }

        // Advances the job by the given time; finishes it once its duration is reached.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Run(float deltaTime)
        {
            if (Done)
            {
                return;
            }
            Elapsed += deltaTime;
            if (Elapsed >= Duration)
            {
                Done = true;
                if (Finished != null)
                {
                    Finished(this);
                }
            }
        }
    }

    // Runs the build jobs of the game; requests go to the master client.
    public class BuildProcessController : MonoBehaviourPun
    {
        public float BuildDuration = 5f;
        public readonly List<BuildProcess> Processes = new List<BuildProcess>();

        public bool IsWorkingOnSocket(BuildSocket socket)
        {
            foreach (BuildProcess process in Processes)
            {
                if (!process.Done && process.Socket == socket)
                {
                    return true;
                }
            }
            return false;
        }

        // Asks the master client to take the module apart. False when the module has no network view.
        public bool TryDeconstructModule(CellModule module)
        {
            PhotonView view = module != null ? module.photonView : null;
            if (view == null)
            {
                return false;
            }
            DeconstructModuleInternal(view.ViewID, default(PhotonMessageInfo));
            return true;
        }

        // Asks the master client to build the box's module.
        public bool TryConstructModule(BuildBox box)
        {
            PhotonView view = box != null ? box.photonView : null;
            if (view == null)
            {
                return false;
            }
            ConstructModuleInternal(view.ViewID, default(PhotonMessageInfo));
            return true;
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeconstructModuleInternal(int moduleViewId, PhotonMessageInfo info)
        {
            RequestedModules.Add(moduleViewId);
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpgradeModuleInternal(int moduleViewId, PhotonMessageInfo info)
        {
            RequestedModules.Add(moduleViewId);
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConstructModuleInternal(int buildBoxViewID, PhotonMessageInfo info)
        {
            RequestedBoxes.Add(buildBoxViewID);
        }

        // The view ids of the modules and build boxes asked for, in order (a later round runs the jobs).
        public readonly List<int> RequestedModules = new List<int>();
        public readonly List<int> RequestedBoxes = new List<int>();

        private void Update()
        {
            foreach (BuildProcess process in Processes.ToArray())
            {
                process.Run(Time.deltaTime);
            }
            Processes.RemoveAll(p => p.Done);
        }
    }
}

namespace CG.Client.Player.Input
{
    // Developer shortcuts; each acts on the player ship.
    public static class DebugInput
    {
        public static int PowerShipCalls { get; private set; }
        public static int PowerAllModulesCalls { get; private set; }
        public static int ChargeEnginesCalls { get; private set; }

        public static void PowerShip()
        {
            PowerShipCalls++;
        }

        public static void PowerAllModules()
        {
            PowerAllModulesCalls++;
        }

        public static void ChargeEnginesOnce()
        {
            ChargeEnginesCalls++;
        }
    }
}

// The interaction modes a player can be in, as flags.
[Flags]
public enum InteractionMode
{
    None = 0,
    Helm = 1 << 5
}

// Something whose use starts an ability of the character (seats, stations, terminals).
public interface IAbilityActivator
{
}

// A button or lever the player clicks.
public class ClickerInteractable : AbstractInteractable
{
    public bool IsOn;
    public event Action<bool> OnClicked;

    public void Click()
    {
        IsOn = !IsOn;
        if (OnClicked != null)
        {
            OnClicked(IsOn);
        }
    }
}

// A two-state switch, such as a module's power switch.
public class SwitchClicker : ClickerInteractable
{
}

// Picks up carryables for the local player.
public class CarryableInteract : MonoBehaviour
{
    public LocalPlayer player;
    public AbstractInteractable Held { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartInteraction(AbstractInteractable interactable, bool ignorePlacingObjects)
    {
        if (interactable != null)
        {
            Held = interactable;
        }
    }
}

// A chair of the ship; sitting in it starts the SittingInChair ability.
public class TakeoverChair : ChairBase, IAbilityActivator
{
    public int SittingActor = -1;

    public bool IsTaken => SittingActor >= 0;

    // The master client seats the sender when the chair is free.
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestSitInChair(PhotonMessageInfo info)
    {
        if (!IsTaken && info.Sender != null)
        {
            SittingActor = info.Sender.ActorNumber;
        }
    }
}

// The character ability of sitting in a chair.
public class SittingInChair : Opsive.UltimateCharacterController.Character.Abilities.Ability
{
    public Component chair;

    public Component Chair => chair;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void AbilityStarted()
    {
        TakeoverChair seat = chair as TakeoverChair;
        if (seat != null)
        {
            seat.SittingActor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void AbilityStopped()
    {
        TakeoverChair seat = chair as TakeoverChair;
        if (seat != null)
        {
            seat.SittingActor = -1;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        AbilityStopped();
        chair = null;
    }
}

// Values that clients ask the master client to change (switches, levers), one wrapper per value.
public class ChangeResponsivePun : MonoBehaviourPun
{
    public interface IChangeResponsive
    {
        MonoBehaviour Component { get; }
        void SetValue(object value);
    }

    [Serializable]
    public class ChangeResponsiveWrapper
    {
        public IChangeResponsive changeResponsive;
    }

    public ChangeResponsiveWrapper[] ChangeResponsives = new ChangeResponsiveWrapper[0];

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestBool(int index, bool value)
    {
        Apply(index, value);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestByte(int index, byte value)
    {
        Apply(index, value);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestInt(int index, int value)
    {
        Apply(index, value);
    }

    private void Apply(int index, object value)
    {
        if (ChangeResponsives != null && index >= 0 && index < ChangeResponsives.Length
            && ChangeResponsives[index] != null && ChangeResponsives[index].changeResponsive != null)
        {
            ChangeResponsives[index].changeResponsive.SetValue(value);
        }
    }
}

// Opens and closes the ship's doors on the master client's word.
public class DoorController : MonoBehaviourPun
{
    public List<AbstractDoor> _shipDoors = new List<AbstractDoor>();

    // The door indexes the master client was asked to toggle, in order, with the asking actor.
    public readonly List<KeyValuePair<int, int>> OpenRequests = new List<KeyValuePair<int, int>>();

    // A client asks the master client to open or close door number index.
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestOpenOnMaster(int index, PhotonMessageInfo info)
    {
        if (index < 0 || index >= _shipDoors.Count || _shipDoors[index] == null)
        {
            return;
        }
        OpenRequests.Add(new KeyValuePair<int, int>(index, info.Sender != null ? info.Sender.ActorNumber : -1));
    }

    // The master client's answer to a refused or granted request.
    [PunRPC]
    public void NotifyClientOfOutcome(bool isOpen, int index)
    {
        LastOutcome = new KeyValuePair<int, bool>(index, isOpen);
    }

    public KeyValuePair<int, bool> LastOutcome { get; private set; }
}

// A seat of the ship, tied to the module it controls.
public class ChairBase : MonoBehaviourPun
{
    public CellModule ConnectedModule;
}

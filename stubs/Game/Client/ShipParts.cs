// Plain stand-in for the game's client-side ship parts (CG.Client.Ship.*, mediators, views, lights,
// ship-wide effect triggers), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Client.Ship.Views;
using CG.Game;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Space;
using Gameplay.Atmosphere;
using UnityEngine;

namespace CG.Client.Ship
{
    // An airlock: an inner and an outer door, their safety interlock and the button panels.
    public class Airlock : MonoBehaviour
    {
        public List<AirlockDoor> airlockDoors = new List<AirlockDoor>();
        public List<AirlockButtonPanel> ButtonPanels = new List<AirlockButtonPanel>();
        public RoomPoint ShipAtmospherePoint;

        public bool IsSafetyEnabled { get; private set; } = true;
        public PlayerControlledShip Ship { get; private set; }

        // Which door types were last ordered open (the doors themselves move in a later round).
        public readonly Dictionary<AirlockDoorType, bool> OrderedOpen = new Dictionary<AirlockDoorType, bool>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
        }

        public void SetDoorSafety(bool enabled)
        {
            IsSafetyEnabled = enabled;
        }

        // With the safety on, a door opens only while every other door of the airlock is ordered shut.
        public void SetDoorOpen(AirlockDoorType type, bool open)
        {
            if (open && IsSafetyEnabled)
            {
                foreach (KeyValuePair<AirlockDoorType, bool> other in OrderedOpen)
                {
                    if (!other.Key.Equals(type) && other.Value)
                    {
                        return;
                    }
                }
            }
            OrderedOpen[type] = open;
        }
    }

    // A panel of airlock buttons: the pressurization lever and the safety override switch.
    public class AirlockButtonPanel : MonoBehaviour
    {
        public ClickerInteractable pressurizationSwitch;
        public SwitchClicker safetySwitch;
        public Airlock airlock;

        public PlayerControlledShip Ship { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
            if (airlock == null)
            {
                airlock = GetComponentInParent<Airlock>();
            }
        }
    }
}

namespace CG.Client.Ship.Hull
{
    // The hull's interior lights: off without power, red in danger, dimmed in silent mode.
    public class LightSourceController : MonoBehaviour
    {
        public bool Powered = true;
        public bool Tracked;
        public bool InDanger;
        public bool Silent;

        public bool LightsOn => Powered;
        public bool Red => Powered && (InDanger || Tracked);

        private void Awake()
        {
            PlayerControlledShip.DangerStateChanged += OnPlayerShipDangerState;
        }

        private void OnDestroy()
        {
            PlayerControlledShip.DangerStateChanged -= OnPlayerShipDangerState;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPowerBreakerFlipped(bool powered)
        {
            Powered = powered;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerShipStartedBeingTracked(bool tracked)
        {
            Tracked = tracked;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerShipDangerState(bool inDanger)
        {
            InDanger = inDanger;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSilentModeChanged(bool silent)
        {
            Silent = silent;
        }
    }
}

namespace CG.Client.Ship.Interactions
{
    // The buttons beside a door, and the door they open.
    public class DoorActor : MonoBehaviour
    {
        public List<ClickerInteractable> clickers = new List<ClickerInteractable>();
        public AbstractDoor door;

        public AbstractDoor Door => door;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (door == null)
            {
                door = GetComponentInParent<AbstractDoor>();
            }
        }
    }
}

namespace CG.Client.Ship.Modules.Mediators
{
    // Links a helm module to its chair and power switch.
    public class HelmMediator : MonoBehaviour, IShipModuleMediator
    {
        public CellModule module;
        public SwitchClicker powerSwitch;

        public CellModule Module => module;
        public SwitchClicker PowerSwitch => powerSwitch;
        public PlayerControlledShip LastFreedShip { get; private set; }

        // The pilot stood up: the player ship loses its pilot.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnChairFreed()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            if (ship != null)
            {
                LastFreedShip = ship;
            }
        }
    }

    // Links the tactical scanner module to the player ship it scans for.
    public class TacticalScannerMediator : MonoBehaviour, IShipModuleMediator
    {
        public CellModule module;
        public SwitchClicker powerSwitch;

        public CellModule Module => module;
        public SwitchClicker PowerSwitch => powerSwitch;
        public PlayerControlledShip Ship { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
        }
    }

    // Links the central computer module to its main power switch.
    public class CentralShipComputerMediator : MonoBehaviour, IShipModuleMediator
    {
        public CellModule module;
        public SwitchClicker powerSwitch;

        public CellModule Module => module;
        public SwitchClicker PowerSwitch => powerSwitch;
    }
}

namespace CG.Client.Ship.Views
{
    // Diodes that show a module's state on the player ship.
    public abstract class AbstractModuleDiodes : MonoBehaviour
    {
        protected PlayerControlledShip playerShip
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                ClientGame game = ClientGame.Current;
                return game != null ? game.PlayerShip : null;
            }
        }
    }

    // The defence terminal's diodes, lit while the player ship has shields or weapons ready.
    public class DefenceTerminalDiodes : AbstractModuleDiodes
    {
        public List<Diode> diodes = new List<Diode>();
        public bool Lit { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateDiodes()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            Lit = ship != null;
            foreach (Diode diode in diodes)
            {
                if (diode != null)
                {
                    diode.On = Lit;
                }
            }
        }
    }

    // The diode that shows whether an impulse drive is synced for the jump.
    public class SyncChargeStateDiodeController : MonoBehaviour
    {
        public VoidDriveModule voidDriveModule;
        public bool Synced { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnImpulseSyncChanged(VoidDriveModule voidDriveModule, bool synced)
        {
            Synced = synced;
        }
    }

    // The window blinds that close while the player ship jumps.
    public class WindowBlindsEffect : MonoBehaviour
    {
        public PlayerControlledShip Ship { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
        }
    }

    // One status light.
    public class Diode : MonoBehaviour
    {
        public DiodeSetting setting;
        public bool On;
    }

    // The colours a diode shows, per state.
    public class DiodeSetting : ScriptableObject
    {
        public enum ColorState
        {
            HighPitchRed
        }

        public Color[] ColorCodes = new Color[Enum.GetValues(typeof(ColorState)).Length];

        public Color GetColorCode(ColorState state)
        {
            return ColorCodes[(int)state];
        }
    }
}

// A mediator between a ship module and the interactables that drive it.
public interface IShipModuleMediator
{
    CellModule Module { get; }
}

// Sounds the alarm when danger comes near the player ship.
public class AudioAlarmTrigger : MonoBehaviour
{
    public float alarmThreshold = 0.5f;
    public bool AlarmOn { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDangerProximity(float dangerFactor)
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        AlarmOn = ship != null && dangerFactor >= alarmThreshold;
    }
}

// The player ship's danger effects (klaxon light, alarm sound) while danger is near.
public class PlayerShipEffects : MonoBehaviour
{
    public bool InDanger { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerShipDangerState(bool inDanger)
    {
        InDanger = inDanger;
    }
}

// Follows the player ship's central computer power (lights, voice) from Start to OnDestroy.
public class CentralComputerPoweredEvents : MonoBehaviour
{
    public PlayerControlledShip Ship { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        ClientGame game = ClientGame.Current;
        Ship = game != null ? game.PlayerShip : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        ClientGame game = ClientGame.Current;
        PlayerControlledShip ship = game != null ? game.PlayerShip : null;
        if (ship == Ship)
        {
            Ship = null;
        }
    }
}

// The ship's silent-mode switch.
public class SilentMode : MonoBehaviour
{
    public bool IsSilent { get; private set; }
    public PlayerControlledShip Ship { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        ClientGame game = ClientGame.Current;
        Ship = game != null ? game.PlayerShip : null;
    }

    // Switches silent mode on this client only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalOnlyStateSwitch(bool silent)
    {
        IsSilent = silent;
    }
}

// The central computer's voice, heard from its speaker.
public class CentralShipComputerVoiceGizmo : MonoBehaviour
{
    public string LastEvent { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpeakerEvent(string eventName)
    {
        LastEvent = eventName;
    }
}

// One camera shake: its name, strength, frequency and length in seconds.
public class CameraShakeDetail
{
    public string Name;
    public float Intensity;
    public float Frequency;
    public float Duration;

    public CameraShakeDetail(string name, float intensity, float frequency, float duration)
    {
        Name = name;
        Intensity = intensity;
        Frequency = frequency;
        Duration = duration;
    }
}

// Shakes the local camera.
public class CameraShakeEffectController : MonoBehaviour
{
    public static CameraShakeEffectController Instance { get; set; }

    public CameraShakeDetail Current { get; private set; }
    public float ShakeUntil { get; private set; }
    public bool Shaking => Current != null && Time.time < ShakeUntil;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shake(CameraShakeDetail detail)
    {
        if (detail == null)
        {
            return;
        }
        Current = detail;
        ShakeUntil = Time.time + detail.Duration;
    }
}

// Raises a camera shake, for example when the player ship is hit.
public class CameraShakeEffectTrigger : MonoBehaviour
{
    public bool localPlayerMustBeInShip;
    public float frequency = 6f;
    public float duration = 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerCameraShake(float intensity)
    {
        if (localPlayerMustBeInShip)
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            CG.Game.Player.LocalPlayer local = CG.Game.Player.LocalPlayer.Instance;
            if (ship == null || local == null || !local.IsOnPlayerShip())
            {
                return;
            }
        }
        CameraShakeEffectController controller = CameraShakeEffectController.Instance;
        if (controller != null)
        {
            controller.Shake(new CameraShakeDetail(name, intensity, frequency, duration));
        }
    }
}

// Plain stand-in for the game's object markers (UI.ObjectMarker), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Objects;
using CG.Ship.Modules;
using CG.Ship.Scanning;
using CG.Ship.TargetLocking;
using CG.Space;
using Gameplay.Carryables;
using Gameplay.Defects;
using ResourceAssets;
using UI.MainHUD;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.ObjectMarker
{
    // One marker on the screen: what it marks, whose side that is and how it looks.
    public class ObjectMarkerData
    {
        [Flags]
        public enum EMarkerType
        {
            None = 0,
            Orbit = 1,
            Player = 2,
            Ping = 4,
            Objective = 8,
            Sector = 16,
            Loot = 32,
            Enemy = 64,
            Defect = 128,
            Urgency = 256,
            HullBreach = 512,
            Interactable = 1024,
            Fire = 2048,
        }

        public enum EAffiliation
        {
            Neutral,
            Self,
            NomadNeutral,
            NomadEnemy,
        }

        [Flags]
        public enum EMarkerModifiers
        {
            None = 0,
            LockedOn = 1,
            Scanned = 2,
            Highlighted = 4,
        }

        public EMarkerType MarkerType;
        public EAffiliation Affiliation;
        public Transform FollowTarget;
        private Vector3 worldPos;

        // Where the marker is: on its target when it follows one.
        public Vector3 WorldPos
        {
            get => FollowTarget != null ? FollowTarget.position : worldPos;
            set => worldPos = value;
        }
        public ReactiveValue<bool> Enabled = new ReactiveValue<bool>(true);
        public MarkerModifierStyles MarkerModifierStyles = new MarkerModifierStyles();
    }

    // Puts a marker element's modifier classes on.
    public class MarkerModifierStyles
    {
        public void UpdateStyle(ObjectMarkerVE element, ObjectMarkerData.EMarkerModifiers modifiers)
        {
            if (element == null)
            {
                return;
            }
            foreach (ObjectMarkerData.EMarkerModifiers flag in Enum.GetValues(typeof(ObjectMarkerData.EMarkerModifiers)))
            {
                if (flag != ObjectMarkerData.EMarkerModifiers.None)
                {
                    element.EnableInClassList("marker--" + flag.ToString().ToLowerInvariant(), (modifiers & flag) != 0);
                }
            }
        }
    }

    // The element a marker is drawn with.
    public class ObjectMarkerVE : VisualElement
    {
        public ObjectMarkerData Data;
        public TargetLock LockOn { get; private set; }

        public ObjectMarkerVE(ObjectMarkerData data)
        {
            Data = data;
        }

        public void SetLockOn(TargetLock lockOn)
        {
            LockOn = lockOn;
            EnableInClassList("marker--locked", lockOn != null);
        }
    }

    // The marker of an orbit object (ship, asteroid, enemy ...).
    public class OrbitObjectMarker : ObjectMarkerData
    {
        public OrbitObject Target;
        public TargetLock TargetLock;
        public bool ShowLockOnStyles;
        public ObjectMarkerVE Ve;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public OrbitObjectMarker(OrbitObject obj)
        {
            Target = obj;
            FollowTarget = obj != null ? obj.transform : null;
            MarkerType = EMarkerType.Orbit;
            Affiliation = ObjectMarkerHelpers.GetAffiliationBasedOnFaction(obj);
            Ve = new ObjectMarkerVE(this);
        }
    }

    public static class ObjectMarkerHelpers
    {
        // Faction 0 is neutral, the player ship's faction is ours, any other is an enemy.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ObjectMarkerData.EAffiliation GetAffiliationBasedOnFaction(OrbitObject obj)
        {
            if (obj == null || obj.faction == 0)
            {
                return ObjectMarkerData.EAffiliation.NomadNeutral;
            }
            ClientGame game = ClientGame.Current;
            PlayerControlledShip own = game != null ? game.PlayerShip : null;
            return own != null && own.faction == obj.faction ? ObjectMarkerData.EAffiliation.Self : ObjectMarkerData.EAffiliation.NomadEnemy;
        }
    }

    // A crewmate's name tag over their head.
    public class PlayerMarkerVE : ObjectMarkerVE
    {
        private VisualElement _speaking;
        private Label _playerName;

        // Where the tag sits relative to the marked position (turned with the viewer).
        public Vector3 Offset = new Vector3(0f, 2f, 0f);

        public Photon.Realtime.Player Player { get; private set; }

        public PlayerMarkerVE() : base(new ObjectMarkerData { MarkerType = ObjectMarkerData.EMarkerType.Player })
        {
            _playerName = new Label { name = "PlayerName" };
            _speaking = new VisualElement { name = "Speaking" };
            _speaking.style.display = DisplayStyle.None;
            Add(_playerName);
            Add(_speaking);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(Photon.Realtime.Player player)
        {
            Player = player;
            _playerName.text = player != null ? player.NickName : "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpeechDetected(bool speaking)
        {
            _speaking.style.display = speaking ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    // Markers for the objects of the current sector: told of each object that comes into a sector or
    // leaves one, until it is disposed.
    public class SectorMarkersProvider : IDisposable
    {
        public bool CanAddNewMarkers = true;
        public Dictionary<OrbitObject, ObjectMarkerData> Markers = new Dictionary<OrbitObject, ObjectMarkerData>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SectorMarkersProvider()
        {
            GameSessionSector.ObjectAdded += OnSectorObjectAdded;
            GameSessionSector.ObjectRemoved += OnSectorObjectRemoved;
        }

        public void Dispose()
        {
            GameSessionSector.ObjectAdded -= OnSectorObjectAdded;
            GameSessionSector.ObjectRemoved -= OnSectorObjectRemoved;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSectorObjectAdded(CG.Utils.IBaseObject baseObject)
        {
            if (CanAddNewMarkers && baseObject is OrbitObject obj && !(obj is PlayerControlledShip) && !Markers.ContainsKey(obj))
            {
                AddMarker(obj, new OrbitObjectMarker(obj));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSectorObjectRemoved(CG.Utils.IBaseObject baseObject)
        {
            if (baseObject is OrbitObject obj)
            {
                Markers.Remove(obj);
            }
        }

        private void AddMarker(OrbitObject obj, ObjectMarkerData marker)
        {
            Markers[obj] = marker;
        }
    }

    // Markers on defects of the ship.
    public class DefectMarkerProvider
    {
        public Dictionary<Defect, ObjectMarkerData> Markers = new Dictionary<Defect, ObjectMarkerData>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DefectChanged(Defect defect)
        {
            if (defect == null)
            {
                return;
            }
            if (!Markers.ContainsKey(defect))
            {
                Markers[defect] = new ObjectMarkerData { MarkerType = ObjectMarkerData.EMarkerType.Defect, FollowTarget = defect.transform };
            }
        }

        private void RemoveMarker(Defect defect)
        {
            Markers.Remove(defect);
        }
    }

    // Markers on hull breaches.
    public class HullMarkerProvider
    {
        public Dictionary<HullBreach, ObjectMarkerData> Markers = new Dictionary<HullBreach, ObjectMarkerData>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BreachUpdated(HullBreach obj)
        {
            if (obj == null)
            {
                return;
            }
            if (!Markers.ContainsKey(obj))
            {
                Markers[obj] = new ObjectMarkerData { MarkerType = ObjectMarkerData.EMarkerType.HullBreach, FollowTarget = obj.transform };
            }
        }

        private void RemoveMarker(HullBreach obj)
        {
            Markers.Remove(obj);
        }
    }

    // Shows the markers: scan, target locks and the rest, bound to the player ship's station.
    public class ObjectMarkerViewer : MonoBehaviour
    {
        public static ObjectMarkerViewer Instance { get; set; }

        private ScanComponent shipScanComponent;
        private Helm helmModule;
        private TargetLockComponent targetLockComponent;
        private List<OrbitObjectMarker> _lockedOnOrbitMarkers = new List<OrbitObjectMarker>();
        private bool _uiEnabled = true;
        private bool _scanVisible = true;

        public List<ObjectMarkerData> Markers = new List<ObjectMarkerData>();
        public int LockDamageChanges { get; private set; }

        // The markers of the sector the game is in.
        public SectorMarkersProvider SectorMarkers { get; private set; }

        private void Awake()
        {
            Instance = this;
            SectorMarkers = new SectorMarkersProvider();
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            if (ship == null)
            {
                return;
            }
            shipScanComponent = ship.GetComponentInChildren<ScanComponent>();
            helmModule = ship.GetComponentInChildren<Helm>();
            targetLockComponent = ship.GetComponentInChildren<TargetLockComponent>();
        }

        private void OnDestroy()
        {
            SectorMarkers.Dispose();
        }

        public TargetLock LastLock { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateLock(TargetLock targetLock)
        {
            LastLock = targetLock;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTargetLockDamageChanged()
        {
            LockDamageChanges++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ModeChanged(InteractionMode mode)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ToggleScanVisibility(bool visible)
        {
            _scanVisible = visible;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsVisible(ObjectMarkerData marker)
        {
            if (marker == null || !_uiEnabled || !marker.Enabled.Value)
            {
                return false;
            }
            return _scanVisible || marker.MarkerType != ObjectMarkerData.EMarkerType.Orbit;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnShipDestroyed()
        {
            Markers.Clear();
            _lockedOnOrbitMarkers.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableUI(bool enable)
        {
            _uiEnabled = enable;
        }
    }

    // What a power-recovery hint can point at.
    public enum EUrgencyMarkerTargetSource
    {
        ShipCore,
        Homunculus,
        PowerButton,
        Breakers,
    }

    // A place the power-recovery hint can point at; it tells the hints when it appears.
    public class UrgencyMarkerTarget : MonoBehaviour
    {
        public EUrgencyMarkerTargetSource TargetSourceType;

        public static event Action<EUrgencyMarkerTargetSource, Transform> Registered;

        private void OnEnable()
        {
            Registered?.Invoke(TargetSourceType, transform);
        }
    }

    // The texts of one hint marker.
    public class UrgencyMarkerInfo
    {
        public string Header;
        public string Body;
    }

    // The power-recovery hint of the player ship: points at the core, the homunculus, the power
    // button or the breakers, whichever is needed next.
    public class UrgencyMarkerProvider : MonoBehaviour
    {
        public UrgencyMarkerInfo MarkerOnShipCoreInfo;
        public UrgencyMarkerInfo MarkerOnHomunculusInfo;
        public UrgencyMarkerInfo MarkerOnPowerButtonInfo;
        public UrgencyMarkerInfo MarkerOnBreakersInfo;
        public CarryableRef HomunculusRef = new CarryableRef(GUIDUnion.Empty());
        public CloneStarObjectRef ShipCoreModuleRef = new CloneStarObjectRef(GUIDUnion.Empty());
        public float DisableBreakerMarkerDelayPreShutDown;
        public float DisableBreakerMarkerDelayPostShutdown;
        public float ForceActivateSystemTime;

        private Dictionary<EUrgencyMarkerTargetSource, Transform> _markerTargets = new Dictionary<EUrgencyMarkerTargetSource, Transform>();
        private ObjectMarkerData _markerData = new ObjectMarkerData { MarkerType = ObjectMarkerData.EMarkerType.Urgency };
        private PlayerControlledShip _ship;
        private CarryableObject _payload;
        private bool _subscribed;

        public EUrgencyMarkerTargetSource? Pointing { get; private set; }

        private void Start()
        {
            Init();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Init()
        {
            ClientGame game = ClientGame.Current;
            _ship = game != null ? game.PlayerShip : null;
            _markerTargets.Clear();
            foreach (UrgencyMarkerTarget target in FindObjectsOfType<UrgencyMarkerTarget>())
            {
                if (_ship == null || target.GetComponentInParent<PlayerControlledShip>() == _ship)
                {
                    _markerTargets[target.TargetSourceType] = target.transform;
                }
            }
            SubscribeToEvents();
            CheckConditions();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SubscribeToEvents()
        {
            if (_subscribed)
            {
                return;
            }
            ClientGame game = ClientGame.Current;
            if (_ship == null && game != null)
            {
                _ship = game.PlayerShip;
            }
            UrgencyMarkerTarget.Registered += OnHintMarkerTargetRegistered;
            _subscribed = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable()
        {
            ClientGame game = ClientGame.Current;
            if (game != null && game.PlayerShip == _ship)
            {
                _ship = null;
            }
            UrgencyMarkerTarget.Registered -= OnHintMarkerTargetRegistered;
            _subscribed = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHintMarkerTargetRegistered(EUrgencyMarkerTargetSource targetSource, Transform target)
        {
            if (target != null)
            {
                _markerTargets[targetSource] = target;
                CheckConditions();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCarryableInserted(ICarryablesSocket socket)
        {
            CheckConditions();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCarryableEjected(ICarryablesSocket socket)
        {
            CheckConditions();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnLocalPayloadChanged(CarryableObject carryable)
        {
            _payload = carryable;
            CheckConditions();
        }

        // Points at the first target it has, in the order the power comes back.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckConditions()
        {
            Pointing = null;
            foreach (EUrgencyMarkerTargetSource source in new[] { EUrgencyMarkerTargetSource.Homunculus, EUrgencyMarkerTargetSource.ShipCore,
                EUrgencyMarkerTargetSource.PowerButton, EUrgencyMarkerTargetSource.Breakers })
            {
                if (source == EUrgencyMarkerTargetSource.Homunculus && _payload != null)
                {
                    continue;
                }
                if (_markerTargets.TryGetValue(source, out Transform target) && target != null)
                {
                    Pointing = source;
                    _markerData.FollowTarget = target;
                    break;
                }
            }
            _markerData.Enabled.SetValue(Pointing.HasValue);
        }
    }
}

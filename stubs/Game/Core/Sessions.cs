// Plain stand-in for the game's session classes (GameSession, GameSessionManager, sectors, supplies, ShipLoadout), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Space;
using ExitGames.Client.Photon;
using Gameplay.Atmosphere;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using UnityEngine;

// A mission (or the hub) as the host set it up; travels as JSON.
public class GameSession
{
    public string GameSessionID = Guid.NewGuid().ToString("N");
    public bool IsHub;
    public bool IsEnding;
    public int InitialBiomass = -1;
    public GUIDUnion ToLoadShipGuid;
    public ShipLoadout ToLoadShipData;
    public GUIDUnion HomunculusOverride;
    public Dictionary<GUIDUnion, SessionModificationEffect> ExternalMods = new Dictionary<GUIDUnion, SessionModificationEffect>();
    public QuestAssetDef SessionQuestAsset;
    public int QuestSeed;
    public GameSessionSector InterdictionSector;

    public GameSessionSector ActiveSector => GameSessionManager.ActiveSession == this ? GameSessionManager.ActiveSector : null;

    // The homunculus the ship starts with: the session's override, else the game's default one.
    public CarryableRef Homunculus
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => HomunculusOverride.IsNull ? DataTable<DefaultAssetTable>.Instance.DefaultHomunculus : new CarryableRef(HomunculusOverride);
    }

    // Builds the player ship from ToLoadShipData and makes it the game's player ship.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControlledShip LoadShip()
    {
        if (ToLoadShipData == null)
        {
            return null;
        }
        PlayerControlledShip ship = ToLoadShipData.InitializeShip(Vector3.zero, Quaternion.identity);
        if (ship != null)
        {
            ApplyGlobalOrbitObjectSpawnProperties(ship);
            if (ClientGame.Current != null)
            {
                ClientGame.Current.PlayerShip = ship;
            }
        }
        return ship;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyGlobalOrbitObjectSpawnProperties(OrbitObject target)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSessionEnd()
    {
        IsEnding = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public JObject AsJObject()
    {
        var mods = new JArray();
        foreach (GUIDUnion mod in ExternalMods.Keys)
        {
            mods.Add(mod.AsHex());
        }
        return new JObject
        {
            ["id"] = GameSessionID,
            ["hub"] = IsHub,
            ["initialBiomass"] = InitialBiomass,
            ["ship"] = ToLoadShipGuid.AsHex(),
            ["shipData"] = ToLoadShipData != null ? ToLoadShipData.AsJObject() : null,
            ["homunculus"] = HomunculusOverride.AsHex(),
            ["mods"] = mods
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameSession FromJObject(JObject jObj)
    {
        var session = new GameSession
        {
            GameSessionID = (string)jObj["id"] ?? "",
            IsHub = (bool?)jObj["hub"] ?? false,
            InitialBiomass = (int?)jObj["initialBiomass"] ?? -1,
            ToLoadShipGuid = Hex(jObj["ship"]),
            HomunculusOverride = Hex(jObj["homunculus"])
        };
        if (jObj["shipData"] is JObject shipData)
        {
            session.ToLoadShipData = ShipLoadout.FromJObject(shipData);
        }
        if (jObj["mods"] is JArray mods)
        {
            foreach (JToken mod in mods)
            {
                session.ExternalMods[Hex(mod)] = default;
            }
        }
        return session;
    }

    internal static GUIDUnion Hex(JToken token)
    {
        string text = token != null && token.Type == JTokenType.String ? (string)token : null;
        return string.IsNullOrEmpty(text) ? GUIDUnion.Empty() : new GUIDUnion(text);
    }
}

// What a saved run keeps between sessions.
public class PreservedGameSession
{
    public GameSession Session;
}

// The session and sector in play on this client.
public class GameSessionManager : MonoBehaviourPun
{
    static GameSessionManager instance;
    public static GameSessionManager Instance
    {
        get => instance != null ? instance : null;
        set => instance = value;
    }

    public static GameSession ActiveSession { get; set; }
    public static GameSessionSector ActiveSector { get; set; }
    public static PreservedGameSession PreservedSession { get; set; }
    public static bool InHub => ActiveSession != null && ActiveSession.IsHub;
    public static List<OrbitObject> ActiveOrbitObjects => ActiveSector != null ? ActiveSector.OrbitObjects : new List<OrbitObject>();

    public GameSession NextGameSession { get; private set; }
    public PreservedGameSession NextPreservedSession { get; private set; }

    void Awake()
    {
        instance = this;
    }

    public static void SetActiveSession(GameSession session, PreservedGameSession preserved)
    {
        ActiveSession = session;
        if (preserved != null)
        {
            PreservedSession = preserved;
        }
    }

    public void SetNextGameSession(GameSessionLoadPromise promise)
    {
        NextGameSession = promise != null ? promise.Session : null;
        NextPreservedSession = promise != null ? promise.Preserved : null;
    }

    // The master hands the session it starts to everyone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DistributeSessionData()
    {
        if (ActiveSession == null || photonView == null || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        photonView.RPC(nameof(ReceiveSessionData), RpcTarget.Others, ActiveSession.AsJObject().ToString());
    }

    [PunRPC]
    private void ReceiveSessionData(string json)
    {
        ActiveSession = GameSession.FromJObject(JObject.Parse(json));
    }

    // Keeps the running session for a later continue.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PreserveSession()
    {
        if (ActiveSession != null)
        {
            PreservedSession = new PreservedGameSession { Session = ActiveSession };
        }
    }
}

// One sector of a session: the orbit objects in it.
public class GameSessionSector
{
    public int Id;
    public string Name = "";
    public Sector SectorAsset;
    public Vector3 PositionAU;
    public AtmosphereValues AtmosphereData;
    public readonly List<OrbitObject> OrbitObjects = new List<OrbitObject>();

    // Raised as an orbit object comes into a sector, and as one leaves it (the HUD's sector markers listen).
    public static event Action<CG.Utils.IBaseObject> ObjectAdded;
    public static event Action<CG.Utils.IBaseObject> ObjectRemoved;

    public void AddOrbitObject(OrbitObject orbitObject, bool expedite = false)
    {
        if (orbitObject == null || OrbitObjects.Contains(orbitObject))
        {
            return;
        }
        OrbitObjects.Add(orbitObject);
        orbitObject.Sector = this;
        GameSessionManager.ActiveSession?.ApplyGlobalOrbitObjectSpawnProperties(orbitObject);
        ObjectAdded?.Invoke(orbitObject);
    }

    // The objects of one kind in the sector (targetable ships, ...).
    public T GetSectorObjectCategory<T>() where T : CG.Game.SpaceObjects.SectorObjectCategory, new()
    {
        var category = new T();
        category.Collect(OrbitObjects);
        return category;
    }

    public void RemoveOrbitObject(OrbitObject orbitObject, bool expedite = false)
    {
        bool removed = OrbitObjects.Remove(orbitObject);
        if (orbitObject != null && orbitObject.Sector == this)
        {
            orbitObject.Sector = null;
        }
        if (removed)
        {
            ObjectRemoved?.Invoke(orbitObject);
        }
    }

    // Destroys what is left in the sector.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Unload()
    {
        foreach (OrbitObject orbitObject in OrbitObjects.ToArray())
        {
            RemoveOrbitObject(orbitObject, true);
            if (orbitObject != null)
            {
                UnityEngine.Object.Destroy(orbitObject.gameObject);
            }
        }
    }
}

// Moves the session from sector to sector.
public class GameSessionSectorManager : MonoBehaviourPun
{
    static GameSessionSectorManager instance;
    public static GameSessionSectorManager Instance
    {
        get => instance != null ? instance : null;
        set => instance = value;
    }

    private GameSessionSector destinationSector;

    // Raised when a destination is chosen (the ships' astral maps and jump systems listen).
    public event Action<GameSessionSector> DestinationChanged;

    public GameSessionSector DestinationSector
    {
        get => destinationSector;
        set
        {
            if (destinationSector == value)
            {
                return;
            }
            destinationSector = value;
            DestinationChanged?.Invoke(value);
        }
    }

    void Awake()
    {
        instance = this;
    }

    // Leaves the current sector (it unloads) and enters the destination.
    public void TravelTo(GameSessionSector destination)
    {
        DestinationSector = destination;
        ExitCurrentSector();
        EnterSectorInternal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExitCurrentSector()
    {
        GameSessionSector current = GameSessionManager.ActiveSector;
        GameSessionManager.ActiveSector = null;
        current?.Unload();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterSectorInternal()
    {
        if (DestinationSector == null)
        {
            return;
        }
        GameSessionManager.ActiveSector = DestinationSector;
        PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
        if (ship != null)
        {
            DestinationSector.AddOrbitObject(ship, true);
        }
    }
}

// Alloys and biomass of the crew, kept by the view owner and sent to all by RPC.
public class GameSessionSuppliesManager : MonoBehaviourPunCallbacks
{
    static GameSessionSuppliesManager instance;
    public static GameSessionSuppliesManager Instance
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => instance != null ? instance : null;
        set => instance = value;
    }

    private int _alloyAmount;
    private int _biomassAmount;

    public int AlloyAmount
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _alloyAmount;
    }

    public int BiomassAmount
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _biomassAmount;
    }

    // Each player's starting biomass bonus, by actor number; the host's part fills it.
    public readonly Dictionary<int, int> BiomassBonusByActor = new Dictionary<int, int>();

    // What the last tally counted (GSIngame's end of mission).
    public int TallyAlloys { get; set; }
    public int TallyBiomass { get; set; }

    public event Action<int, ResourceChangeAlloy> AlloyChanged;
    public event Action<int, ResourceChangeBiomass> BiomassChanged;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAlloyCount(int alloyAddition, ResourceChangeAlloy resourceChangeAlloy, GUIDUnion itemGuid)
    {
        if (photonView != null && !photonView.IsMine)
        {
            return;
        }
        Broadcast(nameof(NotifyAlloyChange), _alloyAmount + alloyAddition, true, (byte)resourceChangeAlloy, itemGuid.AsIntArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyBiomassCount(int biomassAddition, ResourceChangeBiomass resourceChangeBiomass, GUIDUnion itemGuid)
    {
        if (photonView != null && !photonView.IsMine)
        {
            return;
        }
        Broadcast(nameof(NotifyBiomassChange), Mathf.Max(0, _biomassAmount + biomassAddition), true, (byte)resourceChangeBiomass, itemGuid.AsIntArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAlloyAmountNoNotification(int alloyAmount, ResourceChangeAlloy changeCause)
    {
        Broadcast(nameof(NotifyAlloyChange), alloyAmount, false, (byte)changeCause, GUIDUnion.Empty().AsIntArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBiomassAmountNoNotification(int biomassAmount, ResourceChangeBiomass changeCause)
    {
        Broadcast(nameof(NotifyBiomassChange), Mathf.Max(0, biomassAmount), false, (byte)changeCause, GUIDUnion.Empty().AsIntArray());
    }

    private void Broadcast(string rpc, int amount, bool playVoice, byte cause, int[] itemGuidArray)
    {
        if (photonView != null && PhotonNetwork.InRoom)
        {
            photonView.RPC(rpc, RpcTarget.All, amount, playVoice, cause, itemGuidArray);
        }
        else if (rpc == nameof(NotifyAlloyChange))
        {
            NotifyAlloyChange(amount, playVoice, cause, itemGuidArray);
        }
        else
        {
            NotifyBiomassChange(amount, playVoice, cause, itemGuidArray);
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyAlloyChange(int newAlloyAmount, bool playVoice, byte changeCause, int[] itemGuidArray)
    {
        _alloyAmount = newAlloyAmount;
        AlloyChanged?.Invoke(newAlloyAmount, (ResourceChangeAlloy)changeCause);
        ClientGame.Current?.ModelEventBus.OnAlloysChangedSilent.Publish(newAlloyAmount);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyBiomassChange(int newBiomassAmount, bool playVoice, byte changeCause, int[] itemGuidArray)
    {
        _biomassAmount = newBiomassAmount;
        BiomassChanged?.Invoke(newBiomassAmount, (ResourceChangeBiomass)changeCause);
        ClientGame.Current?.ModelEventBus.OnBiomassChangedSilent.Publish(newBiomassAmount);
    }

    // A newcomer gets the current amounts from the view owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        if (photonView == null || !photonView.IsMine)
        {
            return;
        }
        int[] none = GUIDUnion.Empty().AsIntArray();
        photonView.RPC(nameof(NotifyAlloyChange), newPlayer, _alloyAmount, false, (byte)ResourceChangeAlloy.PlayerEnteringRoom, none);
        photonView.RPC(nameof(NotifyBiomassChange), newPlayer, _biomassAmount, false, (byte)ResourceChangeBiomass.PlayerEnteringRoom, none);
    }

    // A player's starting alloys: the alloy rewards unlocked up to the rank in its properties.
    public int PlayerAlloyBonus(Photon.Realtime.Player player)
    {
        if (player == null || player.CustomProperties == null || !player.CustomProperties.TryGetValue("RP_PR", out object rank) || !(rank is int))
        {
            return 0;
        }
        int bonus = 0;
        foreach (UnlockItemDef unlock in UnlockContainer.Instance.GetUnlocksInCategory(AlloyRewardContainer.Instance, 0, (int)rank,
            CG.Client.UserData.UnlockCriteriaType.PlayerRank, false))
        {
            if (unlock.Asset is AlloyReward reward)
            {
                bonus += reward.Alloys;
            }
        }
        return bonus;
    }

    public int PlayerBiomassBonus(Photon.Realtime.Player player) =>
        player != null && BiomassBonusByActor.TryGetValue(player.ActorNumber, out int bonus) ? bonus : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetTotalPlayerAlloyBonus()
    {
        int total = 0;
        foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
        {
            total += PlayerAlloyBonus(player);
        }
        return total;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetTotalPlayerBiomassBonus()
    {
        int total = 0;
        foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
        {
            total += PlayerBiomassBonus(player);
        }
        return total;
    }

    // What the player ship is worth when recycled: each module's and carryable's recycle value.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetPlayerShipRecycledAlloyValue()
    {
        PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
        return ship != null ? ship.GetAllModules().Count : 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetPlayerShipStartingAlloyValue() => GetPlayerShipRecycledAlloyValue();
}

// A ship layout; InitializeShip builds the ship from it.
public class ShipLoadout
{
    public GUIDUnion ShipGuid;
    public ScriptableObjectRef ReferenceShip;
    public CarryableRef HomunculusOverride;
    public JObject Data = new JObject();

    public const int CloneTubesPerShip = 2;

    // Every ship is built alike: a moving platform, a hull holding its rooms, a clone tube module of two
    // tubes, a homunculus socket and the interior lights, and the ship's death sequence.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControlledShip InitializeShip(Vector3 Position, Quaternion Rotation)
    {
        var shipObject = new GameObject("Player Ship " + ShipGuid.AsHex());
        shipObject.transform.position = Position;
        shipObject.transform.rotation = Rotation;
        // A room object: the master client controls it; its view gets the first free id from 1001.
        PhotonView view = shipObject.AddComponent<PhotonView>();
        int id = 1001;
        while (PhotonView.Find(id) != null)
        {
            id++;
        }
        view.ViewID = id;
        PlayerControlledShip ship = shipObject.AddComponent<PlayerControlledShip>();
        shipObject.AddComponent<Gameplay.SpacePlatforms.MovingSpacePlatform>();
        ship.Hull = Part(shipObject, "Hull").AddComponent<CG.Ship.Hull.ShipHull>();
        AddRooms(ship.Hull.gameObject);
        GameObject module = Part(ship.Hull.gameObject, "Clone tubes");
        for (int i = 0; i < CloneTubesPerShip; i++)
        {
            Part(module, "Clone tube " + (i + 1)).AddComponent<CloneTube>();
        }
        module.AddComponent<CG.Ship.Modules.CloneTubeModule>();
        Part(ship.Hull.gameObject, "Homunculus socket").AddComponent<CG.Ship.Hull.HomunculusAndBiomassSocket>();
        Part(ship.Hull.gameObject, "Lights").AddComponent<CG.Client.Ship.Hull.LightSourceController>();
        AddAirlock(ship.Hull.gameObject);
        Part(shipObject, "Death sequence").AddComponent<PlayerShipDeathSequence>();
        // Its hull's damage; its stations: the core, the helm (in the cockpit) with its outside camera
        // and pilot HUD, the void drive and the jump system (each networked by a view of its own), the
        // astral map, the fabricator; the computer's voice telling of hull damage; and the effects of a hit.
        ship.Hull.gameObject.AddComponent<HullDamageController>();
        GameObject core = Part(ship.Hull.gameObject, "Core");
        core.AddComponent<CG.Ship.Modules.CentralShipComputerModule>();
        core.AddComponent<UI.ObjectMarker.UrgencyMarkerTarget>().TargetSourceType = UI.ObjectMarker.EUrgencyMarkerTargetSource.ShipCore;
        GameObject helm = Part(shipObject, "Helm");
        helm.transform.localPosition = new Vector3(0f, 0f, 11f);
        helm.AddComponent<CG.Ship.Modules.Helm>();
        Part(helm, "External camera").AddComponent<Gameplay.Helm.ShipExternalCamera>();
        Part(helm, "Pilot HUD").AddComponent<UI.PilotHUD.PilotHUD>();
        Networked(Part(shipObject, "Void drive")).AddComponent<CG.Ship.Modules.VoidDriveModule>();
        Networked(Part(shipObject, "Void jump")).AddComponent<Gameplay.Ship.VoidJump.VoidJumpSystem>();
        GameObject map = Part(shipObject, "Astral map");
        map.AddComponent<Gameplay.AstralMap.AstralMapPUN>();
        map.AddComponent<UI.AstralMap.AstralMapController>();
        Part(shipObject, "Fabricator").AddComponent<CG.Ship.Modules.FabricatorModule>();
        GameObject hits = Part(shipObject, "Hit effects");
        hits.AddComponent<VFX.PlayerShipHitEffectObserver>();
        hits.AddComponent<CameraShakeEffectTrigger>().localPlayerMustBeInShip = true;
        Part(shipObject, "Status voice").AddComponent<CG.Ship.Status.ShipStatusNotificationController>().statusEvents
            .Add(ScriptableObject.CreateInstance<CG.Ship.Status.ShipHullEvent>());
        Fit(ship);
        return ship;
    }

    // The ship's rooms: the deck (the clone tubes, the stations and the door, 16 m wide and 18 m long),
    // before it the cockpit with the helm, and behind it the airlock's chamber between its two doors.
    private static void AddRooms(GameObject hull)
    {
        GameObject rooms = Part(hull, "Rooms");
        AddRoom(rooms, "Deck", new Vector3(0f, 1.5f, 0f), new Vector3(16f, 4f, 18f));
        AddRoom(rooms, "Cockpit", new Vector3(0f, 1.5f, 11f), new Vector3(6f, 4f, 4f));
        AddRoom(rooms, "Airlock chamber", new Vector3(0f, 1.5f, -10f), new Vector3(4f, 4f, 2f));
        rooms.AddComponent<Gameplay.Atmosphere.RoomCollection>();
    }

    private static void AddRoom(GameObject rooms, string name, Vector3 center, Vector3 size)
    {
        var room = Part(rooms, name).AddComponent<Gameplay.Atmosphere.Room>();
        room.Center = center;
        room.Size = size;
    }

    // The airlock at the back of the hull: its inner door, its outer door 2 m further out, a button
    // panel inside and one outside beside the outer door.
    private static void AddAirlock(GameObject hull)
    {
        GameObject place = Part(hull, "Airlock");
        place.transform.localPosition = new Vector3(0f, 0f, -10f);
        var inner = Part(place, "Inner door").AddComponent<CG.Ship.Hull.AirlockDoor>();
        inner.airlockDoorType = CG.Ship.Hull.AirlockDoorType.InternalDoor;
        inner.transform.localPosition = new Vector3(0f, 0f, 1f);
        var outer = Part(place, "Outer door").AddComponent<CG.Ship.Hull.AirlockDoor>();
        outer.airlockDoorType = CG.Ship.Hull.AirlockDoorType.ExternalDoor;
        outer.transform.localPosition = new Vector3(0f, 0f, -1f);
        var inside = Part(place, "Inside panel").AddComponent<CG.Client.Ship.AirlockButtonPanel>();
        inside.transform.localPosition = new Vector3(1.2f, 0f, 1.5f);
        var outside = Part(place, "Outside panel").AddComponent<CG.Client.Ship.AirlockButtonPanel>();
        outside.transform.localPosition = new Vector3(1.2f, 0f, -1.8f);
        var airlock = place.AddComponent<CG.Client.Ship.Airlock>();
        airlock.airlockDoors.Add(inner);
        airlock.airlockDoors.Add(outer);
        airlock.ButtonPanels.Add(inside);
        airlock.ButtonPanels.Add(outside);
    }

    // A part with a network view of its own (a room object: the master runs it).
    private static GameObject Networked(GameObject part)
    {
        PhotonView view = part.AddComponent<PhotonView>();
        int id = 1001;
        while (PhotonView.Find(id) != null)
        {
            id++;
        }
        view.ViewID = id;
        return part;
    }

    // Its fittings, each network part with a view of its own: a gun with the gunner's seat, a shield
    // generator (the shield, its power and a System Enhancement panel), a door with its button and the
    // door controller; every part of a player ship is on the players' faction (1).
    private static void Fit(PlayerControlledShip ship)
    {
        GameObject hull = ship.Hull.gameObject;
        GameObject gun = Part(hull, "Gun");
        gun.transform.localPosition = new Vector3(6f, 0f, 0f);
        View(gun, ship.ViewID * 10 + 1);
        var weapon = gun.AddComponent<Gameplay.CompositeWeapons.CompositeWeaponModule>();
        weapon.DisplayName = "Gun";
        GameObject seat = Part(gun, "Gunner seat");
        seat.transform.localPosition = new Vector3(0f, 0f, -1f);
        View(seat, ship.ViewID * 10 + 2);
        seat.AddComponent<TakeoverChair>().ConnectedModule = weapon;
        Part(seat, "Seat").AddComponent<ClickerInteractable>();
        GameObject generator = Part(hull, "Shield generator");
        generator.transform.localPosition = new Vector3(-6f, 0f, 0f);
        View(generator, ship.ViewID * 10 + 3);
        generator.AddComponent<CG.Ship.Modules.Shield.ShieldModule>().DisplayName = "Shield generator";
        var drain = generator.AddComponent<Gameplay.Power.PowerDrain>();
        drain.AutoPowerOn = true;
        drain.IsOn.ForceChange(true);
        GameObject panel = Part(generator, "Enhancement panel");
        panel.transform.localPosition = new Vector3(0f, 1f, -1f);
        View(panel, ship.ViewID * 10 + 4);
        panel.AddComponent<Gameplay.Enhancements.Enhancement>();
        Part(panel, "Switch").AddComponent<SwitchClicker>();
        panel.AddComponent<Gameplay.Enhancements.EnhancementSwitchActivator>();
        GameObject shield = Part(ship.gameObject, "Shield");
        View(shield, ship.ViewID * 10 + 5);
        shield.AddComponent<CG.Ship.Shield.ShieldDamagable>();
        GameObject door = Part(hull, "Door");
        door.transform.localPosition = new Vector3(0f, 0f, 8f);
        View(door, ship.ViewID * 10 + 6);
        var shipDoor = door.AddComponent<CG.Ship.Hull.AbstractDoor>();
        var actor = door.AddComponent<CG.Client.Ship.Interactions.DoorActor>();
        GameObject button = Part(door, "Door button");
        button.transform.localPosition = new Vector3(1f, 1f, 0f);
        actor.clickers.Add(button.AddComponent<ClickerInteractable>());
        ship.gameObject.AddComponent<DoorController>()._shipDoors.Add(shipDoor);
        foreach (OrbitObject part in ship.GetComponentsInChildren<OrbitObject>(true))
        {
            part.faction = 1;
        }
    }

    private static void View(GameObject part, int id)
    {
        while (PhotonView.Find(id) != null)
        {
            id++;
        }
        part.AddComponent<PhotonView>().ViewID = id;
    }

    private static GameObject Part(GameObject parent, string name)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent.transform, false);
        return part;
    }

    public JObject AsJObject()
    {
        var json = new JObject(Data)
        {
            ["ship"] = ShipGuid.AsHex(),
            ["homunculus"] = HomunculusOverride != null && !HomunculusOverride.IsNull ? HomunculusOverride.AssetGuid.AsHex() : ""
        };
        return json;
    }

    public static ShipLoadout FromJObject(JObject jObj)
    {
        var loadout = new ShipLoadout { Data = new JObject(jObj), ShipGuid = GameSession.Hex(jObj["ship"]) };
        GUIDUnion homunculus = GameSession.Hex(jObj["homunculus"]);
        if (!homunculus.IsNull)
        {
            loadout.HomunculusOverride = new CarryableRef(homunculus);
        }
        return loadout;
    }
}

// Plain stand-in for the game's characters and spawning (CG.Game.Player.*), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.GameLoopStateMachine;
using CG.GameLoopStateMachine.GameStates;
using CG.Ship.Object;
using CG.Objects;
using CG.Space;
using Gameplay.Carryables;
using Gameplay.Damage;
using Gameplay.SpacePlatforms;
using Photon.Pun;
using Opsive.UltimateCharacterController.Character.Abilities;
using RSG;
using ToolClasses;
using UnityEngine;

namespace CG.Game.Player
{
    public enum DeathCause
    {
        PhysicalDamage,
        Explosion
    }

    // What a character is busy with, as flags.
    public class PlayerInteractionState
    {
        // The modes as flags; the same bits as the game's InteractionMode, and convertible both ways.
        public readonly struct Mode : IEquatable<Mode>
        {
            public readonly int Value;

            public Mode(int value)
            {
                Value = value;
            }

            public static readonly Mode None = new Mode(0);
            public static readonly Mode OnBoardShip = new Mode(1 << 2);
            public static readonly Mode WindowOpen = new Mode(1 << 17);
            public static readonly Mode InClonetube = new Mode(1 << 20);

            public static implicit operator Mode(InteractionMode mode) => new Mode((int)mode);
            public static implicit operator InteractionMode(Mode mode) => (InteractionMode)mode.Value;
            public static Mode operator &(Mode a, Mode b) => new Mode(a.Value & b.Value);
            public static Mode operator |(Mode a, Mode b) => new Mode(a.Value | b.Value);
            public static Mode operator ~(Mode a) => new Mode(~a.Value);
            public static bool operator ==(Mode a, Mode b) => a.Value == b.Value;
            public static bool operator !=(Mode a, Mode b) => a.Value != b.Value;
            public static bool operator ==(Mode a, int b) => a.Value == b;
            public static bool operator !=(Mode a, int b) => a.Value != b;
            public bool Equals(Mode other) => Value == other.Value;
            public override bool Equals(object obj) => obj is Mode other && Equals(other);
            public override int GetHashCode() => Value;
            public override string ToString() => ((InteractionMode)Value).ToString();
        }

        public Mode ActiveModes { get; private set; }

        public void SetMode(Mode mode, bool active) => ActiveModes = active ? ActiveModes | mode : ActiveModes & ~mode;
    }

    // The mode flags by the names some callers use.
    public static class ActiveMode
    {
        public static readonly PlayerInteractionState.Mode None = PlayerInteractionState.Mode.None;
        public static readonly PlayerInteractionState.Mode InClonetube = PlayerInteractionState.Mode.InClonetube;
    }

    public static class InteractionModes
    {
        public static readonly PlayerInteractionState.Mode OnBoardShip = PlayerInteractionState.Mode.OnBoardShip;
    }

    // A character in the game, owned by one Photon player.
    public class Player : OrbitObject, ICarrier, IDamageable
    {
        public Photon.Realtime.Player PhotonPlayer { get; set; }
        public LifeState State { get; set; }
        public virtual bool IsDead => State == LifeState.Dead;
        public PlayerInteractionState InteractionState { get; } = new PlayerInteractionState();
        public DamageType ImpactDamageType;

        public int ActorId => PhotonPlayer != null ? PhotonPlayer.ActorNumber : photonView != null ? photonView.OwnerActorNr : -1;
        public bool IsMine => photonView == null || photonView.IsMine;
        public CustomCharacterLocomotion Locomotion => GetComponentInChildren<CustomCharacterLocomotion>();
        public CustomCharacterLocomotion Character => Locomotion;

        // The platform the character stands on, and the one whose zone it is in.
        public SpacePlatform Platform { get; set; }
        public SpacePlatform ZonedPlatform { get; set; }
        public bool IsInSpace => ZonedPlatform == null;

        public Carrier Carrier => GetComponentInChildren<Carrier>();
        public CarryableObject Payload
        {
            get
            {
                Carrier carrier = Carrier;
                return carrier != null ? carrier.Payload : null;
            }
        }

        public IPromise TryReleaseCarryable()
        {
            Carrier carrier = Carrier;
            if (carrier != null)
            {
                carrier.SetPayload(null);
            }
            return Promise.Resolved();
        }

        // A hit on the character: it loses the damage from its hit points and dies at none.
        public void ApplyHitDamage(float damage, OrbitObject attacker, DamageType damageType, Vector3 position, Quaternion rotation, bool showEffect)
        {
            if (IsDead)
            {
                return;
            }
            TakeDamage(damage, position, attacker, damageType);
            if (HitPoints <= 0f)
            {
                Die(DeathCause.PhysicalDamage);
            }
        }

        public void Die(DeathCause cause)
        {
            HitPoints = 0f;
            State = LifeState.Dead;
        }

        protected override void Awake()
        {
            // A character's health is a fraction: 1 is full, 0 dead.
            HitPoints = MaxHitPoints.BaseValue = 1f;
            base.Awake();
            if (PhotonPlayer == null && photonView != null)
            {
                PhotonPlayer = photonView.Owner;
            }
            if (GetComponentInChildren<Animator>(true) == null)
            {
                BuildModel();
            }
        }

        // The character's humanoid model: the chest and the two arms (upper arm, forearm, hand).
        private void BuildModel()
        {
            var model = new GameObject("model");
            model.transform.SetParent(transform, false);
            Transform chest = Bone(model.transform, "Chest", new Vector3(0f, 1.3f, 0f));
            foreach (string side in new[] { "Left", "Right" })
            {
                Transform upper = Bone(chest, side + "UpperArm", new Vector3(side == "Left" ? -0.2f : 0.2f, 0.15f, 0f));
                Transform lower = Bone(upper, side + "LowerArm", new Vector3(0f, -0.3f, 0f));
                Bone(lower, side + "Hand", new Vector3(0f, -0.28f, 0f));
            }
            model.AddComponent<Animator>().avatar = new Avatar { isHuman = true, isValid = true };
        }

        private static Transform Bone(Transform parent, string name, Vector3 at)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = at;
            return bone;
        }

        protected virtual void OnEnable()
        {
            ClientGame.Current?.Register(this);
        }

        protected override void OnDestroy()
        {
            ClientGame.Current?.Unregister(this);
            base.OnDestroy();
        }
    }

    // The character's ability of looking outside through a periscope (its activator).
    public class LookOutsideShip : Ability
    {
        public IAbilityActivator AbilityActivator { get; set; }
    }

    // The character's ability of throwing and reeling a grappling hook.
    public class ChannelGrapplingHook : Ability
    {
        public GrapplingHookProjectile ActiveHeadProjectileInstance { get; set; }
    }

    // This client's own character.
    public class LocalPlayer : Player
    {
        static LocalPlayer instance;
        public static LocalPlayer Instance
        {
            get => instance != null ? instance : null;
            set => instance = value;
        }

        protected override void Awake()
        {
            instance = this;
            if (PhotonPlayer == null)
            {
                PhotonPlayer = PhotonNetwork.LocalPlayer;
            }
            base.Awake();
        }

        protected override void OnDestroy()
        {
            if (ReferenceEquals(instance, this))
            {
                instance = null;
            }
            base.OnDestroy();
        }

        // Aboard the game's player ship: in its platform's zone and not inside an inertia zone.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsOnPlayerShip()
        {
            PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
            CustomCharacterLocomotion locomotion = Locomotion;
            CharacterAtmosphericDataTracker tracker = locomotion != null ? locomotion.AtmosphereTracker : null;
            return ship != null && ZonedPlatform != null && ZonedPlatform == ship.Platform && (tracker == null || !tracker.InInertiaZone);
        }

        // Another player's character arrived.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerEnteredRoom(Photon.Realtime.Player owner, GameObject character)
        {
            Opsive.Shared.Events.EventHandler.ExecuteEvent("OnPlayerEnteredRoom", owner, character);
        }
    }

    // Hands clone tubes to players: the master queues requests, the spawning client makes the character.
    public class SpawnSystem : MonoBehaviourPun
    {
        static SpawnSystem instance;
        public static SpawnSystem Instance
        {
            get => instance != null ? instance : null;
            set => instance = value;
        }

        private List<CloneTube> clonetubes = new List<CloneTube>();
        private Queue<Photon.Realtime.Player> playersQueuedToSpawn = new Queue<Photon.Realtime.Player>();

        public bool HasCloneTubes => clonetubes != null && clonetubes.Count > 0;

        // Made for each character; the host's part may replace it with its own maker.
        public Func<Photon.Realtime.Player, CG.Game.Player.Player> CharacterFactory;

        private float queueCheckAt;

        void Awake()
        {
            instance = this;
        }

        void OnDestroy()
        {
            if (ReferenceEquals(instance, this))
            {
                instance = null;
            }
        }

        // The master serves the players still waiting once a second (a tube may have come free).
        void Update()
        {
            if (playersQueuedToSpawn.Count > 0 && PhotonNetwork.IsMasterClient && Time.time >= queueCheckAt)
            {
                queueCheckAt = Time.time + 1f;
                CheckSpawningFromQueue();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterCloneTubes(List<CloneTube> cts)
        {
            foreach (CloneTube tube in cts)
            {
                if (!clonetubes.Contains(tube))
                {
                    clonetubes.Add(tube);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearCloneTubes()
        {
            clonetubes.Clear();
        }

        // Asks the master for a clone tube.
        public void RequestSpawn()
        {
            if (Singleton<GameStateMachine>.Instance?.CurrentState is GSSpawn spawn)
            {
                spawn.requestedSpawn = true;
            }
            if (PhotonNetwork.IsMasterClient || photonView == null)
            {
                TrySpawnPlayer(PhotonNetwork.LocalPlayer);
            }
            else
            {
                photonView.RPC(nameof(RequestSpawnRpc), RpcTarget.MasterClient);
            }
        }

        [PunRPC]
        private void RequestSpawnRpc(PhotonMessageInfo info) => TrySpawnPlayer(info.Sender);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TrySpawnPlayer(Photon.Realtime.Player player)
        {
            if (player == null || playersQueuedToSpawn.Contains(player))
            {
                return;
            }
            playersQueuedToSpawn.Enqueue(player);
            CheckSpawningFromQueue();
        }

        // Serves the player at the front of the queue, when a tube is free for them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckSpawningFromQueue()
        {
            if (playersQueuedToSpawn.Count > 0)
            {
                CloneTube tube = GetNextFreeCloneTube();
                if (tube == null)
                {
                    NotifyQueuedPlayer();
                    return;
                }
                Photon.Realtime.Player player = playersQueuedToSpawn.Dequeue();
                if (photonView != null && player != PhotonNetwork.LocalPlayer)
                {
                    photonView.RPC(nameof(RespawnPlayer), player, tube.Index);
                }
                else
                {
                    RespawnPlayer(tube.Index);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CloneTube GetNextFreeCloneTube()
        {
            foreach (CloneTube tube in clonetubes)
            {
                if (tube != null && tube.IsAvailable())
                {
                    return tube;
                }
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyQueuedPlayer()
        {
            Debug.Log("Waiting for a free clone tube: " + playersQueuedToSpawn.Count + " queued.");
        }

        // Told by the master which tube (by its number) this client's character starts in.
        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RespawnPlayer(int clonetubeIndex)
        {
            CloneTube tube = clonetubes[clonetubeIndex];
            if (tube != null)
            {
                SpawnPlayer(tube);
            }
        }

        // Makes this client's character in the tube and tells the local character (if any) about it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnPlayer(CloneTube tube)
        {
            Photon.Realtime.Player owner = PhotonNetwork.LocalPlayer;
            CG.Game.Player.Player character = CharacterFactory != null ? CharacterFactory(owner) : null;
            if (character == null)
            {
                // The character: a network object of this player (its view in the player's id range),
                // its locomotion, what it breathes, the player, its hands (and their picking up) and its health.
                var body = new GameObject("Player " + (owner != null ? owner.NickName : "?"));
                if (owner != null && owner.ActorNumber > 0)
                {
                    PhotonView view = body.AddComponent<PhotonView>();
                    int id = owner.ActorNumber * 1000 + 1;
                    while (PhotonView.Find(id) != null)
                    {
                        id++;
                    }
                    view.ViewID = id;
                    view.OwnerActorNr = owner.ActorNumber;
                    view.CreatorActorNr = owner.ActorNumber;
                }
                // What the character can do aboard: fly a helm, look out through a periscope, ask a tube for a clone.
                body.AddComponent<CustomCharacterLocomotion>().Abilities = new Ability[] { new ControllingHelm(), new LookOutsideShip(), new ClonetubeRespawn() };
                body.AddComponent<CharacterAtmosphericDataTracker>();
                // The first-person camera at eye height, and the interaction raycast along its view.
                var eye = new GameObject("Camera");
                eye.transform.SetParent(body.transform, false);
                eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                eye.AddComponent<Camera>().tag = "MainCamera";
                body.AddComponent<global::CG.Client.Player.Interactions.RaycastHandler>().cameraTransform = eye.transform;
                LocalPlayer local = body.AddComponent<LocalPlayer>();
                character = local;
                body.AddComponent<Carrier>();
                body.AddComponent<global::CarryableInteract>().player = local;
                body.AddComponent<CustomCharacterHealth>();
            }
            InitializeCharacter(character, tube.Index);
            LocalPlayer.Instance.PlayerEnteredRoom(owner, character.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeCharacter(CG.Game.Player.Player character, int clonetubeIndex)
        {
            CloneTube tube = clonetubes[clonetubeIndex];
            if (tube != null)
            {
                // The character stands in the tube, on the platform of the ship the tube is in.
                character.transform.position = tube.transform.position;
                character.Platform = tube.GetComponentInParent<SpacePlatform>();
                character.ZonedPlatform = character.Platform;
            }
            character.State = LifeState.Alive;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyLocalCharacter()
        {
            Destroy(LocalPlayer.Instance.gameObject);
        }
    }
}

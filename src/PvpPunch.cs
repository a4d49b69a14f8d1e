/*
 * Runs the local side of fist fighting in PvP matches and judges the jabs that other players
 * report. Frame, called every frame, reads the stance and punch inputs from the game's Fire
 * actions or this class's own gamepad trigger actions. It keeps the stance flag, publishes it as a
 * Photon custom property, throws jabs on a cooldown and refreshes the on-screen prompt. Punch
 * picks a target with FindTarget, plays the pose and sends a Punch message. The handler that
 * Listen registers plays other players' jabs and, when the local player is the target, checks
 * team, life, seat, distance, wall and a per-sender budget before TakePunch applies the damage.
 * Stance, cooldown and budget state is static and shared by all of these.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CG;
using CG.Client.Player.Interactions;
using CG.Game;
using CG.Game.Player;
using CG.Input;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using Locomotion = Opsive.UltimateCharacterController.Character.UltimateCharacterLocomotion;

namespace VoidCrewFleet
{
    /// <summary>
    /// PvP punching. Hold the stance input (Fire 2, or the gamepad's left trigger) and your hands
    /// come up; while the stance is up, Fire 1 or the gamepad's right trigger throws a jab at the
    /// enemy under the crosshair. The prompt shows what the stance will do before you throw.
    ///
    /// Each side reports its own jabs. The player who is hit checks the distance, a wall between
    /// the two, and how often the puncher may punch at all.
    /// </summary>
    internal static class PvpPunch
    {
        /// <summary>The farthest a jab lands, in meters.</summary>
        public const float Reach = 2f;

        /// <summary>Damage per clean hit.</summary>
        public const float Damage = 0.2f;

        /// <summary>The custom property key for "hands up", read by the other players.</summary>
        public const string KeyStance = "VCF_Fist";

        /// <summary>The time between two jabs, in seconds.</summary>
        private const float CooldownSeconds = 0.45f;

        /// <summary>How far the aim may be off a target, before a target counts as missed.</summary>
        private const float MaxAngle = 35f;

        /// <summary>How often the "punch" prompt is recomputed (ten times a second).</summary>
        private const float HintSeconds = 0.1f;

        /// <summary>How often a change of stance is sent (five times a second at most).</summary>
        private const float StanceSendSeconds = 0.2f;

        /// <summary>How many jabs may be banked.</summary>
        private const float PunchBurst = 2f;

        /// <summary>How far away a jab is shown to other players.</summary>
        private const float WatchDistance = 30f;

        /// <summary>How high above a player's feet the chest is.</summary>
        private const float ChestHeight = 1.2f;

        /// <summary>The interaction modes in which no punching is done.</summary>
        internal const InteractionMode Busy = (InteractionMode)51804064;

        /// <summary>
        /// Fixed bindings for the class's own gamepad actions; UpdateHint also shows them as the
        /// prompt's key path when a gamepad is in use.
        /// </summary>
        private const string PadStancePath = "<Gamepad>/leftTrigger";
        private const string PadPunchPath = "<Gamepad>/rightTrigger";

        /// <summary>
        /// Mode mask tested by Weightless; while any of these modes is active, the gamepad triggers
        /// neither raise the fists nor throw a jab.
        /// </summary>
        private const InteractionMode WeightlessModes = (InteractionMode)8912912;

        /// <summary>
        /// Looked up once, so that SeatedOrInTube can read the spawn system's clone tube list on
        /// each incoming jab.
        /// </summary>
        private static readonly FieldInfo CloneTubesField = GameMember.Field(typeof(SpawnSystem), "clonetubes");

        /// <summary>Banked punches by sender.</summary>
        private static readonly Dictionary<int, PunchBudget> Budgets = new Dictionary<int, PunchBudget>();

        /// <summary>The punches a player has banked, and when they were counted.</summary>
        private struct PunchBudget
        {
            /// <summary>
            /// Banked punches, kept between 0 and PunchBurst; fractions carry over, so partial
            /// refill time is never lost.
            /// </summary>
            public float Punches;
            /// <summary>
            /// Time.unscaledTime at which Punches was last recomputed; refill is measured from
            /// here.
            /// </summary>
            public float At;
        }

        /// <summary>The heights on a player's body that a jab may aim at.</summary>
        private static readonly float[] TargetHeights = { 0.6f, 1.1f, 1.6f };

        /// <summary>
        /// Earliest Time.unscaledTime of the next local jab; Punch sets it to now plus
        /// CooldownSeconds before doing anything else.
        /// </summary>
        private static float _nextPunch;
        private static float _nextHint;
        /// <summary>
        /// The live local stance; changed only through SetStance, so the arm reset happens on each
        /// raise.
        /// </summary>
        private static bool _stanceUp;
        /// <summary>
        /// 0 is the left arm, 1 the right; Punch flips it with 1 minus the value, so jabs alternate
        /// 0, 1, 0.
        /// </summary>
        private static int _nextArm;
        /// <summary>
        /// The stance value last published; SendStance compares against it to send only changes.
        /// </summary>
        private static bool _sentStance;
        /// <summary>
        /// Starts 10 seconds in the past, so the first change is never held back by the
        /// StanceSendSeconds throttle.
        /// </summary>
        private static float _stanceSentAt = -10f;

        private static InputAction _padStance;
        private static InputAction _padPunch;
        private static bool _testHold; //Set by ForceStanceForTest to fake hands-up without input

        /// <summary>
        /// CanPunch caches its answer per frame number; -1 matches no real frame, so the first call
        /// always computes.
        /// </summary>
        private static int _canPunchFrame = -1;
        private static bool _canPunch;

        /// <summary>Is the local player's hands-up stance active?</summary>
        public static bool LocalStanceUp { get { return _stanceUp; } }

        /// <summary>
        /// Falls back to "enemy" when there is no character, no view, no owner or an empty
        /// nickname, so log and prompt text always has a name.
        /// </summary>
        private static string NameOf(Player player)
        {
            Photon.Realtime.Player owner = player != null && player.photonView != null ? player.photonView.Owner : null;
            return owner == null || string.IsNullOrEmpty(owner.NickName) ? "enemy" : owner.NickName;
        }

        /// <summary>
        /// Is a player's hands-up stance up. For the local player the live flag is used; for the
        /// rest, the custom property.
        /// </summary>
        public static bool StanceOf(Player player)
        {
			if (player==null)
                return false;
            // The local player's own property may lag by up to StanceSendSeconds, so the live flag
            // is read instead.
            if (player==LocalPlayer.Instance)
                return _stanceUp;
            Photon.Realtime.Player owner = player.photonView!=null ? player.photonView.Owner : null;
            // Anything other than a stored bool true, including a missing key or a null value,
            // reads as hands down.
            object raw;
            return (owner!=null)
                 && (owner.CustomProperties!=null)
                 && owner.CustomProperties.TryGetValue(KeyStance,out raw)
                 && (raw is bool)
                 && (bool)raw;
        }

        public static void Frame()
        {
            try
            {
                // Outside PvP everything is wound down each frame: the stance drops and is
                // published, the prompt is cleared and the pad actions are disabled.
                if (!PvpCombat.Active)
                {
                    SetStance(false); //pvp mode not active
                    SendStance();
                    ActionHint.Clear("punch");
                    SetPadActions(false);
                    // Clearing the budgets means every sender starts the next match with a full
                    // PunchBurst.
                    if (Budgets.Count > 0)
                        Budgets.Clear();
                    return;
                }
				SetPadActions(true);
                // The stance is recomputed before the jab check, so a jab needs the stance up on
                // this very frame.
                ActionHint.Prepare();
                bool fight = CanFight();
                SetStance(fight && StanceHeld());
                SendStance();
                if (_stanceUp)
                {
                    // WasPressedThisFrame inside PunchPressed means holding the button throws one
                    // jab; another press is needed after the cooldown.
                    if (PunchPressed() && Time.unscaledTime>=_nextPunch)
                        Punch();
                }
                
				// FindTarget does angle tests and a linecast per enemy, so the prompt is refreshed
				// only every HintSeconds instead of every frame.
				if (Time.unscaledTime>=_nextHint)
                {
                    _nextHint = Time.unscaledTime+HintSeconds;
                    UpdateHint(fight);
                }
            }
            catch (Exception error)
            {
                // Any exception is logged and swallowed, so one failing frame does not stop the
                // next one from running.
                Log.Failure("Fist fighting",error);
            }
        }

        internal static bool CanPunch()
        {
            // Frame and UpdateHint both reach CanPunch within a frame; the cache makes the checks
            // run once per frame.
            int frame = Time.frameCount;
            if (frame==_canPunchFrame)
                return _canPunch;
            _canPunch = CanPunchNow();
            _canPunchFrame = frame;
            return _canPunch;
        }
        private static bool CanPunchNow()
        {
            LocalPlayer me = LocalPlayer.Instance;
            if ((me==null) || PlayerLife.IsDead(me))
                return false;
            // No punching while any mode in the Busy mask is active.
            if ((me.InteractionState.ActiveModes & Busy) != 0)
                return false;
            if (MenuScreenController.IsOpen())
                return false;
            Gameplay.Chat.TextChat chat = Gameplay.Chat.TextChat.Instance;
            if ((chat!=null) && chat.TextingEnabled)
                return false;
            // FindTarget and Aim need a camera, so a missing main camera also blocks punching.
            return (Camera.main!=null);
        }
        private static bool CanFight()
        {   
            LocalPlayer me = LocalPlayer.Instance;
            // CanPunch returns false when LocalPlayer.Instance is null, so the short circuit keeps
            // me from being dereferenced; a carried payload blocks fighting.
            return CanPunch() && (me.Payload==null);
        }

        /// <summary>The game's Fire 1 action, or null.</summary>
        internal static InputAction Fire()
        {
            InputService service = ServiceBase<InputService>.Instance;
            return (service!=null)
                 && (service.InputActionReferences!=null)
                 && (service.InputActionReferences.Fire1!=null)
                 ? service.InputActionReferences.Fire1.action
                 : null;
        }
        /// <summary>The game's Fire 2 action, or null.</summary>
        private static InputAction Fire2()
        {
            InputService service = ServiceBase<InputService>.Instance;
            return (service!=null)
                 && (service.InputActionReferences!=null)
                 && (service.InputActionReferences.Fire2!=null)
                 ? service.InputActionReferences.Fire2.action
                 : null;
        }
        /// <summary>
        /// Returns the first plain binding path of the wanted kind, or the fallback when the action
        /// is null, nothing matches or reading the bindings throws.
        /// </summary>
        internal static string KeyPath(InputAction action,bool gamepad,string fallback)
        {
            if (action==null)
                return fallback;
            try
            {
                ReadOnlyArray<InputBinding> bindings = action.bindings;
                for (int i=0;i<bindings.Count;i++)
                {
                    InputBinding binding = bindings[i];
                    // Composite bindings and their parts have no single device path to show, so
                    // they are skipped.
                    if (binding.isComposite||binding.isPartOfComposite)
                        continue;
                    String path = binding.effectivePath;
                    if (String.IsNullOrEmpty(path))
                        continue;
                    bool isGamepad = path.StartsWith("<Gamepad>",StringComparison.Ordinal);
                    // Keyboard paths count as mouse here: the false branch means any non-gamepad
                    // binding.
                    bool isMouse = path.StartsWith("<Mouse>",StringComparison.Ordinal)
                                 || path.StartsWith("<Keyboard>",StringComparison.Ordinal);
                    // For example, with bindings "<Gamepad>/buttonSouth" then "<Mouse>/leftButton"
                    // and gamepad false, the second path is returned.
                    if (gamepad ? isGamepad : isMouse)
                        return path;
                }
            }
            catch
            {
            }
            return fallback;
        }
        /// <summary>Whether the player is using a gamepad.</summary>
        internal static bool UsingGamepad
        {
            get
            {
                InputService service = ServiceBase<InputService>.Instance;
                return (service!=null)
                    && service.UsingGamepad;
            }
        }

        /// <summary>Turns the gamepad's stance and punch actions on or off.</summary>
        private static void SetPadActions(bool on)
        {
            // Actions are made lazily the first time they are wanted; turning off actions that
            // were never made does nothing.
            if (_padStance==null)
            {
                if (!on)
                    return;
                MakePadActions();
            }
            // MakePadActions enables both actions, so right after creation this check returns
            // early; the punch action's state is assumed to follow the stance action's.
            if (on==_padStance.enabled)
                return;
            if (on)
            {
                _padStance.Enable();
                _padPunch.Enable();
            }
            else
            {
                _padStance.Disable();
                _padPunch.Disable();
            }
        }

        private static void MakePadActions()
        {
            // Extra actions bound straight to the triggers, so the gamepad works even when Fire 1
            // and Fire 2 have other pad bindings.
            _padStance = new InputAction("Fleet fist stance",InputActionType.Button,PadStancePath);
            _padPunch = new InputAction("Fleet fist punch",InputActionType.Button,PadPunchPath);
            _padStance.Enable();
            _padPunch.Enable();
        }

        /// <summary>
        /// When a PvP match starts, the gamepad actions are made if they are not there yet.
        /// </summary>
        [GamePatch("PvP ship combat",
                   "CG.GameLoopStateMachine.GameStates.GSIngame",
                   "OnEnter",
                   PatchKind.Postfix,
                   Optional=true)]
        private static void MatchStartPostfix()
        {
            try
            {
                // Frame would also make them through SetPadActions; this makes them ready at match
                // start.
                if (FleetSession.IsPvP && (_padStance==null))
                    MakePadActions();
            }
            catch (Exception error)
            {
                Log.Failure("Making the gamepad's fist actions",error);
            }
        }

        /// <summary>Whether the action was last driven by anything but a gamepad.</summary>
        private static bool FromMouse(InputAction action)
        {
            // A null active control counts as not a gamepad, so a pressed action with no recorded
            // device is still accepted.
            InputControl active = action.activeControl;
            return (active==null) || !(active.device is Gamepad);
        }
        /// <summary>Whether the local player is in one of the modes in which the gamepad triggers are not used for fists.</summary>
        private static bool Weightless()
        {
            LocalPlayer me = LocalPlayer.Instance;
            return (me!=null)
                && ((me.InteractionState.ActiveModes & WeightlessModes)!=0);
        }
        private static bool StanceHeld()
        {
			// The test hold overrides every input, though Frame still requires CanFight before the
			// stance goes up.
			if (_testHold) //test mode
                return true;
			InputAction grip = Fire2();
            // Fire 2 counts only from mouse or keyboard, so a gamepad bound to Fire 2 does not
            // raise the stance; the left trigger action covers the pad.
            if ((grip!=null) && grip.IsPressed() && FromMouse(grip))
                return true;
            return (_padStance!=null)
                && _padStance.IsPressed()
                && !Weightless();
        }
        /// <summary>
        /// Whether a jab was pressed this frame: Fire 1 from the mouse, or the gamepad's own
        /// punch action.
        /// </summary>
        private static bool PunchPressed()
        {
            InputAction punch = Fire();
            // Same split as StanceHeld: Fire 1 only from non-gamepad devices, the right trigger
            // action for the pad, blocked in weightless modes.
            if ((punch!=null) && punch.WasPressedThisFrame() && FromMouse(punch))
                return true;
            return (_padPunch!=null)
                && _padPunch.WasPressedThisFrame()
                && !Weightless();
        }

        private static void SetStance(bool up)
        {
            // Only a real change is handled, so the arm is reset to the left once per raise, not
            // every frame.
            if (up==_stanceUp)
                return;
            _stanceUp = up;
            if (up)
                _nextArm = 0; //left arm first
        }

        /// <summary>The stance is also sent as a custom property, so that the other players see it.</summary>
        private static void SendStance()
        {
            // Nothing is sent when the value is unchanged or the last send was under
            // StanceSendSeconds ago; Frame calls this every frame, so a change held back now is
            // sent once the interval has passed.
            if ((_stanceUp==_sentStance)
             || (Time.unscaledTime-_stanceSentAt<StanceSendSeconds))
                return;
            Photon.Realtime.Player me = PhotonNetwork.LocalPlayer;
            // Outside a room nothing is sent and _sentStance stays unchanged, so the send is
            // retried later.
            if ((me==null) || !PhotonNetwork.InRoom)
                return;
            _stanceSentAt = Time.unscaledTime;
            _sentStance = _stanceUp;
            // Hands down writes null instead of false; StanceOf reads anything but a bool true as
            // down.
            me.SetCustomProperties(new Hashtable { { KeyStance,_stanceUp ? (object)true : null } });
        }

        /// <summary>
        /// Keeps the local player from picking up a carryable while the hands are up.
        /// </summary>
        [GamePatch("PvP ship combat",
                   "CarryableInteract",
                   "StartInteraction",
                   PatchKind.Prefix,
                   Optional=true,
                   Arguments=new[] {"CG.Client.Player.Interactions.AbstractInteractable","System.Boolean"})]
        private static bool PickUpPrefix(bool ignorePlacingObjects,LocalPlayer ___player)
        {
            // Harmony skips the original interaction when a prefix returns false; that happens
            // only for the local player with the stance up and ignorePlacingObjects false. The
            // triple-underscore parameter is Harmony's injection of the instance's player field.
            return ignorePlacingObjects
                || !_stanceUp
                || (___player==null)
                || (___player!=LocalPlayer.Instance);
        }

        

        private static void Punch()
        {
            LocalPlayer me = LocalPlayer.Instance;
            // The cooldown starts when the jab is thrown, whether it hits or misses.
            _nextPunch = Time.unscaledTime+CooldownSeconds;
            int arm = _nextArm;
            _nextArm = 1-_nextArm;
            // A null target still throws the jab at the air; the message then carries actor -1 and
            // zero damage.
            Player target = FindTarget();
            //The arm goes where the crosshair aims, or straight ahead without an aim.
            Vector3 at;
            Vector3 aim;
            // When Aim has no ray, the arm falls back to the body's forward direction.
            if (!Aim.Get(out at,out aim))
                aim = me.transform.forward;
            FistPose.Punch(me,arm,target,aim);
            //The jab is sent to the players near enough to see it, and to the target.
            int targetActor = target!=null ? PvpCombat.ActorOf(target) : -1;
            List<int> attackers = new List<int>();
            ClientGame game = ClientGame.Current;
            if (game!=null)
            {
                foreach (Player candidate in game.Players)
                {
                    // A squared distance above 900 means more than 30 meters away, the same range
                    // as WatchDistance.
                    if ((candidate==null)
                    || (candidate==me)
                    || ((candidate.transform.position-me.transform.position).sqrMagnitude>900f))
                        continue;
                    attackers.Add(PvpCombat.ActorOf(candidate));
                }
            }
            // The target is added even when out of that range, because only the target applies
            // damage.
            if (targetActor>=0)
                attackers.Add(targetActor);

            // Arguments, in the order Listen reads them: arm byte, target actor or -1, and the
            // claimed damage.
            Net.ToOtherActors(attackers,Msg.FistSwing,(byte)arm,targetActor,targetActor>=0 ? Damage : 0f);
            Shake(0.15f);
            Log.Verbose("PvP: punched "+(target!=null ? NameOf(target) : "the air")
                       +" ("+(arm==0 ? "left" : "right")+").");
        }

        /// <summary>
        /// The living enemy within reach that is nearest the crosshair, with nothing in between; or null.
        /// </summary>
        private static Player FindTarget()
        {
            ClientGame game = ClientGame.Current;
            LocalPlayer me = LocalPlayer.Instance;
            Vector3 from;
            Vector3 aim;
            // Distances and angles are measured from the aim origin that Aim returns, not from the
            // character's feet.
            if ((game==null) || (me==null) || !Aim.Get(out from,out aim))
                return null;
            Player best = null;
            float bestScore = float.MaxValue;
            foreach (Player other in game.Players)
            {
                if ( (other==null)             // no character, careful
                ||   (other==me)               // us? no
                ||   PlayerLife.IsDead(other)  // dead? no
                ||   !PvpCombat.IsEnemyActor(PvpCombat.ActorOf(other)) ) //needs to be on the other team
                    continue;
                Vector3 feet = other.transform.position;
                Vector3 up = other.transform.up;
                float bestOffAim = float.MaxValue;
                Vector3 bestAim = feet;
                // Each candidate is tried at three heights; a spot must be within Reach and inside
                // the angle cone.
                foreach (float height in TargetHeights)
                {
                    Vector3 spot = feet+up*height;
                    Vector3 to = spot-from;
                    float along = to.magnitude;
                    if (along>Reach)
                        continue;
                    float off = Vector3.Angle(aim,to);
                    // Spots nearer than ChestHeight get a 56 degree cone instead of MaxAngle's 35.
                    float allowed = (along<ChestHeight) ? 56f : MaxAngle; //close enough to allow for some error
                    if (off>allowed)
                        continue;
                    // Lower is better: every meter weighs like 4 degrees. A spot 1.5 m away and 10
                    // degrees off scores 10+6=16, which beats one 1.0 m away and 20 degrees off at
                    // 24.
                    float score = off+along*4f;
                    if (score>=bestOffAim)
                        continue;
                    bestOffAim = score;
                    bestAim = spot;
                }
                // An enemy whose best spot does not beat the best score so far is skipped before
                // the linecast, so walls are tested only for improving candidates.
                if (bestOffAim>=bestScore)
                    continue;
                // The linecast goes to the chosen spot only; if that spot is blocked, the enemy is
                // dropped even if another height was clear.
                if (Physics.Linecast(from,bestAim,134222848,QueryTriggerInteraction.Ignore))
                    continue;
                bestScore = bestOffAim;
                best = other;
            }
            return best;
        }

        /// <summary>Shows "PUNCH" while the hands are up, or the stance prompt when an enemy is in reach.</summary>
        private static void UpdateHint(bool fight)
        {
            if (!fight)
            {
                ActionHint.Clear("punch");
                return;
            }
            bool pad = UsingGamepad;
            Player target = FindTarget();
            if (_stanceUp)
            {
                // With the stance up the prompt names the target when there is one, and stays up
                // as a plain "PUNCH" when there is none.
                ActionHint.Set("punch",0,pad ? PadPunchPath : KeyPath(Fire(),false,"<Mouse>/leftButton")
                              ,false
                              ,"PUNCH"+(target!=null ? " "+NameOf(target).ToUpperInvariant() : "")
                              ,0f);
            }
            else
            {
                // Weightless, the gamepad's stance is not offered.
                if (pad && Weightless())
                    target = null;
                // With the stance down, a prompt is shown only when an enemy is already in reach.
                if (target==null)
                {
                    ActionHint.Clear("punch");
                    return;
                }
                ActionHint.Set("punch",0,pad ? PadStancePath : KeyPath(Fire2(),false,"<Mouse>/rightButton")
                              ,true
                              ,"RAISE YOUR FISTS"
                              ,0f);
            }
        }

        /// <summary>
        /// Shakes the camera; a failure is ignored.
        /// </summary>
        internal static void Shake(float intensity)
        {
            try
            {
                // The effect controller may be missing; then nothing shakes.
                if (CameraShakeEffectController.Instance!=null)
                    CameraShakeEffectController.Instance.Shake(
                        new CameraShakeDetail("FleetPunch",intensity,6f,0.25f));
            }
            catch
            {
            }
        }

        public static void Listen()
        {
            // Every receiver plays the jab's pose; only the receiver named as target goes on to
            // judge and apply damage.
            Net.On(Msg.FistSwing,(int sender,object[] data) =>
            {
                if (!PvpCombat.Active)
                    return;
                // Any arm byte other than 1 is taken as the left arm.
                int arm = (Net.Get<byte>(data,0)==1) ? 1 : 0;
                int targetActor = Net.Get<int>(data,1,-1);
                Player attacker = FleetShips.CharacterOf(sender);
                bool present = (attacker!=null) && !PlayerLife.IsDead(attacker);
                LocalPlayer me = LocalPlayer.Instance;
                // When the target is the local actor, the local player object is used directly
                // instead of the lookup.
                Player whom = targetActor>=0
                            ? ((me!=null) && (targetActor==FleetShips.LocalActor) ? (Player)me : FleetShips.CharacterOf(targetActor))
                            : null;
                if (present)
                    FistPose.Punch(attacker,arm,whom,attacker.transform.forward);
                if ((targetActor!=FleetShips.LocalActor) || (me==null))
                	return;
                if (!PvpCombat.IsEnemyActor(sender))
                {
                    Ignored(sender,"team","PvP: ignored a punch from player "+sender
                                         +", who is not on the other team");
                    return;
                }
                // A dead local player, or one in the mode this mask tests, takes no hit and logs
                // nothing.
                if (PlayerLife.IsDead(me) || ((me.InteractionState.ActiveModes & (InteractionMode)1048576) != 0))
                    return;
                if (!present)
                {
                    Ignored(sender,"dead","PvP: ignored a punch from player "+sender
                                         +", who has no living character here");
                    return;
                }
                if (SeatedOrInTube(attacker))
                {
                    Ignored(sender,"seated","PvP: ignored a punch from "+NameOf(attacker)
                                           +", who is seated or in a clone tube");
                    return;
                }
                // What the sender cannot forge: distance, a wall between the two of
                // you, and how fast one client is allowed to claim punches at all.
                Vector3 from = attacker.transform.position;
                float miss = Vector3.Distance(from,me.transform.position);
                // Allows Reach×2.5, 5 meters between feet, a margin above the attacker's own 2
                // meter check, which measures from the aim origin.
                if (miss>Reach*2.5f)
                {
                    Ignored(sender,"far","PvP: ignored a punch from "+NameOf(attacker)
                                        +", "+miss.ToString("0.0")+" m away");
                    return;
                }
                // Chest-to-chest line, ChestHeight above each player's feet along their own up
                // axis, with the same layer mask FindTarget uses.
                if (Physics.Linecast(from+attacker.transform.up*ChestHeight
                                    ,me.transform.position+me.transform.up*ChestHeight
                                    ,134222848
                                    ,QueryTriggerInteraction.Ignore))
                {
                    Ignored(sender,"wall","PvP: ignored a punch from "+NameOf(attacker)
                                         +", who is behind a wall");
                    return;
                }
                // The budget is charged only after all other checks pass, so rejected claims do
                // not spend it.
                if (!TakeFromBudget(sender))
                {
                    Log.Verbose("PvP: ignored a punch from "+NameOf(attacker)
                               +", faster than anyone can punch.");
                    return;
                }
                // A missing damage value becomes Damage; any claim is clamped to 0–0.2, so a
                // sender cannot raise it, and a miss sent as 0 does no harm.
                float damage = Mathf.Clamp(Net.Get<float>(data,2,Damage),0f,Damage);
                TakePunch(me,from,damage);
                Log.Verbose("PvP: you were punched by "+NameOf(attacker)+".");
            });
        }

        /// <summary>Warns once per sender and kind; every time in verbose mode.</summary>
        private static void Ignored(int sender,string kind,string message)
        {
            // The key holds kind and sender, so each sender warns once per reason; each later
            // repeat still goes to the verbose log.
            Log.WarnOnce("pvp ignored punch "+kind+" "+sender,message
                        +" (further ones are only logged in verbose mode).");
            Log.Verbose(message+".");
        }

        /// <summary>
        /// A sender's punches are held to one per cooldown, with a couple banked.
        /// </summary>
        private static bool TakeFromBudget(int sender)
        {
            float now = Time.unscaledTime;
            PunchBudget earned;
            // A new sender starts full at PunchBurst; otherwise the bank refills by one per
            // CooldownSeconds up to PunchBurst. Example: two jabs at once spend 2 down to 0; a
            // third 0.2 s later has 0+0.2/0.45≈0.44 and fails.
            float banked = Budgets.TryGetValue(sender,out earned)
                         ? Mathf.Min(PunchBurst,earned.Punches+(now-earned.At)/CooldownSeconds)
                         : PunchBurst;
            bool paid = banked>=1f;
            // The bank is saved with the new time even on failure, so the ≈0.44 is kept and the
            // next jab 0.45 s later has 1.44 and passes.
            Budgets[sender] = new PunchBudget { Punches = paid ? banked-1f : banked,At = now };
            return paid;
        }

        /// <summary>
        /// Whether the player is sitting in a chair or in a clone tube right now.
        /// </summary>
        private static bool SeatedOrInTube(Player character)
        {
            try
            {
                Locomotion locomotion = character.Locomotion;
                // A sitting ability that is active counts as seated; a missing locomotion or
                // ability means not seated.
                SittingInChair seat = locomotion!=null
                                    ? locomotion.GetAbility<SittingInChair>()
                                    : null;
                if ((seat!=null) && seat.IsActive)
                    return true;
                List<CloneTube> tubes = CG.Game.Player.SpawnSystem.Instance!=null
                                      ? GameMember.Read<List<CloneTube>>(CloneTubesField
                                                                        ,CG.Game.Player.SpawnSystem.Instance)
                                      : null;
                if (tubes==null)
                    return false;
                foreach (CloneTube tube in tubes)
                {
                    if ((tube!=null) && (tube.GetOccupant()==character))
                        return true;
                }
            }
            catch (Exception error)
            {
                // Any failure is logged and the puncher counts as not seated, so the jab is still
                // judged on the remaining checks.
                Log.Failure("Checking whether a puncher is seated",error);
            }
            return false;
        }

        /// <summary>Lands one agreed punch on the local player and shakes the camera; used by the net and the test seam.</summary>
        public static void TakePunch(LocalPlayer me,Vector3 from,float damage)
        {
            Vector3 away = me.transform.position-from;
            // Push points from the puncher to the local player; when the two positions almost
            // meet, backwards is used instead.
            Vector3 push = (away.sqrMagnitude>0.001f) ? away.normalized : -me.transform.forward;
            // The hit point is one unit up the local player's up axis, facing back toward the
            // puncher.
            me.ApplyHitDamage(damage,
                    null,me.ImpactDamageType,me.transform.position+me.transform.up,Quaternion.LookRotation(-push),true);
                try
                {
                    // The small shove is optional: any exception is ignored, so the damage and
                    // shake still happen.
                    if (me.Character!=null)
                        me.Character.AddForce(push*0.15f,1,true);
                }
                catch
                {
                }
                // The target shakes harder than the thrower, 0.6 against Punch's 0.15.
                Shake(0.6f);
        }

        /// <summary>
        /// Keeps the hands up without holding the stance input, so that punching can be tested;
        /// together with <see cref="PunchForTest"/>.
        /// </summary>
        public static void ForceStanceForTest(bool up) { _testHold = up; }
        /// <summary>Throws a jab for testing, on the same gate as a real one: hands up.</summary>
        public static void PunchForTest() { if (_stanceUp) Punch(); }

		
    }
}

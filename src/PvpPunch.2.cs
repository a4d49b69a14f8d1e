/*
 * Lets the local player raise fists and punch players on the other team during PvP ship combat,
 * and applies punches that other clients send here. Frame runs once per frame. It works out
 * whether fighting is allowed, sets the stance from held input, publishes that stance as a Photon
 * custom property, and on a fresh press after the cooldown calls Punch. Punch picks a target with
 * FindTarget, plays FistPose, and sends a Punch message to nearby players and to the target.
 * Listen registers the handler that animates the attacker and, when this client is the target,
 * checks team, death, repeat hits and distance before TakePunch applies the damage. All state is
 * static: the stance, the timers, the alternating arm and the last hit time per sender.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CG;
using CG.Client.Player.Interactions;
using CG.Game;
using CG.Input;
using ExitGames.Client.Photon;
using Gameplay.Chat;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VoidCrewFleet
{
    internal static class PvpPunch
    {
        /// <summary>
        /// Body points farther than this from the aim origin are never targeted. Receivers accept
        /// punches from up to 2.5 times this distance, which is 5.
        /// </summary>
        public const float Reach = 2.0f;
        /// <summary>
        /// Sent with every punch that has a target (a miss sends 0). Receivers also use it as the
        /// upper clamp, so a larger claimed value still deals only 0.2.
        /// </summary>
        public const float Damage = 0.2f;
        /// <summary>
        /// Custom property key set to true while fists are up and set to null when they drop.
        /// StanceOf reads it for remote players.
        /// </summary>
        public const string KeyStance = "VCF_Fist";

        /// <summary>
        /// Punch sets _nextPunch to now + 0.45, so a held rhythm gives at most about two punches a
        /// second.
        /// </summary>
        private const float CooldownSeconds = 0.45f;
        /// <summary>
        /// Widest angle allowed between the aim direction and a body point. FindTarget widens it to
        /// 56 for points closer than 1.2.
        /// </summary>
        private const float MaxAngle = 35f;
        /// <summary>
        /// UpdateHint runs a full FindTarget with linecasts, so it runs at most once every 0.1 s.
        /// </summary>
        private const float HintSeconds = 0.1f;
        private const float StanceSendSeconds = 0.2f;
        /// <summary>
        /// Compared as a squared distance (900), so no square root is taken per player.
        /// </summary>
        private const float WatchDistance = 30f;
        private const int SightMask = 134222848;

        // Where fists don't belong: in a menu, building, sitting or holding something.
        internal const InteractionMode Busy = InteractionMode.SeatedActionOverride | InteractionMode.Seated
            | InteractionMode.ConsolePilot | InteractionMode.Piloting | InteractionMode.PowerHandle
            | InteractionMode.Leave | InteractionMode.Terminal | InteractionMode.ExitLock
            | InteractionMode.PlacingObjects | InteractionMode.PlacingPreciseObjects | InteractionMode.PlacingGhost
            | InteractionMode.ClawMachineActivated | InteractionMode.PicturesRoomActivated | InteractionMode.Carrying
            | InteractionMode.HandInUse | InteractionMode.Cooking | InteractionMode.RigidbodyHeld
            | InteractionMode.RigidbodyKicking | InteractionMode.Zero | InteractionMode.StaticIdle;

        // Sitting, gunning, conducting: these still force a pose on the player.
        private const InteractionMode WeightlessModes = InteractionMode.Seated | InteractionMode.SeatedNoPopup
            | InteractionMode.SeatedActionOverride | InteractionMode.ConsolePilot | InteractionMode.Piloting
            | InteractionMode.TurretActive | InteractionMode.PowerHandle | InteractionMode.ZeroConduct
            | InteractionMode.ClusterPilot | InteractionMode.ClusterPilotView;

        /// <summary>
        /// Time.unscaledTime values, so pausing or slowing game time does not stretch the cooldown
        /// or the hint interval.
        /// </summary>
        private static float _nextPunch;
        private static float _nextHint;
        private static bool _stanceUp;
        /// <summary>
        /// Holds 0 for the left arm and 1 for the right. SetStance resets it to 0, so every raise
        /// of the fists starts with the left.
        /// </summary>
        private static int _nextArm;
        /// <summary>
        /// Last stance value published and when. The time starts at -10 so the first change is
        /// never held back by the throttle.
        /// </summary>
        private static bool _sentStance;
        private static float _stanceSentAt = -10f;
        /// <summary>
        /// Created lazily by EnsurePadActions, and never replaced afterwards.
        /// </summary>
        private static InputAction _padStance;
        private static InputAction _padPunch;
        /// <summary>
        /// Set only by ForceStanceForTest. It stands in for holding the stance button.
        /// </summary>
        private static bool _testHold;

        // The chat keeps its open state in a private field, so the field is found by name.
        private static readonly FieldInfo ChatOpenField = GameMember.Field(typeof(TextChat), "_chatOpened");
        /// <summary>
        /// Maps a sender's actor number to the time of the last punch from them that was accepted.
        /// Used to drop a second hit that arrives within 0.225 s.
        /// </summary>
        private static readonly Dictionary<int, float> LastHitFrom = new Dictionary<int, float>();

        public static bool LocalStanceUp { get { return _stanceUp; } }

        /// <summary>
        /// TeamOfActor values below zero count as no team. Both sides must have a team and the
        /// teams must differ: teams 0 and 1 give true, while 0 and -1 give false.
        /// </summary>
        private static bool IsEnemyActor(int actor)
        {
            int mine = FleetShips.TeamOfActor(FleetShips.LocalActor);
            int theirs = FleetShips.TeamOfActor(actor);
            return mine >= 0 && theirs >= 0 && mine != theirs;
        }

        /// <summary>
        /// Returns -1 when there is no owner. In the Punch message, -1 also means that no one was
        /// hit.
        /// </summary>
        private static int ActorOf(CG.Game.Player.Player player)
        {
            if (player == null || player.photonView == null || player.photonView.Owner == null)
            {
                return -1;
            }
            return player.photonView.Owner.ActorNumber;
        }

        private static string NameOf(CG.Game.Player.Player player)
        {
            Photon.Realtime.Player p = player != null && player.photonView != null ? player.photonView.Owner : null;
            return p == null || string.IsNullOrEmpty(p.NickName) ? "enemy" : p.NickName;
        }

        /// <summary>
        /// The local player's stance is read from the field, so it is correct before the network
        /// round trip. A remote stance counts only when the property holds a bool true; a missing
        /// key means the fists are down.
        /// </summary>
        public static bool StanceOf(CG.Game.Player.Player player)
        {
            if (player == null)
            {
                return false;
            }
            if (player == CG.Game.Player.LocalPlayer.Instance)
            {
                return _stanceUp;
            }
            Photon.Realtime.Player p = player.photonView != null ? player.photonView.Owner : null;
            object v;
            return p != null && p.CustomProperties != null
                && p.CustomProperties.TryGetValue(KeyStance, out v) && v is bool && (bool)v;
        }

        /// <summary>
        /// Stance is set before the punch check, so a punch needs the fists up in this same frame.
        /// When PvP is off, the stance is dropped and published and the hint is cleared every
        /// frame.
        /// </summary>
        public static void Frame()
        {
            try
            {
                if (!PvpCombat.Active)
                {
                    SetStance(false);
                    SendStance();
                    ShowHint(null);
                    return;
                }
                bool allowed = CanFight();
                SetStance(allowed && StanceHeld());
                SendStance();

                // A punch needs three things at once: the stance up, a button pressed this frame
                // rather than held, and the cooldown passed.
                if (_stanceUp && PunchPressed() && Time.unscaledTime >= _nextPunch)
                {
                    Punch();
                }

                if (Time.unscaledTime >= _nextHint)
                {
                    _nextHint = Time.unscaledTime + HintSeconds;
                    UpdateHint(allowed);
                }
            }
            catch (Exception ex)
            {
                // A failure is logged, and Frame returns without the exception escaping it.
                Log.Failure("Fist fighting", ex);
            }
        }

        // Allowed whether or not someone is carrying something.
        internal static bool CanPunch()
        {
            // Fails when the player is missing or dead, any Busy mode is active, a menu is open,
            // chat is open, or there is no main camera.
            CG.Game.Player.LocalPlayer player = CG.Game.Player.LocalPlayer.Instance;
            if (player == null || player.IsDead)
            {
                return false;
            }
            if ((player.InteractionState.ActiveModes & Busy) != 0 || MenuScreenController.IsOpen())
            {
                return false;
            }
            // The field value must be a bool true. If the field was not found, the chat check is
            // skipped.
            if (ChatOpenField != null && TextChat.Instance != null && ChatOpenField.GetValue(TextChat.Instance) is bool && (bool)ChatOpenField.GetValue(TextChat.Instance))
            {
                return false;
            }
            return Camera.main != null;
        }

        private static bool CanFight()
        {
            CG.Game.Player.LocalPlayer player = CG.Game.Player.LocalPlayer.Instance;
            // player is non-null here, because CanPunch returns false when it is missing. A
            // non-null Payload blocks both the stance and the hint.
            return CanPunch() && player.Payload == null;
        }

        // Fire and Fire2 are whatever the player has bound; defaults are LMB and RMB.
        internal static InputAction Fire()
        {
            // Returns null when the input service or the reference is missing. PunchPressed then
            // falls back to the gamepad trigger alone.
            InputService input = ServiceBase<InputService>.Instance;
            return input != null && input.InputActionReferences != null && input.InputActionReferences.Fire1 != null
                ? input.InputActionReferences.Fire1.action
                : null;
        }

        private static InputAction Fire2()
        {
            InputService input = ServiceBase<InputService>.Instance;
            return input != null && input.InputActionReferences != null && input.InputActionReferences.Fire2 != null
                ? input.InputActionReferences.Fire2.action
                : null;
        }

        internal static string FireName(InputAction fire)
        {
            // Any exception from the binding lookup is ignored, and an empty result falls back to
            // "FIRE".
            string name = null;
            try
            {
                name = fire != null ? fire.GetBindingDisplayString() : null;
            }
            catch
            {
            }
            return string.IsNullOrEmpty(name) ? "FIRE" : name.ToUpperInvariant();
        }

        private static bool UsingGamepad
        {
            get
            {
                // Returns false without an input service, so the hints show mouse labels.
                InputService input = ServiceBase<InputService>.Instance;
                return input != null && input.UsingGamepad;
            }
        }

        private static void EnsurePadActions()
        {
            // Keyed on _padStance alone, because both actions are created together. Both are
            // enabled at once so IsPressed and WasPressedThisFrame report input.
            if (_padStance != null)
            {
                return;
            }
            _padStance = new InputAction("Fleet fist stance", type: InputActionType.Button, binding: "<Gamepad>/leftTrigger");
            _padPunch = new InputAction("Fleet fist punch", type: InputActionType.Button, binding: "<Gamepad>/rightTrigger");
            _padStance.Enable();
            _padPunch.Enable();
        }

        // Only mouse buttons act here, so turning the game's gamepad scheme on teaches
        // no new button combinations. The triggers are new combinations, and they are
        // limited to the same rules a punch has anyway: not carrying, not in a menu or a seat.
        private static bool FromMouse(InputAction action)
        {
            // A null activeControl counts as not a gamepad, so the press is treated as coming from
            // the mouse.
            InputControl control = action.activeControl;
            return control == null || !(control.device is Gamepad);
        }

        private static bool Weightless()
        {
            // Only the trigger paths check this. The mouse buttons still work in these modes
            // whenever Busy allows them.
            CG.Game.Player.LocalPlayer player = CG.Game.Player.LocalPlayer.Instance;
            return player != null && (player.InteractionState.ActiveModes & WeightlessModes) != 0;
        }

        private static bool StanceHeld()
        {
            // The test hold wins first, then Fire2 from a non-gamepad device, then the left
            // trigger unless the player is weightless.
            if (_testHold)
            {
                return true;
            }
            InputAction button = Fire2();
            if (button != null && button.IsPressed() && FromMouse(button))
            {
                return true;
            }
            EnsurePadActions();
            return _padStance.IsPressed() && !Weightless();
        }

        private static bool PunchPressed()
        {
            // The same order as StanceHeld, but edge-triggered, so holding the button does not
            // repeat punches.
            InputAction button = Fire();
            if (button != null && button.WasPressedThisFrame() && FromMouse(button))
            {
                return true;
            }
            EnsurePadActions();
            return _padPunch.WasPressedThisFrame() && !Weightless();
        }

        private static void SetStance(bool up)
        {
            // Does nothing when the stance is unchanged, so the arm is reset only on a real raise.
            if (up == _stanceUp)
            {
                return;
            }
            _stanceUp = up;
            if (up)
            {
                _nextArm = 0;
            }
        }

        private static void SendStance()
        {
            // Publishes only when the stance differs from what was last sent, and no sooner than
            // 0.2 s after the previous send. For example, a change at 0.05 s after a send at 0
            // goes out on the first frame at or after 0.2 s.
            if (_stanceUp == _sentStance || Time.unscaledTime - _stanceSentAt < StanceSendSeconds)
            {
                return;
            }
            Photon.Realtime.Player me = PhotonNetwork.LocalPlayer;
            // Outside a room nothing is recorded, so the send is tried again on the next frame.
            if (me == null || !PhotonNetwork.InRoom)
            {
                return;
            }
            _stanceSentAt = Time.unscaledTime;
            _sentStance = _stanceUp;
            // Setting the key to null removes the property, so a dropped stance leaves no stale
            // true behind.
            me.SetCustomProperties(new Hashtable { { KeyStance, _stanceUp ? (object)true : null } });
        }

        // Nothing useful happens when your hands are fists, so E and right-click don't
        // reach for anything while they are.
        [GamePatch("PvP ship combat", "CarryableInteract", "StartInteraction", PatchKind.Prefix, Optional = true, Arguments = new[] { "CG.Client.Player.Interactions.AbstractInteractable", "System.Boolean" })]
        private static bool PickUpPrefix(bool ignorePlacingObjects, CG.Game.Player.LocalPlayer ___player)
        {
            // Returning false skips the game's StartInteraction. Only the local player's pickups
            // are blocked, and only while the fists are up and ignorePlacingObjects is false.
            return ignorePlacingObjects || !_stanceUp || ___player == null || ___player != CG.Game.Player.LocalPlayer.Instance;
        }

        private static void Punch()
        {
            CG.Game.Player.LocalPlayer me = CG.Game.Player.LocalPlayer.Instance;
            // The cooldown starts before targeting, so a missed swing also waits 0.45 s.
            _nextPunch = Time.unscaledTime + CooldownSeconds;
            int arm = _nextArm;
            // Alternates 0, 1, 0 and so on with each punch.
            _nextArm = 1 - _nextArm;

            CG.Game.Player.Player target = FindTarget();
            Vector3 eye;
            Vector3 dir;
            if (!Aim.Get(out eye, out dir))
            {
                // If Aim gives no direction, the body's forward direction is used for the pose.
                dir = me.transform.forward;
            }
            FistPose.Punch(me, arm, target, dir);

            int targetActor = target != null ? ActorOf(target) : -1;
            // Receivers are every player within 30 m, plus the target itself. The target is added
            // even when it is farther away.
            List<int> tell = new List<int>();
            ClientGame game = ClientGame.Current;
            if (game != null)
            {
                foreach (CG.Game.Player.Player player in game.Players)
                {
                    if (player == null || player == me)
                    {
                        continue;
                    }
                    if ((player.transform.position - me.transform.position).sqrMagnitude <= WatchDistance * WatchDistance)
                    {
                        tell.Add(ActorOf(player));
                    }
                }
            }
            if (targetActor >= 0)
            {
                tell.Add(targetActor);
            }
            // Payload order: arm byte, target actor, damage, attacker position. Listen reads them
            // back at indices 0 to 3.
            Net.ToOtherActors(tell, Msg.Punch, (byte)arm, targetActor, targetActor >= 0 ? Damage : 0f, me.transform.position);
            Shake(0.15f);

            if (target != null)
            {
                Log.Info("PvP: punched " + NameOf(target) + " (" + (arm == 0 ? "left" : "right") + ").");
            }
            else
            {
                Log.Verbose("PvP: punched the air (" + (arm == 0 ? "left" : "right") + ").");
            }
        }

        // Nearest living player on the other team, close to where the camera is looking.
        // The chest is 35° off dead centre at some distances, so the angle allowed rises
        // as the target closes in, and the body is checked at legs, chest and head height.
        private static CG.Game.Player.Player FindTarget()
        {
            // Each enemy is scored at three heights. A point counts when it is within Reach and
            // inside the angle limit, and its score is angle + 4 × distance. For example, a point
            // at 1.0 and 20° (limit 56) scores 24, while a point at 1.5 and 10° scores 16 and
            // wins.
            ClientGame game = ClientGame.Current;
            CG.Game.Player.LocalPlayer me = CG.Game.Player.LocalPlayer.Instance;
            Vector3 origin;
            Vector3 dir;
            if (game == null || me == null || !Aim.Get(out origin, out dir))
            {
                return null;
            }
            CG.Game.Player.Player best = null;
            float bestScore = float.MaxValue;
            foreach (CG.Game.Player.Player player in game.Players)
            {
                if (player == null || player == me || player.IsDead)
                {
                    continue;
                }
                // Skips teammates, players without a team, and players without an owner.
                if (!IsEnemyActor(ActorOf(player)))
                {
                    continue;
                }
                Vector3 up = player.transform.position;
                Vector3 axis = player.transform.up;
                float playerScore = float.MaxValue;
                Vector3 aimAt = up;
                // The heights are measured along the player's own up axis, so the check follows a
                // tilted body.
                foreach (float f in new float[] { 0.6f, 1.1f, 1.6f })
                {
                    Vector3 feel = up + axis * f;
                    Vector3 to = feel - origin;
                    float dist = to.magnitude;
                    if (dist > PvpPunch.Reach)
                    {
                        continue;
                    }
                    float angle = Vector3.Angle(dir, to);
                    float allowed = dist < 1.2f ? 56f : MaxAngle;
                    if (angle > allowed)
                    {
                        continue;
                    }
                    float score = angle + dist * 4f;
                    if (score >= playerScore)
                    {
                        continue;
                    }
                    playerScore = score;
                    aimAt = feel;
                }
                // Only the best spot on the body is checked for a clear line.
                if (playerScore >= bestScore || Physics.Linecast(origin, aimAt, SightMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                // A player with no point in reach keeps a score of float.MaxValue, so they can
                // never replace a best candidate.
                bestScore = playerScore;
                best = player;
            }
            return best;
        }

        // No on-screen reticle, so the prompt itself doubles as the aim indicator.
        private static void UpdateHint(bool fight)
        {
            // The hint is cleared whenever fighting is not allowed.
            if (!fight)
            {
                ShowHint(null);
                return;
            }
            bool pad = UsingGamepad;
            CG.Game.Player.Player target = FindTarget();
            // With the fists up, the punch prompt always shows. The target's name is added only
            // when FindTarget finds one.
            if (_stanceUp)
            {
                ShowHint((pad ? "RT" : "LMB") + "  PUNCH" + (target != null ? " " + NameOf(target).ToUpperInvariant() : ""));
                return;
            }
            // With a gamepad while weightless, the trigger cannot raise the fists, so no raise
            // prompt is offered.
            if (pad && Weightless())
            {
                target = null;
            }
            ShowHint(target != null ? (pad ? "HOLD LT" : "HOLD RMB") + "  RAISE YOUR FISTS" : null);
        }

        private static void ShowHint(string text)
        {
            // Uses the "punch" hint slot, and null clears it.
            ActionHint.Set("punch", 0, text);
        }

        internal static void Shake(float intensity)
        {
            // Any failure is ignored. Punching shakes at 0.15 and being hit at 0.6.
            try
            {
                if (CameraShakeEffectController.Instance != null)
                {
                    CameraShakeEffectController.Instance.Shake(new CameraShakeDetail("FleetPunch", intensity, 6f, 0.25f));
                }
            }
            catch
            {
            }
        }

        public static void Listen()
        {
            // Registers the Punch message handler. Every received punch first plays the attacker's
            // animation, even when this client is not the target.
            Net.On(Msg.Punch, delegate(int sender, object[] data)
            {
                if (!PvpCombat.Active)
                {
                    return;
                }
                // Any arm value other than 1 plays the left arm.
                int arm = Net.Get(data, 0, (byte)0) == 1 ? 1 : 0;
                int target = Net.Get(data, 1, -1);
                CG.Game.Player.Player who = FleetShips.CharacterOf(sender);
                CG.Game.Player.LocalPlayer me = CG.Game.Player.LocalPlayer.Instance;
                // The local target resolves to the LocalPlayer instance. Any other actor is looked
                // up, and -1 means no one.
                CG.Game.Player.Player whom = target < 0 ? null : me != null && target == FleetShips.LocalActor ? me : FleetShips.CharacterOf(target);
                if (who != null)
                {
                    FistPose.Punch(who, arm, whom, who.transform.forward);
                }
                // Only the client that was punched goes on to apply damage.
                if (target != FleetShips.LocalActor || me == null)
                {
                    return;
                }
                if (!IsEnemyActor(sender))
                {
                    Log.Warn("PvP: ignored a punch from player " + sender + ", who is not on the other team.");
                    return;
                }
                if (me.IsDead || (me.InteractionState.ActiveModes & InteractionMode.DeadUnderwater) != 0)
                {
                    return;
                }
                // Aiming for the chest of someone close can catch two shots from one punch.
                float last;
                // 0.225 s is half the cooldown, so two messages from one swing are dropped while
                // real follow-up punches still land.
                if (LastHitFrom.TryGetValue(sender, out last) && Time.unscaledTime - last < 0.225f)
                {
                    return;
                }
                // Uses the attacker's position as seen here. The position in the message is used
                // only when the attacker's character is unknown.
                Vector3 from = who != null ? who.transform.position : Net.Get(data, 3, me.transform.position);
                float gap = Vector3.Distance(from, me.transform.position);
                // The limit is 2.0 × 2.5 = 5 m. A punch from 6 m away is logged and ignored.
                if (gap > Reach * 2.5f)
                {
                    Log.Warn("PvP: ignored a punch from " + gap.ToString("0.0") + " m away.");
                    return;
                }
                LastHitFrom[sender] = Time.unscaledTime;
                // The attacker says how hard, capped at the damage of one punch.
                TakePunch(me, from, Mathf.Clamp(Net.Get(data, 2, Damage), 0f, Damage));
                Log.Info("PvP: you were punched by " + NameOf(who) + ".");
            });
        }

        public static void TakePunch(CG.Game.Player.LocalPlayer me, Vector3 from, float damage)
        {
            Vector3 away = me.transform.position - from;
            // When the attacker stands on the exact same spot, the push goes straight backwards
            // instead.
            Vector3 dir = away.sqrMagnitude > 0.001f ? away.normalized : -me.transform.forward;
            // Goes through the same damage path the game uses, so the health bar,
            // the damage flash, the char hit sound and the flinch all happen.
            me.ApplyHitDamage(damage, null, me.ImpactDamageType, me.transform.position + me.transform.up,
                Quaternion.LookRotation(-dir), true);
            // A small knockback along the push direction. A failure here is ignored so the shake
            // still runs.
            try
            {
                if (me.Character != null)
                {
                    me.Character.AddForce(dir * 0.15f, 1, true);
                }
            }
            catch
            {
            }
            Shake(0.6f);
        }

        /// <summary>
        /// Only replaces the held button. Frame still requires PvP to be active and CanFight to
        /// pass before the stance rises.
        /// </summary>
        public static void ForceStanceForTest(bool up)
        {
            _testHold = up;
        }

        public static void PunchForTest()
        {
            // Skips the input and cooldown checks, but only punches while the stance is already
            // up.
            if (_stanceUp)
            {
                Punch();
            }
        }
    }
}

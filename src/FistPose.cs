/*
 * While PvP combat is on, raises each roster character's arms into a guard and plays the punches
 * started through Punch. Each character gets a Rig, built lazily by RigOf (at most one per frame),
 * and a failed build waits in RetryAt. Late eases each rig's Weight toward the stance; PoseArm
 * then restores or re-reads the animator's arm pose, Solve bends the two-bone chain to the guard
 * or punch point, and the result is slerped in by Weight. One fist, captured once by CaptureFist,
 * serves every rig, and rigs are dropped when their players leave or when combat ends with no one
 * raised.
 */
using System;
using System.Collections.Generic;

using HarmonyLib;
using UnityEngine;
using CG.Game;
using CG.Game.Player;

namespace VoidCrewFleet
{
    // The fighting stance: every frame after the character's own animator has
    // been solved, this pass overwrites the upper and lower arm of each side so
    // the hands stand in a guard before the chest, and throws a punch along an
    // aim when one is started. The fingers are blended toward a fist read once
    // from the model's own muscles.
    internal static class FistPose
    {
        /// <summary>
        /// Weight moves by Time.deltaTime * 8 each frame, so going from 0 to 1 or back takes 1/8 s;
        /// at 60 fps that is about 0.133 per frame, or 8 frames in all.
        /// </summary>
        private const float RaiseRate = 8f;

        // Characters farther than this from the camera are not posed.
        private const float PoseDistance = 40f;

        // Punch timing, in seconds from the punch's start.
        private const float Extend = 0.09f;
        private const float HoldOut = 0.04f;
        /// <summary>
        /// Extend + HoldOut = 0.13 s and Extend + HoldOut + Retract = 0.29 s, the literals that
        /// Punching and PunchOut compare against; those literals keep in step with the constants
        /// only by hand.
        /// </summary>
        private const float Retract = 0.16f;

        // How long a character whose rig could not be built waits before it is tried again.
        private const float RetrySeconds = 2f;

        /// <summary>
        /// Both arrays run thumb, index, middle, ring, little, each from proximal to distal, in the
        /// same order; index i here is index i in Arm.Fingers, Arm.BaseFingers and the captured
        /// fist arrays.
        /// </summary>
        private static readonly HumanBodyBones[] LeftFingers = { HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbDistal, HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal, HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal, HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal, HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal };
        private static readonly HumanBodyBones[] RightFingers = { HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal, HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal, HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal, HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal, HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal };

        // The body's own fist, read from the model once: every finger curled
        // to its stretched end.
        private static Quaternion[] _fistLeft;
        /// <summary>
        /// Static, so one capture serves every character: the fist comes from whichever model's rig
        /// is built first and is written as local rotations onto every rig's fingers.
        /// </summary>
        private static Quaternion[] _fistRight;
        /// <summary>
        /// Set when the capture throws; CaptureFist never tries again, and a side whose fist array
        /// is null keeps the animator's finger pose.
        /// </summary>
        private static bool _fistFailed;

        // One rig per character, built the first time it is posed.
        private sealed class Arm
        {
            public bool Left;
            public Transform Upper, Lower, Hand;
            public Transform[] Fingers;
            /// <summary>
            /// The animator's own local rotations for this frame, the start of every Slerp by
            /// Weight; BaseFingers is index-aligned with Fingers.
            /// </summary>
            public Quaternion BaseUpper, BaseLower;
            public Quaternion[] BaseFingers;

            // The local values this mod wrote last: when the transforms still
            // hold them, the animator did not write the bones again, so the
            // base is restored instead of re-read.
            public Quaternion WrittenUpper, WrittenLower;
            public bool Written;

            // A punch in flight. A target still standing and close by is
            // aimed at each frame instead of the punch's own direction.
            public Vector3 PunchAim;
            public Player PunchTarget;
            /// <summary>
            /// Starts 10 s in the past, so no arm is mid-punch before its first Punch.
            /// </summary>
            public float PunchStart = -10f;
        }

        private sealed class Rig
        {
            public Player Character;
            public Animator Animator;
            public Transform Chest;
            public Arm Left, Right;
            /// <summary>
            /// 0 keeps the animator's pose and 1 is the full guard; below 0.001 the rig counts as
            /// lowered.
            /// </summary>
            public float Weight;
            public Opsive.UltimateCharacterController.Character.Identifiers.ThirdPersonObject ArmsMesh;
            public bool ArmsShown;
            public int Seen;   // the last frame a pass reached this rig
        }

        // A character whose rig failed to build, not asked again until At.
        private sealed class Retry
        {
            public float At;
            public int Seen;
        }

        private static readonly Dictionary<Player, Rig> Rigs = new Dictionary<Player, Rig>();
        private static readonly Dictionary<Player, Retry> RetryAt = new Dictionary<Player, Retry>();
        private static int _builtFrame = -1;
        private static readonly List<Player> Gone = new List<Player>();

        /// <summary>
        /// An arm of 0 picks the left side and any other value picks the right. With no rig, and
        /// none buildable this frame (one was already built, or the character is waiting in
        /// RetryAt), the punch is dropped silently. A repeat call restarts the timing, and an aim
        /// shorter than 0.01 is replaced by the character's forward.
        /// </summary>
        public static void Punch(Player character, int arm, Player target, Vector3 aim)
        {
            var rig = RigOf(character);
            if (rig == null) return;
            var side = arm == 0 ? rig.Left : rig.Right;
            side.PunchStart = Time.time;
            side.PunchTarget = target;
            side.PunchAim = aim.sqrMagnitude > 0.0001f ? aim.normalized : character.transform.forward;
        }

        /// <summary>
        /// Also true while PunchStart lies ahead of Time.time, since the difference is then
        /// negative, whereas PunchOut returns 0 in that case.
        /// </summary>
        private static bool Punching(Arm arm) => Time.time - arm.PunchStart < 0.29f;

        // How far out the fist is, 0 at the guard and 1 fully extended.
        private static float PunchOut(Arm arm)
        {
            // The punch has three phases: an ease-out rise, 1 - (1 - t)², over Extend; full
            // extension until 0.13 s; and a SmoothStep fall over Retract. At 0.045 s, t = 0.5
            // gives 0.75; at 0.2 s, the fall is (0.2 - 0.13) / 0.16 = 0.4375 of the way,
            // SmoothStep gives about 0.41, and the fist is 0.59 out.
            float elapsed = Time.time - arm.PunchStart;
            if (elapsed < 0f || elapsed >= 0.29f) return 0f;
            if (elapsed < Extend)
            {
                float t = elapsed / Extend;
                return 1f - (1f - t) * (1f - t);
            }
            if (elapsed < 0.13f) return 1f;
            return 1f - Mathf.SmoothStep(0f, 1f, (elapsed - Extend - HoldOut) / Retract);
        }

        /// <summary>
        /// Each pass refreshes Seen on every roster player's rig or retry entry, decides whether
        /// the player needs a rig, eases its Weight and poses it. Afterwards it drops entries for
        /// players not reached and clears everything once combat is off and no rig is raised.
        /// </summary>
        public static void Late()
        {
            var game = ClientGame.Current;
            if (game == null || game.Players == null)
            {
                if (Rigs.Count > 0 || RetryAt.Count > 0) Clear();
                return;
            }

            bool live = PvpCombat.Active;
            // With combat off, existing rigs still run so that their Weight can fall back to 0;
            // only an empty Rigs allows this early exit.
            if (!live && Rigs.Count == 0)
            {
                // Nothing at stake and nothing posed.
                if (RetryAt.Count > 0) RetryAt.Clear();
                return;
            }

            int frame = Time.frameCount;
            var local = LocalPlayer.Instance;
            // One camera lookup for the whole pass.
            var eye = Camera.main;

            // posed and asked count the Rigs and RetryAt entries reached this pass; when either
            // count falls short of its dictionary's size, some entry belongs to a player no longer
            // in the roster, and DropUnseen runs.
            int posed = 0, asked = 0;
            bool any = false;
            foreach (var player in game.Players)
            {
                if (player == null) continue;

                Rig rig;
                if (Rigs.TryGetValue(player, out rig)) { rig.Seen = frame; posed++; }
                else if (RetryAt.Count > 0)
                {
                    Retry retry;
                    if (RetryAt.TryGetValue(player, out retry)) { retry.Seen = frame; asked++; }
                }

                bool alive = !PlayerLife.IsDead(player);
                // A stance needs combat on, a living character and PvpPunch.StanceOf; a punch in
                // flight keeps the arms up even without a stance, but only for a character that
                // already has a rig.
                bool stance = live && alive && PvpPunch.StanceOf(player);
                bool punching = rig != null && alive && (Punching(rig.Left) || Punching(rig.Right));
                bool isLocal = player == local;
                // Rigs are built only for characters that need one now; the local player gets one
                // as soon as combat is on, even at Weight 0.
                if (rig == null && !stance && !punching && !(isLocal && live)) continue;

                // RigOf returns null when a rig was already built this frame, when the character
                // is waiting to retry, or when the model has no humanoid arms; the character is
                // then skipped for this frame.
                if (rig == null) { rig = RigOf(player); if (rig == null) continue; }

                rig.Weight = Mathf.MoveTowards(rig.Weight, stance || punching ? 1f : 0f, Time.deltaTime * RaiseRate);
                ShowArms(rig, isLocal && rig.Weight > 0.001f && alive);
                // When the rig is lowered or the character is dead, the bones are left to the
                // animator, and Written is cleared so the next PoseArm re-reads the base instead
                // of restoring an old one.
                if (rig.Weight <= 0.001f || !alive)
                {
                    rig.Left.Written = rig.Right.Written = false;
                    continue;
                }
                // Set before the distance test, so a raised character far from the camera still
                // keeps the pass from clearing.
                any = true;

                // The local character is never skipped.
                if (!isLocal && eye != null &&
                    (player.transform.position - eye.transform.position).sqrMagnitude > PoseDistance * PoseDistance)
                    continue;

                // A failure drops only this rig: its arms mesh is hidden, posed is lowered to
                // match Rigs.Count, and the character waits RetrySeconds in RetryAt, with Seen set
                // so that DropUnseen keeps it.
                try { Pose(rig, isLocal); }
                catch (Exception e)
                {
                    Log.Failure("Posing a fighting stance", e);
                    ShowArms(rig, false);
                    if (Rigs.Remove(player)) posed--;
                    RetryAt[player] = new Retry { At = Time.unscaledTime + RetrySeconds, Seen = frame };
                }
            }

            // A character that left the roster was not reached this pass.
            if (posed < Rigs.Count || asked < RetryAt.Count) DropUnseen(frame);

            // The match has ended and nobody is posed any more.
            if (!live && !any) Clear();
        }

        /// <summary>
        /// The guard points are offsets from the chest in the character's rotation (x to the side,
        /// y up, z forward): left (-0.12, 0.10, 0.30) and right (0.13, 0.08, 0.24) metres. The
        /// local character's points are raised and pushed forward by 0.06, so the left one becomes
        /// (-0.12, 0.16, 0.36).
        /// </summary>
        private static void Pose(Rig rig, bool local)
        {
            var rotation = rig.Character.transform.rotation;
            var chest = rig.Chest.position;
            var up = local ? 0.06f : 0f;
            var left = chest + rotation * new Vector3(-0.12f, 0.10f + up, 0.30f + up);
            var right = chest + rotation * new Vector3(0.13f, 0.08f + up, 0.24f + up);
            PoseArm(rig, rig.Left, left, rotation);
            PoseArm(rig, rig.Right, right, rotation);
        }

        private static void PoseArm(Rig rig, Arm arm, Vector3 guard, Quaternion frame)
        {
            // Without restoring the base, the blend would start from its own previous output and
            // compound by Weight every frame.
            if (arm.Written && arm.Upper.localRotation == arm.WrittenUpper && arm.Lower.localRotation == arm.WrittenLower)
            {
                arm.Upper.localRotation = arm.BaseUpper;
                arm.Lower.localRotation = arm.BaseLower;
            }
            else
            {
                // The animator has written these bones since: re-read them.
                arm.BaseUpper = arm.Upper.localRotation;
                arm.BaseLower = arm.Lower.localRotation;
                for (int i = 0; i < arm.Fingers.Length; i++)
                    if (arm.Fingers[i] != null)
                        arm.BaseFingers[i] = arm.Fingers[i].localRotation;
            }

            // The lengths are measured every frame from the bones' current positions, after the
            // base is back in place.
            var shoulder = arm.Upper.position;
            var upperLength = (arm.Lower.position - shoulder).magnitude;
            var lowerLength = (arm.Hand.position - arm.Lower.position).magnitude;

            var target = guard;
            var extended = PunchOut(arm);
            if (extended > 0f)
            {
                var aim = arm.PunchAim;
                var victim = arm.PunchTarget;
                // A living target steers the punch toward a point 1.5 m along its up axis, but
                // only while that point is within 3 m of the shoulder (9 squared); beyond that,
                // the stored aim is kept.
                if (victim != null && !PlayerLife.IsDead(victim))
                {
                    var head = victim.transform.position + victim.transform.up * 1.5f;
                    if ((head - shoulder).sqrMagnitude < 9f) aim = (head - shoulder).normalized;
                }
                // The reach is 95% of the chain, so the arm stays slightly bent (0.30 + 0.28 gives
                // 0.551 m), and the fist slides from the guard toward it by the PunchOut fraction.
                target = Vector3.Lerp(guard, shoulder + aim * (0.95f * (upperLength + lowerLength)), extended);
            }

            // The elbow bends outward and down.
            var hint = shoulder + frame * new Vector3(arm.Left ? -0.15f : 0.15f, -0.3f, 0.05f);
            // Solve writes the full IK pose into the transforms, which is then read back and
            // slerped from the base by Weight, so at a Weight of 0.5 the arm sits halfway between
            // the animator's pose and the guard.
            Solve(arm, target, hint, upperLength, lowerLength);

            var weight = rig.Weight;
            var mine = arm.Upper.localRotation;
            var mineLower = arm.Lower.localRotation;

            arm.Upper.localRotation = Quaternion.Slerp(arm.BaseUpper, mine, weight);
            arm.Lower.localRotation = Quaternion.Slerp(arm.BaseLower, mineLower, weight);
            arm.WrittenUpper = arm.Upper.localRotation;
            arm.WrittenLower = arm.Lower.localRotation;
            arm.Written = true;

            // And the fist itself, blended in the same way.
            var fist = arm.Left ? _fistLeft : _fistRight;
            if (fist == null) return;
            for (int i = 0; i < arm.Fingers.Length && i < fist.Length; i++)
            {
                var finger = arm.Fingers[i];
                if (finger != null) finger.localRotation = Quaternion.Slerp(arm.BaseFingers[i], fist[i], weight);
            }
        }

        // Two chain lengths bending at the middle joint to reach `target`,
        // with the elbow steered toward `hint`. A target out of reach is
        // clamped to the chain's length.
        private static void Solve(Arm arm, Vector3 target, Vector3 hint, float upperLength, float lowerLength)
        {
            var o = arm.Upper.position;
            var delta = target - o;
            // A bone that is too short, or a target at the shoulder, leaves the transforms at the
            // base, so the blend that follows changes nothing.
            if (upperLength < 0.01f || lowerLength < 0.01f || delta.sqrMagnitude < 0.0001f) return;

            // By the law of cosines, ideal is the target distance clamped 0.001 inside [|u - l|, u
            // + l], which keeps the acos argument in range. With u = 0.30, l = 0.28 and a distance
            // of 0.40, cos = (0.09 + 0.16 - 0.0784) / 0.24 ≈ 0.715, or about 44°.
            var ideal = Mathf.Clamp(delta.magnitude, Mathf.Abs(upperLength - lowerLength) + 0.001f, upperLength + lowerLength - 0.001f);
            var dir = delta.normalized;
            // Turning dir about dir × (hint - o) by a positive angle moves it toward the hint, so
            // the elbow swings to the hint's side. When the hint lies on the target line, the
            // upper arm's up axis is used instead, and if that is also parallel the bones are left
            // alone.
            var bend = Vector3.Cross(dir, hint - o);
            if (bend.sqrMagnitude < 1e-6f) bend = Vector3.Cross(dir, arm.Upper.up);
            if (bend.sqrMagnitude < 1e-6f) return;
            bend.Normalize();

            // The angle at the shoulder between the target line and the upper arm.
            var cosine = Mathf.Clamp((upperLength * upperLength + ideal * ideal - lowerLength * lowerLength) / (2f * upperLength * ideal), -1f, 1f);
            var interior = Mathf.Acos(cosine) * Mathf.Rad2Deg;
            var thigh = Quaternion.AngleAxis(interior, bend) * dir;

            arm.Upper.rotation = Quaternion.FromToRotation(arm.Lower.position - o, thigh) * arm.Upper.rotation;

            // Turning the upper arm in world space also carries the lower arm and hand, so the
            // elbow is read again before the hand is aimed at the clamped end point o + dir *
            // ideal.
            var from = arm.Lower.position;
            var endTarget = o + dir * ideal;
            arm.Lower.rotation = Quaternion.FromToRotation(arm.Hand.position - from, endTarget - from) * arm.Lower.rotation;
        }

        private static Rig RigOf(Player character)
        {
            if (character == null) return null;
            Rig existing;
            if (Rigs.TryGetValue(character, out existing)) return existing;

            Retry retry;
            if (RetryAt.TryGetValue(character, out retry))
            {
                // The character gets null until unscaled time reaches At; after that, the entry is
                // removed and a fresh build is tried.
                if (Time.unscaledTime < retry.At) return null;
                RetryAt.Remove(character);
            }

            // One rig built per frame at most.
            int frame = Time.frameCount;
            // Only one build attempt is made per frame across all characters, whether it succeeds
            // or not; another character asking in the same frame gets null without a RetryAt entry
            // and is tried again next frame.
            if (frame == _builtFrame) return null;
            _builtFrame = frame;

            var animator = ModelAnimator(character);
            if (animator == null)
            {
                RetryAt[character] = new Retry { At = Time.unscaledTime + RetrySeconds, Seen = frame };
                return null;
            }
            var chest = animator.GetBoneTransform(HumanBodyBones.UpperChest) ?? animator.GetBoneTransform(HumanBodyBones.Chest);
            var left = MakeArm(animator, true);
            var right = MakeArm(animator, false);
            if (chest == null || left == null || right == null)
            {
                Log.WarnOnce("fist rig", "A character model has no humanoid arms to raise the fists with (a game update?).");
                RetryAt[character] = new Retry { At = Time.unscaledTime + RetrySeconds, Seen = frame };
                return null;
            }

            CaptureFist(animator);

            existing = new Rig { Character = character, Animator = animator, Chest = chest, Left = left, Right = right, Seen = frame };
            // The local player's arms mesh is shown while the stance is up.
            if (character == LocalPlayer.Instance)
            {
                // Transform.Find with a plain name searches only direct children of the animator's
                // object.
                var arms = animator.transform.Find("Arms");
                existing.ArmsMesh = arms != null ? arms.GetComponent<Opsive.UltimateCharacterController.Character.Identifiers.ThirdPersonObject>() : null;
            }
            Rigs[character] = existing;
            return existing;
        }

        private static Animator ModelAnimator(Player character)
        {
            // Prefers a humanoid animator with an avatar on an object named model, inactive ones
            // included; otherwise it takes the first such animator not named camera_rig, and
            // returns null when none qualifies.
            Animator fallback = null;
            foreach (var a in character.GetComponentsInChildren<Animator>(true))
            {
                if (a == null || !a.isHuman || a.avatar == null) continue;
                if (a.gameObject.name == "model") return a;
                if (fallback == null && a.gameObject.name != "camera_rig") fallback = a;
            }
            return fallback;
        }

        private static Arm MakeArm(Animator animator, bool left)
        {
            var upper = animator.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
            var lower = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
            var hand = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            // A missing main arm bone fails the whole arm, while a missing finger bone is kept as
            // a null entry and skipped when posing.
            if (upper == null || lower == null || hand == null) return null;
            var bones = left ? LeftFingers : RightFingers;
            var fingers = new Transform[bones.Length];
            for (int i = 0; i < bones.Length; i++) fingers[i] = animator.GetBoneTransform(bones[i]);
            return new Arm { Left = left, Upper = upper, Lower = lower, Hand = hand, Fingers = fingers, BaseFingers = new Quaternion[bones.Length] };
        }

        private static void CaptureFist(Animator animator)
        {
            // Runs at most once per session: success sets the arrays and failure sets _fistFailed,
            // and Clear resets neither.
            if (_fistLeft != null || _fistFailed) return;

            // Setting a HumanPose moves the model's transforms, so every one
            // is put back after the read.
            var animatorRoot = animator.transform;
            var transforms = animatorRoot.GetComponentsInChildren<Transform>(true);
            var positions = new Vector3[transforms.Length];
            var rotations = new Quaternion[transforms.Length];
            for (int i = 0; i < transforms.Length; i++)
            {
                positions[i] = transforms[i].localPosition;
                rotations[i] = transforms[i].localRotation;
            }

            HumanPoseHandler handler = null;
            try
            {
                handler = new HumanPoseHandler(animator.avatar, animatorRoot);
                var pose = new HumanPose();
                handler.GetHumanPose(ref pose);

                // Every finger curled, the thumb less so, and no spread.
                var names = HumanTrait.MuscleName;
                // Muscle names such as "Left Index 1 Stretched" or "Right Thumb Spread" are
                // matched by their text. Stretched muscles go to -1 (thumbs to -0.6), Spread
                // muscles go to 0, and every other muscle keeps its current value.
                for (int i = 0; i < names.Length && i < pose.muscles.Length; i++)
                {
                    var name = names[i];
                    if (!name.StartsWith("Left ") && !name.StartsWith("Right ")) continue;
                    bool thumb = name.Contains("Thumb");
                    bool finger = name.Contains("Index") || name.Contains("Middle") || name.Contains("Ring") || name.Contains("Little");
                    if (!thumb && !finger) continue;
                    if (name.EndsWith("Stretched")) pose.muscles[i] = thumb ? -0.6f : -1f;
                    else if (name.EndsWith("Spread")) pose.muscles[i] = 0f;
                }

                handler.SetHumanPose(ref pose);
                _fistLeft = ReadFingers(animator, LeftFingers);
                _fistRight = ReadFingers(animator, RightFingers);
            }
            catch (Exception e)
            {
                _fistFailed = true;
                Log.Failure("Reading the fist pose (the arms still rise, with open hands)", e);
            }
            finally
            {
                if (handler != null) handler.Dispose();
                // Transforms destroyed meanwhile are skipped, so the model is put back as it was
                // before the capture, even after a throw.
                for (int i = 0; i < transforms.Length; i++)
                {
                    if (transforms[i] == null) continue;
                    transforms[i].localPosition = positions[i];
                    transforms[i].localRotation = rotations[i];
                }
            }
        }

        private static Quaternion[] ReadFingers(Animator animator, HumanBodyBones[] bones)
        {
            var fist = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                var bone = animator.GetBoneTransform(bones[i]);
                // A missing bone yields identity so that indices stay aligned; that finger is null
                // in Arm.Fingers and is never written.
                fist[i] = bone != null ? bone.localRotation : Quaternion.identity;
            }
            return fist;
        }

        private static void ShowArms(Rig rig, bool show)
        {
            // ArmsShown is stored before ForceVisible is set, so a throw is logged once and not
            // retried until the requested visibility changes.
            if (rig.ArmsMesh == null || rig.ArmsShown == show) return;
            rig.ArmsShown = show;
            try { rig.ArmsMesh.ForceVisible = show; }
            catch (Exception e) { Log.Failure("Showing the local player's arms", e); }
        }

        private static void DropUnseen(int frame)
        {
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws; each rig's arms mesh is hidden before the rig is
            // forgotten.
            Gone.Clear();
            foreach (var entry in Rigs)
                if (entry.Value.Seen != frame) Gone.Add(entry.Key);
            foreach (var key in Gone)
            {
                var rig = Rigs[key];
                if (rig.Character != null) ShowArms(rig, false);
                Rigs.Remove(key);
            }

            if (RetryAt.Count == 0) return;
            Gone.Clear();
            foreach (var entry in RetryAt)
                if (entry.Value.Seen != frame) Gone.Add(entry.Key);
            foreach (var key in Gone) RetryAt.Remove(key);
        }

        private static void Clear()
        {
            // The captured fist and _builtFrame survive a Clear.
            foreach (var rig in Rigs.Values)
                if (rig.Character != null) ShowArms(rig, false);
            Rigs.Clear();
            RetryAt.Clear();
        }

        public static string Describe()
        {
            var local = LocalPlayer.Instance;
            Rig rig;
            // Status text for the local rig, such as "weight 1.00, fist read, arms shown True,
            // left wrist (...) from the chest"; the wrist offset is in world axes, not the
            // character's.
            if (local == null || !Rigs.TryGetValue(local, out rig)) return "no rig";
            return "weight " + rig.Weight.ToString("0.00")
                 + ", fist " + (_fistLeft != null ? "read" : _fistFailed ? "failed" : "not read")
                 + ", arms shown " + rig.ArmsShown
                 + ", left wrist " + (rig.Left.Hand.position - rig.Chest.position).ToString("0.00") + " from the chest";
        }
    }
}

using System;
using System.Collections.Generic;
using CG.Game;
using CG.Game.Player;
using Opsive.UltimateCharacterController.Character.Identifiers;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// A fighting stance: fists raised by hand, with no weapon model.
    ///
    /// Each frame after the animators, the arms of a player in a stance (or still in a punch) are
    /// moved by a two-bone IK solve from the chest to a guard position, and a punch pushes the hand
    /// out along its aim and back. The result is blended in by a weight that rises and falls with
    /// the stance.
    ///
    /// The fist is read once from the avatar: Unity's HumanPoseHandler reads the body's pose, the
    /// finger muscles are closed, and the resulting finger rotations are kept. Where that fails the
    /// hands stay open; the arms still rise.
    ///
    /// For the local player the character's "Arms" object is forced visible while the fists are up.
    /// </summary>
    internal static class FistPose
    {
        /// <summary>
        /// The weight covers 0 to 1 in an eighth of a second, at 8 per second.
        /// </summary>
        private const float RaiseRate = 8f;       // stance weight per second
        private const float PoseDistance = 40f;

        // A punch: out to arm's length, held there briefly, then back to the guard.
        private const float Extend = 0.09f;        // seconds from the guard to arm's length
        /// <summary>
        /// A whole punch lasts 0.09 + 0.04 + 0.16 = 0.29 seconds; Punching and PunchOut both end at
        /// that sum.
        /// </summary>
        private const float HoldOut = 0.04f;        // held at the reach
        private const float Retract = 0.16f;        // back to the guard

        /// <summary>
        /// Captured once for every rig and shared by all; null until the capture succeeds.
        /// </summary>
        private static Quaternion[] _fistLeft;    // finger rotations, in the order of LeftFingers / RightFingers
        private static Quaternion[] _fistRight;
        /// <summary>
        /// Set after a failed capture so that later rigs do not try it again.
        /// </summary>
        private static bool _fistFailed;

        private static readonly Dictionary<Player, Rig> Rigs = new Dictionary<Player, Rig>();
        /// <summary>
        /// Reused by Prune to gather keys, because a dictionary cannot lose entries while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<Player> Gone = new List<Player>();

        /// <summary>Starts a punch with one arm (0 is the left) toward a target or along an aim.</summary>
        public static void Punch(Player character, int arm, Player target, Vector3 aim)
        {
            // A punch from a player without a rig makes one, so the swing shows even before any
            // stance.
            Rig rig = RigOf(character);
            if (rig == null) return;

            var limb = arm == 0 ? rig.Left : rig.Right;
            limb.PunchStart = Time.time;
            limb.PunchTarget = target;
            // A near-zero aim cannot be normalized, so the body's forward is used instead.
            limb.PunchAim = aim.sqrMagnitude > 0.0001f ? aim.normalized : character.transform.forward;
        }

        private sealed class Arm
        {
            public bool Left;
            public Transform Upper, Lower, Hand;
            public Transform[] Fingers;
            public Quaternion BaseUpper, BaseLower;
            public Quaternion[] BaseFingers;
            /// <summary>
            /// A frame's rest pose is told apart by comparing the bones with these: equal means the
            /// animator left them alone.
            /// </summary>
            public Quaternion WrittenUpper, WrittenLower;   // what the solve wrote, to see a new frame's rest pose by
            public bool Written;
            /// <summary>
            /// With -10 the age is already past the 0.29-second punch when the game starts, so
            /// Punching is false.
            /// </summary>
            public float PunchStart = -10f;   // far enough back that a new arm is not punching
            public Vector3 PunchAim;          // kept at the punch's own moment
            public Player PunchTarget;        // followed while in reach - see PoseArm
        }

        private sealed class Rig
        {
            public Player Character;
            public Animator Animator;
            public Transform Chest;
            public Arm Left, Right;
            public float Weight;
            public ThirdPersonObject ArmsMesh;   // the local player's "Arms" object
            public bool ArmsShown;
        }

        // ---- per-frame, after the animators -------------------------------------------------

        /// <summary>
        /// Poses every player who is in a stance or punching; called once per frame, after the
        /// animators have written the bodies.
        /// </summary>
        public static void Late()
        {
            ClientGame game = ClientGame.Current;
            if (game == null || game.Players == null) { Clear(); return; }

            bool pvp = PvpCombat.Active;
            Camera firstPerson = Camera.main;       // other players are posed only near this camera

            foreach (Player player in game.Players)
            {
                if (player == null) continue;

                // A player is given no rig just for being listed; one is built only on the first
                // stance or swing.
                Rigs.TryGetValue(player, out Rig existing);
                bool living = !player.IsDead;
                bool stanced = pvp && living && PvpPunch.StanceOf(player);
                // A punch can still be running after the stance drops, so it keeps the arms posed
                // until it ends.
                bool swinging = existing != null && living && (Punching(existing.Left) || Punching(existing.Right));

                if (existing == null && !stanced && !swinging) continue;
                // RigOf returns null for models without humanoid arms, and those players are
                // skipped every frame.
                if (existing == null && (existing = RigOf(player)) == null) continue;

                // The weight eases toward 1 while in a stance or punching and back to 0 after.
                existing.Weight = Mathf.MoveTowards(existing.Weight, stanced || swinging ? 1f : 0f, Time.deltaTime * RaiseRate);

                bool local = player == LocalPlayer.Instance;
                // Showing the arms is decided before the weight check, so the arms are hidden
                // again the same frame the weight reaches zero.
                ShowArms(existing, local && existing.Weight > 0.001f && living);                 // the local player's own arms

                // Clearing Written makes the next posed frame take the animator's pose as the
                // rest, not a stale kept one.
                if (existing.Weight <= 0.001f || !living) { existing.Left.Written = existing.Right.Written = false; continue; }

                // Other players further than PoseDistance from the camera are left as animated.
                if (!local && firstPerson != null)
                    if ((player.transform.position - firstPerson.transform.position).sqrMagnitude > 40f * 40f) continue;

                // A rig that throws is dropped and rebuilt on a later frame, so one bad model does
                // not log every frame.
                try { Pose(existing, local); }
                catch (Exception e) { Log.Failure("Posing a fighting stance", e); Rigs.Remove(player); }
            }

            // Runs after the loop so that rigs of players who left are removed without changing
            // the dictionary mid-loop.
            Prune(game);
        }

        private static void Pose(Rig rig, bool local)
        {
            Quaternion frame = rig.Character.transform.rotation;       // the guard turns with the body
            Vector3 chest = rig.Chest.position;

            // The guard positions, relative to the chest; the local player's sit a little higher and
            // further out, in view of the first-person camera.
            float lift = local ? 0.06f : 0f;
            // The left guard sits slightly higher and further forward than the right, at +0.10 and
            // 0.30 against +0.08 and 0.24 on the body's axes.
            Vector3 guardL = chest + frame * new Vector3(-0.12f, 0.10f + lift, 0.30f + lift);
            Vector3 guardR = chest + frame * new Vector3(0.13f, 0.08f + lift, 0.24f + lift);

            PoseArm(rig, rig.Left, guardL, frame);
            PoseArm(rig, rig.Right, guardR, frame);
        }

        // Each frame starts from the arm's rest pose: if the bones still hold what was written last
        // frame, the animator did not touch them and the kept rest is restored; otherwise the
        // animator's new pose is taken as the rest. So the solve never builds on its own output.
        private static void PoseArm(Rig rig, Arm arm, Vector3 guard, Quaternion frame)
        {
            // Exact quaternion equality is deliberate: any change by the animator, however small,
            // counts as a new rest.
            if (arm.Written && arm.Upper.localRotation == arm.WrittenUpper && arm.Lower.localRotation == arm.WrittenLower)
            {
                // Still the pose we wrote: back to the kept rest.
                arm.Upper.localRotation = arm.BaseUpper;
                arm.Lower.localRotation = arm.BaseLower;
            }
            else
            {
                // The fingers' rest is refreshed only here; on a frame restored from the kept rest
                // they keep their old BaseFingers.
                arm.BaseUpper = arm.Upper.localRotation;
                arm.BaseLower = arm.Lower.localRotation;
                for (int i = 0; i < arm.Fingers.Length; i++)
                    if (arm.Fingers[i] != null) arm.BaseFingers[i] = arm.Fingers[i].localRotation;   // the animator's new rest
            }

            Vector3 upper = arm.Upper.position;
            // Bone lengths are measured each frame from the rest pose's positions, so scaled
            // models work unchanged.
            float upperLength = (arm.Lower.position - upper).magnitude;
            float lowerLength = (arm.Hand.position - arm.Lower.position).magnitude;

            Vector3 target = guard;
            float reach = PunchOut(arm);                // 0 at the guard, 1 at arm's length
            if (reach > 0f)
            {
                Vector3 aim = arm.PunchAim;
                Player victim = arm.PunchTarget;
                if (victim != null && !victim.IsDead)
                {
                    Vector3 centre = victim.transform.position + victim.transform.up * 1.5f;
                    // A target within 3 m of the shoulder pulls the punch toward a point 1.5 m up
                    // its body; beyond that the stored aim is kept.
                    if ((centre - upper).sqrMagnitude < 3f * 3f) aim = (centre - upper).normalized;    // follows a target in reach
                }
                // Full reach is 95% of the arm's length, so the solve never straightens the elbow
                // completely.
                target = Vector3.Lerp(guard, upper + aim * ((upperLength + lowerLength) * 0.95f), reach);
            }

            // The elbow hint: out to the side, down and slightly forward.
            Vector3 hint = upper + frame * new Vector3(arm.Left ? -0.15f : 0.15f, -0.30f, 0.05f);

            Solve(arm, target, hint, upperLength, lowerLength);

            float weight = rig.Weight;
            Quaternion solvedUpper = arm.Upper.localRotation;
            Quaternion solvedLower = arm.Lower.localRotation;
            // The solve writes full rotations; they are then blended with the rest by the stance
            // weight, so at weight 0.5 the arm is halfway.
            arm.Upper.localRotation = Quaternion.Slerp(arm.BaseUpper, solvedUpper, weight);
            arm.Lower.localRotation = Quaternion.Slerp(arm.BaseLower, solvedLower, weight);
            // These are the blended values actually left on the bones, which the next frame
            // compares against.
            arm.WrittenUpper = arm.Upper.localRotation;
            arm.WrittenLower = arm.Lower.localRotation;
            arm.Written = true;

            Quaternion[] fist = arm.Left ? _fistLeft : _fistRight;
            if (fist == null) return;

            // The fingers blend from the rest pose to the captured fist by the same weight.
            for (int i = 0; i < arm.Fingers.Length && i < fist.Length; i++)
                if (arm.Fingers[i] != null)
                    arm.Fingers[i].localRotation = Quaternion.Slerp(arm.BaseFingers[i], fist[i], weight);
        }

        // The fist's reach: quick out, a hold, then back to the guard. Between punches this is zero.
        private static float PunchOut(Arm arm)
        {
            float age = Time.time - arm.PunchStart;
            if (age < 0f || age >= Extend + HoldOut + Retract) return 0f;
            // An ease-out: at half the extend time, t = 0.5, the fist is already 0.75 of the way
            // out.
            if (age < Extend) { float t = age / Extend; return 1f - (1f - t) * (1f - t); }   // snaps out, eases in
            if (age < Extend + HoldOut) return 1f;
            return 1f - Mathf.SmoothStep(0f, 1f, (age - Extend - HoldOut) / Retract);        // eases back
        }

        /// <summary>
        /// No lower bound is checked here, unlike PunchOut; a start time in the future also counts
        /// as punching.
        /// </summary>
        private static bool Punching(Arm arm) => Time.time - arm.PunchStart < Extend + HoldOut + Retract;

        // Two-bone IK: the hand goes to the target, and the elbow bends in the plane spanned by the
        // reach and `hint`. If the two never span a plane, the upper arm's own up is used instead.
        private static void Solve(Arm arm, Vector3 target, Vector3 hint, float upperLength, float lowerLength)
        {
            Vector3 shoulder = arm.Upper.position;
            Vector3 offset = target - shoulder;

            // Bones too short or a target on the shoulder give no direction to solve from, so the
            // pose is left as it is.
            if (upperLength < 0.01f || lowerLength < 0.01f || offset.sqrMagnitude < 0.0001f) return;

            float reach = Mathf.Clamp(offset.magnitude,
                Mathf.Abs(upperLength - lowerLength) + 0.001f, upperLength + lowerLength - 0.001f);
            Vector3 along = offset.normalized;

            // The bend plane's normal, from the reach and the hint.
            Vector3 normal = Vector3.Cross(along, hint - shoulder);
            // A hint in line with the reach gives no plane; the upper arm's up is the fallback.
            if (normal.sqrMagnitude < 1e-6f) normal = Vector3.Cross(along, arm.Upper.up);
            if (normal.sqrMagnitude < 1e-6f) return;
            normal.Normalize();

            // Law of cosines for the shoulder angle between the reach and the upper arm.
            float cos = Mathf.Clamp((upperLength * upperLength + reach * reach - lowerLength * lowerLength)
                / (2f * upperLength * reach), -1f, 1f);
            Quaternion swing = Quaternion.AngleAxis(Mathf.Acos(cos) * Mathf.Rad2Deg, normal);
            Vector3 upperDir = swing * along;

            // Each turn is measured from the joints' positions after the previous one has landed.
            arm.Upper.rotation = Quaternion.FromToRotation(arm.Lower.position - shoulder, upperDir) * arm.Upper.rotation;

            Vector3 elbow = arm.Lower.position;
            Vector3 wrist = shoulder + along * reach;
            // The forearm turns last, from the elbow's new position, so that the hand lands on the
            // point at distance reach along the aim.
            arm.Lower.rotation = Quaternion.FromToRotation(arm.Hand.position - elbow, wrist - elbow) * arm.Lower.rotation;
        }

        // ---- the rigs -----------------------------------------------------------------------

        private static Rig RigOf(Player character)
        {
            if (character == null) return null;
            if (Rigs.TryGetValue(character, out Rig rig)) return rig;

            Animator animator = ModelAnimator(character);
            if (animator == null) return null;

            // Rigs without an upper chest bone fall back to the chest.
            Transform chest = animator.GetBoneTransform(HumanBodyBones.UpperChest) ?? animator.GetBoneTransform(HumanBodyBones.Chest);
            Arm left = MakeArm(animator, true);
            Arm right = MakeArm(animator, false);
            if (chest == null || left == null || right == null)
            {
                Log.WarnOnce("fist rig", "A character model has no humanoid arms to raise the fists with (a game update?).");
                return null;
            }

            // Capturing with the first model means every later character uses the fist of that
            // first avatar.
            CaptureFist(animator);       // once, from the first rig made

            rig = new Rig { Character = character, Animator = animator, Chest = chest, Left = left, Right = right };

            if (character == LocalPlayer.Instance)
            {
                // Only the local player's rig looks for the Arms object; other players' ArmsMesh
                // stays null and ShowArms does nothing for them.
                Transform arms = animator.transform.Find("Arms");
                rig.ArmsMesh = arms != null ? arms.GetComponent<ThirdPersonObject>() : null;
            }

            Rigs[character] = rig;
            return rig;
        }

        // The humanoid animator on the object named "model", else the first humanoid one that is not
        // the "camera_rig".
        private static Animator ModelAnimator(Player character)
        {
            Animator first = null;
            foreach (Animator animator in character.GetComponentsInChildren<Animator>(true))
            {
                if (animator == null || !animator.isHuman || animator.avatar == null) continue;
                // An animator named "model" wins even if another humanoid was found first.
                if (animator.gameObject.name == "model") return animator;
                if (first == null && animator.gameObject.name != "camera_rig") first = animator;
            }
            return first;
        }

        // The 15 finger bones per hand: thumb to little finger, each finger's three segments.
        private static readonly HumanBodyBones[] LeftFingers = { HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbDistal,
            HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal,
            HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal,
            HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal,
            HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal };
        private static readonly HumanBodyBones[] RightFingers = { HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal,
            HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal,
            HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal,
            HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal,
            HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal };

        private static Arm MakeArm(Animator animator, bool left)
        {
            Transform upper = animator.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
            Transform lower = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
            Transform hand = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            // Missing finger bones are allowed: their slots stay null and are skipped when posing.
            if (upper == null || lower == null || hand == null) return null;             // no full humanoid arm

            var bones = left ? LeftFingers : RightFingers;
            var fingers = new Transform[bones.Length];
            for (int i = 0; i < bones.Length; i++) fingers[i] = animator.GetBoneTransform(bones[i]);

            return new Arm { Left = left, Upper = upper, Lower = lower, Hand = hand,
                Fingers = fingers, BaseFingers = new Quaternion[bones.Length] };
        }

        // ---- the fist -----------------------------------------------------------------------

        // Reads the body's human pose, closes the finger muscles ("Stretched" to -1, or -0.6 for the
        // thumb, "Spread" to 0), writes the pose back and keeps the resulting finger rotations. The
        // whole hierarchy's local transforms are restored afterwards.
        private static void CaptureFist(Animator animator)
        {
            // Runs at most once: after a success or a failure every later call returns at once.
            if (_fistLeft != null || _fistFailed) return;

            Transform model = animator.transform;
            // Setting the human pose moves the body; everything under the model is put back after.
            Transform[] everything = model.GetComponentsInChildren<Transform>(true);
            // Everything under the model is saved, since SetHumanPose moves more than the fingers.
            Vector3[] bodyPositions = new Vector3[everything.Length];
            Quaternion[] bodyRotations = new Quaternion[everything.Length];
            for (int i = 0; i < everything.Length; i++)
            {
                bodyPositions[i] = everything[i].localPosition;
                bodyRotations[i] = everything[i].localRotation;
            }

            HumanPoseHandler handler = null;
            try
            {
                handler = new HumanPoseHandler(animator.avatar, model);
                HumanPose pose = default;
                handler.GetHumanPose(ref pose);

                string[] names = HumanTrait.MuscleName;      // in the order of pose.muscles
                for (int i = 0; i < names.Length && i < pose.muscles.Length; i++)
                {
                    string name = names[i];
                    // Only per-hand finger muscles are changed; every other muscle is written back
                    // as read.
                    if (!(name.StartsWith("Left ") || name.StartsWith("Right "))) continue;
                    bool thumb = name.Contains("Thumb");
                    if (!(thumb || name.Contains("Index") || name.Contains("Middle") || name.Contains("Ring") || name.Contains("Little"))) continue;

                    if (name.EndsWith("Stretched")) pose.muscles[i] = thumb ? -0.6f : -1f;     // a closed hand
                    else if (name.EndsWith("Spread")) pose.muscles[i] = 0f;                    // no spread
                }
                handler.SetHumanPose(ref pose);

                // The fingers are read straight after SetHumanPose, before the finally block
                // restores the body.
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
                handler?.Dispose();
                for (int i = 0; i < everything.Length; i++)
                {
                    // A transform destroyed during the capture is skipped when restoring.
                    if (everything[i] == null) continue;
                    everything[i].localPosition = bodyPositions[i];
                    everything[i].localRotation = bodyRotations[i];
                }
            }
        }

        private static Quaternion[] ReadFingers(Animator animator, HumanBodyBones[] bones)
        {
            var poses = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                Transform bone = animator.GetBoneTransform(bones[i]);
                poses[i] = bone != null ? bone.localRotation : Quaternion.identity;
            }
            return poses;
        }

        private static void ShowArms(Rig rig, bool show)
        {
            // Only changes are written, so ForceVisible is not set on every frame.
            if (rig.ArmsMesh == null || rig.ArmsShown == show) return;
            rig.ArmsShown = show;
            try
            {
                rig.ArmsMesh.ForceVisible = show;
            }
            catch (Exception e) { Log.Failure("Showing the local player's arms", e); }
        }

        private static void Prune(ClientGame game)
        {
            Gone.Clear();
            foreach (Player character in Rigs.Keys)
                if (character == null || !game.Players.Contains(character)) Gone.Add(character);
            foreach (Player character in Gone) Rigs.Remove(character);
        }

        private static void Clear()
        {
            // The local arms are hidden before the rigs are forgotten, so they are not left forced
            // visible.
            foreach (Rig rig in Rigs.Values)
                if (rig.Character != null) ShowArms(rig, false);
            Rigs.Clear();
        }

        // A status line for debugging: the state that decides whether a hand is up.
        public static string Describe()
        {
            LocalPlayer me = LocalPlayer.Instance;
            if (me == null || !Rigs.TryGetValue(me, out Rig rig)) return "no rig";

            // Reports only the left hand's offset.
            Vector3 fromChest = rig.Left.Hand.position - rig.Chest.position;
            return $"weight {rig.Weight:0.00}, fist {(_fistLeft != null ? "read" : _fistFailed ? "failed" : "not read")}, " +
                   $"arms shown {rig.ArmsShown}, left wrist {fromChest.ToString("0.00")} from the chest";
        }
    }
}

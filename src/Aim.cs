using UnityEngine;

namespace VoidCrewFleet
{
    /// Where the local player is looking, captured by a postfix on the game's own aim pass.
    internal static class Aim
    {
        // A captured aim older than this is ignored in favour of the main camera's.
        private const float FreshSeconds = 0.3f;

        /// <summary>
        /// Negative means no capture yet, so Get falls back to the camera until the first postfix
        /// runs.
        /// </summary>
        private static float _time = -1f;
        private static Vector3 _eye;
        private static Vector3 _forward;

        [GamePatch("PvP boarding rules", "CG.Client.Player.Interactions.RaycastHandler", "FindInteractable", PatchKind.Postfix)]
        private static void FindInteractablePostfix(Transform ___cameraTransform)
        {
            if (___cameraTransform == null) return;
            _eye = ___cameraTransform.position;
            _forward = ___cameraTransform.forward;
            // Unscaled time keeps freshness working while the game's time scale is paused or
            // slowed.
            _time = Time.unscaledTime;
        }

        /// The captured aim while it is fresh, else the main camera's own. Eye and direction travel
        /// together so one hint's raycast can never start from one frame and point from another.
        public static bool Get(out Vector3 eye, out Vector3 forward)
        {
            if (_time >= 0f && Time.unscaledTime - _time < FreshSeconds)
            {
                eye = _eye;
                forward = _forward;
                return true;
            }
            var camera = Camera.main;
            if (camera == null)
            {
                eye = Vector3.zero;
                forward = Vector3.forward;
                // False tells callers no aim exists; the zero eye and forward axis only keep the
                // outputs defined.
                return false;
            }
            eye = camera.transform.position;
            forward = camera.transform.forward;
            return true;
        }
    }
}

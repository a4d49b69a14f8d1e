// Plain stand-in for the game's client HUD and UI parts (CG.Client.Player.HUD, CG.Client.UI), written from the
// plug-in's calls; not the game's code.
using System;
using UnityEngine;

namespace CG.Client.Player.HUD
{
    // The voice-chat panel of the HUD, shown while its conditions are met.
    public class VoipPanelController : MonoBehaviour
    {
        public enum VoipPanelShowStates
        {
            ConditionNotMet
        }
    }
}

namespace CG.Client.UI
{
    // The full-screen fade between black and clear.
    public class FadeController : MonoBehaviour
    {
        // 1 = black, 0 = clear.
        public float Opacity = 1f;
        private float target = 1f;
        private float speed;
        private Action done;

        public void FadeToClear(Action onDone, float duration)
        {
            target = 0f;
            done = onDone;
            speed = duration > 0f ? 1f / duration : float.MaxValue;
            if (duration <= 0f)
            {
                Update();
            }
        }

        private void Update()
        {
            if (Opacity == target)
            {
                return;
            }
            Opacity = Mathf.MoveTowards(Opacity, target, speed * Time.deltaTime);
            if (speed == float.MaxValue)
            {
                Opacity = target;
            }
            if (Opacity == target && done != null)
            {
                Action callback = done;
                done = null;
                callback();
            }
        }
    }
}

// Plain stand-in for the game's Code.* classes and Utils.Localization, written from the plug-in's calls; not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Code.Gameplay.Player.HUD
{
    // Shows or hides a HUD part with the player's HUD toggle.
    public class HUD_ToggleBehavior : MonoBehaviour
    {
        public bool Shown { get; private set; } = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableUI(bool enable)
        {
            Shown = enable;
        }
    }
}

namespace Code.Gameplay.Sector
{
    // Where a ship comes out of the void in a sector.
    public class ImpulseEnterPoint
    {
        public Vector3 Position;
        public Vector3 LookDirectionPosition;
    }
}

namespace Code.Gameplay
{
}

namespace Utils.Localization
{
}

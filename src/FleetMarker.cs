using UnityEngine;

namespace VoidCrewFleet
{
    // The runtime asset registered to mark sessions that use this mod.
    internal sealed class FleetMarker : ScriptableObject
    {
    }
}

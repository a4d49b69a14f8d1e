// Plain stand-in for the game's sector asset (CG.Space.Sector), written from the plug-in's calls; not the game's code.
// Made here because no stand-in had it; it belongs with the other CG.Space types and may move there.
using Gameplay.Atmosphere;
using ResourceAssets;
using UnityEngine;

namespace CG.Space
{
    // A sector as an asset: its look, place on the map, air and where player ships come in.
    public class Sector : ScriptableObject
    {
        public string DisplayName = "";
        public CloneStarObjectRef EnvironmentObj;
        public Vector3 PositionAU;
        public AtmosphereValues Atmosphere;
        public Code.Gameplay.Sector.ImpulseEnterPoint PlayerShipEnterPoint;
    }
}

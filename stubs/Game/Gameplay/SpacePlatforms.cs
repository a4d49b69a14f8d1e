// Plain stand-in for the game's space platforms (Gameplay.SpacePlatforms), written from the
// plug-in's calls; not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Gameplay.SpacePlatforms
{
    // Something in space that characters and items stand on.
    public class SpacePlatform : MonoBehaviour
    {
        public Vector3 Velocity;
        public Vector3 AngularVelocity;

        public Vector3 Position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    // A platform that flies (a ship), with a physics scene of its own.
    public class MovingSpacePlatform : SpacePlatform
    {
        public string SimulationSceneName { get; private set; }

        private void Awake()
        {
            SetUpSimulationScene();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetUpSimulationScene()
        {
            SimulationSceneName = gameObject.name + " simulation";
        }

        // Moves the platform to a place at once, at rest.
        public void Teleport(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
            Velocity = Vector3.zero;
            AngularVelocity = Vector3.zero;
        }

        public void SetVelocity(Vector3 velocity, Vector3 angularVelocity)
        {
            Velocity = velocity;
            AngularVelocity = angularVelocity;
        }

        private void FixedUpdate()
        {
            transform.position += Velocity * Time.fixedDeltaTime;
        }
    }

    // The zone around a moving platform in which characters move with it.
    public class MovingPlatformInertiaZone : MonoBehaviour
    {
        public MovingSpacePlatform ConnectedPlatform;

        private void Awake()
        {
            if (ConnectedPlatform == null)
            {
                ConnectedPlatform = GetComponentInParent<MovingSpacePlatform>();
            }
        }
    }

    // A copy of an object in a platform's physics scene, linked to the object it stands for.
    public class ConnectedSimulationObject : MonoBehaviour
    {
        public GameObject ConnectedObject;
    }
}

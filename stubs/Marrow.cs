/*
 * Plain stand-in for the game's Il2CppSLZ.Marrow library: the player's rig, its physics rig and its
 * health, as components that the host attaches to transforms.
 */
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : Component
    {
        public PhysicsRig physicsRig;
        public Vector3 checkpointPosition;
        public Vector3 checkpointFwd;

        /// <summary>Moves the physics rig, with what is under it, to the position.</summary>
        public bool Teleport(Vector3 position, Vector3 forward, bool zeroVelocity)
        {
            physicsRig.transform.position = position;
            return true;
        }
    }

    public class PhysicsRig : Component
    {
    }

    public class Player_Health : Component
    {
        public bool alive = true;
    }
}

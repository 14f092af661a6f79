// Stand-in for Unity's physics and renderer components: data only, no simulation.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        /// <summary>
        /// Here centerOfMass is only a stored value that stays zero until set; Unity works it out
        /// from the colliders.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class FixedJoint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public static class Physics
    {
        static readonly HashSet<(Collider, Collider)> _ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) _ignored.Add((a, b));
            else { _ignored.Remove((a, b)); _ignored.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => _ignored.Contains((a, b)) || _ignored.Contains((b, a));
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds bounds { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }
}

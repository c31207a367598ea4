// Stand-in for Unity's 3D Collider and BoxCollider (stubs/Unity): only the members this project calls; plain settings, no 3D physics.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
    }
}

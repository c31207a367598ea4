// Stand-in for Unity's GeometryUtility (stubs/Unity): only the members this project calls; bounds of transformed points.
namespace UnityEngine
{
    public static class GeometryUtility
    {
        public static Bounds CalculateBounds(Vector3[] positions, Matrix4x4 transform)
        {
            if (positions == null || positions.Length == 0) return new Bounds();
            var b = new Bounds(transform.MultiplyPoint3x4(positions[0]), Vector3.zero);
            for (int i = 1; i < positions.Length; i++) b.Encapsulate(transform.MultiplyPoint3x4(positions[i]));
            return b;
        }
    }
}

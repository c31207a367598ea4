// Stand-in for Unity's renderers and particle system (stubs/Unity): only the members this project calls; renderers keep their settings and work out their world bounds, nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderers keep their settings and draw nothing; bounds turns localBounds into the
    /// axis-aligned world box round its eight moved corners. material clones the shared material on
    /// first read, and setting sharedMaterial starts sharing again. Property blocks are held as
    /// copies, so later changes to the caller's block reach the renderer only when set again.
    /// SpriteRenderer takes its box from the sprite, or outside Simple mode from size round the
    /// pivot, and MeshRenderer takes its box from its MeshFilter's mesh. ParticleSystem neither
    /// emits nor simulates, a particle's current size and colour are its start values where Unity
    /// applies lifetime changes, and ParticleSystemRenderer gives a zero-size box.
    /// </summary>
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[1];
        bool m_Instanced;
        MaterialPropertyBlock m_Block;

        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { m_Materials = new[] { value }; m_Instanced = false; } }
        // The first read makes this renderer its own copy of the shared material, as Unity does.
        public Material material
        {
            get
            {
                var shared = sharedMaterial;
                if (!m_Instanced && shared != null)
                {
                    m_Materials[0] = new Material(shared) { name = shared.name + " (Instance)" };
                    m_Instanced = true;
                }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public virtual Bounds localBounds => default;
        public virtual Bounds bounds => Transformed(localBounds, localToWorldMatrix);

        // Unity's GetPropertyBlock clears the block first, then copies what was set.
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_Block != null) properties.m_Sheet.CopyFrom(m_Block.m_Sheet);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_Block = properties == null ? null : new MaterialPropertyBlock();
            if (properties != null) m_Block.m_Sheet.CopyFrom(properties.m_Sheet);
        }

        // The box round the local box's eight corners once moved into the world.
        internal static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            var e = b.extents;
            var size = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z) * 2f;
            return new Bounds(m.MultiplyPoint3x4(b.center), size);
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        static Material s_Default;
        Sprite m_Sprite;
        Vector2 m_Size = Vector2.one;

        public SpriteRenderer()
        {
            if (s_Default == null) s_Default = new Material(Shader.Find("Universal Render Pipeline/2D/Sprite-Lit-Default")) { name = "Sprite-Lit-Default" };
            sharedMaterial = s_Default;
        }

        // A sprite set in Simple mode also sets the size, as Unity does.
        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; if (value != null && drawMode == SpriteDrawMode.Simple) m_Size = value.bounds.size; } }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get => m_Size; set => m_Size = value; }

        // The sprite's box (or, Sliced and Tiled, the size round the pivot), mirrored by the flips.
        public override Bounds localBounds
        {
            get
            {
                if (m_Sprite == null) return default;
                var b = m_Sprite.bounds;
                if (drawMode != SpriteDrawMode.Simple)
                {
                    var r = m_Sprite.rect;
                    var pivot = new Vector2(m_Sprite.pivot.x / r.width, m_Sprite.pivot.y / r.height);
                    b = new Bounds(new Vector3((0.5f - pivot.x) * m_Size.x, (0.5f - pivot.y) * m_Size.y, 0f), new Vector3(m_Size.x, m_Size.y, b.size.z));
                }
                var c = b.center;
                b.center = new Vector3(flipX ? -c.x : c.x, flipY ? -c.y : c.y, c.z);
                return b;
            }
        }
        public override Bounds bounds => m_Sprite == null ? new Bounds(transform.position, Vector3.zero) : base.bounds;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds localBounds
        {
            get { var filter = GetComponent<MeshFilter>(); return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default; }
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds localBounds => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    // Particles are what the host puts in with SetParticles; nothing is emitted or simulated.
    public sealed class ParticleSystem : Component
    {
        Particle[] m_Particles = Array.Empty<Particle>();
        ParticleSystemSimulationSpace m_Space;

        public int particleCount => m_Particles.Length;
        public MainModule main => new MainModule(this);

        public int GetParticles(Particle[] particles, int size)
        {
            int n = Math.Min(Math.Min(size, m_Particles.Length), particles.Length);
            Array.Copy(m_Particles, particles, n);
            return n;
        }

        public struct MainModule
        {
            readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_System.m_Space; set => m_System.m_Space = value; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public float rotation { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public Vector3 GetCurrentSize3D(ParticleSystem system) => startSize3D;
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
        }
    }
}

/*
 * Turns a stamp into a mesh of textured quads with world-space corners: one quad at the object, or
 * one per live particle when a Particle System is set. Vertex colours carry the tint:
 * premultiplied by intensity for Add, Raise and Gloss, and with the strength in alpha for Darken.
 * Picture picks the texture to sample, falling back to a generated soft disc. Prepare refills the
 * same scratch lists and the same owned mesh on every call, so a mesh it returned earlier is
 * overwritten by the next call. Print folds the inputs into a hash, and Changing flags live
 * particles, whose motion the hash does not see.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelraRel.LightsStudio
{
    /// <summary>
    /// A picture stamped into the light: added, darkened toward a colour, raised or glossed,
    /// at this object or at each live particle of a Particle System.
    /// </summary>
    [ExecuteAlways, DisallowMultipleComponent]
    [AddComponentMenu("2D Lights Studio/Studio Stamp")]
    public sealed class StudioStamp : MonoBehaviour
    {
        [Tooltip("Add puts light in, Darken takes the light under it toward Color, Raise lifts the light to Color only where it is dimmer, Gloss brightens the light under it where it comes from above: the sheen of something wet or polished.")]
        public StudioStampBlend blend;
        [Tooltip("The colour of the light, or for Darken the colour the light under it turns toward: black takes it away.")]
        [ColorUsage(showAlpha: false)] public Color color = Color.white;
        [Tooltip("How bright an Add or Raise stamp is; for Darken, how far it darkens, up to 1; for Gloss, how much brighter the sheen is than the light under it, at its brightest.")]
        [Min(0f)] public float intensity = 1f;
        [Tooltip("Width and height in world units, along this object's right and up axes; the object's scale multiplies them.")]
        public Vector2 size = new Vector2(2f, 2f);
        [Tooltip("Gloss: how tight the sheen is. Low, a broad soft shine as on a damp floor; high, a small bright one right under each lamp, as on water or ice.")]
        [Range(1f, 64f)] public float sharpness = 8f;

        [Tooltip("The picture. Empty: a soft round pool. Its colours times Color are the light it gives; its alpha is how much of it there is, so the edges of a soft picture fade out.")]
        public Texture2D texture;
        [Tooltip("Take the picture, its size, flip and colour from the Sprite Renderer on this object: the stamp has the sprite's shape and follows its animation. Texture and Size are not used then.")]
        public bool useSpriteRenderer;
        [Tooltip("Stamp the picture at every live particle of this Particle System instead of at this object, at each particle's size, colour and turn: sparks and embers that light the ground for almost nothing.")]
        public ParticleSystem particles;

        /// <summary>
        /// The one mesh this stamp owns; it is created on first use and destroyed in OnDestroy.
        /// </summary>
        Mesh m_Mesh;
        /// <summary>
        /// Particle read buffer; it grows to the next power of two and never shrinks.
        /// </summary>
        ParticleSystem.Particle[] m_Particles;
        /// <summary>
        /// Scratch lists kept across calls and cleared at the start of each Prepare.
        /// </summary>
        readonly List<Vector3> m_Positions = new List<Vector3>();
        readonly List<Vector2> m_Uvs = new List<Vector2>();
        readonly List<Color> m_Colors = new List<Color>();
        readonly List<int> m_Indices = new List<int>();
        /// <summary>
        /// Built once and shared by every stamp.
        /// </summary>
        static Texture2D s_Pool;

        /// <summary>The picture this stamp draws with.</summary>
        internal Texture Picture
        {
            get
            {
                // Sprite mode wins only when a sprite is actually assigned; otherwise the texture
                // is used, else the pool disc.
                if (useSpriteRenderer && TryGetComponent<SpriteRenderer>(out var sr) && sr.sprite != null)
                    return sr.sprite.texture;
                return texture != null ? texture : Pool;
            }
        }

        internal static Texture2D Pool
        {
            get
            {
                if (s_Pool != null)
                    return s_Pool;
                const int N = 64;
                // The last argument marks the texture as linear, so its alpha falloff is read
                // without sRGB conversion.
                s_Pool = new Texture2D(N, N, TextureFormat.RGBA32, false, true)
                {
                    name = "Studio Stamp Pool",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                var pixels = new Color32[N * N];
                for (int y = 0; y < N; y++)
                    for (int x = 0; x < N; x++)
                    {
                        // Pixel centres are mapped to -1..1. Alpha is (1 - r²)², which is 0 on and
                        // outside the unit circle. At column 48 of the middle row, r² ≈ 0.266, t ≈
                        // 0.734, and alpha comes out near 137; the centre pixel is about 255.
                        float dx = ((x + 0.5f) / N) * 2f - 1f;
                        float dy = ((y + 0.5f) / N) * 2f - 1f;
                        float t = Mathf.Clamp01(1f - (dx * dx + dy * dy));
                        var a = (byte)Mathf.RoundToInt(255f * t * t);
                        pixels[y * N + x] = new Color32(255, 255, 255, a);
                    }
                s_Pool.SetPixels32(pixels);
                // No mipmaps, and the CPU copy is released, so the pixels cannot be read back
                // afterwards.
                s_Pool.Apply(false, true);
                return s_Pool;
            }
        }

        /// <summary>
        /// Darken shows even with a black colour, because black is what it darkens toward; the
        /// other blends need some colour to add.
        /// </summary>
        internal bool Shows => intensity > 0f && (blend == StudioStampBlend.Darken || color.maxColorComponent > 0f);
        internal bool Changing => particles != null && particles.particleCount > 0;

        /// <summary>Writes this stamp's quads into a mesh and says where it reaches.</summary>
        internal bool Prepare(out Bounds box, out Mesh mesh)
        {
            mesh = null;
            box = default;
            if (!Shows)
                return false;

            m_Positions.Clear();
            m_Uvs.Clear();
            m_Colors.Clear();
            m_Indices.Clear();

            // Darken keeps the colour and puts its strength, clamped to 1, in alpha. The other
            // blends scale the colour by intensity: colour (1, 0.5, 0) at intensity 2 gives (2, 1,
            // 0, 1).
            var tint = blend == StudioStampBlend.Darken
                ? new Color(color.r, color.g, color.b, Mathf.Clamp01(intensity))
                : new Color(color.r * intensity, color.g * intensity, color.b * intensity, 1f);
            var uv = new Rect(0f, 0f, 1f, 1f);
            bool flipX = false, flipY = false;
            var half = 0.5f * size;
            var local = Vector2.zero;
            if (useSpriteRenderer && TryGetComponent<SpriteRenderer>(out var sr) && sr.sprite != null)
            {
                var sprite = sr.sprite;
                var sheet = sprite.texture;
                var r = sprite.textureRect;
                // The sprite's pixel rect is normalised to the sheet. A 32×32 sprite at (64, 0) on
                // a 256×128 sheet gives the UV rect (0.25, 0, 0.125, 0.25).
                uv = new Rect(r.x / sheet.width, r.y / sheet.height, r.width / sheet.width, r.height / sheet.height);
                // In sprite mode the half extents come from the sprite bounds, and the size field
                // is ignored.
                half = 0.5f * (Vector2)sprite.bounds.size;
                // The bounds centre includes the pivot offset, so an off-centre pivot still stamps
                // over what the sprite draws; a flip mirrors it about the pivot.
                flipX = sr.flipX;
                flipY = sr.flipY;
                local = sprite.bounds.center;
                if (flipX) local.x = -local.x;
                if (flipY) local.y = -local.y;
                tint = Tinted(tint, sr.color);
            }

            if (particles != null)
            {
                var n = particles.particleCount;
                // No live particles means no mesh, even when the stamp would otherwise show.
                if (n == 0)
                    return false;
                if (m_Particles == null || m_Particles.Length < n)
                    m_Particles = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(n)];
                // GetParticles returns how many it actually copied, and only that many are
                // stamped.
                n = particles.GetParticles(m_Particles, n);
                // With local simulation, particle positions are relative to the system's
                // transform; in any other space they are used as they are.
                var origin = particles.main.simulationSpace == ParticleSystemSimulationSpace.Local ? particles.transform : null;
                for (int i = 0; i < n; i++)
                {
                    var p = m_Particles[i];
                    var at = origin != null ? origin.TransformPoint(p.position) : p.position;
                    var scale = p.GetCurrentSize3D(particles);
                    // The rotation is negated and converted to radians. Here u is the quad's right
                    // axis, and (-u.y, u.x) is its up axis, 90° from it. The particle's size
                    // scales the half extents, and the object's scale does not apply.
                    var phi = -p.rotation * Mathf.Deg2Rad;
                    var u = new Vector2(Mathf.Cos(phi), Mathf.Sin(phi));
                    var c = Tinted(tint, p.GetCurrentColor(particles));
                    Quad(at, u * (half.x * scale.x), new Vector2(-u.y, u.x) * (half.y * scale.y), uv, flipX, flipY, c);
                }
            }
            else
            {
                // The local offset, which is the mirrored sprite centre or zero, goes through the
                // full transform, while lossyScale stretches the half extents.
                var centre = transform.TransformPoint(local);
                var right = transform.right * (half.x * transform.lossyScale.x);
                var up = transform.up * (half.y * transform.lossyScale.y);
                Quad(centre, right, up, uv, flipX, flipY, tint);
            }

            if (m_Mesh == null)
            {
                m_Mesh = new Mesh { name = "Studio Stamp", hideFlags = HideFlags.HideAndDontSave };
                m_Mesh.MarkDynamic();
            }
            // Cleared first so a smaller particle count can shrink the vertex buffers.
            m_Mesh.Clear();
            m_Mesh.SetVertices(m_Positions);
            m_Mesh.SetUVs(0, m_Uvs);
            m_Mesh.SetColors(m_Colors);
            // The last argument recalculates bounds, so the box read two lines below matches the
            // new world-space quads.
            m_Mesh.SetTriangles(m_Indices, 0, true);
            mesh = m_Mesh;
            box = m_Mesh.bounds;
            return true;
        }

        /// <summary>
        /// The colour multiplied in is converted to linear first. For Darken its alpha scales the
        /// strength in alpha; for the other blends its alpha scales the premultiplied RGB, and
        /// alpha stays 1.
        /// </summary>
        Color Tinted(Color tint, Color by)
        {
            var c = by.linear;
            if (blend == StudioStampBlend.Darken)
                return new Color(tint.r * c.r, tint.g * c.g, tint.b * c.b, tint.a * by.a);
            return new Color(tint.r * c.r * by.a, tint.g * c.g * by.a, tint.b * c.b * by.a, 1f);
        }

        /// <summary>
        /// Appends corners in the order bottom-left, bottom-right, top-right, top-left, as two
        /// triangles that share the diagonal from the first corner to the third. A flip swaps the U
        /// or V ends of the rect.
        /// </summary>
        void Quad(Vector3 centre, Vector3 right, Vector3 up, Rect uv, bool flipX, bool flipY, Color c)
        {
            int i = m_Positions.Count;
            m_Positions.Add(centre - right - up);
            m_Positions.Add(centre + right - up);
            m_Positions.Add(centre + right + up);
            m_Positions.Add(centre - right + up);
            float u0 = flipX ? uv.xMax : uv.xMin, u1 = flipX ? uv.xMin : uv.xMax;
            float v0 = flipY ? uv.yMax : uv.yMin, v1 = flipY ? uv.yMin : uv.yMax;
            m_Uvs.Add(new Vector2(u0, v0));
            m_Uvs.Add(new Vector2(u1, v0));
            m_Uvs.Add(new Vector2(u1, v1));
            m_Uvs.Add(new Vector2(u0, v1));
            for (int k = 0; k < 4; k++)
                m_Colors.Add(c);
            m_Indices.Add(i);
            m_Indices.Add(i + 1);
            m_Indices.Add(i + 2);
            m_Indices.Add(i);
            m_Indices.Add(i + 2);
            m_Indices.Add(i + 3);
        }

        /// <summary>
        /// Everything this stamp's light depends on, in one number.
        /// </summary>
        internal int Print()
        {
            // The particle system enters only as a reference, so moving particles leave the number
            // unchanged. Sprite fields count only in sprite mode.
            var h = default(System.HashCode);
            h.Add(transform.localToWorldMatrix);
            h.Add(blend);
            h.Add(texture);
            h.Add(useSpriteRenderer);
            h.Add(size);
            h.Add(color);
            h.Add(intensity);
            h.Add(sharpness);
            h.Add(particles);
            if (useSpriteRenderer && TryGetComponent<SpriteRenderer>(out var sr))
            {
                h.Add(sr.sprite);
                h.Add(sr.flipX);
                h.Add(sr.flipY);
                h.Add(sr.color);
            }
            return h.ToHashCode();
        }

        void OnEnable() => StudioRegistry.Enable(this);
        void OnDisable() => StudioRegistry.Disable(this);
        void OnDestroy()
        {
            if (m_Mesh != null)
            {
                // Destroy is only allowed in play mode; in the editor the mesh is destroyed
                // immediately.
                if (Application.isPlaying)
                    Destroy(m_Mesh);
                else
                    DestroyImmediate(m_Mesh);
            }
        }
    }
}

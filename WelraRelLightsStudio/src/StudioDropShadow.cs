using UnityEngine;
using UnityEngine.Rendering;

namespace WelraRel.LightsStudio {
    // A drop shadow behind a sprite: a second, darkened copy of the sprite's art, either leaning away from its foot or shifted aside. The caster's own pixels are the shape.
    //
    // With no light in From the shadow lies at Offset. A Directional light in From gives the direction and, by its Elevation, the length; a Point light makes the shadow point away from it, grow as the lamp comes level with the caster's height, and fade out toward the lamp's Range. Lean stands the shadow on the sprite's foot, with Tip Fade easing its far end; Shift moves the whole silhouette, for what flies or lies flat.
    //
    // The drawn copy lives on a hidden object that casts no shadows, receives none and uses no probes. Behind Sprite draws it on the sprite's own Sorting Layer, at its Order in Layer plus Order Offset; On Ground draws it on the Sorting Layer and at the Order in Layer set below.
    [ExecuteAlways, DisallowMultipleComponent, RequireComponent(typeof(SpriteRenderer)), AddComponentMenu("2D Lights Studio/Studio Drop Shadow")]
    public sealed class StudioDropShadow : MonoBehaviour {

        static readonly int s_MainTex = Shader.PropertyToID("_MainTex");
        static readonly int s_Color = Shader.PropertyToID("_Color");
        static readonly int s_TipFade = Shader.PropertyToID("_TipFade");
        /// <summary>
        /// Scratch arrays are shared by every shadow: the mesh is filled from them and they are
        /// refilled before each use.
        /// </summary>
        static readonly Vector3[] s_Corners = new Vector3[4];
        static readonly Vector2[] s_Uvs = new Vector2[4];
        // Distance along the length, 0 at the foot, for Tip Fade: the same two-triangle quad as the mesh.
        static readonly Vector2[] s_Along = { Vector2.zero, Vector2.zero, Vector2.right, Vector2.right };
        /// <summary>
        /// Two triangles, 0-1-2 and 0-2-3, make the quad from the corners in order.
        /// </summary>
        static readonly int[] s_Triangles = { 0, 1, 2, 0, 2, 3 };

        [SerializeField, HideInInspector] Shader m_Shader;
        /// <summary>
        /// One material serves every shadow. Per-shadow texture, colour and fade go through the
        /// property block.
        /// </summary>
        static Material s_Material;
        static MaterialPropertyBlock s_Block;
        SpriteRenderer m_Sprite;
        GameObject m_Drawn;
        MeshRenderer m_Renderer;
        Mesh m_Mesh;
        /// <summary>
        /// A hash of everything the drawn copy depends on. 0 forces the next Refresh to rebuild it.
        /// </summary>
        int m_Print;

        // The shadow's renderer while drawn, for tuning it by hand.
        public Renderer Shadow => m_Renderer;
        public bool IsDrawn => m_Renderer != null && m_Renderer.enabled;
        // The cast's current length and direction, for other looks to keep pace with the shadow. Zero with nothing drawn.
        public Vector2 Cast { get; private set; }

        [Tooltip("Lean: the shadow stands on the sprite's foot and leans away from the light, for what stands on the ground. Shift: the whole silhouette is moved aside, for what flies above the ground or lies flat on it.")]
        public StudioDropShadowShape shape;
        [Tooltip("The light the shadow falls away from. A Directional light gives its direction and, by its Elevation, its length. A Point light is followed: the shadow points away from it, grows as the lamp comes level with the object's Height, and fades out at the lamp's Range. Empty: the shadow lies at Offset.")]
        public StudioLight from;
        [Tooltip("With no light in From: where the top of a leaning shadow lies from its foot, or how far a shifted one is moved, in world units.")]
        public Vector2 offset = new Vector2(0.5f, -0.35f);
        [Tooltip("How tall the object stands (Lean) or how high it flies (Shift), in world units: with a light in From, what the shadow's length comes from. 0: as tall as the sprite is drawn."), Min(0f)]
        public float height = 0f;
        [Tooltip("The longest the shadow gets, in world units: a low sun or a lamp level with the object would throw it without end."), Min(0f)]
        public float maxLength = 4f;
        [Tooltip("The colour of the shadow."), ColorUsage(showAlpha: false)]
        public Color color = Color.black;
        [Tooltip("How dark the shadow is at its foot: 0 none, 1 solid."), Range(0f, 1f)]
        public float strength = 0.5f;
        [Tooltip("How much the shadow fades toward its far end: 0 the same all along, 1 gone at the tip."), Range(0f, 1f)]
        public float tipFade = 0.5f;
        [Tooltip("Behind Sprite: the shadow's Order in Layer, counted from the sprite's: -1 draws it just behind the sprite.")]
        public int orderOffset = -1;
        [Tooltip("Behind Sprite: on the sprite's own Sorting Layer, at its Order in Layer plus Order Offset. On Ground: on the Sorting Layer and at the Order in Layer set below, for a game that sorts its sprites by height or by Y: there a shadow just behind a tall thing would be drawn over the top of a lower thing it falls across.")]
        public StudioDropShadowSorting sorting;
        [Tooltip("On Ground: the Sorting Layer the shadow is drawn on.")]
        public int groundSortingLayer = 0;
        [Tooltip("On Ground: the shadow's Order in Layer: above the floor, below everything that stands on it.")]
        public int groundOrder = 0;

        void OnEnable() {
            m_Sprite = GetComponent<SpriteRenderer>();
            m_Print = 0; // No drawn copy from a session before: the next Refresh builds.
            Refresh();
        }

        void OnDisable() {
            if (m_Drawn != null) {
                Remove(m_Drawn);
                m_Drawn = null;
                m_Renderer = null;
            }
            if (m_Mesh != null) {
                Remove(m_Mesh);
                m_Mesh = null;
            }
            Cast = Vector2.zero;
        }

        void OnValidate() {
            // Only the stamp is cleared here; the rebuild itself happens in the next Refresh.
            if (isActiveAndEnabled)
                m_Print = 0;
        }

        /// <summary>
        /// Runs after Update and animation have moved the caster, so the shadow matches this
        /// frame's pose.
        /// </summary>
        void LateUpdate() => Refresh();

        public void Refresh() {
            if (m_Sprite == null)
                return;
            var art = m_Sprite.sprite;
            var fade = 1f;
            var cast = Vector2.zero;
            // The cast is laid first: it and its fade are part of what the drawn copy is keyed by.
            var ready = m_Sprite.enabled && art != null && strength > 0f && Lay(art, out cast, out fade) && fade > 0f;
            if (!ready) {
                if (m_Renderer != null)
                    m_Renderer.enabled = false;
                Cast = Vector2.zero;
                // A shadow that returns with the same stamp is rebuilt anyway.
                m_Print = 0;
                return;
            }
            var stamp = new System.HashCode();
            // The whole matrix covers position, rotation and scale. A moving light reaches the
            // stamp through cast and fade.
            stamp.Add(transform.localToWorldMatrix);
            stamp.Add(art);
            stamp.Add(m_Sprite.flipX);
            stamp.Add(m_Sprite.flipY);
            stamp.Add(m_Sprite.sortingLayerID);
            stamp.Add(m_Sprite.sortingOrder);
            stamp.Add(gameObject.layer);
            stamp.Add(cast);
            stamp.Add(fade);
            stamp.Add(shape);
            stamp.Add(color);
            stamp.Add(strength);
            stamp.Add(tipFade);
            stamp.Add(orderOffset);
            stamp.Add(sorting);
            stamp.Add(groundSortingLayer);
            stamp.Add(groundOrder);
            var value = stamp.ToHashCode();
            // A skip needs a live renderer: if the last Draw failed for lack of a shader, it is
            // retried.
            if (value == m_Print && m_Renderer != null && m_Renderer.enabled)
                return;
            m_Print = value;
            Cast = cast;
            Draw(art, cast, fade);
        }

        // The cast the shadow takes: the fixed offset with no light in From; otherwise the light's direction, with a length from the caster's height and the light's elevation or height, faded toward a point light's Range.
        bool Lay(Sprite art, out Vector2 cast, out float fade) {
            fade = 1f;
            if (from == null) {
                cast = offset;
                // A zero Offset means no shadow.
                return cast.sqrMagnitude > 1e-8f;
            }
            cast = Vector2.zero;
            if (!from.isActiveAndEnabled || !from.Shines)
                return false;
            // How tall what stands is: the Height fixed for it, or the sprite's art as drawn.
            var tall = height > 0f ? height : art.bounds.size.y * Mathf.Abs(transform.lossyScale.y);
            if (from.type == StudioLightType.Directional) {
                var toward = (Vector2)from.transform.up; // The beam's direction, where it shines
                // The length is the height over the tangent of the light's Elevation, capped by Max Length: the lower the light, the longer the shadow.
                var length = Mathf.Min(tall / Mathf.Tan(Mathf.Max(from.elevation, 1f) * Mathf.Deg2Rad), maxLength);
                cast = toward.normalized * length;
                return length > 1e-4f;
            }
            // A Point light is read from where it stands: the shadow falls away from it past the caster, and only within the lamp's Range.
            var away = Foot(art) - (Vector2)from.Ground;
            var distance = away.magnitude;
            // The caster stands right on the lamp or outside its Range: no shadow.
            if (distance < 1e-4f || distance >= from.range)
                return false;
            var clearance = from.height - tall;
            // Similar triangles: a lamp 3 high, a caster 1 tall, 2 away gives a clearance of 2 and
            // a reach of 1. A lamp at or below the caster's top throws Max Length.
            var reach = clearance > 1e-3f ? Mathf.Min(tall * distance / clearance, maxLength) : maxLength;
            cast = away / distance * reach;
            // Full strength up to three quarters of Range, then linear to 0: with a Range of 8, a
            // distance of 7 gives 0.5.
            fade = Mathf.Clamp01((from.range - distance) / (0.25f * from.range));
            return reach > 1e-4f;
        }

        // World position where the sprite's bottom edge sits at its horizontal middle. Flip is part of the pose, so a caster that turns has its shadow turn with it.
        Vector2 Foot(Sprite art) {
            var b = art.bounds;
            // A flip mirrors the art about its pivot: with flipY the drawn bottom is the art's max y, mirrored.
            return transform.TransformPoint(new Vector3(m_Sprite.flipX ? -b.center.x : b.center.x, m_Sprite.flipY ? -b.max.y : b.min.y, 0f));
        }

        void Draw(Sprite art, Vector2 cast, float fade) {
            if (m_Drawn == null) {
                // Not parented and left at the origin, because the corners are laid as world
                // positions.
                m_Drawn = new GameObject("Studio Drop Shadow (drawn)") { hideFlags = HideFlags.HideAndDontSave };
                m_Mesh = new Mesh { name = "Studio Drop Shadow", hideFlags = HideFlags.HideAndDontSave };
                m_Mesh.MarkDynamic();
                m_Drawn.AddComponent<MeshFilter>().sharedMesh = m_Mesh;
                m_Renderer = m_Drawn.AddComponent<MeshRenderer>();
                m_Renderer.shadowCastingMode = ShadowCastingMode.Off;
                m_Renderer.receiveShadows = false;
                m_Renderer.lightProbeUsage = LightProbeUsage.Off;
                m_Renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
            if (s_Material == null) {
                // The serialized shader comes first; in a player, Shader.Find sees only shaders
                // the build includes.
                var shader = m_Shader != null ? m_Shader : Shader.Find("4ssets/2D Lights Studio/Drop Shadow");
                if (shader == null) {
                    // With no shader nothing is drawn, and the stamp check retries every frame.
                    m_Renderer.enabled = false;
                    return;
                }
                s_Material = new Material(shader) { name = "Studio Drop Shadow", hideFlags = HideFlags.HideAndDontSave };
            }
            // Same corner order for both shapes: the first two corners at the foot, the last two at the tip, as s_Along marks them.
            var bounds = art.bounds;
            var sprScale = transform.lossyScale;
            var half = bounds.extents.x * Mathf.Abs(sprScale.x);
            var z = transform.position.z;
            if (shape == StudioDropShadowShape.Lean) {
                // The shadow stands on the foot, as wide as the sprite is drawn, and reaches from there along the cast.
                var at = Foot(art);
                var toward = cast.normalized;
                // The sign keeps across pointing right (x never negative), so the art's left edge
                // stays at corner 0 whether the shadow falls up or down.
                var across = new Vector2(-toward.y, toward.x) * (toward.y > 0f ? -1f : 1f) * half;
                s_Corners[0] = Place(at - across, z);
                s_Corners[1] = Place(at + across, z);
                s_Corners[2] = Place(at + across + cast, z);
                s_Corners[3] = Place(at - across + cast, z);
            } else {
                // The silhouette is drawn aside by the cast, around the middle of the sprite's art (mirrored about the pivot as Foot's) and turned as the sprite is.
                var mid = transform.TransformPoint(new Vector3(m_Sprite.flipX ? -bounds.center.x : bounds.center.x, m_Sprite.flipY ? -bounds.center.y : bounds.center.y, 0f)) + (Vector3)cast;
                var width = transform.right * half;
                var depth = transform.up * (bounds.extents.y * Mathf.Abs(sprScale.y));
                s_Corners[0] = mid - width - depth;
                s_Corners[1] = mid + width - depth;
                s_Corners[2] = mid + width + depth;
                s_Corners[3] = mid - width + depth;
            }
            var texture = art.texture;
            var rect = art.textureRect;
            // UVs are the sprite's rect within its texture, so atlas sprites sample only their own
            // part.
            var u0 = rect.xMin / texture.width;
            var u1 = rect.xMax / texture.width;
            var v0 = rect.yMin / texture.height;
            var v1 = rect.yMax / texture.height;
            // The corners are laid from unscaled axes, so mirroring comes from the UVs alone.
            // flipX or a negative X scale swaps u, and both together cancel.
            if (m_Sprite.flipX != (sprScale.x < 0f)) (u0, u1) = (u1, u0);
            if (m_Sprite.flipY != (sprScale.y < 0f)) (v0, v1) = (v1, v0);
            s_Uvs[0] = new Vector2(u0, v0); s_Uvs[1] = new Vector2(u1, v0); s_Uvs[2] = new Vector2(u1, v1); s_Uvs[3] = new Vector2(u0, v1);
            m_Mesh.Clear();
            m_Mesh.vertices = s_Corners;
            m_Mesh.uv = s_Uvs;
            m_Mesh.uv2 = s_Along; // The shader reads it: which end of the length each corner lies at.
            m_Mesh.triangles = s_Triangles;
            m_Mesh.RecalculateBounds();
            // The shadow follows the caster's layer, so camera culling masks treat both alike.
            m_Drawn.layer = gameObject.layer;
            m_Renderer.sharedMaterial = s_Material;
            // On the sprite's own sorting layer, one behind it; or on the sorting layer and order the game sorts by.
            var onGround = sorting == StudioDropShadowSorting.OnGround;
            // groundSortingLayer is a sorting layer ID; one that is not valid falls back to ID 0.
            m_Renderer.sortingLayerID = !onGround ? m_Sprite.sortingLayerID : SortingLayer.IsValid(groundSortingLayer) ? groundSortingLayer : 0;
            m_Renderer.sortingOrder = onGround ? groundOrder : m_Sprite.sortingOrder + orderOffset;
            if (s_Block == null) s_Block = new MaterialPropertyBlock();
            s_Block.Clear();
            s_Block.SetTexture(s_MainTex, texture);
            // Alpha carries the darkness: Strength times the point light's Range fade.
            s_Block.SetColor(s_Color, new Color(color.r, color.g, color.b, strength * fade));
            // A shifted silhouette is even throughout; only a leaning one fades toward its tip.
            s_Block.SetFloat(s_TipFade, shape == StudioDropShadowShape.Lean ? tipFade : 0f);
            m_Renderer.SetPropertyBlock(s_Block);
            m_Renderer.enabled = true;
        }

        static Vector3 Place(Vector2 at, float z) => new Vector3(at.x, at.y, z);

        static void Remove(Object what) {
            // Destroy is deferred to the end of the frame in play mode. In the editor it is not
            // allowed outside play mode, so DestroyImmediate is used there.
            if (Application.isPlaying)
                Destroy(what);
            else
                DestroyImmediate(what);
        }
    }
}

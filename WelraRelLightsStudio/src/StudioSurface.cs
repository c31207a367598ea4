using UnityEngine;

namespace WelraRel.LightsStudio
{
    /// <summary>
    /// Tells the lighting shader how a sprite stands: an upright face standing on the line
    /// at the bottom of what it draws, or a floor meeting the wall along its top, and for
    /// a face, how far it is turned to one side.
    /// </summary>
    [ExecuteAlways, DisallowMultipleComponent, RequireComponent(typeof(Renderer))]
    [AddComponentMenu("2D Lights Studio/Studio Surface")]
    public sealed class StudioSurface : MonoBehaviour
    {
        [Tooltip("Face: an upright face turned to the viewer in a three-quarter view, standing on the line at the bottom of what it draws. Floor: the floor in front of the back wall in a side view, meeting the wall along the top of what it draws.")]
        public StudioSurfaceKind kind;

        [Tooltip("Moves the line it stands on (Face: the bottom of what it draws; Floor: its top) up or down, in world units, when the picture has a margin or a lip.")]
        public float lineOffset;

        [Tooltip("Face: turns the face to one side, for the sides of an isometric block: the angle its bottom edge runs at on the screen, in degrees. Positive when the edge rises to the right (the face looks down the screen and to the right), negative when it rises to the left. 0: a face turned straight to the viewer. Isometric art drawn 2 to 1: 26.57 and -26.57.")]
        [Range(-75f, 75f)] public float turn;

        static MaterialPropertyBlock s_Block;
        static readonly int s_Surface = Shader.PropertyToID("_LsSurface");

        Renderer m_Renderer;

        // What was last told to the shader: told again only when it changes, so the
        // editor is not rewriting a property block every frame while a surface stands
        // still. Zero until the first tell.
        Vector4 m_Told;

        /// <summary>
        /// Turns within 0.01° count as straight. 26.57° gives a slope of about 0.5.
        /// </summary>
        internal float Slope => kind == StudioSurfaceKind.Face && Mathf.Abs(turn) > 0.01f ? Mathf.Tan(turn * Mathf.Deg2Rad) : 0f;
        /// <summary>
        /// The codes are 1 for a straight face, 2 for a floor, and 6 + slope / 4 for a turned face.
        /// At ±75° the slope is about ±3.73, so turned faces stay within about 5.07 to 6.93, clear
        /// of 1 and 2.
        /// </summary>
        internal float KindValue => kind == StudioSurfaceKind.Floor ? 2f : (Slope == 0f ? 1f : 6f + Slope / 4f);

        internal float Line
        {
            get
            {
                var bounds = m_Renderer.bounds;
                if (kind == StudioSurfaceKind.Floor)
                    return bounds.max.y + lineOffset;
                var slope = Slope;
                // For a turned face this is where the bottom edge line crosses x = 0. It runs
                // through the lowest corner: min.x when the edge rises to the right, max.x
                // otherwise. A slope of 0.5 with the bounds' min at (2, 0) gives -1.
                return bounds.min.y + lineOffset - slope * (slope > 0f ? bounds.min.x : bounds.max.x);
            }
        }

        internal Renderer Target => m_Renderer;

        void OnEnable()
        {
            m_Renderer = GetComponent<Renderer>();
            m_Told = Vector4.zero;
            StudioRegistry.Enable(this);
            Tell();
        }

        void OnDisable()
        {
            StudioRegistry.Disable(this);
            // Zero is also the value held before the first tell.
            Write(Vector4.zero);
        }

        void OnValidate() { if (isActiveAndEnabled) Tell(); }

        /// <summary>
        /// Runs after Update, so the bounds include this frame's movement and animation.
        /// </summary>
        void LateUpdate() => Tell();

        void Tell()
        {
            Write(new Vector4(KindValue, Line));
        }

        void Write(Vector4 value)
        {
            if (m_Renderer == null || value == m_Told)
                return;
            if (s_Block == null)
                s_Block = new MaterialPropertyBlock();
            // Reading the block first keeps whatever else is already set on this renderer.
            m_Renderer.GetPropertyBlock(s_Block);
            s_Block.SetVector(s_Surface, value);
            m_Renderer.SetPropertyBlock(s_Block);
            m_Told = value;
        }
    }
}

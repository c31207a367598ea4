using UnityEngine;

namespace WelraRel.LightsStudio
{
    // The limit of vision of an eye in the world: a point is seen if it is
    // near enough, within the viewing direction and across an unblocked
    // straight line to the eye.
    //
    // With Remember Explored the object keeps the sight's own memory: a
    // texture over Explored Area, so a place seen once stays dimmed to
    // Explored even after it is out of sight. The memory lives as long as the
    // object does: destroy it and the picture goes.
    [ExecuteAlways, DisallowMultipleComponent, AddComponentMenu("2D Lights Studio/Studio Sight")]
    public sealed class StudioSight : MonoBehaviour
    {
        // How high the eye is. Objects lower than this do not block the view.
        [Tooltip("How high the eye is, in world units. Objects lower than this " +
            "(Studio Occluder: Height) do not block the view.")]
        [Min(0f)] public float eyeHeight = 0f;

        // How far the eye sees.
        [Tooltip("How far the eye sees, in world units. The view fades out over the last part of it.")]
        [Min(0.1f)] public float range = 8f;

        // The angle seen, about the object's up axis: 360 is all round.
        [Tooltip("The angle seen, in degrees, about the object's up axis. 360 sees all round.")]
        [Range(1f, 360f)] public float fieldOfView = 360f;

        // What is always seen around the eye, whichever way it looks:
        // a character knows what stands right beside it.
        [Tooltip("What is always seen around the eye, whichever way it looks, in world units: a character " +
            "knows what stands right beside it.")]
        [Min(0f)] public float nearRadius = 0.75f;

        // How soft the edge of the view is where a wall cuts it off.
        [Tooltip("How soft the edge of the view is where a wall cuts it. 0 is a hard line.")]
        [Range(0f, 1f)] public float edgeSoftness = 0.3f;

        // How far past the wall face the eye looks: walls show, and what lies
        // behind them does not.
        [Tooltip("How far into a wall the view reaches from the face that is seen, in world units: walls show, " +
            "and what lies behind them does not.")]
        [Min(0f)] public float wallDepth = 0.5f;

        // What the unseen part of the picture is multiplied by: black hides it,
        // a dark tint keeps the shape of the level readable. With several
        // sights in a scene the first one's colour is used.
        [Tooltip("What the unseen part of the picture is multiplied by. Black hides it; a dark, cool colour leaves " +
            "the shape of the level readable. With several Studio Sights in a scene, the first one's colour is used.")]
        [ColorUsage(false)] public Color unseen = new Color(0.12f, 0.12f, 0.16f, 1f);

        // What explored places out of sight are multiplied by: between unseen and full view.
        [Tooltip("What explored places out of sight are multiplied by: between Unseen and full view.")]
        [ColorUsage(false)] public Color explored = new Color(0.42f, 0.42f, 0.48f, 1f);

        // The memory. Where it has been and in how much detail.
        [Tooltip("Remember what the eye has seen: a place seen once and out of sight now is dimmed to Explored, not " +
            "Unseen. A map of the level the player has walked, kept for as long as this object lives, and saved and " +
            "loaded from code (SaveExplored, LoadExplored).")]
        public bool rememberExplored;

        /// <summary>
        /// Resizing it resizes the texture, and the new texture starts out unseen: the memory is
        /// lost.
        /// </summary>
        [Tooltip("The part of the world the memory covers, in world units: the level's bounds. Places outside it are " +
            "never remembered.")]
        public Rect exploredArea = new Rect(-32f, -32f, 64f, 64f);

        [Tooltip("Memory texels per world unit. More keeps finer edges and takes more memory: 4 over a 64-unit " +
            "level is 256 x 256, a quarter of a megabyte.")]
        [Range(1, 16)] public int exploredDetail = 4;

        // The memory, alive while the object is: black is unseen, white explored.
        RenderTexture m_Explored;

        // A copy of it on the CPU, for IsExplored and for saving: read back
        // every quarter of a second while the memory is kept.
        byte[] m_ExploredCopy;
        int m_CopyWidth, m_CopyHeight;
        float m_NextRead;
        bool m_Reading;

        // The memory texture, created where it is asked for. Only the red
        // channel is kept (R8): one byte per texel.
        internal RenderTexture ExploredTexture
        {
            get
            {
                // 64 units at detail 4 gives 256 texels. 10.1 units gives 40.4, rounded up to 41.
                // Each side is kept within 1 to 4096.
                int width = Mathf.Clamp(Mathf.CeilToInt(exploredArea.width * exploredDetail), 1, 4096);
                int height = Mathf.Clamp(Mathf.CeilToInt(exploredArea.height * exploredDetail), 1, 4096);
                // A new size makes a new texture: the old memory and the CPU copy are dropped.
                if (m_Explored == null || m_Explored.width != width || m_Explored.height != height)
                {
                    ReleaseExplored();
                    m_Explored = new RenderTexture(width, height, 0, RenderTextureFormat.R8,
                        RenderTextureReadWrite.Linear);
                    m_Explored.name = "Studio Explored";
                    m_Explored.filterMode = FilterMode.Bilinear;
                    m_Explored.wrapMode = TextureWrapMode.Clamp;
                    // Neither saved with the scene nor shown, so it must be destroyed explicitly,
                    // which ReleaseExplored does.
                    m_Explored.hideFlags = HideFlags.HideAndDontSave;
                    m_Explored.Create();
                    // A new render texture holds undefined contents until cleared to black.
                    ClearTexture(m_Explored);
                    m_ExploredCopy = null;
                }
                return m_Explored;
            }
        }

        // Forget everything seen.
        public void ResetExplored()
        {
            if (m_Explored != null)
                ClearTexture(m_Explored);
            if (m_ExploredCopy != null)
                System.Array.Clear(m_ExploredCopy, 0, m_ExploredCopy.Length);
            StudioFeature.MarkChanged();
        }

        // Whether a world point has been seen, from the copy on the CPU (a
        // little behind the GPU).
        public bool IsExplored(Vector2 point)
        {
            // False until the first read back has filled the copy.
            if (m_ExploredCopy == null || !exploredArea.Contains(point))
                return false;
            // With an area from -32, 64 wide, over a 256-texel copy, x = 0 gives (32 / 64) * 256 =
            // texel 128. The clamp keeps rounding at the far edge in range.
            int x = Mathf.Clamp((int)((point.x - exploredArea.xMin) / exploredArea.width * m_CopyWidth), 0, m_CopyWidth - 1);
            int y = Mathf.Clamp((int)((point.y - exploredArea.yMin) / exploredArea.height * m_CopyHeight), 0, m_CopyHeight - 1);
            // Bilinear edges leave partial values. Half brightness and up counts as seen.
            return m_ExploredCopy[y * m_CopyWidth + x] >= 128;
        }

        // Share of the area seen.
        public float ExploredFraction
        {
            get
            {
                // Scans the whole copy on every call: 65,536 bytes at 256 x 256.
                if (m_ExploredCopy == null || m_ExploredCopy.Length == 0)
                    return 0f;
                int seen = 0;
                for (int i = 0; i < m_ExploredCopy.Length; i++)
                    if (m_ExploredCopy[i] >= 128)
                        seen++;
                return (float)seen / m_ExploredCopy.Length;
            }
        }

        // The memory as bytes: width and height as ints, then one byte per
        // texel, texel (0,0) at the exploredArea corner.
        public byte[] SaveExplored()
        {
            // Null before the first read back. Call RefreshExplored first to save straight away.
            if (m_ExploredCopy == null)
                return null;
            // 256 x 256 gives 8 + 65,536 = 65,544 bytes. BitConverter writes the sizes in the
            // machine's byte order.
            byte[] data = new byte[8 + m_ExploredCopy.Length];
            System.BitConverter.GetBytes(m_CopyWidth).CopyTo(data, 0);
            System.BitConverter.GetBytes(m_CopyHeight).CopyTo(data, 4);
            m_ExploredCopy.CopyTo(data, 8);
            return data;
        }

        // Put a saved memory back. A different size is scaled to the texture,
        // and the CPU copy waits for the next read back.
        public void LoadExplored(byte[] data)
        {
            if (data == null || data.Length < 8)
                return;
            int width = System.BitConverter.ToInt32(data, 0);
            int height = System.BitConverter.ToInt32(data, 4);
            // Bad data is ignored without a message, and the memory stays as it was.
            if (width <= 0 || height <= 0 || data.Length < 8 + width * height)
                return;
            // Linear, so the bytes go in unchanged, with no sRGB conversion.
            Texture2D upload = new Texture2D(width, height, TextureFormat.R8, false, true);
            upload.filterMode = FilterMode.Bilinear;
            upload.wrapMode = TextureWrapMode.Clamp;
            byte[] pixels = new byte[width * height];
            System.Array.Copy(data, 8, pixels, 0, pixels.Length);
            upload.SetPixelData(pixels, 0);
            upload.Apply(false);
            // Reading ExploredTexture creates the texture if needed. The blit scales the saved
            // picture to its size and replaces the whole memory.
            Graphics.Blit(upload, ExploredTexture);
            DestroyNow(upload);
            // Kept as the copy only when its size matches the texture. Otherwise IsExplored is
            // false until the next read back.
            m_ExploredCopy = width == m_Explored.width && height == m_Explored.height ? pixels : null;
            m_CopyWidth = width;
            m_CopyHeight = height;
        }

        // Keep the CPU copy a quarter of a second behind the GPU, asynchronously.
        // A request in flight is let finish before the next one is made.
        void Update()
        {
            // Only while remembering and once the texture exists. Without async read back support,
            // Update never fills the copy.
            if (!rememberExplored || m_Explored == null || m_Reading || Time.unscaledTime < m_NextRead
                || !SystemInfo.supportsAsyncGPUReadback)
                return;
            m_Reading = true;
            m_NextRead = Time.unscaledTime + 0.25f;
            // Sizes are taken now because the texture may be recreated at another size before the
            // callback runs.
            int width = m_Explored.width, height = m_Explored.height;
            UnityEngine.Rendering.AsyncGPUReadback.Request(m_Explored, 0,
                TextureFormat.R8, request =>
            {
                // Cleared first, so an error or a destroyed object still lets the next read go
                // out.
                m_Reading = false;
                if (request.hasError || this == null)
                    return;
                var pixels = request.GetData<byte>(0);
                if (m_ExploredCopy == null || m_ExploredCopy.Length != pixels.Length)
                    m_ExploredCopy = new byte[pixels.Length];
                pixels.CopyTo(m_ExploredCopy);
                m_CopyWidth = width;
                m_CopyHeight = height;
            });
        }

        // For code that needs the exact copy at once (saving right after a
        // scene change): reads the texture back synchronously.
        public void RefreshExplored()
        {
            if (m_Explored == null)
                return;
            var request = UnityEngine.Rendering.AsyncGPUReadback.Request(m_Explored, 0, TextureFormat.R8);
            // Blocks until the GPU has finished, stalling the frame.
            request.WaitForCompletion();
            if (request.hasError)
                return;
            m_ExploredCopy = request.GetData<byte>(0).ToArray();
            m_CopyWidth = m_Explored.width;
            m_CopyHeight = m_Explored.height;
        }

        static void ClearTexture(RenderTexture texture)
        {
            var previous = RenderTexture.active;
            RenderTexture.active = texture;
            GL.Clear(false, true, Color.clear); // black: unseen
            RenderTexture.active = previous;
        }

        void ReleaseExplored()
        {
            if (m_Explored != null)
            {
                m_Explored.Release();
                DestroyNow(m_Explored);
                m_Explored = null;
            }
        }

        static void DestroyNow(Object o)
        {
            // Destroy is deferred to the end of the frame and works only in play mode. Outside
            // play mode DestroyImmediate is needed.
            if (Application.isPlaying)
                Destroy(o);
            else
                DestroyImmediate(o);
        }

        void OnDestroy() => ReleaseExplored();

        void OnEnable() => StudioRegistry.Enable(this);
        void OnDisable() => StudioRegistry.Disable(this);

        // Whether a world point is seen: close enough, inside the viewing
        // direction (about its own up axis, in 2D) and across an unblocked
        // straight line.
        public bool Sees(Vector2 point)
        {
            Vector2 origin = transform.position;
            Vector2 toPoint = point - origin;
            float distance = toPoint.magnitude;
            if (distance > range)
                return false;
            // The eye's own point is seen, and a zero vector has no angle to test.
            if (distance < 1e-4f)
                return true;
            // Inside nearRadius the direction is ignored, but range and the wall check still
            // apply. The angle is measured from up, so 90 sees 45 degrees to each side.
            if (fieldOfView < 360f && distance > nearRadius
                && Vector2.Angle(transform.up, toPoint) > 0.5f * fieldOfView)
                return false;
            return StudioLineOfSight.Clear(origin, point, eyeHeight, null, 0f);
        }
    }
}

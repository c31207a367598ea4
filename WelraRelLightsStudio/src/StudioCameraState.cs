using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace WelraRel.LightsStudio
{
    /// <summary>
    /// Everything the studio keeps PER CAMERA between frames.
    /// </summary>
    internal sealed class StudioCameraState
    {
        /// <summary>Frames begun so far.</summary>
        public int Frame { get; private set; }

        /// <summary>The last two maps: <c>Current</c> and the one before it.</summary>
        readonly RTHandle[] m_Maps = new RTHandle[2];

        int m_Current;

        /// <summary>
        /// The far cascades, one per level, with the key and probes each was traced
        /// against. The keys are compared rather than latched, so a level whose texture
        /// was reallocated is never reported as kept.
        /// </summary>
        readonly RTHandle[] m_Levels = new RTHandle[8];

        /// <summary>
        /// The key each level was last traced against, compared in LevelFor.
        /// </summary>
        readonly Vector4[] m_LevelKeys = new Vector4[8];

        /// <summary>The probes each level was traced against.</summary>
        readonly Vector4[] m_LevelProbes = new Vector4[8];

        /// <summary>
        /// Set by LevelFor and cleared by ForgetLevels.
        /// </summary>
        readonly bool[] m_LevelKept = new bool[8];

        public StudioShadowCache Shadows { get; } = new StudioShadowCache();

        /// <summary>The grid this frame runs on.</summary>
        public StudioGrid Grid { get; private set; }

        /// <summary>
        /// Left at its default value until the second Begin.
        /// </summary>
        public StudioGrid PreviousGrid { get; private set; }

        /// <summary>
        /// False after Release and on the first frame, and false again whenever the map that was
        /// Current last frame did not exist.
        /// </summary>
        public bool HasHistory => m_HasFrame && m_Maps[1 - m_Current] != null;

        public RTHandle Current => m_Maps[m_Current];
        public RTHandle Previous => m_Maps[1 - m_Current];

        /// <summary>The per-class plane this frame produced: the map's sibling.</summary>
        public RTHandle Classes => m_Classes;
        RTHandle m_Classes;

        bool m_HasFrame;

        public void Begin(in StudioGrid grid, bool contact)
        {
            // Read before the flip below: this is the map written last frame, which is about to
            // become Previous. Moving it after the flip would test the wrong slot.
            m_HasFrame = m_Maps[m_Current] != null;
            Frame++;
            PreviousGrid = Grid;
            Grid = grid;

            // The flip comes before allocation, so Current is always the target being written. On
            // the first frame the index goes from 0 to 1, Previous stays null and HasHistory is
            // false.
            m_Current = 1 - m_Current;
            var desc = new RenderTextureDescriptor(grid.Width, grid.Height, StudioFormats.Light, 0);
            RenderingUtils.ReAllocateHandleIfNeeded(
                ref m_Maps[m_Current], desc, FilterMode.Bilinear, TextureWrapMode.Clamp, 1, 0,
                "_LightsStudioMap");

            // Classes use four masks with contact, two without.
            desc.graphicsFormat = contact ? StudioFormats.FourMasks : StudioFormats.TwoMasks;
            // Sized like the map. Toggling contact changes the format and so forces a
            // reallocation.
            RenderingUtils.ReAllocateHandleIfNeeded(
                ref m_Classes, desc, FilterMode.Point, TextureWrapMode.Clamp, 1, 0,
                "_LightsStudioClasses");
        }

        /// <summary>The per-class DIRECTIONS this frame produced: the class map's sibling.
        /// Released the frame it falls out of demand.</summary>
        public RTHandle DirectionsFor(bool wanted)
        {
            if (!wanted)
            {
                m_Directions?.Release();
                m_Directions = null;
                return null;
            }

            // Uses Grid, so this must run after Begin for the frame.
            var desc = new RenderTextureDescriptor(Grid.Width, Grid.Height, StudioFormats.Light, 0);
            RenderingUtils.ReAllocateHandleIfNeeded(
                ref m_Directions, desc, FilterMode.Bilinear, TextureWrapMode.Clamp, 1, 0,
                "_LightsStudioDirections");
            return m_Directions;
        }
        RTHandle m_Directions;

        readonly RTHandle[] m_Direct = new RTHandle[2];
        int m_DirectCurrent;
        bool m_DirectKept;
        StudioGrid m_DirectGrid;

        /// <summary>
        /// The current direct shadow target for this camera, allocated on the grid the
        /// frame needs. Also reports the PREVIOUS iteration and whether it is kept.
        ///
        /// A grid change means the old contents are in the old grid's taps; they must not
        /// be read as matching the new grid.
        /// </summary>
        public RTHandle DirectFor(in StudioGrid grid, out RTHandle last, out Vector2Int shift, out bool kept)
        {
            // Flip first, so that last is the target this method returned on the previous call.
            m_DirectCurrent = 1 - m_DirectCurrent;
            var desc = new RenderTextureDescriptor(grid.Width, grid.Height, StudioFormats.Light, 0);
            RenderingUtils.ReAllocateHandleIfNeeded(
                ref m_Direct[m_DirectCurrent], desc, FilterMode.Point, TextureWrapMode.Clamp, 1, 0,
                "_LightsStudioDirect");
            last = m_Direct[1 - m_DirectCurrent];

            // The texel comparison is approximate, but the size must match exactly, because the
            // old contents sit in the old grid's taps.
            kept = m_DirectKept
                && last != null
                && m_DirectGrid.SameSize(in grid)
                && Mathf.Approximately(m_DirectGrid.Texel, grid.Texel);

            // Whole-texel shift to carry the previous iteration onto this grid. Zero when
            // nothing is kept.
            shift = kept
                ? Vector2Int.RoundToInt((grid.Origin - m_DirectGrid.Origin) / grid.Texel)
                : Vector2Int.zero;

            m_DirectGrid = grid;
            // ForgetDirect only blocks reuse for the next call, since this sets the flag again
            // straight after.
            m_DirectKept = true;
            return m_Direct[m_DirectCurrent];
        }

        /// <summary>Forget the kept direct map, so the next frame does not reuse it.</summary>
        public void ForgetDirect()
        {
            m_DirectKept = false;
        }

        /// <summary>Forget the retained FAR cascades: the scene under them changed.</summary>
        public void ForgetLevels()
        {
            System.Array.Clear(m_LevelKept, 0, m_LevelKept.Length);
        }

        /// <summary>
        /// Whether the same nonzero print has now held for at least the given number of
        /// frames.
        /// </summary>
        public bool Settle(int print, int frames = 60)
        {
            // The count resets on any change or on a zero print. With frames = 60 the first true
            // comes on the 61st call in a row with the same print. Calls are counted, not frames,
            // so call once per frame.
            m_PrintHeld = print != 0 && print == m_Print ? m_PrintHeld + 1 : 0;
            m_Print = print;
            return print != 0 && m_PrintHeld >= frames;
        }

        /// <summary>
        /// Uses a fixed 60 no matter what count was passed to Settle.
        /// </summary>
        public bool Still => m_Print != 0 && m_PrintHeld >= 60;
        int m_Print;

        int m_PrintHeld;

        /// <summary>Kept textures and the key they were made for, by slot.</summary>
        readonly Dictionary<int, KeptSet> m_Kept = new Dictionary<int, KeptSet>();

        /// <summary>
        /// Holds up to four textures. Only the first count of them belong to the valid set.
        /// </summary>
        sealed class KeptSet
        {
            public int key, count;
            public bool valid;
            public readonly RTHandle[] textures = new RTHandle[4];
        }

        public RTHandle SightFor(bool wanted)
        {
            if (!wanted)
            {
                m_Sight?.Release();
                m_Sight = null;
                return null;
            }

            var desc = new RenderTextureDescriptor(Grid.Width, Grid.Height, StudioFormats.Mask, 0);
            RenderingUtils.ReAllocateHandleIfNeeded(
                ref m_Sight, desc, FilterMode.Bilinear, TextureWrapMode.Clamp, 1, 0,
                "_LightsStudioSight");
            return m_Sight;
        }
        RTHandle m_Sight;

        /// <summary>
        /// The debug map, allocated only while debug vision is wanted and released the
        /// frame it is not.
        /// </summary>
        public RTHandle DebugFor(bool wanted)
        {
            if (!wanted)
            {
                m_Debug?.Release();
                m_Debug = null;
                return null;
            }

            var desc = new RenderTextureDescriptor(Grid.Width, Grid.Height, GraphicsFormat.R8G8B8A8_SRGB, 0);
            RenderingUtils.ReAllocateHandleIfNeeded(
                ref m_Debug, desc, FilterMode.Bilinear, TextureWrapMode.Clamp, 1, 0,
                "_LightsStudioDebug");
            return m_Debug;
        }
        RTHandle m_Debug;

        /// <summary>
        /// Sized by the caller rather than by Grid.
        /// </summary>
        public RTHandle SolidsFor(int width, int height)
        {
            var desc = new RenderTextureDescriptor(width, height, GraphicsFormat.R8G8B8A8_UNorm, 0);
            RenderingUtils.ReAllocateHandleIfNeeded(
                ref m_Solids, desc, FilterMode.Point, TextureWrapMode.Clamp, 1, 0,
                "_LightsStudioSolids");
            return m_Solids;
        }
        RTHandle m_Solids;

        public RTHandle SurfacesFor(int width, int height)
        {
            var desc = new RenderTextureDescriptor(width, height, GraphicsFormat.R32G32_SFloat, 0);
            RenderingUtils.ReAllocateHandleIfNeeded(
                ref m_Surfaces, desc, FilterMode.Point, TextureWrapMode.Clamp, 1, 0,
                "_LightsStudioSurfaces");
            return m_Surfaces;
        }
        RTHandle m_Surfaces;

        /// <summary>Release every target this camera holds.</summary>
        public void Release()
        {
            m_Surfaces?.Release();
            m_Surfaces = null;
            m_Solids?.Release();
            m_Solids = null;
            m_Classes?.Release();
            m_Classes = null;
            m_Directions?.Release();
            m_Directions = null;
            m_Debug?.Release();
            m_Debug = null;
            m_Sight?.Release();
            m_Sight = null;
            ReleaseKept();
            for (int i = 0; i < m_Maps.Length; i++) { m_Maps[i]?.Release(); m_Maps[i] = null; }
            for (int i = 0; i < m_Levels.Length; i++) { m_Levels[i]?.Release(); m_Levels[i] = null; }
            for (int i = 0; i < m_Direct.Length; i++) { m_Direct[i]?.Release(); m_Direct[i] = null; }
            m_DirectKept = false;
            Shadows.Release();
            // Clears the kept flags as well, so that reallocated levels start unkept.
            ForgetLevels();
            m_HasFrame = false;
        }

        /// <summary>The far cascade for a level, and whether it is kept: the texture must
        /// not have been reallocated and the key and probes must match those it was
        /// traced against.</summary>
        public RTHandle LevelFor(int level, int width, int height, Vector4 key, Vector4 probes, out bool kept)
        {
            var desc = new RenderTextureDescriptor(width, height, StudioFormats.Light, 0);
            bool reallocated = RenderingUtils.ReAllocateHandleIfNeeded(
                ref m_Levels[level], desc, FilterMode.Bilinear, TextureWrapMode.Clamp, 1, 0f,
                "_LightsStudioFarCascade");
            // The old key and probes are compared before they are overwritten. A reallocation
            // always drops the level, because its fresh texture holds nothing.
            kept = !reallocated && m_LevelKept[level]
                && m_LevelKeys[level] == key && m_LevelProbes[level] == probes;
            m_LevelKeys[level] = key;
            m_LevelProbes[level] = probes;
            // Any call counts as a trace, so the next call with the same key can report kept. Only
            // ForgetLevels or Release clears this. The level must be 0 to 7.
            m_LevelKept[level] = true;
            return m_Levels[level];
        }

        void ReleaseKept()
        {
            foreach (var kept in m_Kept.Values)
            {
                foreach (var texture in kept.textures)
                {
                    texture?.Release();
                }
            }
            m_Kept.Clear();
        }

        /// <summary>Whether the slot holds a valid kept set for this key and count. The
        /// textures stay OWNED by the kept set.</summary>
        public bool Kept(int slot, int key, int count, out RTHandle[] textures)
        {
            textures = null;
            if (!m_Kept.TryGetValue(slot, out var kept)
                || !kept.valid || kept.key != key || kept.count != count)
            {
                return false;
            }
            // Only the first count textures are checked, but the whole four-entry array is handed
            // out.
            for (int i = 0; i < count; i++)
            {
                // Never hand out a texture the kept set has lost.
                if (kept.textures[i] == null)
                {
                    return false;
                }
            }
            textures = kept.textures;
            return true;
        }

        /// <summary>One texture of the slot's kept set, allocated as asked. The set stays
        /// invalid until <see cref="MarkKept"/>.</summary>
        public RTHandle KeepIn(int slot, int which, int width, int height, GraphicsFormat format,
            FilterMode filter)
        {
            if (!m_Kept.TryGetValue(slot, out var kept))
            {
                m_Kept[slot] = kept = new KeptSet();
            }
            // The set is invalidated before a texture is rewritten, so a half-rebuilt set is never
            // reported by Kept.
            kept.valid = false;
            var desc = new RenderTextureDescriptor(width, height, format, 0);
            // which must be 0 to 3.
            RenderingUtils.ReAllocateHandleIfNeeded(
                ref kept.textures[which], desc, filter, TextureWrapMode.Clamp, 1, 0f,
                "_LightsStudioKept");
            return kept.textures[which];
        }

        /// <summary>Mark the slot's kept set valid for this key and count, releasing the
        /// textures beyond the count.</summary>
        public void MarkKept(int slot, int key, int count)
        {
            // Throws if KeepIn was never called for this slot.
            var kept = m_Kept[slot];
            kept.key = key;
            kept.count = count;
            kept.valid = true;
            // Textures beyond the count are released here, so a set shrunk from four to two frees
            // its last two.
            for (int i = count; i < kept.textures.Length; i++)
            {
                kept.textures[i]?.Release();
                kept.textures[i] = null;
            }
        }

        public void DropKept(int slot)
        {
            if (m_Kept.TryGetValue(slot, out var kept))
            {
                foreach (var texture in kept.textures)
                {
                    texture?.Release();
                }
                m_Kept.Remove(slot);
            }
        }
    }
}

/*
 * Collects this object's renderers, and optionally its children's, along with every UI Graphic. It
 * pushes the amount to the renderers as the shader float _LsUnlit through a shared property block.
 * For each graphic, Shape hands out a mesh in the rect's own coordinates: the TextMeshPro mesh for
 * text, or a cached quad for an image or a raw image. Refresh is the one place the arrays are
 * rebuilt: it clears the old renderers, gathers again, drops the cached quads, and sizes the quad
 * arrays to match Graphics. Disabling sets the float back to 0 and frees the quads.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WelraRel.LightsStudio
{
    /// <summary>
    /// Keeps this object's renderers and every UI graphic underneath out of the light,
    /// so a board or a sign keeps its colours whatever the room does.
    /// </summary>
    [ExecuteAlways, DisallowMultipleComponent]
    [AddComponentMenu("2D Lights Studio/Studio Unlit")]
    public sealed class StudioUnlit : MonoBehaviour
    {
        [Tooltip("How far this is kept out of the light: 1 shows it exactly as drawn, 0.5 lets half of the light and dark through, 0 lights it like everything else.")]
        [Range(0f, 1f)] public float amount = 1f;

        [Tooltip("Also covers the renderers and the UI of every child object, so one component on the root of a foreground or a canvas is enough.")]
        public bool includeChildren = true;

        internal Renderer[] Targets { get; private set; } = Array.Empty<Renderer>();
        internal UnityEngine.UI.Graphic[] Graphics { get; private set; } = Array.Empty<UnityEngine.UI.Graphic>();
        /// <summary>
        /// Index-aligned with Targets; true where that renderer's object has a TMP_Text.
        /// </summary>
        internal bool[] TargetIsText { get; private set; } = Array.Empty<bool>();
        /// <summary>
        /// Index-aligned with Graphics. Each print is a hash of the rect and UV the quad was last
        /// built from.
        /// </summary>
        Mesh[] m_Quads = Array.Empty<Mesh>();
        int[] m_QuadPrints = Array.Empty<int>();
        static MaterialPropertyBlock s_Block;
        static readonly int s_Unlit = Shader.PropertyToID("_LsUnlit");
        /// <summary>
        /// Static scratch arrays shared by all instances, refilled before each quad rebuild.
        /// </summary>
        static readonly Vector3[] s_Corners = new Vector3[4];
        static readonly Vector2[] s_Uvs = new Vector2[4];
        static readonly int[] s_Triangles = { 0, 1, 2, 0, 2, 3 };

        /// <summary>This graphic as a mesh in its own rect's coordinates: a quad of the image on a
        /// plain UI graphic, the text mesh on a text one. False when it draws nothing: inactive,
        /// faded out, on an overlay canvas, or neither an image, a raw image nor text.</summary>
        internal bool Shape(int index, out Mesh mesh, out Texture texture, out bool text)
        {
            mesh = null;
            texture = null;
            text = false;
            var graphic = Graphics[index];
            // A graphic counts only when it is active, on a canvas, visible through its alpha, and
            // under a root canvas that is not screen-space overlay.
            if (graphic == null || !graphic.isActiveAndEnabled || graphic.canvas == null || graphic.color.a <= 0f || graphic.canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
                return false;
            // Text and text submeshes hand back their own mesh and their material's main texture;
            // an empty mesh or a missing texture counts as drawing nothing.
            if (graphic is TMP_Text tmp)
            {
                mesh = tmp.mesh;
                texture = tmp.fontSharedMaterial != null ? tmp.fontSharedMaterial.mainTexture : null;
                text = true;
                return mesh != null && texture != null && mesh.vertexCount > 0;
            }
            if (graphic is TMP_SubMeshUI submesh)
            {
                mesh = submesh.mesh;
                texture = submesh.sharedMaterial != null ? submesh.sharedMaterial.mainTexture : null;
                text = true;
                return mesh != null && texture != null && mesh.vertexCount > 0;
            }
            // By default the quad is the whole rect in white. Only a Simple Image with a sprite
            // samples the sprite's sub-rect; every other Image type stays a plain white quad.
            var uv = new Rect(0f, 0f, 1f, 1f);
            texture = Texture2D.whiteTexture;
            if (graphic is Image image)
            {
                if (image.sprite != null && image.type == Image.Type.Simple)
                {
                    var sprite = image.sprite;
                    texture = sprite.texture;
                    var rect = sprite.textureRect;
                    uv = new Rect(rect.x / texture.width, rect.y / texture.height, rect.width / texture.width, rect.height / texture.height);
                }
            }
            else if (graphic is RawImage raw)
            {
                texture = raw.texture != null ? raw.texture : Texture2D.whiteTexture;
                uv = raw.uvRect;
            }
            else
                return false;

            var area = graphic.rectTransform.rect;
            var h = default(System.HashCode);
            h.Add(area);
            h.Add(uv);
            int print = h.ToHashCode();
            if (m_Quads[index] == null)
            {
                m_Quads[index] = new Mesh { name = "Studio Unlit Graphic", hideFlags = HideFlags.HideAndDontSave };
                // Storing the complement of the print guarantees a mismatch, so a new mesh is
                // filled on this same call.
                m_QuadPrints[index] = ~print;
            }
            if (m_QuadPrints[index] != print)
            {
                m_QuadPrints[index] = print;
                // Corners run counter-clockwise from bottom-left in rect-local units and are
                // rebuilt only when the rect or UV changed.
                s_Corners[0] = new Vector3(area.xMin, area.yMin, 0f);
                s_Corners[1] = new Vector3(area.xMax, area.yMin, 0f);
                s_Corners[2] = new Vector3(area.xMax, area.yMax, 0f);
                s_Corners[3] = new Vector3(area.xMin, area.yMax, 0f);
                s_Uvs[0] = new Vector2(uv.xMin, uv.yMin);
                s_Uvs[1] = new Vector2(uv.xMax, uv.yMin);
                s_Uvs[2] = new Vector2(uv.xMax, uv.yMax);
                s_Uvs[3] = new Vector2(uv.xMin, uv.yMax);
                var q = m_Quads[index];
                q.Clear();
                q.vertices = s_Corners;
                q.uv = s_Uvs;
                q.triangles = s_Triangles;
            }
            mesh = m_Quads[index];
            return true;
        }

        /// <summary>
        /// Destroys every cached quad and empties both parallel arrays, so they must be reallocated
        /// before Shape is called again.
        /// </summary>
        void DropQuads()
        {
            foreach (var mesh in m_Quads)
                if (mesh != null)
                {
                    if (Application.isPlaying)
                        Destroy(mesh);
                    else
                        DestroyImmediate(mesh);
                }
            m_Quads = Array.Empty<Mesh>();
            m_QuadPrints = Array.Empty<int>();
        }

        public void Refresh()
        {
            // Renderers that leave the targets go back to the light, so the old ones are cleared first.
            Tell(0f);
            // The true argument includes inactive children, so they are covered as soon as they
            // are switched on.
            Targets = includeChildren ? GetComponentsInChildren<Renderer>(true) : GetComponents<Renderer>();
            // The array is reused when the length is unchanged; every entry is rewritten below in
            // any case.
            if (TargetIsText.Length != Targets.Length)
                TargetIsText = new bool[Targets.Length];
            for (int i = 0; i < Targets.Length; i++)
                TargetIsText[i] = Targets[i] != null && Targets[i].TryGetComponent<TMP_Text>(out _);
            // Graphic indexes may have shifted, so cached quads cannot be matched to them and are
            // all dropped.
            DropQuads();
            Graphics = includeChildren ? GetComponentsInChildren<UnityEngine.UI.Graphic>(true) : GetComponents<UnityEngine.UI.Graphic>();
            m_Quads = new Mesh[Graphics.Length];
            m_QuadPrints = new int[Graphics.Length];
            // While disabled, a refresh only gathers; the amount is applied the next time OnEnable
            // runs.
            if (isActiveAndEnabled)
                Tell(amount);
        }

        void OnEnable()
        {
            StudioRegistry.Enable(this);
            Refresh();
        }

        void OnDisable()
        {
            StudioRegistry.Disable(this);
            Tell(0f);
            DropQuads();
        }

        void OnValidate() => Refresh();
        void OnTransformChildrenChanged() => Refresh();

        /// <summary>
        /// Reads each renderer's existing block before setting the value, so other properties
        /// already on it are kept. UI graphics are not touched here.
        /// </summary>
        void Tell(float value)
        {
            if (s_Block == null)
                s_Block = new MaterialPropertyBlock();
            foreach (var renderer in Targets)
            {
                if (renderer == null)
                    continue;
                renderer.GetPropertyBlock(s_Block);
                s_Block.SetFloat(s_Unlit, value);
                renderer.SetPropertyBlock(s_Block);
            }
        }
    }
}

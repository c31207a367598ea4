// Stand-in for Unity's Shader, Material and MaterialPropertyBlock (stubs/Unity): only the members this project calls; property values are kept by id, no shader code exists.
using System.Collections.Generic;

namespace UnityEngine
{
    // Values by property id; arrays are stored as copies.
    internal sealed class PropertySheet
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal readonly HashSet<string> keywords = new HashSet<string>();
        internal void Set(int id, object value) => values[id] = value;
        internal T Get<T>(int id, T fallback = default) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        internal void CopyFrom(PropertySheet other)
        {
            foreach (var kv in other.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(other.keywords);
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        static readonly PropertySheet s_Globals = new PropertySheet();

        Shader(string name) { this.name = name; }

        // Every name gets one id for the whole run, handed out in order of first use.
        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out var id)) s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }

        // Any name is found: the stand-in has no shader list, so a named Shader object stands for it.
        public static Shader Find(string name)
        {
            if (s_Found.TryGetValue(name, out var shader) && shader != null) return shader;
            return s_Found[name] = new Shader(name) { hideFlags = HideFlags.HideAndDontSave };
        }

        public static void SetGlobalFloat(int nameID, float value) => s_Globals.Set(nameID, value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals.Set(nameID, value);
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals.Set(nameID, value);
        public static float GetGlobalFloat(int nameID) => s_Globals.Get<float>(nameID);
        public static Vector4 GetGlobalVector(int nameID) => s_Globals.Get<Vector4>(nameID);
        public static Texture GetGlobalTexture(int nameID) => s_Globals.Get<Texture>(nameID);
        public static Texture GetGlobalTexture(string name) => GetGlobalTexture(PropertyToID(name));
    }

    public class Material : Object
    {
        internal readonly PropertySheet m_Sheet = new PropertySheet();
        static readonly int s_MainTex = Shader.PropertyToID("_MainTex"), s_Color = Shader.PropertyToID("_Color");

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            m_Sheet.CopyFrom(source.m_Sheet);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        // The last pass made current with SetPass (GL draws record it).
        internal int m_Pass = -1;

        public Texture mainTexture { get => GetTexture(s_MainTex); set => SetTexture(s_MainTex, value); }
        public Color color { get => GetColor(s_Color); set => SetColor(s_Color, value); }

        // A value set on the material is a property it has; the stand-in knows no shader's declared list.
        public bool HasProperty(int nameID) => m_Sheet.values.ContainsKey(nameID);

        public void SetFloat(int nameID, float value) => m_Sheet.Set(nameID, value);
        public void SetColor(int nameID, Color value) => m_Sheet.Set(nameID, (Vector4)value);
        public void SetTexture(int nameID, Texture value) => m_Sheet.Set(nameID, value);
        public float GetFloat(int nameID) => m_Sheet.Get<float>(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Sheet.Get<Vector4>(nameID);
        public Color GetColor(int nameID) => m_Sheet.Get<Vector4>(nameID);
        public Texture GetTexture(int nameID) => m_Sheet.Get<Texture>(nameID);

        /// <summary>
        /// Always returns true here and also makes this material GL's current one, unlike Unity,
        /// where SetPass returns false when nothing should be rendered with that pass.
        /// </summary>
        public bool SetPass(int pass) { m_Pass = pass; GL.s_Material = this; return true; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet m_Sheet = new PropertySheet();

        /// <summary>
        /// Unity's MaterialPropertyBlock has no such member; here it exposes the stored values by
        /// property id so they can be read back.
        /// </summary>
        public IReadOnlyDictionary<int, object> values => m_Sheet.values;
        public void Clear() => m_Sheet.values.Clear();

        public void SetFloat(int nameID, float value) => m_Sheet.Set(nameID, value);
        public void SetVector(int nameID, Vector4 value) => m_Sheet.Set(nameID, value);
        public void SetColor(int nameID, Color value) => m_Sheet.Set(nameID, (Vector4)value);
        public void SetTexture(int nameID, Texture value) => m_Sheet.Set(nameID, value);
        public void SetFloatArray(int nameID, float[] values) => m_Sheet.Set(nameID, values.Clone());
        public void SetVectorArray(int nameID, Vector4[] values) => m_Sheet.Set(nameID, values.Clone());
        public float GetFloat(int nameID) => m_Sheet.Get<float>(nameID);
        public Vector4 GetVector(int nameID) => m_Sheet.Get<Vector4>(nameID);
    }
}

// Stand-in for uGUI and TextMeshPro graphics (stubs/Unity): only the members this project calls; graphics keep their settings, there is no layout or canvas rendering.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        // The topmost canvas above (or this one), as Unity nests canvases.
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform => transform as RectTransform;
        public virtual Texture mainTexture => Texture2D.whiteTexture;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public override Texture mainTexture => sprite != null ? sprite.texture : Texture2D.whiteTexture;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture != null ? texture : Texture2D.whiteTexture;
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_TextInfo
    {
        public int characterCount;
    }

    // The host sets the mesh and material a text would have made; nothing is laid out.
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public Mesh mesh { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TMP_TextInfo textInfo { get; set; } = new TMP_TextInfo();
        public bool havePropertiesChanged { get; set; }
        public override Texture mainTexture => fontSharedMaterial != null ? fontSharedMaterial.mainTexture : null;
    }

    public class TMP_SubMeshUI : UnityEngine.UI.MaskableGraphic
    {
        public Mesh mesh { get; set; }
        public Material sharedMaterial { get; set; }
        public override Texture mainTexture => sharedMaterial != null ? sharedMaterial.mainTexture : null;
    }
}

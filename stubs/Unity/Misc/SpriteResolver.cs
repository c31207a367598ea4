// Stand-in for the 2D Animation package's sprite swapping (stubs/Unity): only the members this project calls; a library maps category and label to a sprite.
using System.Collections.Generic;

namespace UnityEngine.U2D.Animation
{
    public class SpriteLibrary : MonoBehaviour
    {
        readonly Dictionary<(string, string), Sprite> m_Sprites = new Dictionary<(string, string), Sprite>();
        public void AddOverride(Sprite sprite, string category, string label) => m_Sprites[(category, label)] = sprite;
        public Sprite GetSprite(string category, string label) => m_Sprites.TryGetValue((category, label), out var s) ? s : null;
    }

    // Resolves from the nearest SpriteLibrary up the hierarchy into the SpriteRenderer on its own object.
    public class SpriteResolver : MonoBehaviour
    {
        string m_Category, m_Label;
        public string GetCategory() => m_Category;
        public string GetLabel() => m_Label;
        public bool SetCategoryAndLabel(string category, string label)
        {
            m_Category = category;
            m_Label = label;
            return GetComponentInParent<SpriteLibrary>()?.GetSprite(category, label) != null;
        }
        public bool ResolveSpriteToSpriteRenderer()
        {
            var sprite = GetComponentInParent<SpriteLibrary>()?.GetSprite(m_Category, m_Label);
            var renderer = GetComponent<SpriteRenderer>();
            if (sprite == null || renderer == null) return false;
            renderer.sprite = sprite;
            return true;
        }
    }
}

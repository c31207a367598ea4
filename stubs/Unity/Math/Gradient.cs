// Stand-in for Unity's Gradient (stubs/Unity): only the members this project calls; colour and alpha keys blended (or stepped) by mode.
using System;

namespace UnityEngine
{
    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_Colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_Colors.Clone();
            set { m_Colors = (GradientColorKey[])value.Clone(); Array.Sort(m_Colors, (a, b) => a.time.CompareTo(b.time)); }
        }
        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_Alphas.Clone();
            set { m_Alphas = (GradientAlphaKey[])value.Clone(); Array.Sort(m_Alphas, (a, b) => a.time.CompareTo(b.time)); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        public Color Evaluate(float time)
        {
            Color c = Sample(m_Colors.Length, i => m_Colors[i].time, i => (Vector4)m_Colors[i].color, time, Vector4.one);
            c.a = Sample(m_Alphas.Length, i => m_Alphas[i].time, i => new Vector4(m_Alphas[i].alpha, 0f, 0f, 0f), time, Vector4.one).x;
            return c;
        }

        Vector4 Sample(int n, Func<int, float> at, Func<int, Vector4> value, float time, Vector4 none)
        {
            if (n == 0) return none;
            if (time <= at(0)) return value(0);
            if (time >= at(n - 1)) return value(n - 1);
            int i = 1;
            while (at(i) < time) i++;
            // Fixed: each key's value holds up to and including its time.
            if (mode == GradientMode.Fixed) return value(i);
            float span = at(i) - at(i - 1);
            float t = span > 0f ? (time - at(i - 1)) / span : 1f;
            return value(i - 1) + (value(i) - value(i - 1)) * t;
        }
    }
}

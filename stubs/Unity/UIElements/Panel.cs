// Stand-in for Unity's UI Toolkit panel and UIDocument (stubs/Unity): only the members this project calls; panel space is screen pixels with y down, painting is recorded.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        FocusController focusController { get; }
    }

    public class FocusController
    {
        public Focusable focusedElement { get; internal set; }
    }

    sealed class Panel : IPanel
    {
        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();
        public Panel() { visualTree = new VisualElement { name = "PanelRoot" }; visualTree.m_Panel = this; }

        // Sizes the tree to the screen and runs generateVisualContent of the dirty, shown elements.
        public void Repaint()
        {
            var screen = new Rect(0, 0, Screen.width, Screen.height);
            visualTree.SetLayout(screen);
            foreach (var root in visualTree.hierarchyChildren) root.SetLayout(screen);
            void Paint(VisualElement e)
            {
                if (e.resolvedStyle.display == DisplayStyle.None) return;
                if (e.m_Dirty && e.generateVisualContent != null)
                {
                    var context = new MeshGenerationContext(e);
                    e.generateVisualContent(context);
                    e.lastPainter = context.painter2D;
                }
                e.m_Dirty = false;
                foreach (var c in e.hierarchyChildren) Paint(c);
            }
            Paint(visualTree);
        }
    }

    public static class RuntimePanelUtils
    {
        // Panel space equals screen space with y counted down (the callers flip y themselves); scale 1.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
    }

    // Records paths: each Fill or Stroke keeps the current path's points and the paint state.
    public class Painter2D
    {
        public struct Shape { public bool fill; public Color color; public float lineWidth; public bool closed; public Vector2[] points; }
        readonly List<Vector2> m_Path = new List<Vector2>();
        bool m_Closed;
        public readonly List<Shape> shapes = new List<Shape>();
        public Color fillColor { get; set; } = Color.white;
        public Color strokeColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1f;
        public void BeginPath() { m_Path.Clear(); m_Closed = false; }
        public void MoveTo(Vector2 pos) => m_Path.Add(pos);
        public void LineTo(Vector2 pos) => m_Path.Add(pos);
        public void ClosePath() => m_Closed = true;
        public void Fill() => shapes.Add(new Shape { fill = true, color = fillColor, closed = true, points = m_Path.ToArray() });
        public void Stroke() => shapes.Add(new Shape { color = strokeColor, lineWidth = lineWidth, closed = m_Closed, points = m_Path.ToArray() });
    }

    public class StyleSheet : ScriptableObject { }
    public class PanelSettings : ScriptableObject { }

    // rootVisualElement is made on first read and attached to the document's panel; LateUpdate repaints.
    public class UIDocument : MonoBehaviour
    {
        Panel m_Panel;
        VisualElement m_Root;
        public PanelSettings panelSettings;

        public VisualElement rootVisualElement
        {
            get
            {
                if (m_Root == null)
                {
                    m_Panel = new Panel();
                    m_Root = new VisualElement { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
                    m_Panel.visualTree.Add(m_Root);
                    m_Panel.Repaint();
                }
                return m_Root;
            }
        }

        void LateUpdate() { if (m_Root != null) m_Panel.Repaint(); }
    }
}

// Stand-in for Unity's UI Toolkit VisualElement (stubs/Unity): only the members this project calls; a plain tree with classes, inline style and events, no layout engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class Focusable : CallbackEventHandler
    {
        public virtual FocusController focusController => (this as VisualElement)?.panel?.focusController;
    }

    public class VisualElement : Focusable
    {
        readonly List<VisualElement> m_Children = new List<VisualElement>();
        readonly List<string> m_Classes = new List<string>();
        internal readonly List<StyleSheet> m_StyleSheets = new List<StyleSheet>();
        readonly InlineStyle m_Style;
        internal IPanel m_Panel;
        Rect m_Layout;

        public VisualElement() { m_Style = new InlineStyle(this); }

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool visible { get; set; } = true;
        public IStyle style => m_Style;
        public IResolvedStyle resolvedStyle => m_Style;
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);

        // Hierarchy: Add/Insert/indexer/childCount go to contentContainer (as in Unity); parent is the physical parent.
        internal VisualElement hierarchyParent { get; private set; }
        public VisualElement parent => hierarchyParent;
        public virtual VisualElement contentContainer => this;
        public int childCount => contentContainer.m_Children.Count;
        public VisualElement this[int index] => contentContainer.m_Children[index];
        public IEnumerable<VisualElement> Children() => contentContainer.m_Children.ToArray();
        public void Add(VisualElement child) => contentContainer.HierarchyInsert(contentContainer.m_Children.Count, child);
        /// <summary>
        /// Removes the child from whatever parent holds it, or does nothing when it has none; Unity
        /// throws an ArgumentException when the child is not this element's child.
        /// </summary>
        public void Remove(VisualElement child) { if (child?.hierarchyParent != null) child.hierarchyParent.HierarchyRemove(child); }
        public void RemoveAt(int index) => Remove(this[index]);
        public void Clear() { foreach (var c in contentContainer.m_Children.ToArray()) Remove(c); }
        public void RemoveFromHierarchy() => hierarchyParent?.HierarchyRemove(this);
        // Physical children, including the inner parts of ScrollView and Foldout.
        public IReadOnlyList<VisualElement> hierarchyChildren => m_Children;

        internal void HierarchyInsert(int index, VisualElement child)
        {
            child.RemoveFromHierarchy();
            m_Children.Insert(index, child);
            child.hierarchyParent = this;
        }

        void HierarchyRemove(VisualElement child) { if (m_Children.Remove(child)) child.hierarchyParent = null; }

        public IPanel panel => m_Panel ?? hierarchyParent?.panel;

        // Classes
        public void AddToClassList(string className) { if (!m_Classes.Contains(className)) m_Classes.Add(className); }
        public void RemoveFromClassList(string className) => m_Classes.Remove(className);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public bool ClassListContains(string cls) => m_Classes.Contains(cls);

        // Enabled state
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (hierarchyParent == null || hierarchyParent.enabledInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also updates the element's disabled styling state.
        /// </summary>
        public void SetEnabled(bool value) => enabledSelf = value;

        // Geometry: plain rects the host may set (no layout engine); worldBound adds the parents' offsets.
        public Rect layout => m_Layout;
        /// <summary>
        /// Exists only in this stub: Unity's layout is read-only and comes from its layout engine,
        /// while here it stays an empty Rect until the host or Panel.Repaint sets it.
        /// </summary>
        public void SetLayout(Rect rect) => m_Layout = rect;
        public Rect worldBound
        {
            get
            {
                var r = m_Layout;
                for (var p = hierarchyParent; p != null; p = p.hierarchyParent) { r.x += p.m_Layout.x; r.y += p.m_Layout.y; }
                return r;
            }
        }
        /// <summary>
        /// The whole layout size here; Unity's contentRect leaves out padding and border.
        /// </summary>
        public Rect contentRect => new Rect(0, 0, m_Layout.width, m_Layout.height);

        // Drawing: generateVisualContent runs on the panel's repaint while the element is dirty.
        public Action<MeshGenerationContext> generateVisualContent;
        internal bool m_Dirty = true;
        public Painter2D lastPainter { get; internal set; }
        public void MarkDirtyRepaint() => m_Dirty = true;

        // Queries over the physical tree (the element itself included), by name and class.
        public T Q<T>(string name = null, string className = null) where T : VisualElement
        {
            var all = Query<T>(name, className).ToList();
            return all.Count > 0 ? all[0] : null;
        }
        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(this, name, className);

        public override string ToString() => GetType().Name + (string.IsNullOrEmpty(name) ? "" : " #" + name);
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement m_Root;
        readonly string m_Name, m_Class;
        public UQueryBuilder(VisualElement root, string name, string className) { m_Root = root; m_Name = name; m_Class = className; }
        public List<T> ToList()
        {
            var list = new List<T>();
            string name = m_Name, cls = m_Class;
            void Walk(VisualElement e)
            {
                if (e is T t && (name == null || e.name == name) && (cls == null || e.ClassListContains(cls))) list.Add(t);
                foreach (var c in e.hierarchyChildren) Walk(c);
            }
            Walk(m_Root);
            return list;
        }
    }

    public struct VisualElementStyleSheetSet
    {
        readonly VisualElement m_Element;
        internal VisualElementStyleSheetSet(VisualElement element) { m_Element = element; }
        public void Add(StyleSheet styleSheet) { if (!m_Element.m_StyleSheets.Contains(styleSheet)) m_Element.m_StyleSheets.Add(styleSheet); }
        public int count => m_Element.m_StyleSheets.Count;
    }
}

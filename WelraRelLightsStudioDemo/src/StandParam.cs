using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using WelraRel.LightsStudio;
using UnityEngine;
using UnityEngine.Rendering;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// One knob on a stand, bound to a component member or a Look field by name.
    /// The binding is by name so the runner's reflection can do the same thing.
    /// </summary>
    [Serializable]
    public sealed class StandParam
    {
        /// <summary>The name the row shows: the field's name in the Inspector.</summary>
        [Tooltip("The name the row shows: the field's name in the Inspector.")]
        public string label;
        /// <summary>A line shown while the pointer is over the row.</summary>
        [Tooltip("A line shown while the pointer is over the row.")]
        public string tooltip;
        /// <summary>A heading the row goes under; rows with the same heading are drawn together.</summary>
        [Tooltip("A heading the row goes under; rows with the same heading are drawn together.")]
        public string group;
        /// <summary>
        /// Button rows call a method and Readout rows only show a value. IsValue leaves both out,
        /// so neither is recorded or restored.
        /// </summary>
        public StandParamKind kind;
        /// <summary>The component (or Look) whose member the row shows. For a Look member, the stand's Look profile is searched at run time and this may be empty.</summary>
        [Tooltip("The component (or Look) whose member the row shows. For a Look member, the stand's Look profile is searched at run time and this may be empty.")]
        public UnityEngine.Object target;
        [Tooltip("A field or property of the target; look:<field> for the Look, feature:<field> for the 2D Lights Studio renderer feature.")]
        /// <summary>A field or property of the target; look:<field> for the Look, feature:<field> for the 2D Lights Studio renderer feature.</summary>
        public string member;
        [Tooltip("With no target: the component, by type name, of the object selected in the stand.")]
        /// <summary>With no target: the component, by type name, of the object selected in the stand.</summary>
        public string component;
        public float min;
        public float max = 1f;
        [Tooltip("Enum rows: the values offered, by name; empty offers all.")]
        /// <summary>Enum rows: the values offered, by name; empty offers all.</summary>
        public string[] options = new string[0];
        [Tooltip("Color rows: the colours offered, as #RRGGBB.")]
        /// <summary>Color rows: the colours offered, as #RRGGBB.</summary>
        public string[] colors = new string[0];

        /// <summary>
        /// The stand fills these before use and they are not saved. Until then a Look row has no
        /// owner and reads as null.
        /// </summary>
        [NonSerialized] internal VolumeProfile look;
        /// <summary>The stand a selection-following member refers to, for its target object.</summary>
        [NonSerialized] internal StandRoot stand;

        /// <summary>
        /// The prefixes are only tested here. Name strips them, so "look:" with nothing after it
        /// gives an empty name, which Read, Write and Invoke treat as no member.
        /// </summary>
        public bool IsLook => member != null && member.StartsWith("look:");
        public bool IsFeature => member != null && member.StartsWith("feature:");
        /// <summary>
        /// A set target always wins over the component name.
        /// </summary>
        public bool FollowsSelection => target == null && !string.IsNullOrEmpty(component);
        public bool IsValue => kind != StandParamKind.Button && kind != StandParamKind.Readout;

        /// <summary>
        /// One member of one object: either the stand's own target (or the Look), or the selectable object
        /// a click selected - so "Albedo" on the selected object is the albedo of whatever was clicked.
        /// </summary>
        object OwnerOn(GameObject selected)
        {
            // The order matters: a look: or feature: member ignores both target and component.
            if (IsLook)
                return look != null && look.TryGet(out StudioLook l) ? l : null;
            if (IsFeature)
                // At run time the stand can't hold a reference to a renderer asset, so the feature is found.
                return StudioFeature.Find();
            if (FollowsSelection)
                return selected != null ? selected.GetComponent(component) : null;
            return target;
        }

        /// <summary>
        /// Resolved again on every access, so a row follows the selection as it changes.
        /// </summary>
        object Owner => OwnerOn(stand != null ? stand.SelectedObject : null);

        /// <summary>The current value of a member on a given object, for recording what a click changed from.</summary>
        public object GetOn(GameObject selected) => Read(OwnerOn(selected));

        /// <summary>Writes a value to a member on a given object.</summary>
        public void SetOn(GameObject selected, object value) => Write(OwnerOn(selected), value);

        /// <summary>
        /// For example, "look:intensity" gives "intensity" and a plain "height" stays "height".
        /// </summary>
        string Name => IsLook ? member.Substring("look:".Length)
                     : IsFeature ? member.Substring("feature:".Length)
                     : member;

        /// <summary>A Volume parameter box is held for its <c>value</c>.</summary>
        Type ValueType
        {
            get
            {
                object owner = Owner;
                if (owner == null)
                    return null;
                MemberInfo m = Find(owner.GetType(), Name);
                Type t = m is FieldInfo f ? f.FieldType : (m as PropertyInfo)?.PropertyType;
                // A Volume parameter reports its inner value's type, so a float parameter box
                // gives a float row.
                if (t != null && typeof(VolumeParameter).IsAssignableFrom(t))
                    return t.GetProperty("value")?.PropertyType;
                return t;
            }
        }

        public Type EnumType => ValueType != null && ValueType.IsEnum ? ValueType : null;

        /// <summary>Searches the owner's type and its base types, since a Look profile holds its fields on subclasses.</summary>
        static MemberInfo Find(Type type, string name)
        {
            // The most derived type is searched first, and a field comes before a property at each
            // level. The first match wins, so a member hides a base member of the same name.
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                    return f;
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p != null)
                    return p;
            }
            return null;
        }

        public object Get() => Read(Owner);

        object Read(object owner)
        {
            // An unresolved owner or member reads as null, which Describe shows as an empty value.
            if (owner == null || string.IsNullOrEmpty(Name))
                return null;
            MemberInfo m = Find(owner.GetType(), Name);
            object value = m is FieldInfo f ? f.GetValue(owner)
                        : m is PropertyInfo p && p.CanRead ? p.GetValue(owner) : null;
            return value is VolumeParameter box ? box.GetType().GetProperty("value").GetValue(box) : value;
        }

        public void Set(object value) => Write(Owner, value);

        /// <summary>Writes a value, converting it to the member's own type. A Volume parameter box keeps its
        /// <c>overrideState</c> set, so a test or a Look fed through a stand takes effect.</summary>
        void Write(object owner, object value)
        {
            if (owner == null || string.IsNullOrEmpty(Name))
                return;
            MemberInfo m = Find(owner.GetType(), Name);
            Type type = m is FieldInfo f ? f.FieldType : (m as PropertyInfo)?.PropertyType;
            if (type == null)
                return;
            if (typeof(VolumeParameter).IsAssignableFrom(type))
            {
                // The box is changed in place rather than replaced, so the profile's own parameter
                // object is the one that changes.
                VolumeParameter box = (VolumeParameter)(m is FieldInfo bf ? bf.GetValue(owner) : ((PropertyInfo)m).GetValue(owner));
                PropertyInfo vp = box.GetType().GetProperty("value");
                box.overrideState = true;
                vp.SetValue(box, Convert(value, vp.PropertyType));
                // A Look is shared, so changing it changes every camera drawing with it - the scene included.
                StudioFeature.MarkChanged();
                return;
            }
            // A component parameter writes to a specific object; clear it and there is nothing to write to.
            if (owner is UnityEngine.Object unityObj && unityObj == null)
                return;
            // A value the member's type cannot take makes Convert throw before anything is
            // written.
            object converted = Convert(value, type);
            // A read-only property is skipped silently, but the repaint below still runs.
            if (m is FieldInfo fi)
                fi.SetValue(owner, converted);
            else if (m is PropertyInfo p && p.CanWrite)
                p.SetValue(owner, converted);
            // The components re-apply their write set on the next Update or Apply; repainting here keeps a
            // demo's timeline responsive between them.
            StudioFeature.MarkChanged();
        }

        public void Invoke()
        {
            object owner = Owner;
            // Only a method with no parameters matches, private ones included. If there is no such
            // method, nothing happens.
            MethodInfo method = owner?.GetType().GetMethod(Name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (method != null)
                method.Invoke(owner, null);
        }

        static object Convert(object value, Type type)
        {
            // Null and values already of the right type pass through unchanged.
            if (value == null || type.IsInstanceOfType(value))
                return value;
            // Enum names are matched exactly. Numbers go through ToInt32, which rounds, so 2.6
            // selects the value 3.
            if (type.IsEnum)
                return value is string s ? Enum.Parse(type, s) : Enum.ToObject(type, System.Convert.ToInt32(value));
            // A hex string that fails to parse falls through to ChangeType, which throws for
            // Color.
            if (type == typeof(Color) && value is string hex && ColorUtility.TryParseHtmlString(hex, out Color c))
                return c;
            // The invariant culture makes "0.5" read the same on every system locale.
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>One line describing the current value: where it comes from, its label and the value.</summary>
        public string Describe()
        {
            object v = Get();
            object owner = Owner;
            string from = IsLook ? "Studio Look"
                        : IsFeature ? "Studio Renderer Feature"
                        : owner is Component c ? c.gameObject.name + " > " + Nice(c.GetType().Name)
                        : target != null ? target.name : "";
            // Floats show up to three decimals, so 0.12345 shows as "0.123" and 2 shows as "2".
            string value = v is float f ? f.ToString("0.###", CultureInfo.InvariantCulture)
                         : v is Color col ? "#" + ColorUtility.ToHtmlStringRGB(col)
                         : v?.ToString() ?? "";
            return from + ": " + label + " = " + value;
        }

        /// <summary>TraceShadows to Trace Shadows.</summary>
        public static string Nice(string typeName)
        {
            // A space goes only before a capital that follows a non-capital, so runs of capitals
            // stay together: "HDRColor" is unchanged.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < typeName.Length; i++)
            {
                if (i > 0 && char.IsUpper(typeName[i]) && !char.IsUpper(typeName[i - 1]))
                    sb.Append(' ');
                sb.Append(typeName[i]);
            }
            return sb.ToString();
        }
    }
}

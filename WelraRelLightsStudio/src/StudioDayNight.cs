using UnityEngine;
using UnityEngine.Rendering;

namespace WelraRel.LightsStudio {
    // Day and night for a scene: a clock carries the Look through a day, driving its sky, ambient and exposure, and optionally a Directional Studio Light as the sun - its colour, intensity and turn. It writes through a Volume it owns on a hidden child object, created when the component is enabled.
    //
    // Assign a Zone and the volume keeps to that Zone's area, so sky, ambient and exposure change only there. Unassigned, the whole scene turns.
    [ExecuteAlways, DisallowMultipleComponent, AddComponentMenu("2D Lights Studio/Studio Day Night")]
    public sealed class StudioDayNight : MonoBehaviour {

        // The night colours the default gradients start and end with.
        static readonly Color s_NightSky = new Color(0.02f, 0.035f, 0.09f);
        static readonly Color s_NightAmbient = new Color(0.012f, 0.016f, 0.04f);

        [Tooltip("The time of day: 0 and 1 are midnight, 0.25 dawn, 0.5 noon, 0.75 dusk."), Range(0f, 1f)] public float time = 0.3f;
        [Tooltip("Seconds a whole day takes while the game runs. 0 stops the clock; set Time from code instead."), Min(0f)] public float dayLength = 120f;
        [Tooltip("Keeps the day's Look to one Studio Zone: sky, ambient and exposure change only inside it, as for a courtyard among rooms. Empty: the whole scene.")] public StudioZone zone;
        [Tooltip("The Look's Sky over the day: light arriving from every direction that nothing blocks."), GradientUsage(hdr: true)] public Gradient sky = DefaultSky();
        [Tooltip("The Look's Ambient over the day: the light every surface keeps."), GradientUsage(hdr: true)] public Gradient ambient = DefaultAmbient();
        [Tooltip("The Look's Exposure over the day.")] public AnimationCurve exposure = AnimationCurve.Constant(0f, 1f, 1f);
        [Tooltip("The priority of the volume this writes the Look through. Higher wins over the scene's other volumes.")] public float priority = 10f;

        [Tooltip("A Directional Studio Light to drive as the sun. Leave empty for none.")] public StudioLight sun;
        [Tooltip("The sun's colour over the day.")] public Gradient sunColor = DefaultSunColor();
        [Tooltip("The sun's Intensity over the day: 0 at night switches it off.")] public AnimationCurve sunIntensity = DefaultSunIntensity();
        [Tooltip("Turns the sun once round over the day, so shadows swing from one side to the other. At noon it shines along the sun object's rotation as you set it at Time 0.5.")] public bool turnSun = true;
        [Tooltip("Turns the sun clockwise as seen from above, so shadows sweep the way a clock's hands do: a sundial reads like a clock. Off: counterclockwise.")] public bool clockwise = false;

        Volume m_Volume;
        VolumeProfile m_Profile;
        StudioLook m_Look;
        float m_NoonAngle;
        bool m_HasNoon;

        /// <summary>
        /// Each enable builds a fresh hidden child volume with its own profile. OnDisable destroys
        /// all three, so toggling the component never stacks volumes.
        /// </summary>
        void OnEnable() {
            var go = new GameObject("Studio Day Night Volume") { hideFlags = HideFlags.HideAndDontSave };
            go.transform.SetParent(transform, false);
            m_Volume = go.AddComponent<Volume>();
            m_Volume.isGlobal = true;
            m_Profile = ScriptableObject.CreateInstance<VolumeProfile>();
            m_Profile.hideFlags = HideFlags.HideAndDontSave;
            m_Look = m_Profile.Add<StudioLook>();
            m_Volume.sharedProfile = m_Profile;
            Apply();
        }

        void OnDisable() {
            if (m_Volume != null) {
                // HideAndDontSave objects are never saved or unloaded with the scene, so the
                // child, the Look and the profile are each destroyed here.
                DestroyImmediate(m_Volume.gameObject);
                DestroyImmediate(m_Look);
                DestroyImmediate(m_Profile);
            }
        }

        void OnValidate() {
            // Before OnEnable has built the Look there is nothing to write to.
            if (m_Look != null) Apply();
        }

        void Update() {
            // The clock runs only in play mode, but Apply runs in the editor too, so dragging Time
            // previews the day.
            if (Application.isPlaying && dayLength > 0f)
                Advance(Time.deltaTime);
            Apply();
        }

        // Only the Zone's area carries the volume: a trigger box spans it, the object's scale absorbed and its rotation dropped.
        void KeepTo(StudioZone keep) {
            m_Volume.isGlobal = keep == null;
            // The trigger box is added only the first time a Zone is set. Afterwards it is only
            // switched off when the Zone is cleared.
            if (!m_Volume.TryGetComponent(out BoxCollider box)) {
                if (keep == null)
                    return;
                box = m_Volume.gameObject.AddComponent<BoxCollider>();
                box.isTrigger = true;
            }
            box.enabled = keep != null;
            if (keep == null)
                return;
            var area = keep.Area;
            var t = m_Volume.transform;
            // The box is placed in world space and unrotated, and z is 0 whatever the Zone's
            // depth.
            t.SetPositionAndRotation(new Vector3(area.center.x, area.center.y, 0f), Quaternion.identity);
            var scale = t.lossyScale;
            // Dividing by the world scale keeps the box at the Zone's size: a width of 8 under a
            // parent scale of 2 gives a size of 4. The 1e-4 floor avoids dividing by a zero scale,
            // and the deep z reaches every camera depth.
            box.size = new Vector3(area.width / Mathf.Max(1e-4f, Mathf.Abs(scale.x)), area.height / Mathf.Max(1e-4f, Mathf.Abs(scale.y)), 1e4f / Mathf.Max(1e-4f, Mathf.Abs(scale.z)));
        }

        // A day's turn of the sun, with noon as zero: the facing decides which way round it turns.
        float Turn(float at) => (at - 0.5f) * (clockwise ? -360f : 360f);

        // Moves the clock by a number of seconds, wrapping around the day.
        public void Advance(float seconds) {
            if (dayLength > 0f)
                time = Mathf.Repeat(time + seconds / dayLength, 1f);
        }

        public void Apply() {
            if (m_Look == null)
                return;
            m_Volume.priority = priority;
            KeepTo(zone);
            if (sky != null)
                m_Look.sky.Override(sky.Evaluate(time));
            if (ambient != null)
                m_Look.ambient.Override(ambient.Evaluate(time));
            if (exposure != null)
                m_Look.exposure.Override(Mathf.Max(0f, exposure.Evaluate(time)));
            if (sun == null)
                return;
            if (sunColor != null) {
                var c = sunColor.Evaluate(time);
                // The light is written only on a change, so frames with the same colour leave it
                // untouched.
                if (sun.color != c)
                    sun.color = c;
            }
            if (sunIntensity != null) {
                var i = Mathf.Max(0f, sunIntensity.Evaluate(time));
                if (!Mathf.Approximately(sun.intensity, i))
                    sun.intensity = i;
            }
            if (turnSun) {
                // The sun's rotation when it is first turned fixes noon; the day turns it a full circle from there.
                if (!m_HasNoon) {
                    // Noon is read only once per component lifetime. With the sun at z 30 at Time
                    // 0.75, counterclockwise, noon is 30 - 90 = -60.
                    m_NoonAngle = sun.transform.eulerAngles.z - Turn(time);
                    m_HasNoon = true;
                }
                var at = Quaternion.Euler(0f, 0f, m_NoonAngle + Turn(time));
                // The light is turned only when it is more than a hair off its target.
                if (Quaternion.Angle(sun.transform.rotation, at) > 0.001f)
                    sun.transform.rotation = at;
            }
        }

        /// <summary>
        /// Alpha is always fully opaque. Unity's Gradient holds at most 8 colour keys, which caps
        /// how many keys this takes.
        /// </summary>
        static Gradient Make(params (float at, Color color)[] keys) {
            var g = new Gradient();
            var colours = new GradientColorKey[keys.Length];
            for (int i = 0; i < keys.Length; ++i)
                colours[i] = new GradientColorKey(keys[i].color, keys[i].at);
            g.SetKeys(colours, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            return g;
        }

        /// <summary>
        /// Night colours sit at both 0 and 1, so the wrap at midnight shows no jump.
        /// </summary>
        static Gradient DefaultSky() => Make(
            (0.00f, s_NightSky), (0.20f, s_NightSky), (0.27f, new Color(0.55f, 0.36f, 0.28f)),
            (0.50f, new Color(0.75f, 0.82f, 0.90f)), (0.73f, new Color(0.60f, 0.30f, 0.22f)),
            (0.80f, s_NightSky), (1f, s_NightSky));

        static Gradient DefaultAmbient() => Make(
            (0.00f, s_NightAmbient), (0.22f, s_NightAmbient), (0.30f, new Color(0.06f, 0.05f, 0.05f)),
            (0.50f, new Color(0.09f, 0.09f, 0.10f)), (0.70f, new Color(0.06f, 0.045f, 0.045f)),
            (0.78f, s_NightAmbient), (1f, s_NightAmbient));

        static Gradient DefaultSunColor() => Make(
            (0.00f, new Color(1f, 0.55f, 0.30f)), (0.27f, new Color(1f, 0.60f, 0.35f)),
            (0.50f, new Color(1f, 0.96f, 0.88f)), (0.73f, new Color(1f, 0.50f, 0.28f)), (1f, new Color(1f, 0.55f, 0.30f)));

        /// <summary>
        /// Intensity is 0 from 0.78 round to 0.22, which switches the sun off overnight, and peaks
        /// at 6 at noon.
        /// </summary>
        static AnimationCurve DefaultSunIntensity() => new AnimationCurve(
            new Keyframe(0.00f, 0f), new Keyframe(0.22f, 0f), new Keyframe(0.30f, 3f),
            new Keyframe(0.50f, 6f), new Keyframe(0.70f, 3f), new Keyframe(0.78f, 0f), new Keyframe(1f, 0f));
    }
}

using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    // The lab's sounds and light flashes: one place, heard everywhere, so that
    // pressing something always answers and every room has a feeling.
    // The noises are generated, not recorded: no audio assets, and nothing about
    // them is trapped behind an asset pipeline.
    [AddComponentMenu("2D Lights Studio/Demo/Lab Feedback")]
    public sealed class LabFeedback : MonoBehaviour
    {
        public enum Sound { Click, Low, Chime, Big, Alarm, Whoosh, Thud, Tick, Pop, Swell, Switch, Room }

        public static LabFeedback Instance { get; private set; }

        [Range(0f, 1f)] public float volume = 0.5f;

        readonly Queue<StudioLight> m_Pool = new Queue<StudioLight>();
        readonly Dictionary<Sound, AudioClip> m_Clips = new Dictionary<Sound, AudioClip>();
        readonly Dictionary<Transform, (Vector3, Coroutine)> m_Punches = new Dictionary<Transform, (Vector3, Coroutine)>();
        AudioSource[] m_Voices;
        int m_Voice;
        AudioSource m_Roll;
        AudioSource m_Ambience;
        AudioClip m_Hum, m_ReactorHum, m_Wind;
        LabRoom m_AmbienceRoom;

        void Awake()
        {
            // The last one to wake becomes the instance. Every static call does nothing while it
            // is null.
            Instance = this;

            void Noise(Sound s, float seconds, float fromHz, float toHz,
                       System.Func<float, float> envelope, bool loop = false, int seed = 1)
            {
                m_Clips[s] = LabSounds.Noise(s.ToString(), seconds, fromHz, toHz, envelope, loop, seed);
            }

            // Pitched, short ones first: buttons, switches, the crate thud.
            m_Clips[Sound.Click] = LabSounds.Tone("Click", 0.09f, t => Mathf.Lerp(440f, 330f, t / 0.09f), decay: 35f, volume: 0.3f);
            m_Clips[Sound.Low] = LabSounds.Tone("Low", 0.14f, t => Mathf.Lerp(170f, 140f, t / 0.14f), decay: 22f);
            m_Clips[Sound.Tick] = LabSounds.Tone("Tick", 0.05f, _ => 520f, decay: 80f);
            m_Clips[Sound.Pop] = LabSounds.Tone("Pop", 0.08f, t => Mathf.Lerp(560f, 280f, t / 0.08f), decay: 40f);
            m_Clips[Sound.Switch] = LabSounds.Tone("Switch", 0.07f, _ => 300f, decay: 55f, volume: 0.5f);

            m_Clips[Sound.Chime] = LabSounds.Chord("Chime", 0.9f, 4f, stagger: 0.07f, 392f, 494f, 587f);
            m_Clips[Sound.Big] = LabSounds.Chord("Big", 2.4f, 1.3f, stagger: 0.18f, 196f, 247f, 294f, 392f);
            m_Clips[Sound.Swell] = LabSounds.Chord("Swell", 1.2f, 2.2f, stagger: 0.05f, 131f, 196f, 262f);
            // Repeat over 0.44s gives 0.22s at 330 Hz, then 0.22s at 262 Hz, and so on.
            m_Clips[Sound.Alarm] = LabSounds.Tone("Alarm", 0.9f,
                t => Mathf.Repeat(t, 0.44f) < 0.22f ? 330f : 262f, decay: 1.5f, volume: 0.4f);

            // Sin(k·π) is 0 at both ends and peaks at k 0.5. The thud's (1 − k)³·1.6 starts at 1.6
            // and falls to 0.
            Noise(Sound.Whoosh, 0.45f, 300f, 1200f, k => Mathf.Sin(k * Mathf.PI), seed: 7);
            Noise(Sound.Room, 0.6f, 150f, 600f, k => Mathf.Sin(k * Mathf.PI) * 0.8f, seed: 11);
            Noise(Sound.Thud, 0.2f, 260f, 110f, k => Mathf.Pow(1f - k, 3f) * 1.6f, seed: 3);

            m_Hum = LabSounds.Hum("Hum", 4f, 0.22f, 55f, 110.5f, 165f);
            m_ReactorHum = LabSounds.Hum("Reactor Hum", 4f, 0.32f, 49f, 98f, 147.3f, 196f);
            m_Wind = LabSounds.Noise("Wind", 6f, 180, 260, k => 0.55f + 0.45f * Mathf.Sin(k * 2f * Mathf.PI), loop: true, seed: 5);

            // Pitch belongs to the source, so setting it retunes any one-shot still sounding
            // there. Rotating over six voices keeps that rare.
            m_Voices = new AudioSource[6];
            for (int i = 0; i < m_Voices.Length; i++)
            {
                m_Voices[i] = gameObject.AddComponent<AudioSource>();
                m_Voices[i].playOnAwake = false;
            }

            // The player's own sounds: continuous ones are started here in
            // silence and brought up as needed.
            m_Roll = gameObject.AddComponent<AudioSource>();
            // Loops from the start at zero volume. LateUpdate only changes its volume and pitch
            // and never restarts it.
            m_Roll.clip = LabSounds.Noise("Roll", 2f, 90, 140, _ => 1f, loop: true, seed: 9);
            m_Roll.loop = true;
            m_Roll.volume = 0f;
            m_Roll.Play();

            m_Ambience = gameObject.AddComponent<AudioSource>();
            m_Ambience.loop = true;

            // The highlight at whatever is within reach: one light, moved to it.
            var halo = new GameObject("Reach Halo");
            halo.transform.SetParent(transform, false);
            m_Halo = halo.AddComponent<StudioLight>();
            m_Halo.color = new Color(1f, 0.55f, 0.15f);
            m_Halo.range = 1.6f;
            m_Halo.height = 0.4f;
            m_Halo.radius = 0.2f;
            m_Halo.tracedShadows = false;
            // Off until something is within reach.
            m_Halo.enabled = false;
        }

        void OnDestroy()
        {
            // Clears only its own registration, so a newer instance is not lost.
            if (Instance == this) Instance = null;
        }

        public static void Play(Sound s, float pitch = 1f)
        {
            if (Instance == null || !Instance.m_Clips.TryGetValue(s, out var clip)) return;
            var voice = Instance.m_Voices[Instance.m_Voice++ % Instance.m_Voices.Length];
            voice.pitch = pitch;
            voice.PlayOneShot(clip, Instance.volume);
        }

        // A point light that fades out on its own. Pooled, because busy moments
        // mean several at a time and GameObject churn mid-scene is a cost
        // worth not paying.
        public static void Flash(Vector2 at, Color colour, float intensity = 5f, float range = 2.5f, float seconds = 0.45f)
        {
            if (Instance != null) Instance.StartCoroutine(Instance.FlashRoutine(at, colour, intensity, range, seconds));
        }

        // A gentle swell and subside of a thing's scale.
        // One punch per target at a time, because another coroutine on the same
        // transform fights it over the scale.
        public static void Punch(Transform target, float amount = 0.12f, float seconds = 0.25f)
        {
            if (Instance == null || target == null) return;
            var rest = target.localScale;
            if (Instance.m_Punches.TryGetValue(target, out var live))
            {
                Instance.StopCoroutine(live.Item2);
                rest = live.Item1;          // mid-punch: the real scale, not the swollen one
            }

            // Stored with the resting scale, so a later punch, or this one's end, returns to that
            // scale.
            Instance.m_Punches[target] = (rest, Instance.StartCoroutine(Instance.PunchRoutine(target, rest, amount, seconds)));
        }

        public static void Shake(float amount = 0.08f, float seconds = 0.25f)
        {
            // A new shake replaces a running one rather than adding to it. Unscaled time keeps it
            // running while timeScale is 0.
            if (Instance != null) { Instance.m_ShakeAmount = amount; Instance.m_ShakeUntil = Time.unscaledTime + seconds; }
        }

        // Pressing something answers in every room, the same way.
        public static void Used(Component thing)
        {
            Play(Sound.Click);
            Punch(thing.transform);
            Flash(thing.transform.position, new Color(1f, 0.6f, 0.2f), 4f, 2f, 0.35f);
        }

        // The highlight, and the room's continuous sounds as they change.
        // Late, after the player's motion, so the shake offsets the camera by
        // exactly what it added.
        StudioLight m_Halo;     // a light at whatever can be taken or fixed
        Transform m_HaloTarget;
        Vector3 m_Shake, m_ShakenAt;
        float m_ShakeUntil, m_ShakeAmount;

        void LateUpdate()
        {
            var lab = LabGame.Instance;
            // Nothing is highlighted unless the game is playing.
            var near = lab != null && lab.Playing ? lab.player.Near : null;

            // Carrying something, only a socket is a highlight.
            if (lab != null && lab.player.Carried != null && near is not LabSocket) near = null;

            m_HaloTarget = near != null ? near.transform : null;
            m_Halo.enabled = m_HaloTarget != null;
            if (m_HaloTarget != null)
            {
                m_Halo.transform.position = m_HaloTarget.position;
                // Pulses between 1.6 and 2.8, about once a second (6 rad/s).
                m_Halo.intensity = 1.6f + 1.2f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f));
            }

            if (lab != null)
            {
                // The rolling sound follows the player's speed.
                float speed = lab.player.GetComponent<Rigidbody2D>().linearVelocity.magnitude;
                // At half the player's speed the target is 0.175 × volume. Fading at 2 per second,
                // it goes quiet within a fraction of a second of stopping.
                m_Roll.volume = Mathf.MoveTowards(m_Roll.volume, lab.Playing ? Mathf.Clamp01(speed / lab.player.speed) * 0.35f * volume : 0f, Time.unscaledDeltaTime * 2f);
                // From 0.8 at rest to 1.2 at full speed.
                m_Roll.pitch = 0.8f + 0.4f * Mathf.Clamp01(speed / lab.player.speed);

                // The room's background sound, picked by room number.
                if (lab.Room != m_AmbienceRoom && lab.Room != null)
                {
                    m_AmbienceRoom = lab.Room;
                    m_Ambience.clip = lab.Room.number == 4 ? m_Wind : lab.Room.number == 7 ? m_ReactorHum : m_Hum;
                    m_Ambience.volume = (lab.Room.number == 4 ? 0.5f : 0.35f) * volume;
                    m_Ambience.Play();
                }

                // The previous frame's shake removed, then this frame's added.
                var t = lab.view.transform;
                // The last offset is undone before the new one is added, so the camera never
                // drifts; only where the camera still stands where the shake put it, so a camera
                // placed anew (a room entered) keeps its place.
                if (t.position == m_ShakenAt) t.position -= m_Shake;
                m_Shake = Time.unscaledTime < m_ShakeUntil ? (Vector3)(Random.insideUnitCircle * m_ShakeAmount) : Vector3.zero;
                t.position += m_Shake;
                m_ShakenAt = t.position;
            }
        }

        IEnumerator FlashRoutine(Vector2 at, Color colour, float intensity, float range, float seconds)
        {
            // Reuses a returned light if there is one, so the pool only grows to the most flashes
            // lit at once.
            var light = m_Pool.Count > 0 ? m_Pool.Dequeue() : NewFlash();
            light.transform.position = at;
            light.color = colour;
            light.range = range;
            light.enabled = true;

            // With seconds 0 the loop never runs and the light goes straight back to the pool.
            for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
            {
                float k = t / seconds;
                // Rises over the first 15%, then falls to 0. With 0.45s the peak comes at about
                // 0.07s.
                light.intensity = intensity * (k < 0.15f ? k / 0.15f : 1f - (k - 0.15f) / 0.85f);
                yield return null;
            }

            light.enabled = false;
            m_Pool.Enqueue(light);
        }

        StudioLight NewFlash()
        {
            var go = new GameObject("Flash");
            go.transform.SetParent(transform, false);
            var light = go.AddComponent<StudioLight>();
            // Height and radius are the same for every flash. Only colour, range and intensity
            // vary per call.
            light.height = 0.7f;
            light.radius = 0.15f;
            light.tracedShadows = false;
            return light;
        }

        IEnumerator PunchRoutine(Transform target, Vector3 baseScale, float amount, float seconds)
        {
            for (float t = 0f; t < seconds && target != null; t += Time.unscaledDeltaTime)
            {
                float k = t / seconds;
                // With amount 0.12, at k 0.5 the scale is 1 + 0.12 × 0.75 = 1.09 times rest. The
                // (1 − k/2) factor brings the peak early.
                target.localScale = baseScale * (1f + amount * Mathf.Sin(k * Mathf.PI) * (1f - k * 0.5f));
                yield return null;
            }

            if (target != null) target.localScale = baseScale;
            // Removed when done, so the next punch reads the scale afresh.
            m_Punches.Remove(target);
        }
    }
}

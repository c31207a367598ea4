using UnityEngine;

namespace WelraRel.LightsStudio
{
	/// <summary>
	/// Makes this object's Studio Light or Studio Emitter flicker like a flame, a faulty bulb, a blinking sign.
	/// </summary>
	/// <remarks>
	/// Place next to a Studio Light or a Studio Emitter. It scales the brightness and, with Cycle, tints the colour.
	/// </remarks>
	[DisallowMultipleComponent]
	[AddComponentMenu("2D Lights Studio/Studio Flicker")]
	public sealed class StudioFlicker : MonoBehaviour
	{
		[Tooltip(
			"Flame: restless, like fire. Pulse: a steady even swing. Drift: a smooth wander with no rhythm. "
				+ "Faulty: mostly on, with sudden short blackouts.")]
		public StudioFlickerPattern pattern;

		[Tooltip(
			"Every flicker with In Step keeps one clock: a string of lamps that pulse as one, a room of alarms. "
				+ "Off, each light starts at a point of its own.")]
		public bool inStep;

		[Tooltip(
			"Where in its pattern this light is, as a share of one turn, on top of In Step or its own start: set "
				+ "it along a row of lamps for a wave.")]
		[Range(0f, 1f)]
		public float phase;

		[Tooltip("Keeps flickering while the game is paused with Time Scale 0.")]
		public bool ignoreTimeScale;

		StudioLight m_Light;
		StudioEmitter m_Emitter;
		float m_Offset;

		void OnEnable()
		{
			// Looked up once per enable, so a light or emitter added later is reached only after
			// the flicker is enabled again.
			m_Light = GetComponent<StudioLight>();
			m_Emitter = GetComponent<StudioEmitter>();
			// A start in seconds of its own, from the hash's low ten bits: 0 to 1023 × 0.731 ≈
			// 747.8, so lights without In Step seldom line up.
			m_Offset = (GetHashCode() & 1023) * 0.731f;
		}

		/// <summary>
		/// Puts back a scale of 1 and a white tint, so a disabled flicker leaves its light as it
		/// was set.
		/// </summary>
		void OnDisable() => Apply(1f, Color.white);

		void Update()
		{
			var time = (ignoreTimeScale ? Time.unscaledTime : Time.time) + (inStep ? 0f : m_Offset);
			Apply(Evaluate(time), EvaluateTint(time));
		}

		void Apply(float scale, Color colour)
		{
			if (m_Light != null)
			{
				m_Light.intensityScale = scale;
				m_Light.colorScale = colour;
			}

			if (m_Emitter != null)
			{
				m_Emitter.intensityScale = scale;
				m_Emitter.colorScale = colour;
			}
		}

		/// <summary>
		/// The tint at a moment, <paramref name="time"/> in seconds; white unless the pattern is Cycle.
		/// </summary>
		public Color EvaluateTint(float time)
		{
			if (pattern != StudioFlickerPattern.Cycle || tint == null)
			{
				return Color.white;
			}

			// The 0.05 floor keeps the division finite. Example: time 5, period 4 and phase 0.25
			// give 1.25 + 0.25 = 1.5, which repeats to 0.5 of the turn.
			var c = tint.Evaluate(Mathf.Repeat(time / Mathf.Max(period, 0.05f) + phase, 1f));
			// Alpha is forced to 1, so the gradient's alpha never reaches the light.
			return new Color(c.r, c.g, c.b, 1f);
		}

		/// <summary>
		/// The brightness multiplier at a moment, <paramref name="time"/> in seconds, without a light: the same math.
		/// </summary>
		public float Evaluate(float time)
		{
			if (pattern == StudioFlickerPattern.Cycle)
			{
				// An empty curve leaves the light at full, and negative curve values are held at
				// 0.
				return brightness != null && brightness.length > 0
					? Mathf.Max(0f, brightness.Evaluate(Mathf.Repeat(time / Mathf.Max(period, 0.05f) + phase, 1f)))
					: 1f;
			}

			var t = time * speed + phase;
			float v;
			switch (pattern)
			{
				case StudioFlickerPattern.Strobe:
					// The light is on for the first onShare of each swing. At 0.25 and speed 6, it
					// is on for about 0.042 s of every 0.167 s.
					v = Mathf.Repeat(t, 1f) < onShare ? 1f : 0f;
					break;
				case StudioFlickerPattern.Pulse:
					// Gives 1 at whole swings and 0 halfway between them.
					v = 0.5f + (0.5f * Mathf.Cos(t * 2f * Mathf.PI));
					break;
				case StudioFlickerPattern.Drift:
					v = Spread(Mathf.PerlinNoise(t, 3.7f), 0.25f, 0.75f);
					break;
				case StudioFlickerPattern.Faulty:
					// Dark only while the slow noise is above 0.68 and the fast one above 0.35:
					// the slow noise picks stretches, and the fast one breaks them into short
					// blackouts.
					v = Mathf.PerlinNoise(t * 0.35f, 9.1f) > 0.68f && Mathf.PerlinNoise(t * 6f, 1.3f) > 0.35f
						? 0f
						: 1f;
					break;
				default:
					// two octaves: a steady breathing under a nervous flame
					v = Spread(
						(0.6f * Mathf.PerlinNoise(t, 0.5f)) + (0.4f * Mathf.PerlinNoise(t * 3.1f, 5.2f)),
						0.32f,
						0.68f);
					break;
			}

			// A v of 1 gives full brightness and a v of 0 gives 1 − amount, so with amount 0.35
			// the light dips to 0.65.
			return 1f - (amount * (1f - Mathf.Clamp01(v)));
		}

		// Remaps value from low..high to 0..1 with a smooth step.
		static float Spread(float value, float low, float high)
		{
			// Needs high above low. Example: 0.5 on 0.25..0.75 gives t 0.5 and stays 0.5. Values
			// past either end give 0 or 1.
			var t = Mathf.Clamp01((value - low) / (high - low));
			return t * t * (3f - (2f * t));
		}

		[Tooltip(
			"How far the brightness drops at the lowest point: 0 leaves the light steady, 1 takes it down to "
				+ "nothing.")]
		[Range(0f, 1f)]
		public float amount = 0.35f;

		[Tooltip("How fast the brightness changes, in swings per second.")]
		[Min(0.01f)]
		public float speed = 6f;

		[Tooltip("Cycle: seconds for one turn of Brightness and Tint.")]
		[Min(0.05f)]
		public float period = 4f;

		[Tooltip("Cycle: the brightness over one turn, left to right; 1 is the light's own.")]
		public AnimationCurve brightness = new AnimationCurve(
			new Keyframe(0f, 1f), new Keyframe(0.5f, 0.35f), new Keyframe(1f, 1f));

		[Tooltip(
			"Cycle: the colour over one turn, multiplied into the light's own Color; white leaves it as it is.")]
		public Gradient tint = new Gradient();

		[Tooltip("Strobe: the share of each flash the light is on.")]
		[Range(0.02f, 0.98f)]
		public float onShare = 0.25f;
	}
}

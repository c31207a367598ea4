using System;
using UnityEngine;

namespace WelraRel.LightsStudio
{
	/// <summary>
	/// A sprite that glows: its own pixels, an emission map on them, or a flat colour over its shape, lighting
	/// the scene around it up to its range.
	/// </summary>
	[ExecuteAlways]
	[DisallowMultipleComponent]
	[AddComponentMenu("2D Lights Studio/Studio Emitter")]
	public sealed class StudioEmitter : MonoBehaviour
	{
		[Tooltip(
			"Sprite Colors: the whole sprite glows in its own colours. Emission Map: only the bright areas of the "
				+ "sprite's secondary texture named _EmissionMap glow, so the rest of the sprite can block light with "
				+ "a Studio Occluder. Flat Color: the whole sprite glows in Color.")]
		public StudioEmitterSource source;

		/// <summary>
		/// Tints the glow; with Flat Color, the glow's colour.
		/// </summary>
		[Tooltip("Tints the glow; with Flat Color, the glow's colour.")]
		[ColorUsage(false)]
		public Color color = Color.white;

		/// <summary>
		/// IsDrawn multiplies this by intensityScale. At 0, or with a black Color, the emitter
		/// counts as not drawn.
		/// </summary>
		[Tooltip("Brightness of the glow.")]
		[Min(0f)]
		public float intensity = 3f;

		[Tooltip("World units the light travels from the sprite before fading out completely.")]
		[Min(0.1f)]
		public float range = 6f;

		/// <summary>
		/// Falloff raises anything below 0.25 to 0.25, so a value set from script below the slider
		/// still gives a usable exponent.
		/// </summary>
		[Tooltip(
			"How brightness drops toward Range. Low values stay bright and end abruptly, high values concentrate "
				+ "the light near the sprite.")]
		[Range(0.25f, 4f)]
		public float falloff = 1f;

		[Tooltip(
			"How tall the glowing object stands above the scene, in world units. At 0 it lies on the ground and "
				+ "other lights pass over it; a light at or below its height is blocked by it, as by an occluder, "
				+ "while Blocks Light is on.")]
		[Min(0f)]
		public float height;

		[Tooltip("Sprite alpha at and above this glows.")]
		[Range(0.05f, 1f)]
		public float alphaCutoff = 0.5f;

		[Tooltip(
			"A glow that stays where it is, for the bake of a Studio Bake Area: with the renderer feature's "
				+ "Lighting set to Baked or Hybrid its light is read from the bake. Off for a glow that moves or "
				+ "changes (a character's lamp, a carried crystal, a blinking sign): it is left out of the bake and "
				+ "lit live in every Lighting.")]
		public bool baked = true;

		[Tooltip(
			"On: the glowing object is solid up to its Height, and other light stops at it as at an occluder. Off: "
				+ "it is only light: other light passes through it, and a lamp inside it shines out. Off for a glow "
				+ "that floats or wraps a light: a crystal round its lamp, runes on a hovering ring, a flame. An "
				+ "Occluder on the same object still casts its own shadow.")]
		public bool blocksLight = true;

		[Tooltip(
			"Detail of the pass that carries this light. In the shared light the highest quality among the lights "
				+ "and emitters there applies; solved on its own (Studio Feature: Emitters Each Alone), this "
				+ "emitter's. Higher costs more.")]
		public StudioCascadeQuality cascadeQuality = StudioCascadeQuality.High;

		[Tooltip(
			"Solved on its own (Studio Feature: Emitters Each Alone): how dark this emitter's shadows are. 0 lets "
				+ "its light shine through everything. In the shared light the feature's Shared Light settings "
				+ "apply, in a group the group's.")]
		[Range(0f, 1f)]
		public float shadowStrength = 1f;

		[Tooltip(
			"Solved on its own: the colour of the light let into this emitter's shadows, as a Shadow Strength "
				+ "under 1 lets some in. White keeps the light's own colour.")]
		[ColorUsage(false)]
		public Color shadowColor = Color.white;

		[Tooltip(
			"Solved on its own: the sprites this emitter's light falls on, by Sorting Layer and Order in Layer. "
				+ "Off, it lights every sprite.")]
		public StudioSpriteFilter lightFilter = StudioSpriteFilter.Everything;

		[Tooltip(
			"Solved on its own: the sprites that cast this emitter's shadows; its light passes the others. Off, "
				+ "every occluder casts.")]
		public StudioSpriteFilter shadowFilter = StudioSpriteFilter.Everything;

		/// <summary>
		/// Ignores searches this array one entry at a time, and a null array counts as empty.
		/// </summary>
		[Tooltip(
			"Occluders this emitter's light passes through as if they were not there: the object it sits in, a "
				+ "lantern's frame, a statue's head round its glowing eyes. They are still lit as before, and other "
				+ "light still stops at them. Add Its Object fills the list with the occluders of the object it is "
				+ "part of: its prefab, or itself and the objects above it.")]
		public StudioOccluder[] ignoreOccluders = Array.Empty<StudioOccluder>();

		/// <summary>
		/// Live scale on the brightness, written by a Studio Flicker; 1 leaves it as it is.
		/// </summary>
		[NonSerialized]
		public float intensityScale = 1f;

		/// <summary>
		/// Live tint multiplied into the colour, written by a Studio Flicker; white leaves it as it is.
		/// </summary>
		[NonSerialized]
		public Color colorScale = Color.white;

		/// <summary>
		/// Set by a Studio Group on this object when it enables, and cleared when it disables.
		/// Group reads it through ProfileOf, so a group that is present but off gives no profile.
		/// </summary>
		internal StudioGroup m_Group;

		/// <summary>
		/// Created once with the component and kept across enables. Find fills it and Release
		/// empties it.
		/// </summary>
		readonly StudioBody m_Body = new StudioBody();

		/// <summary>
		/// True when this emitter's light passes through the occluder.
		/// </summary>
		public bool Ignores(StudioOccluder occluder) => ignoreOccluders != null && Array.IndexOf(ignoreOccluders, occluder) >= 0;

		/// <summary>
		/// True when this emitter's light passes through any occluders.
		/// </summary>
		public bool HasIgnored => ignoreOccluders != null && ignoreOccluders.Length != 0;

		/// <summary>
		/// This emitter's group profile, or null when it is in no active group.
		/// </summary>
		public StudioGroupProfile Group => StudioGroup.ProfileOf(m_Group);

		/// <summary>
		/// The renderer the emitter glows from.
		/// </summary>
		internal Renderer Target => m_Body.Target;

		/// <summary>
		/// Falloff exponent, at least a quarter.
		/// </summary>
		internal float Falloff => Mathf.Max(0.25f, falloff);

		/// <summary>
		/// True when the emitter has something to draw and gives any light.
		/// </summary>
		internal bool IsDrawn => (Target != null ? Target.enabled : Shape(out _) != null) && intensity * intensityScale > 0f
			&& color.maxColorComponent > 0f;

		/// <summary>
		/// The world bounds of the emitter's body.
		/// </summary>
		internal Bounds Bounds => m_Body.Bounds;

		/// <summary>
		/// The emitter's mesh and the matrix that places it.
		/// </summary>
		internal Mesh Shape(out Matrix4x4 matrix) => m_Body.Shape(this, out matrix);

		void OnEnable()
		{
			// Picks up a group that enabled before this emitter. A group that enables after it
			// sets m_Group itself, so either order ends with the field set.
			if (TryGetComponent(out StudioGroup group))
			{
				// Left in place on disable, because the group clears it in its own OnDisable.
				m_Group = group;
			}

			// The body is found before registering, so Target, Bounds and Shape are already set
			// when the registry learns of the emitter.
			m_Body.Find(this);
			StudioRegistry.Enable(this);
		}

		void OnDisable()
		{
			// Unregisters before the body is released, the reverse of OnEnable.
			StudioRegistry.Disable(this);
			m_Body.Release();
		}
	}
}

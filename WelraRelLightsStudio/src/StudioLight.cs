using System;
using UnityEngine;

namespace WelraRel.LightsStudio
{
	/// <summary>
	/// A lamp or the sun: light from a shape at the object, up to its range, stopped by occluders as tall as it
	/// is; or, as a Directional light, the same light everywhere from one direction.
	/// </summary>
	[ExecuteAlways]
	[DisallowMultipleComponent]
	[AddComponentMenu("2D Lights Studio/Studio Light")]
	public sealed class StudioLight : MonoBehaviour
	{
		[Tooltip(
			"Point: a lamp at this object, lighting the scene around it up to its Range. Directional: the sun, "
				+ "the same light everywhere, shining along the object's up axis.")]
		public StudioLightType type;

		[Tooltip(
			"Soft: shadows soften with the size of the lamp's shape. Precise: sharp shadows from its middle, "
				+ "always traced.")]
		public StudioLightMode mode;

		/// <summary>
		/// A Studio Day Night writes the sun's colour only when it changes.
		/// </summary>
		[Tooltip("The colour of the light.")]
		[ColorUsage(false)]
		public Color color = Color.white;

		/// <summary>
		/// Shines multiplies this by intensityScale. At 0, or with a black Color, the light does not shine.
		/// </summary>
		[Tooltip("Brightness of the light.")]
		[Min(0f)]
		public float intensity = 1f;

		[Tooltip("Takes light away instead of giving it: the scene darkens within its Range.")]
		public bool negative;

		[Tooltip("World units the light travels from its shape before fading out completely.")]
		[Min(0.1f)]
		public float range = 5f;

		/// <summary>
		/// Falloff raises anything below 0.25 to 0.25, so a value set from script below the slider
		/// still gives a usable exponent.
		/// </summary>
		[Tooltip(
			"How brightness drops toward Range. Low values stay bright and end abruptly, high values concentrate "
				+ "the light near the lamp.")]
		[Range(0.25f, 4f)]
		public float falloff = 1f;

		[Tooltip(
			"The shape that glows: a Circle of Radius, an Ellipse or Rectangle of Size, a Line of Length and "
				+ "Radius, or a Polygon of Points.")]
		public StudioLightShape shape;

		[Tooltip("Circle and Line: the radius of the glowing shape, in world units. 0 makes a point.")]
		[Min(0f)]
		public float radius = 0.2f;

		[Tooltip("Ellipse and Rectangle: the width and height of the glowing shape, in world units.")]
		public Vector2 size = Vector2.one;

		[Tooltip("Line: the length of the glowing line along the object's right axis, in world units.")]
		[Min(0f)]
		public float length = 1f;

		/// <summary>
		/// Only the first 16 points are used, and fewer than 3 make no polygon: the light is then a circle.
		/// </summary>
		[Tooltip(
			"Polygon: the corners of the glowing shape in world units around the object, turned with it; "
				+ "3 to 16 of them.")]
		public Vector2[] points = Array.Empty<Vector2>();

		[Tooltip(
			"How high the lamp hangs above the ground, in world units. Occluders at least as tall block it, "
				+ "lower ones it shines over.")]
		[Min(0f)]
		public float height = 1f;

		[Tooltip(
			"Three-quarter camera: Flame, the object is placed where the flame is drawn, Height above its ground "
				+ "point; Ground, it is placed on the ground under the flame.")]
		public StudioLightAnchor anchor;

		[Tooltip("The width of the beam in degrees, about the object's up axis. 360 shines all round.")]
		[Range(1f, 360f)]
		public float spotAngle = 360f;

		[Tooltip("How much of the beam's edge fades out: 0 a hard edge, 1 a fade over the whole beam.")]
		[Range(0f, 1f)]
		public float spotSoftness = 0.5f;

		[Tooltip("Spot: also draws the lamp's own glow behind the beam.")]
		public bool showSource;

		[Tooltip("A picture the light shines through, laid over its shape and turned with the object.")]
		public Texture2D cookie;

		[Tooltip(
			"The cookie's width and height in world units. 0 on either keeps the size of the light on that axis.")]
		public Vector2 cookieSize;

		[Tooltip("Moves the cookie across the light, in world units along the object's axes.")]
		public Vector2 cookieOffset;

		[Tooltip(
			"Directional: how high the sun stands above the horizon, in degrees. Low suns throw long shadows, a "
				+ "sun straight above throws none.")]
		[Range(0f, 90f)]
		public float elevation = 45f;

		[Tooltip(
			"Traces this lamp's own shadows. Off, it is lit with the shared light and its shadows are its "
				+ "Cascade Quality's. The sun and Precise lights always trace.")]
		public bool tracedShadows = true;

		[Tooltip(
			"Without traced shadows: detail of the pass that carries this light. The highest quality among the "
				+ "lights and emitters there applies. Higher costs more.")]
		public StudioCascadeQuality cascadeQuality = StudioCascadeQuality.High;

		[Tooltip("How soft the edges of the shadows are. 0 gives sharp shadows.")]
		[Range(0f, 1f)]
		public float shadowSoftness = 0.3f;

		[Tooltip("Caps how far shadows reach beyond their occluder, in world units. 0 leaves them uncapped.")]
		[Min(0f)]
		public float shadowLength;

		[Tooltip("How dark the shadows are. 0 lets the light shine through everything.")]
		[Range(0f, 1f)]
		public float shadowStrength = 1f;

		[Tooltip(
			"The colour of the light let into the shadows, as a Shadow Strength under 1 lets some in. White keeps "
				+ "the light's own colour.")]
		[ColorUsage(false)]
		public Color shadowColor = Color.white;

		[Tooltip("Rays traced for soft shadows. Renderer follows the feature's Quality; more rays cost more.")]
		public StudioShadowQuality shadowQuality;

		[Tooltip(
			"Lets a lamp set inside an occluder shine out from it, fading with how deep it sits, instead of "
				+ "going dark.")]
		public bool shineInsideObjects;

		[Tooltip(
			"How far this light reaches into the sprites it falls on, in world units, scaled by each occluder's "
				+ "Light Depth.")]
		[Min(0f)]
		public float surfaceReach = 0.5f;

		[Tooltip("How strongly this light shows on the faces of the sprites it falls on.")]
		[Min(0f)]
		public float surfaceStrength = 1f;

		[Tooltip(
			"A light that stays where it is, for the bake of a Studio Bake Area: with the renderer feature's "
				+ "Lighting set to Baked or Hybrid its light is read from the bake. Off for a light that moves or "
				+ "changes: it is left out of the bake and lit live in every Lighting.")]
		public bool baked = true;

		[Tooltip(
			"The sprites this light falls on, by Sorting Layer and Order in Layer. Off, it lights every sprite.")]
		public StudioSpriteFilter lightFilter = StudioSpriteFilter.Everything;

		[Tooltip("The sprites that cast this light's shadows; its light passes the others. Off, every occluder casts.")]
		public StudioSpriteFilter shadowFilter = StudioSpriteFilter.Everything;

		/// <summary>
		/// Ignores searches this array one entry at a time, and a null array counts as empty.
		/// </summary>
		[Tooltip(
			"Occluders this light passes through as if they were not there: the lantern it hangs in, the lamp "
				+ "post it stands on. They are still lit as before, and other light still stops at them.")]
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
		/// How far a Flame-anchored lamp's ground point lies below it per unit of height: the cosine of the
		/// Look's camera angle under the Three-quarter camera, 0 otherwise. Set by the trace pass.
		/// </summary>
		internal static float FlameDrop;

		/// <summary>
		/// Set by a Studio Group on this object when it enables, and cleared when it disables.
		/// Group reads it through ProfileOf, so a group that is present but off gives no profile.
		/// </summary>
		internal StudioGroup m_Group;

		/// <summary>
		/// True when this light passes through the occluder.
		/// </summary>
		public bool Ignores(StudioOccluder occluder) => ignoreOccluders != null && Array.IndexOf(ignoreOccluders, occluder) >= 0;

		/// <summary>
		/// True when this light passes through any occluders.
		/// </summary>
		public bool HasIgnored => ignoreOccluders != null && ignoreOccluders.Length != 0;

		/// <summary>
		/// This light's group profile, or null when it is in no active group.
		/// </summary>
		public StudioGroupProfile Group => StudioGroup.ProfileOf(m_Group);

		/// <summary>
		/// True when the light gives any light: some brightness and a colour that is not black.
		/// </summary>
		public bool Shines => intensity * intensityScale > 0f && color.maxColorComponent > 0f;

		/// <summary>
		/// True when the light traces its own shadows: the sun, a Precise light, or Traced Shadows on.
		/// </summary>
		public bool IsTraced => type == StudioLightType.Directional || mode == StudioLightMode.Precise || tracedShadows;

		/// <summary>
		/// True when only some occluders cast this light's shadows.
		/// </summary>
		internal bool HasCasterFilter => shadowFilter.Active;

		/// <summary>
		/// True when this light falls on only some sprites.
		/// </summary>
		internal bool HasReceiverFilter => lightFilter.Active;

		/// <summary>
		/// The linear colour the light sends out, brightness and live scales included; below zero for a
		/// negative light.
		/// </summary>
		internal Color Emitted => (color * colorScale).linear * (intensity * intensityScale * (negative ? -1f : 1f));

		/// <summary>
		/// Falloff exponent, at least a quarter.
		/// </summary>
		internal float Falloff => Mathf.Max(0.25f, falloff);

		/// <summary>
		/// The point on the ground under the lamp: for a Flame anchor, Height times FlameDrop below the object.
		/// </summary>
		internal Vector3 Ground => anchor == StudioLightAnchor.Flame
			? transform.position - new Vector3(0f, height * FlameDrop, 0f) : transform.position;

		/// <summary>
		/// True for a Polygon shape with at least 3 points; another Polygon shape is drawn as a circle.
		/// </summary>
		internal bool IsPolygon => shape == StudioLightShape.Polygon && points != null && points.Length >= 3;

		/// <summary>
		/// The points the polygon uses, at most 16; 0 when it is no polygon.
		/// </summary>
		internal int PolygonCount => IsPolygon ? Mathf.Min(points.Length, 16) : 0;

		/// <summary>
		/// Half the width and height of the shape along the object's right and up axes, in world units.
		/// </summary>
		internal Vector2 HalfSize
		{
			get
			{
				switch (shape)
				{
					case StudioLightShape.Ellipse:
					case StudioLightShape.Rectangle:
						return 0.5f * size;
					case StudioLightShape.Line:
						return new Vector2(0.5f * length, radius);
					case StudioLightShape.Polygon when IsPolygon:
						var half = Vector2.zero;
						for (int i = 0; i < PolygonCount; i++)
						{
							half = Vector2.Max(half, new Vector2(Mathf.Abs(points[i].x), Mathf.Abs(points[i].y)));
						}
						return half;
					default:
						return new Vector2(radius, radius);
				}
			}
		}

		/// <summary>
		/// How far the shape reaches from the ground point, in any direction.
		/// </summary>
		internal float Extent
		{
			get
			{
				var half = HalfSize;
				if (IsPolygon)
				{
					var reach = 0f;
					for (int i = 0; i < PolygonCount; i++)
					{
						reach = Mathf.Max(reach, points[i].magnitude);
					}
					return reach;
				}
				// Corners reach furthest on the boxed shapes, the longer axis on the round ones.
				return shape == StudioLightShape.Rectangle || shape == StudioLightShape.Line
					? half.magnitude : Mathf.Max(half.x, half.y);
			}
		}

		/// <summary>
		/// The radius of the largest circle round the ground point inside the shape's half size.
		/// </summary>
		internal float InnerRadius => Mathf.Min(HalfSize.x, HalfSize.y);

		/// <summary>
		/// The polygon's area in world units, by the shoelace formula over its used points.
		/// </summary>
		internal float PolygonArea
		{
			get
			{
				var count = PolygonCount;
				var twice = 0f;
				for (int i = 0; i < count; i++)
				{
					var a = points[i];
					var b = points[(i + 1) % count];
					twice += a.x * b.y - b.x * a.y;
				}
				return 0.5f * Mathf.Abs(twice);
			}
		}

		/// <summary>
		/// A hash of the used polygon points, so a change to them registers as a change of the light.
		/// </summary>
		internal int PolygonKey()
		{
			var hash = new HashCode();
			var count = PolygonCount;
			hash.Add(count);
			for (int i = 0; i < count; i++)
			{
				hash.Add(points[i]);
			}
			return hash.ToHashCode();
		}

		/// <summary>
		/// Rays for soft shadows: the renderer's count under Renderer, otherwise the count of the level
		/// chosen, as the feature's Quality levels of the same names have them.
		/// </summary>
		internal int ShadowRays(int rendererRays)
		{
			switch (shadowQuality)
			{
				case StudioShadowQuality.Low: return StudioQualitySettings.Preset(StudioQuality.Low).ShadowRays;
				case StudioShadowQuality.Medium: return StudioQualitySettings.Preset(StudioQuality.Medium).ShadowRays;
				case StudioShadowQuality.High: return StudioQualitySettings.Preset(StudioQuality.High).ShadowRays;
				case StudioShadowQuality.Ultra: return StudioQualitySettings.Preset(StudioQuality.Ultra).ShadowRays;
				default: return rendererRays;
			}
		}

		void OnEnable()
		{
			// Picks up a group that enabled before this light. A group that enables after it
			// sets m_Group itself, so either order ends with the field set.
			if (TryGetComponent(out StudioGroup group))
			{
				// Left in place on disable, because the group clears it in its own OnDisable.
				m_Group = group;
			}

			StudioRegistry.Enable(this);
		}

		void OnDisable()
		{
			StudioRegistry.Disable(this);
		}
	}
}

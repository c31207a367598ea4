/*
 * Holds the tint, density, cutoff, scatter, height and placement settings for one glass sprite,
 * and registers it with StudioRegistry while enabled. On enable it caches the object's Renderer
 * and registers, and on disable it unregisters. IsDrawn uses that cached renderer to decide
 * whether the pane takes part.
 */
using UnityEngine;

namespace WelraRel.LightsStudio
{
	/// <summary>
	/// A sprite that colours the light passing through it, as stained or smoked glass, standing upright in the
	/// scene's plane or lying flat at a height above it.
	/// </summary>
	[ExecuteAlways]
	[DisallowMultipleComponent]
	[RequireComponent(typeof(Renderer))]
	[AddComponentMenu("2D Lights Studio/Studio Glass")]
	public sealed class StudioGlass : MonoBehaviour
	{
		[Tooltip(
			"Sprite Colors: light takes the colours of the sprite where it crosses it, so a stained-glass window "
				+ "throws its picture. Flat Color: one colour for the whole sprite.")]
		public StudioGlassTint tint;

		[Tooltip("Tints the light further; with Flat Color, the colour the light takes. Grey only dims it, like smoked glass.")]
		[ColorUsage(false)]
		public Color color = Color.white;

		/// <summary>
		/// At 0, IsDrawn is false, so a fully clear pane is left out altogether rather than taking
		/// part with no effect.
		/// </summary>
		[Tooltip(
			"How strongly the glass colours the light: 0 is clear and changes nothing, 1 lets through only its "
				+ "own colour.")]
		[Range(0f, 1f)]
		public float density = 0.85f;

		[Tooltip("Sprite alpha at and above this is glass.")]
		[Range(0.05f, 1f)]
		public float alphaCutoff = 0.5f;

		[Tooltip(
			"Frosted glass: blurs the picture the glass throws. 0: sharp, as a stained window throws its "
				+ "picture. 1: an even wash of all its colours. Nothing to blur with Flat Color.")]
		[Range(0f, 1f)]
		public float scatter;

		[Tooltip(
			"Upright: how tall the pane stands, in world units; light that passes above it, as a high sun over a "
				+ "low window does, is not coloured. Lying: how high the glass lies above the scene; up to four "
				+ "different heights take part at once.")]
		[Min(0f)]
		public float height = 1f;

		[Tooltip(
			"Upright: the glass stands in the scene's plane, as a window in a wall seen from above; light "
				+ "crossing it takes its colours along its way through it. Lying: it lies flat at Height, as a "
				+ "skylight, a canopy of coloured glass or a window drawn face up; a light above it colours what "
				+ "is under it with the glass's picture, stretched as a shadow is, and light under it passes "
				+ "uncoloured.")]
		public StudioGlassPlacement placement;

		/// <summary>
		/// While StudioRegistry.Baking is true, IsDrawn is false for a pane with this off, so it is
		/// skipped by a bake but still counts at every other time.
		/// </summary>
		[Tooltip(
			"A pane that stays where it is, for the bake of a Studio Bake Area: with Lighting set to Baked or "
				+ "Hybrid the colour it gives baked light is read from the bake. Off for glass that moves: it is "
				+ "left out of the bake, so no coloured light stays behind where it stood; it still colours every "
				+ "light solved live.")]
		public bool baked = true;

		/// <summary>
		/// Set only in OnEnable, so it stays null, and IsDrawn false, until the component is first
		/// enabled.
		/// </summary>
		internal Renderer Target { get; private set; }

		/// <summary>
		/// True when the glass's tint is in use.
		/// </summary>
		internal bool IsDrawn =>
			Target != null && Target.enabled && density > 0f && (baked || !StudioRegistry.Baking);

		void OnEnable()
		{
			// Fetched before registering, so the renderer is already cached by the time the
			// registry holds this pane.
			Target = GetComponent<Renderer>();
			StudioRegistry.Enable(this);
		}

		void OnDisable() => StudioRegistry.Disable(this);
	}
}

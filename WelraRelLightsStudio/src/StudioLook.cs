/*
 * Holds the Volume settings the renderer feature reads each frame from the blended VolumeManager
 * stack; when the stack yields none, the feature enqueues no passes. The values choose the light
 * map's grid, go into the trace pass's setup, and are written as global shader values before the
 * trace pass is enqueued.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace WelraRel.LightsStudio
{
	/// <summary>
	/// The Volume settings of 2D Lights Studio: how the scene is seen, the light that comes from no lamp, and
	/// how light meets the sprites. Volumes blend them like any other Volume override.
	/// </summary>
	[Serializable]
	public sealed class StudioLook : VolumeComponent
	{
		[Tooltip(
			"How the scene is seen. Top Down: straight from above. Three-quarter: from above at Camera Angle, "
				+ "with objects drawn standing up the screen. Side: from the side, the sky above.")]
		public VolumeParameter<StudioCamera> camera = new VolumeParameter<StudioCamera>();

		[Tooltip(
			"Three-quarter: how steeply the camera looks down, in degrees from the ground. At 90 heights do not "
				+ "show; at 60 a lamp's flame is drawn half its Height above its ground point.")]
		public ClampedFloatParameter cameraAngle = new ClampedFloatParameter(60f, 0f, 90f);

		/// <summary>
		/// Chooses the grid. Pixel Art sizes texels from Pixels Per Unit. HD sizes them from the
		/// screen height and Light Map Density.
		/// </summary>
		[Tooltip("HD: smooth light. Pixel Art: light on the sprites' pixel grid, in steps, dithered.")]
		public StudioViewParameter view = new StudioViewParameter(StudioView.HD);

		/// <summary>
		/// Texel size is the quality preset's pixels per texel divided by this. For example, 2
		/// pixels per texel at 32 gives 1/16 unit, never finer than the preset's finest texel.
		/// </summary>
		[Tooltip("Pixel Art: the sprites' pixels per world unit, the grid the light follows.")]
		public MinFloatParameter pixelsPerUnit = new MinFloatParameter(32f, 1f);

		/// <summary>
		/// Sent as the x of the Steps shader vector, and only in the Pixel Art view; in HD the
		/// vector is zero.
		/// </summary>
		[Tooltip("Pixel Art: how many levels the light is cut into. 0 keeps it smooth.")]
		public ClampedIntParameter lightSteps = new ClampedIntParameter(0, 0, 16);

		/// <summary>
		/// Sent as the y of the Steps vector, and zero outside Pixel Art.
		/// </summary>
		[Tooltip("Pixel Art: how much the edges between light steps are dithered.")]
		public ClampedFloatParameter dither = new ClampedFloatParameter(0f, 0f, 1f);

		[Tooltip("Spreads the light's darks and brights apart above 1, draws them together below 1.")]
		public ClampedFloatParameter contrast = new ClampedFloatParameter(1f, 0f, 2f);

		/// <summary>
		/// The texel size is the larger of 1 over this and the preset's finest. At 16, texels are
		/// at least 1/16 unit wide.
		/// </summary>
		[Tooltip("HD: light map texels per world unit at most. Higher is finer and costs more.")]
		public MinFloatParameter lightMapDensity = new MinFloatParameter(16f, 1f);

		[Tooltip("Multiplies all the light on screen.")]
		public MinFloatParameter exposure = new MinFloatParameter(1f, 0f);

		/// <summary>
		/// HDR without alpha, and converted to linear before it reaches the shaders.
		/// </summary>
		[Tooltip("The light every surface keeps, lit or in shadow.")]
		public ColorParameter ambient = new ColorParameter(new Color(0.1f, 0.1f, 0.12f), true, false, true);

		/// <summary>
		/// HDR without alpha, like Ambient.
		/// </summary>
		[Tooltip(
			"Light arriving from every direction that nothing blocks: the open sky. Black for a scene under a "
				+ "roof.")]
		public ColorParameter sky = new ColorParameter(Color.black, true, false, true);

		[Tooltip(
			"How high the sky's light comes from, in world units: occluders taller than this shade it, lower "
				+ "ones it reaches round.")]
		public MinFloatParameter skyHeight = new MinFloatParameter(1f, 0f);

		[Tooltip("How much light lit surfaces throw back into the scene. 0 turns bounced light off.")]
		public ClampedFloatParameter bounce = new ClampedFloatParameter(0.5f, 0f, 1f);

		[Tooltip("How strongly light shows on the faces of occluders. Each occluder's Surface Light scales it.")]
		public ClampedFloatParameter surfaceLight = new ClampedFloatParameter(1f, 0f, 2f);

		[Tooltip("How quickly the light on an occluder's face fades away from its lit edge.")]
		public ClampedFloatParameter surfaceFalloff = new ClampedFloatParameter(1f, 0f, 4f);

		[Tooltip(
			"How far the sky and bounced light reach into sprites, in world units. Each occluder's Light Depth "
				+ "scales it.")]
		public MinFloatParameter penetration = new MinFloatParameter(0.25f, 0f);

		/// <summary>
		/// Written as zero when the feature's Normal Maps option is off.
		/// </summary>
		[Tooltip("How high the bumps of the sprites' normal maps stand: 0 flat, higher deeper.")]
		public ClampedFloatParameter normalHeight = new ClampedFloatParameter(0.5f, 0f, 2f);

		[Tooltip("Sharpens the edges of the shared light's shadows. 0 leaves them as solved.")]
		public ClampedFloatParameter shadowSharpness = new ClampedFloatParameter(0f, 0f, 1f);

		/// <summary>
		/// Above 0, this also switches on Contact Reach in the camera state; at 0 the reach passed
		/// on is 0.
		/// </summary>
		[Tooltip("Darkens where objects meet the ground and each other. 0 turns it off.")]
		public ClampedFloatParameter contactShade = new ClampedFloatParameter(0f, 0f, 1f);

		/// <summary>
		/// Read only while Contact Shade is above 0.
		/// </summary>
		[Tooltip("Contact Shade: how far from an object the darkening reaches, in world units.")]
		public MinFloatParameter contactReach = new MinFloatParameter(0.25f, 0f);
	}
}

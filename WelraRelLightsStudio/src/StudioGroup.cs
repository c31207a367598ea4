using UnityEngine;

namespace WelraRel.LightsStudio
{
	/// <summary>
	/// Puts the object's Studio Light or Studio Emitter into a group whose profile holds its shadow settings.
	/// </summary>
	[ExecuteAlways]
	[DisallowMultipleComponent]
	[AddComponentMenu("2D Lights Studio/Studio Group")]
	public sealed class StudioGroup : MonoBehaviour
	{
		/// <summary>
		/// A null profile gives the same result as having no group, since ProfileOf returns it as
		/// it is.
		/// </summary>
		[Tooltip("The group this object belongs to, and its shadow settings. Every light and emitter with the same profile is solved in one pass.")]
		public StudioGroupProfile profile;

		/// <summary>
		/// Writes itself into the light or emitter on this object, so their Group resolves to this
		/// profile.
		/// </summary>
		void OnEnable() => Attach(this);

		/// <summary>
		/// Clears their field to null, so Group gives no profile for them.
		/// </summary>
		void OnDisable() => Attach(null);

		void Attach(StudioGroup group)
		{
			// Only components on this same object are grouped. Lights on children are left as they
			// are.
			if (TryGetComponent(out StudioLight light))
			{
				light.m_Group = group;
			}

			if (TryGetComponent(out StudioEmitter emitter))
			{
				emitter.m_Group = group;
			}
		}

		/// <summary>
		/// The group's profile, or null while the group is missing or off.
		/// </summary>
		internal static StudioGroupProfile ProfileOf(StudioGroup group) =>
			group != null && group.isActiveAndEnabled ? group.profile : null;
	}

	/// <summary>
	/// Shadow settings shared by every <see cref="StudioLight"/> and <see cref="StudioEmitter"/> whose
	/// <see cref="StudioGroup.profile"/> is this asset.
	/// </summary>
	[CreateAssetMenu(
		fileName = "Studio Group",
		menuName = "2D Lights Studio/Group Profile",
		order = 410)]
	public sealed class StudioGroupProfile : ScriptableObject
	{
		[Tooltip(
			"How dark the group's shadows are. 0 lets its light shine through everything.")]
		[Range(0f, 1f)]
		public float shadowStrength = 1f;

		[Tooltip(
			"The colour of the group's light let into its shadows, as a Shadow Strength under 1 lets some in. "
				+ "White keeps the light's own colour. At Strength 1 the shadows are dark whatever this is.")]
		[ColorUsage(false)]
		public Color shadowColor = Color.white;

		[Tooltip(
			"Detail of the group's pass. Higher gives tighter shadows and costs more; Low solves it at half "
				+ "resolution.")]
		public StudioCascadeQuality quality = StudioCascadeQuality.High;

		[Tooltip(
			"The sprites the group's light falls on, by Sorting Layer and Order in Layer. Off, it lights every "
				+ "sprite.")]
		public StudioSpriteFilter lightFilter = StudioSpriteFilter.Everything;

		[Tooltip(
			"The sprites that cast the group's shadows; its light passes the others. Off, every occluder casts.")]
		public StudioSpriteFilter shadowFilter = StudioSpriteFilter.Everything;
	}
}

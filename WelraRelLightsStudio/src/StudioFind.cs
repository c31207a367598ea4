using UnityEngine;

namespace WelraRel.LightsStudio
{
	/// <summary>
	/// Lookups of every loaded object of a type.
	/// </summary>
	internal static class StudioFind
	{
		/// <summary>
		/// Unsorted, so the order of the returned array is not fixed between calls.
		/// </summary>
		internal static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);
	}
}

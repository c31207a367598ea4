using UnityEngine;

namespace WelraRel.LightsStudio
{
	/// <summary>
	/// Whether a straight line across the scene passes every occluder, worked out on the CPU from their shapes
	/// and heights rather than from the lit map.
	/// </summary>
	internal static class StudioLineOfSight
	{
		/// <summary>
		/// The shortest step of the march through an occluder's box, in world units: parts thinner than
		/// this may be missed.
		/// </summary>
		const float MinStep = 0.02f;

		/// <summary>
		/// True when nothing blocks the line from from to to. The line starts at height and rises by slope
		/// per world unit along it; a solid occluder blocks it where it crosses the occluder's shape between
		/// its Lift and its Top. With a light, the occluders it ignores and those its Shadow Filter leaves
		/// out let it pass. An occluder that holds either end does not block: it is the thing seen or the
		/// one looking. A line shorter than 1e-5 is clear.
		/// </summary>
		internal static bool Clear(Vector2 from, Vector2 to, float height, StudioLight light, float slope)
		{
			Vector2 along = to - from;
			float length = along.magnitude;
			if (length < 1e-5f)
			{
				return true;
			}

			Vector2 direction = along / length;
			var occluders = StudioRegistry.Occluders;
			for (int i = 0; i < occluders.Count; i++)
			{
				StudioOccluder occluder = occluders[i];
				if (occluder == null || !occluder.IsSolid)
				{
					continue;
				}

				if (light != null && (light.Ignores(occluder)
					|| !light.shadowFilter.Matches(occluder.SortingLayer, occluder.SortingOrder)))
				{
					continue;
				}

				if (!Crosses(occluder.Bounds, from, direction, length, out float enter, out float exit)
					|| occluder.SignedDistance(from) <= 0f || occluder.SignedDistance(to) <= 0f)
				{
					continue;
				}

				// Marches through the box: a distance outside the shape can be stepped over safely.
				for (float d = enter; d <= exit; )
				{
					float distance = occluder.SignedDistance(from + direction * d);
					float at = height + slope * d;
					if (distance <= 0f && at >= occluder.lift && at <= occluder.Top)
					{
						return false;
					}

					d += Mathf.Max(distance, MinStep);
				}
			}

			return true;
		}

		/// <summary>
		/// Where the line enters and leaves the box's xy rectangle, as distances along it clipped to 0..length;
		/// false when it misses.
		/// </summary>
		static bool Crosses(Bounds box, Vector2 from, Vector2 direction, float length, out float enter, out float exit)
		{
			enter = 0f;
			exit = length;
			return Slab(from.x, direction.x, box.min.x, box.max.x, ref enter, ref exit)
				&& Slab(from.y, direction.y, box.min.y, box.max.y, ref enter, ref exit) && enter <= exit;
		}

		/// <summary>
		/// Narrows enter..exit to where the line lies between low and high on one axis; false when a line
		/// parallel to the axis lies outside.
		/// </summary>
		static bool Slab(float from, float direction, float low, float high, ref float enter, ref float exit)
		{
			if (Mathf.Abs(direction) < 1e-8f)
			{
				return from >= low && from <= high;
			}

			float a = (low - from) / direction;
			float b = (high - from) / direction;
			enter = Mathf.Max(enter, Mathf.Min(a, b));
			exit = Mathf.Min(exit, Mathf.Max(a, b));
			return true;
		}
	}
}

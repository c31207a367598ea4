using System;
using UnityEngine;

namespace WelraRel.LightsStudio
{
	/// <summary>
	/// A choice of sprites by Sorting Layer and Order in Layer, for where a light falls or which sprites cast
	/// shadows.
	/// </summary>
	[Serializable]
	public struct StudioSpriteFilter
	{
		[Tooltip("Only the sprites chosen below; off, every sprite.")]
		public bool enabled;

		[Tooltip("The Sorting Layers chosen. Everything, or none ticked, chooses all of them.")]
		public int[] sortingLayers;

		[Tooltip("By Order in Layer: any, one number, or a range from one to another.")]
		public StudioOrderChoice orderChoice;

		/// <summary>
		/// Range ends may be given either way round: OrderRange reads (5, 2) as 2..5.
		/// </summary>
		[Tooltip("The Order in Layer (One), or the first and last of the range (Range), both included.")]
		public Vector2Int orders;

		/// <summary>
		/// Every sprite: a filter that is off.
		/// </summary>
		public static StudioSpriteFilter Everything => new StudioSpriteFilter { sortingLayers = Array.Empty<int>() };

		/// <summary>
		/// True when the filter is on and restricts layers or orders.
		/// </summary>
		public bool Active => enabled && (!StudioLayerFilter.IsEmpty(sortingLayers) || orderChoice != StudioOrderChoice.Any);

		/// <summary>
		/// The chosen orders as a first..last range, everything when there is none.
		/// </summary>
		public Vector2Int OrderRange => orderChoice switch
		{
			StudioOrderChoice.One => new Vector2Int(orders.x, orders.x),
			StudioOrderChoice.Range => new Vector2Int(Mathf.Min(orders.x, orders.y), Mathf.Max(orders.x, orders.y)),
			_ => new Vector2Int(int.MinValue, int.MaxValue)
		};

		/// <summary>
		/// True when a sprite falls under the filter, everything when there is none.
		/// </summary>
		public bool Matches(int layer, int order)
		{
			// An inactive filter, either off or on with no layers and order Any, lets every sprite
			// through.
			if (!Active)
			{
				return true;
			}

			var range = OrderRange;
			// An empty layer list means any layer, and both ends of the order range are included.
			return (StudioLayerFilter.IsEmpty(sortingLayers) || Array.IndexOf(sortingLayers, layer) >= 0)
				&& order >= range.x && order <= range.y;
		}

		/// <summary>
		/// True when the two filters choose the same sprites.
		/// </summary>
		public bool Same(in StudioSpriteFilter other) =>
			Active == other.Active
			&& (!Active || (StudioLayerFilter.Same(sortingLayers, other.sortingLayers) && OrderRange == other.OrderRange));
	}

	/// <summary>
	/// Helpers for a filter's list of Sorting Layers.
	/// </summary>
	internal static class StudioLayerFilter
	{
		/// <summary>
		/// Most entries a layer list holds.
		/// </summary>
		internal const int MaxListEntries = 32;

		/// <summary>
		/// True when the list chooses nothing, or no list was ever assigned.
		/// </summary>
		public static bool IsEmpty(int[] list) => list == null || list.Length == 0;

		/// <summary>
		/// True when the two lists hold the same layers, entry by entry.
		/// </summary>
		public static bool Same(int[] a, int[] b)
		{
			// Null and empty lists count as the same, and both mean every layer.
			if (IsEmpty(a) || IsEmpty(b))
			{
				return IsEmpty(a) && IsEmpty(b);
			}

			if (a.Length != b.Length)
			{
				return false;
			}

			// Compared in order, so {1, 2} and {2, 1} count as different even though they choose
			// the same layers.
			for (var i = 0; i < a.Length; i++)
			{
				if (a[i] != b[i])
				{
					return false;
				}
			}

			return true;
		}
	}
}

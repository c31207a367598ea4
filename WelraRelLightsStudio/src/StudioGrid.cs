using UnityEngine;

namespace WelraRel.LightsStudio
{
	/// <summary>
	/// The size, cascade count, texel size and world origin of a lighting grid around a camera's view.
	/// </summary>
	internal readonly struct StudioGrid
	{
		/// <summary>
		/// Fewest cascades a grid has.
		/// </summary>
		internal const int MinCascades = 3;

		/// <summary>
		/// Most cascades a grid has.
		/// </summary>
		internal const int MaxCascades = 6;

		internal const float Interval = 2f;

		/// <summary>
		/// Texel step the view's height and the margins are rounded up to.
		/// </summary>
		internal const int MarginStep = 16;

		/// <summary>
		/// Width and Height are counted in texels, and each is a multiple of 2^Cascades.
		/// </summary>
		public readonly int Width;
		public readonly int Height;

		/// <summary>
		/// How many cascades the grid uses.
		/// </summary>
		public readonly int Cascades;

		/// <summary>
		/// World units one texel spans.
		/// </summary>
		public readonly float Texel;

		/// <summary>
		/// World position (2D) of the grid's lower-left corner.
		/// </summary>
		public readonly Vector2 Origin;

		StudioGrid(int width, int height, int cascades, float texel, Vector2 origin)
		{
			Width = width;
			Height = height;
			Cascades = cascades;
			Texel = texel;
			Origin = origin;
		}

		/// <summary>
		/// Width and height of the grid in world units.
		/// </summary>
		public Vector2 WorldSize => new Vector2(Width * Texel, Height * Texel);

		/// <summary>
		/// True when the two grids cover the same number of texels; their world extents can still differ.
		/// </summary>
		public bool SameSize(in StudioGrid other) => Width == other.Width && Height == other.Height;

		/// <summary>
		/// Maps world positions to map coordinates: world position * xy + zw is the map coordinate.
		/// </summary>
		public Vector4 WorldToMap
		{
			get
			{
				var size = WorldSize;
				// xy scales and zw offsets, so Origin maps to 0 and Origin + WorldSize maps to 1.
				return new Vector4(1f / size.x, 1f / size.y, -Origin.x / size.x, -Origin.y / size.y);
			}
		}

		/// <summary>
		/// A grid that covers the view around <paramref name="center"/> plus <paramref name="margins"/> world units
		/// beyond its edges.
		/// </summary>
		/// <param name="center">World (2D) position of the view's middle.</param>
		/// <param name="halfHeight">Camera.orthographicSize.</param>
		/// <param name="aspect">Camera.aspect (width / height).</param>
		/// <param name="pixelHeight">Target height in pixels; the width follows from the aspect.</param>
		/// <param name="scale">Multiplier on the pixel count.</param>
		/// <param name="margins">World units beyond each edge of the view: left, right, bottom, top.</param>
		/// <param name="finest">Fewest world units a texel spans.</param>
		public static StudioGrid Create(
			Vector2 center,
			float halfHeight,
			float aspect,
			int pixelHeight,
			float scale,
			Vector4 margins,
			float finest = 0f)
		{
			// The pixel count is held at 16 or more, and the texel at finest or more. Example:
			// orthographicSize 5, 1080 pixels and scale 0.5 give 10 / 540 ≈ 0.0185 world units.
			var texel = Mathf.Max(
				2f * halfHeight / Mathf.Max(16f, Mathf.Round(pixelHeight * scale)),
				finest);
			return Create(center, halfHeight, aspect, texel, margins);
		}

		/// <summary>
		/// A grid with a given texel size.
		/// </summary>
		/// <param name="center">World (2D) position of the view's middle.</param>
		/// <param name="halfHeight">Camera.orthographicSize.</param>
		/// <param name="aspect">Camera.aspect (width / height).</param>
		/// <param name="texel">World units one texel spans.</param>
		/// <param name="margins">World units beyond each edge of the view: left, right, bottom, top.</param>
		public static StudioGrid Create(Vector2 center, float halfHeight, float aspect, float texel, Vector4 margins)
		{
			var cellsY = 2f * halfHeight / texel;
			var cellsX = cellsY * aspect;
			// Each margin in whole steps, at least one step and at most the view's rounded height.
			var whole = RoundUp(Mathf.CeilToInt(cellsY), MarginStep);
			// Example at 540 rows: whole is 544, and a 1-unit margin at texel 0.0185 is about 54
			// texels, rounded up to 64. A margin of 0 still becomes 16.
			var left = Mathf.Clamp(MarginTexels(margins.x, texel), MarginStep, whole);
			var right = Mathf.Clamp(MarginTexels(margins.y, texel), MarginStep, whole);
			var bottom = Mathf.Clamp(MarginTexels(margins.z, texel), MarginStep, whole);
			var top = Mathf.Clamp(MarginTexels(margins.w, texel), MarginStep, whole);

			// Enough cascades to reach across the grid's diagonal.
			var cascades = MinCascades;
			{
				var span = Mathf.Sqrt((cellsX + left + right) * (cellsX + left + right)
					+ ((cellsY + bottom + top) * (cellsY + bottom + top)));
				// The reach of c cascades is 2(4^c − 1)/3 texels: 42, 170, 682 and 2730 for 3 to
				// 6. The count stops at the first that covers the span, or at 6. Example: 992 ×
				// 572 texels spans about 1145, which needs 6.
				while (cascades < MaxCascades && Interval * (Mathf.Pow(4f, cascades) - 1f) / 3f < span)
				{
					cascades++;
				}
			}

			var unit = 1 << cascades;
			// One extra coarse unit on each axis covers the shift from snapping the origin, and
			// both sizes are whole multiples of 2^cascades.
			var width = RoundUp(Mathf.CeilToInt(cellsX) + unit + left + right, unit);
			var height = RoundUp(Mathf.CeilToInt(cellsY) + unit + bottom + top, unit);
			// The origin is snapped to whole units of the coarsest cascade.
			var side = unit * texel;
			var origin = center - (texel * new Vector2((0.5f * cellsX) + left, (0.5f * cellsY) + bottom));
			// Flooring moves the origin down and left by less than one side, and the extra unit
			// absorbs that shift. The view and its margins stay inside the grid, and the grid
			// moves only in whole coarse steps as the camera pans.
			origin = new Vector2(Mathf.Floor(origin.x / side) * side, Mathf.Floor(origin.y / side) * side);
			return new StudioGrid(width, height, cascades, texel, origin);
		}

		// A world extent in texels, rounded up to whole margin steps.
		static int MarginTexels(float margin, float texel) =>
			RoundUp(Mathf.CeilToInt(margin / texel), MarginStep);

		/// <summary>
		/// Meant for a non-negative value and a positive step. RoundUp(54, 16) = 64, and exact
		/// multiples stay as they are.
		/// </summary>
		static int RoundUp(int value, int step) => (value + step - 1) / step * step;
	}
}

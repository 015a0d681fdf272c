namespace ForgeReplay;

/// The rating radar's silhouette: one spoke per axis, each reaching that axis's score, with zero at the centre.
internal static class RadarGeometry
{
	internal static (float X, float Y) Axis(int axis, int axes)
	{
		// Axes are evenly spaced clockwise from the top: with four axes, axis 1 points right.
		var a = MathF.PI / 2 - 2 * MathF.PI * axis / axes;   // first axis points straight up
		return (MathF.Cos(a), MathF.Sin(a));
	}

	/// One corner per axis that has a score, dropping NaN axes rather than joining up around them,
	/// scaled by that axis's score. Below three corners there is nothing to draw, so `Fill` answers empty.
	internal static (float X, float Y)[] Corners(ReadOnlySpan<float> scores)
	{
		var axes = 0;
		foreach (var s in scores) if (!float.IsNaN(s)) axes++;
		var corners = new (float, float)[axes];
		for (int axis = 0, i = 0; axis < scores.Length; axis++)
		{
			if (float.IsNaN(scores[axis])) continue;
			// Angles use all axes, so a NaN axis leaves its direction empty rather than spreading
			// the others out.
			var (dx, dy) = Axis(axis, scores.Length);
			// Clamping keeps every corner in the -1 to 1 square that Fill samples.
			var v = Math.Clamp(scores[axis], 0, 1);
			corners[i++] = (dx * v, dy * v);
		}
		return corners;
	}

	/// Coverage of each pixel, 0 to 255, measured at nine sample points per pixel.
	internal static byte[] Fill((float X, float Y)[] corners, int size)
	{
		var pixels = new byte[size * size];
		// Fewer than three corners give an all-zero image.
		if (corners.Length < 3) return pixels;
		for (var y = 0; y < size; y++)
			for (var x = 0; x < size; x++)
			{
				int inside = 0;
				for (int j = 0; j < 3; j++)
					for (int i = 0; i < 3; i++)
						if (Inside(corners, ((x + (i + .5f) / 3) / size * 2 - 1, (y + (j + .5f) / 3) / size * 2 - 1)))
							inside++;
				// Integer division: 5 of 9 samples inside gives 141.
				pixels[y * size + x] = (byte)(255 * inside / 9);
			}
		return pixels;
	}

	/// Crossing-number parity, so a field that wraps onto itself is hollow rather than filling back in.
	private static bool Inside((float X, float Y)[] polygon, (float X, float Y) p)
	{
		bool inside = false;
		for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
		{
			var (xi, yi) = polygon[i]; var (xj, yj) = polygon[j];
			// The straddle test skips horizontal edges, so yj - yi is never zero in the division.
			if (yi > p.Y != yj > p.Y && p.X < (xj - xi) * (p.Y - yi) / (yj - yi) + xi) inside = !inside;
		}
		return inside;
	}
}

/*
 * Turns a drag from start to end into a point list in canvas DIPs for one of five shape kinds.
 * Rectangle, triangle, line and arrow are first laid out as vertex polylines, which SamplePath
 * fills in so consecutive points lie at most StepPx apart. The ellipse is sampled by angle
 * instead. A drag below MinSizePx, or an unrecognised kind, gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace App.Annotation;

/// <summary>
/// Builds sampled vector paths for drag-drawn analysis shapes in canvas DIPs.
/// </summary>
public static class ShapeGeometryBuilder
{
	private const double StepPx = 6;

	private const double MinSizePx = 4;

	public static IReadOnlyList<Point> Build(ShapeKind kind, Point start, Point end)
	{
		return kind switch
		{
			ShapeKind.Rectangle => BuildRectangle(start, end),
			ShapeKind.Ellipse => BuildEllipse(start, end),
			ShapeKind.Triangle => BuildTriangle(start, end),
			ShapeKind.Line => BuildLine(start, end),
			ShapeKind.Arrow => BuildArrow(start, end),
			_ => Array.Empty<Point>()
		};
	}

	private static IReadOnlyList<Point> BuildRectangle(Point start, Point end)
	{
		var rect = new Rect(start, end);
		// A boxed shape is rejected only when both sides are under the minimum, so a 100×2 drag
		// still yields a flat rectangle.
		if (rect.Width < MinSizePx && rect.Height < MinSizePx)
			return Array.Empty<Point>();
		return SamplePath(new List<Point>
		{
			rect.TopLeft,
			rect.TopRight,
			rect.BottomRight,
			rect.BottomLeft,
			rect.TopLeft
		});
	}

	private static IReadOnlyList<Point> BuildTriangle(Point start, Point end)
	{
		var rect = new Rect(start, end);
		if (rect.Width < MinSizePx && rect.Height < MinSizePx)
			return Array.Empty<Point>();
		var apex = new Point(rect.Left + rect.Width / 2, rect.Top);
		return SamplePath(new List<Point>
		{
			apex,
			rect.BottomRight,
			rect.BottomLeft,
			apex
		});
	}

	private static IReadOnlyList<Point> BuildEllipse(Point start, Point end)
	{
		var rect = new Rect(start, end);
		if (rect.Width < MinSizePx && rect.Height < MinSizePx)
			return Array.Empty<Point>();
		var cx = rect.Left + rect.Width / 2;
		var cy = rect.Top + rect.Height / 2;
		var a = rect.Width / 2;
		var b = rect.Height / 2;
		// This is Ramanujan's perimeter approximation. For a = b = 10 it gives π·(60 − 40) ≈ 62.8,
		// so 62.8 / 6 rounds up to 11 and the floor of 24 applies.
		var circumference = Math.PI * (3 * (a + b) - Math.Sqrt((3 * a + b) * (a + 3 * b)));
		var count = Math.Max(24, (int)Math.Ceiling(circumference / StepPx));
		var pts = new List<Point>(count + 1);
		// The loop is inclusive of count, so the last point (t = 2π) repeats the first and closes
		// the outline.
		for (var i = 0; i <= count; i++)
		{
			var t = 2 * Math.PI * i / count;
			pts.Add(new Point(cx + a * Math.Cos(t), cy + b * Math.Sin(t)));
		}
		return pts;
	}

	private static IReadOnlyList<Point> BuildLine(Point start, Point end)
	{
		if ((end - start).Length < MinSizePx)
			return Array.Empty<Point>();
		return SamplePath(new List<Point> { start, end });
	}

	private static IReadOnlyList<Point> BuildArrow(Point start, Point end)
	{
		var dir = end - start;
		var len = dir.Length;
		if (len < MinSizePx)
			return Array.Empty<Point>();
		dir.Normalize();
		// The head is 22% of the shaft, clamped to 14..56. A 100 DIP arrow gets a 22 DIP head, and
		// a 40 DIP one gets 14 instead of 8.8.
		var headLen = Math.Clamp(len * 0.22, 14, 56);
		// Each barb runs back from the tip along the direction rotated by ±28°, scaled to the head
		// length.
		var left = end - Rotate(dir, Math.PI * 28 / 180) * headLen;
		var right = end - Rotate(dir, -Math.PI * 28 / 180) * headLen;
		// Revisiting the tip between the barbs keeps the whole arrow one continuous polyline.
		return SamplePath(new List<Point>
		{
			start,
			end,
			left,
			end,
			right
		});
	}

	private static Vector Rotate(Vector v, double angleRad)
	{
		var c = Math.Cos(angleRad);
		var s = Math.Sin(angleRad);
		return new Vector(v.X * c - v.Y * s, v.X * s + v.Y * c);
	}

	private static IReadOnlyList<Point> SamplePath(IReadOnlyList<Point> vertices)
	{
		// Only the first vertex is added up front. Each segment then appends its interior points
		// and its own end, so shared vertices are not duplicated.
		var points = new List<Point> { vertices[0] };
		for (var segment = 1; segment < vertices.Count; segment++)
		{
			var from = vertices[segment - 1];
			var to = vertices[segment];
			var delta = to - from;
			// A 20 DIP segment gives ceil(20/6) = 4 steps of 5 DIP. A zero-length segment still
			// gets one step, which adds a duplicate point.
			var steps = Math.Max(1, (int)Math.Ceiling(delta.Length / StepPx));
			for (var i = 1; i <= steps; i++)
				points.Add(from + delta * (i / (double)steps));
		}
		return points;
	}
}

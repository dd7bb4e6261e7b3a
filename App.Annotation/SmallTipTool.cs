/*
 * A thin pen that leaves drawing to the InkCanvas's own Ink mode, which is why the pointer
 * callbacks are empty. Activate chooses between the normal and the inverted colour and thickness,
 * logs the choice, and writes it to DefaultDrawingAttributes. Property changes therefore only take
 * effect on the next Activate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using App.Core.Models;

namespace App.Annotation;

/// <summary>
/// Thin freehand pen with a normal colour and a per-session inverted-colour swatch.
/// </summary>
public class SmallTipTool : IAnnotationTool
{
	public ToolType Tool => ToolType.SmallTip;

	public string Color { get; set; } = PenTool.ColorPresets[1];

	public double ThicknessPx { get; set; } = 3;

	/// <summary>
	/// Default stroke diameter (DIPs).
	/// </summary>
	public const double DefaultThicknessPx = 3;

	public double InvertedThicknessPx { get; set; } = 6;

	/// <summary>Colour used while <see cref="IsInvertedActive"/> is true.</summary>
	public string? InvertedColor { get; set; }

	public bool IsInvertedActive { get; set; }

	/// <summary>
	/// InvertedColor is set from Color only the first time. Later calls keep it even after Color
	/// changes.
	/// </summary>
	public void LockInvertedColorIfUnset()
	{
		if (InvertedColor == null)
			InvertedColor = Color;
	}

	public void Activate(InkCanvas inkCanvas)
	{
		inkCanvas.EditingMode = InkCanvasEditingMode.Ink;
		var thickness = IsInvertedActive ? InvertedThicknessPx : ThicknessPx;
		// When inverted mode is on but no inverted colour has been set, Color is used, while the
		// thickness still comes from InvertedThicknessPx.
		var color = IsInvertedActive ? (InvertedColor ?? Color) : Color;
		DiagnosticLogBuffer.Append(
			"flip_timing_diagnostic.log",
			$"SmallTipTool.Activate IsInvertedActive={IsInvertedActive} " +
				$"resolvedColor={color} resolvedThickness={thickness} " +
				$"tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
		inkCanvas.DefaultDrawingAttributes =
			AnnotationStrokeConverter.BuildDrawingAttributes(
				color,
				thickness,
				Tool);
	}

	public void OnPointerDown(InkCanvas inkCanvas, Point position)
	{
	}

	public void OnPointerMove(InkCanvas inkCanvas, Point position)
	{
	}

	public void OnPointerUp(InkCanvas inkCanvas, Point position)
	{
	}
}

/*
 * Carries strokes removed by one erase pass and their replacement strokes.
 */
using System.Windows.Ink;

namespace App.Annotation;

public sealed record ErasedStrokesEventArgs(IReadOnlyList<Stroke> Removed, IReadOnlyList<Stroke> Added);

using System;

namespace App.Annotation;

/// <summary>
/// Optional capability: tools that delete <see cref="System.Windows.Ink.Stroke"/> instances
/// (e.g. whole-stroke eraser) expose this so hosts can keep outer undo ordering consistent.
/// </summary>
public interface IErasesStrokes
{
	/// <summary>
	/// Raised after strokes are deleted, so hosts can record the erase in their own undo order.
	/// </summary>
	event EventHandler<ErasedStrokesEventArgs>? StrokesErased;
}

/*
 * Enumerates nine undo entry kinds with default values zero to eight.
 */
namespace App.Annotation;

public enum UndoKind
{
	Add,
	Erase,
	PartialErase,
	UndoPartialErase,
	SlideTransform,
	RestoreOriginal,
	UndoRestoreOriginal,
	InsertElement,
	RemoveElement
}

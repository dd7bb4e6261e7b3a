using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;

namespace App.Annotation;

public static class EraseEngine
{
    /// <summary>
    /// Returns false with both lists empty when no unlocked stroke exists or nothing was hit; only
    /// true results carry strokes to report.
    /// </summary>
    public static bool TryErase(
        InkCanvas inkCanvas,
        Point position,
        double diameterPx,
        out IReadOnlyList<Stroke> removed,
        out IReadOnlyList<Stroke> added)
    {
        removed = Array.Empty<Stroke>();
        added = Array.Empty<Stroke>();

        // Locked strokes are filtered out here and never enter the working copy, so the erase
        // cannot touch them.
        var unlocked = inkCanvas.Strokes.Where(s => !AnnotationStrokeConverter.IsLocked(s)).ToList();
        var lockedCount = inkCanvas.Strokes.Count - unlocked.Count;
        AnnotationDiagnosticLog.Log($"EraseEngine.TryErase totalStrokes={inkCanvas.Strokes.Count} unlockedStrokes={unlocked.Count} " +
            $"lockedStrokes={lockedCount}");

        // LOCKED strokes are invisible to the eraser — excluded before WPF's Erase runs.
        if (unlocked.Count == 0)
        {
            return false;
        }

        // Erasing a copy leaves inkCanvas.Strokes untouched; applying removed and added is left to
        // whoever handles the result.
        var workingStrokes = new StrokeCollection(unlocked);
        // The tip is a circle whose diameter is DiameterPx, centred on the single point position.
        var stylusShape = new EllipseStylusShape(diameterPx, diameterPx);

        // Erase replaces hit strokes in the working collection with new ones — the originals stay intact.
        // Track WHICH ORIGINAL stroke produced each surviving working-canvas stroke by
        // diffing geometry: a stroke either survived unchanged (identical point list)
        // or was replaced by a split (different point list, or absent entirely).
        workingStrokes.Erase(new[] { position }, stylusShape);

        // Claiming a working stroke stops two originals with identical points from both matching
        // the same survivor.
        var claimedWorkingStrokes = new HashSet<Stroke>();
        var removedList = new List<Stroke>();

        foreach (var original in unlocked)
        {
            // Matching compares point lists only, so an unchanged stroke still matches after Erase
            // hands back a different instance.
            var match = workingStrokes.FirstOrDefault(w =>
                !claimedWorkingStrokes.Contains(w) && HasSameGeometry(original, w));

            if (match != null)
            {
                // Unchanged — nothing to report for this one.
                claimedWorkingStrokes.Add(match);
            }
            else
            {
                // No identical match — fully erased or split. Report it as removed.
                removedList.Add(original);
            }
        }

        // A sweep that hit nothing is reported the same way as having no unlocked strokes.
        if (removedList.Count == 0)
        {
            return false;
        }

        removed = removedList;
        // Working strokes no original claimed are the split pieces; a fully erased stroke adds
        // none.
        added = workingStrokes.Where(w => !claimedWorkingStrokes.Contains(w)).ToList();
        return true;
    }

    /// <summary>
    /// Geometry-only equality — two strokes are "the same" if their ordered stylus-point lists are
    /// identical: survived-unchanged = same points, split-or-fully-erased = different/absent.
    /// </summary>
    private static bool HasSameGeometry(Stroke a, Stroke b)
    {
        // Only X and Y are compared; pressure and drawing attributes are ignored.
        if (a.StylusPoints.Count != b.StylusPoints.Count)
        {
            return false;
        }

        for (var p = 0; p < a.StylusPoints.Count; p++)
        {
            if (a.StylusPoints[p].X != b.StylusPoints[p].X ||
                a.StylusPoints[p].Y != b.StylusPoints[p].Y)
            {
                return false;
            }
        }

        return true;
    }
}

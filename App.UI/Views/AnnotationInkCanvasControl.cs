/*
 * Hosts wet-ink drawing on an InkCanvas through a BrushDynamicRenderer, which is given its toolbox
 * from outside. The renderer is reset ("flushed") by switching Enabled off and back on, ending
 * enabled only in Ink mode. A flush runs on load, on editing-mode change, twice after each
 * collected stroke and on request. _contactActive is set from stylus down until stylus up or
 * stroke collection, and any flush asked for in that time is skipped so a live stroke isn't cut.
 * Steps are written to a diagnostic log.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Threading;
using App.Annotation;

namespace App.UI.Views;

/// <summary>
/// InkCanvas with a custom dynamic renderer.
/// </summary>
public class AnnotationInkCanvasControl : InkCanvas
{
    /// <summary>
    /// Kept as its concrete type so Toolbox and NotifyStrokeBoundary stay reachable after it is
    /// assigned as the base DynamicRenderer.
    /// </summary>
    private readonly BrushDynamicRenderer _brushRenderer;
    private bool _contactActive;

    public AnnotationInkCanvasControl()
    {
        _brushRenderer = new BrushDynamicRenderer();
        DynamicRenderer = _brushRenderer;
        // Flushes once loaded so Enabled matches the initial EditingMode.
        Loaded += (_, _) => FlushDynamicRenderer();
    }

    public void SetToolbox(AnnotationToolbox toolbox)
    {
        _brushRenderer.Toolbox = toolbox;
    }

    protected override void OnEditingModeChanged(RoutedEventArgs e)
    {
        base.OnEditingModeChanged(e);
        FlushDynamicRenderer();
    }

    protected override void OnPreviewStylusDown(StylusDownEventArgs e)
    {
        // The renderer is told a new stroke starts before the base stylus handling runs.
        _brushRenderer.NotifyStrokeBoundary();
        _contactActive = true;
        DiagnosticLogBuffer.Append("wet_ink_diagnostic.log", "StylusDown");
        base.OnPreviewStylusDown(e);
    }

    protected override void OnPreviewStylusUp(StylusEventArgs e)
    {
        _contactActive = false;
        base.OnPreviewStylusUp(e);
    }

    protected override void OnStrokeCollected(InkCanvasStrokeCollectedEventArgs e)
    {
        // Cleared here as well as on stylus up so the flushes queued below are not skipped by the
        // contact check.
        _contactActive = false;
        base.OnStrokeCollected(e);
        var bounds = e.Stroke.GetBounds();
        DiagnosticLogBuffer.Append(
            "wet_ink_diagnostic.log",
            $"StrokeCollected points={e.Stroke.StylusPoints.Count} bounds=({bounds.X:F1},{bounds.Y:F1} {bounds.Width:F1}x{bounds.Height:F1})");

        // Two deferred flushes: one at Background priority after pending higher-priority work, and
        // one 150 ms later from a one-shot timer that stops itself on its first tick; each
        // collected stroke creates its own timer.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(FlushDynamicRenderer));

        var strokeCollectedFlushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        strokeCollectedFlushTimer.Tick += (_, _) =>
        {
            strokeCollectedFlushTimer.Stop();
            FlushDynamicRenderer();
        };
        strokeCollectedFlushTimer.Start();
    }

    public void FlushRendererIfIdle()
    {
        FlushDynamicRenderer();
    }

    private void FlushDynamicRenderer()
    {
        // Skipped mid-contact, and when no renderer is attached.
        if (_contactActive || DynamicRenderer == null)
        {
            return;
        }

        // Disabling then re-enabling resets the renderer; in any mode other than Ink it stays
        // disabled.
        DynamicRenderer.Enabled = false;
        DynamicRenderer.Enabled = EditingMode == InkCanvasEditingMode.Ink;
        DiagnosticLogBuffer.Append(
            "wet_ink_diagnostic.log",
            $"flush mode={EditingMode} enabled={DynamicRenderer.Enabled}");
    }
}

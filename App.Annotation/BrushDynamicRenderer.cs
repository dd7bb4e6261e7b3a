/*
 * Draws live ink on the pen thread as round-capped line segments between successive stylus points,
 * with brush width taken from pressure or, when pressure is flat, from speed, and pen and
 * small-tip width from linear pressure. OnStylusDown stamps the pen-down time, flags a reset and
 * resolves a brush and base width before the base renderer runs. OnDraw consumes the reset flag on
 * its first batch, clears all per-stroke state, and then carries the last point, point index,
 * smoothed width and pressure range across batches. NotifyStrokeBoundary, called from outside,
 * re-flags a reset only when no pen-down happened in the last 300 ms.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Media;
using App.Core.Models;

namespace App.Annotation;

// Dynamic renderer installed on an InkCanvas that draws the live ink for the brush, pen and small-tip tools.
// On pen-down it resolves the stroke colour and thickness from the active tool and the tip state (normal or
// inverted) before the base renderer starts, so the first rendered point already uses the correct appearance.
public class BrushDynamicRenderer : DynamicRenderer
{
    /// <summary>
    /// Starts true so the very first OnDraw clears state; written by OnStylusDown and
    /// NotifyStrokeBoundary and consumed by OnDraw, which can run on different threads.
    /// </summary>
    volatile bool _resetPending = true;
    /// <summary>
    /// Brush segments below this point index ramp from BrushTaperFloor to full width, e.g. index 3
    /// gives 0.15 + 0.85 * 3/6 = 0.575.
    /// </summary>
    const int StartTaperSamples = 6;
    const double InitialWidthFactor = 0.55;
    /// <summary>
    /// Within the first three points of a stroke, one move longer than 200 px is drawn as a fresh
    /// start dot instead of a connecting line, at most once per stroke.
    /// </summary>
    const int EarlyStrokeJumpGuardSamples = 3;
    const double EarlyStrokeJumpThresholdPx = 200;

    /// <summary>
    /// Null means no override, so OnDraw falls back to the supplied fill brush and the drawing
    /// attributes' width.
    /// </summary>
    Brush? _resolvedBrush;
    double? _resolvedBaseWidth;
    bool _hasLast;
    Point _last;
    int _pointIndex;
    float _maxPressureSeen;
    bool _jumpSuppressedThisStroke;
    /// <summary>
    /// Written on the pen thread in OnStylusDown and read with Volatile in NotifyStrokeBoundary to
    /// measure the gap since the last pen-down.
    /// </summary>
    long _lastPluginDownTick = long.MinValue;

    /// <summary>
    /// Exponentially smoothed brush width factor, restarted at 0.55 on each reset and after a
    /// suppressed jump.
    /// </summary>
    double _ema = InitialWidthFactor;
    /// <summary>
    /// Min starts at 1 and max at 0 so the first sample sets both, and their spread then measures
    /// how much pressure varies in the stroke.
    /// </summary>
    float _minPressureSeen = 1f;

    public AnnotationToolbox? Toolbox { get; set; }

    public void NotifyStrokeBoundary()
    {
        // A genuine new pen-down arrives on the pen thread within milliseconds; only clear leftover state after a
        // quiet gap so a resume of the stroke just finished cannot inherit a jump suppression from a prior resume.
        var msSincePluginDown = Environment.TickCount64 - Volatile.Read(ref _lastPluginDownTick);
        // E.g. 500 ms since the last pen-down flags a reset, while 50 ms means the pen-down
        // already handled it and only a log line is written.
        if (msSincePluginDown > 300)
        {
            _resetPending = true;
            return;
        }

        DiagnosticLogBuffer.Append(
            "wet_ink_diagnostic.log",
            $"NotifyStrokeBoundary SKIPPED reset (sincePluginDownMs={msSincePluginDown}) " +
            $"hasLast={_hasLast} last=({_last.X:F1},{_last.Y:F1})");
    }

    protected override void OnStylusDown(RawStylusInput rawStylusInput)
    {
        // Stamped first so a boundary notice arriving during this pen-down sees a recent tick and
        // skips its reset.
        Volatile.Write(ref _lastPluginDownTick, Environment.TickCount64);
        DiagnosticLogBuffer.Append(
            "flip_timing_diagnostic.log",
            "BrushDynamicRenderer.OnStylusDown (pen thread) " +
            $"tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
        // Guarantees the first OnDraw batch of this stroke clears the previous stroke's point,
        // index and smoothing state.
        _resetPending = true;
        ResolveStrokeAppearanceOverride();
        base.OnStylusDown(rawStylusInput);
    }

    void ResolveStrokeAppearanceOverride()
    {
        // Cleared before any early return so a stroke without toolbox or tip signal never reuses
        // the previous stroke's override.
        _resolvedBrush = null;
        _resolvedBaseWidth = null;
        try
        {
            var toolbox = Toolbox;
            if (toolbox is null)
            {
                DiagnosticLogBuffer.Append(
                    "flip_timing_diagnostic.log",
                    "BrushDynamicRenderer.ResolveStrokeAppearanceOverride NO_TOOLBOX " +
                    $"tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
                return;
            }

            // Without a known tip state nothing is overridden and the stroke keeps the canvas
            // drawing attributes.
            if (!RawHidTipState.TryGetIsInvertedTip(out var isInverted))
            {
                DiagnosticLogBuffer.Append(
                    "flip_timing_diagnostic.log",
                    "BrushDynamicRenderer.ResolveStrokeAppearanceOverride NO_SIGNAL " +
                    $"activeTool={toolbox.ActiveTool?.GetType().Name} tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
                return;
            }

            // Inverted colour falls back to the normal colour when unset, while inverted thickness
            // is used as is; any other tool leaves both overrides null.
            switch (toolbox.ActiveTool)
            {
                case PenTool pen:
                    _resolvedBrush = BuildFrozenBrush(isInverted ? pen.InvertedColor ?? pen.Color : pen.Color);
                    _resolvedBaseWidth = isInverted ? pen.InvertedThicknessPx : pen.ThicknessPx;
                    break;
                case BrushPenTool brushPen:
                    _resolvedBrush = BuildFrozenBrush(isInverted ? brushPen.InvertedColor ?? brushPen.Color : brushPen.Color);
                    _resolvedBaseWidth = isInverted ? brushPen.InvertedThicknessPx : brushPen.ThicknessPx;
                    break;
                case SmallTipTool smallTip:
                    _resolvedBrush = BuildFrozenBrush(isInverted ? smallTip.InvertedColor ?? smallTip.Color : smallTip.Color);
                    _resolvedBaseWidth = isInverted ? smallTip.InvertedThicknessPx : smallTip.ThicknessPx;
                    break;
            }

            DiagnosticLogBuffer.Append(
                "flip_timing_diagnostic.log",
                "BrushDynamicRenderer.ResolveStrokeAppearanceOverride RESOLVED " +
                $"tool={toolbox.ActiveTool?.GetType().Name} isInverted={isInverted} resolvedBaseWidth={_resolvedBaseWidth} tick={Environment.TickCount64} " +
                $"at={DateTime.UtcNow:HH:mm:ss.fff}");
        }
        catch
        {
            // Any exception while reading the tool or building the brush drops the whole override,
            // including a brush that was already set.
            _resolvedBrush = null;
            _resolvedBaseWidth = null;
        }
    }

    static SolidColorBrush BuildFrozenBrush(string hex)
    {
        var brush = new SolidColorBrush(AnnotationStrokeConverter.ParseHex(hex));
        // A frozen brush can be read from any thread, which OnDraw needs because it runs on the
        // renderer's own thread.
        brush.Freeze();
        return brush;
    }

    protected override void OnDraw(DrawingContext drawingContext, StylusPointCollection stylusPoints, Geometry geometry, Brush fillBrush)
    {
        var drawingAttributes = DrawingAttributes;
        // Missing drawing attributes are treated as the pen type.
        var liveToolType = drawingAttributes != null ? AnnotationStrokeConverter.GetToolType(drawingAttributes) : ToolType.Pen;
        bool isBrush = liveToolType == ToolType.Brush;
        bool isPen = liveToolType == ToolType.Pen;
        bool isSmallTip = liveToolType == ToolType.SmallTip;
        bool isCustomDynamicTool = isBrush || isPen || isSmallTip;

        // First batch: reset state.
        if (_resetPending)
        {
            // Runs once per flagged stroke; the first batch's points are then logged with their
            // gaps to catch late or scattered starting samples.
            _resetPending = false;
            _hasLast = false;
            _ema = InitialWidthFactor;
            _pointIndex = 0;
            _minPressureSeen = 1f;
            _maxPressureSeen = 0f;
            _jumpSuppressedThisStroke = false;
            DiagnosticLogBuffer.Append(
                "wet_ink_diagnostic.log",
                $"firstDraw brush={isBrush} pen={isPen} points={stylusPoints.Count} " +
                $"baseWidth={drawingAttributes?.Width ?? 0:F1} thread={Environment.CurrentManagedThreadId}");
            for (var i = 0; i < stylusPoints.Count; i++)
            {
                var gap = i == 0 ? 0 : BrushDynamics.Distance(
                    stylusPoints[i - 1].X, stylusPoints[i - 1].Y, stylusPoints[i].X, stylusPoints[i].Y);
                DiagnosticLogBuffer.Append(
                    "wet_ink_diagnostic.log",
                    $"  firstBatchPoint[{i}] x={stylusPoints[i].X:F1} y={stylusPoints[i].Y:F1} gapFromPrev={gap:F1}");
            }
        }
        // Log the gap between the last drawn point and this batch's first point to detect dropped or delayed points.
        else if (_hasLast && (isBrush || isPen || isSmallTip) && stylusPoints.Count > 0)
        {
            var firstNew = stylusPoints[0];
            var gap = BrushDynamics.Distance(_last.X, _last.Y, firstNew.X, firstNew.Y);
            DiagnosticLogBuffer.Append(
                "wet_ink_diagnostic.log",
                $"  continuation points={stylusPoints.Count} from=({_last.X:F1},{_last.Y:F1}) " +
                $"to=({stylusPoints[0].X:F1},{stylusPoints[0].Y:F1}) gap={gap:F1} " +
                $"batchEnd=({stylusPoints[^1].X:F1},{stylusPoints[^1].Y:F1}) thread={Environment.CurrentManagedThreadId}");
        }

        // The resolved brush replaces the supplied fill for both the custom and the base drawing
        // paths.
        var fill = _resolvedBrush ?? fillBrush;

        // Tool types other than brush, pen and small tip are drawn by the base renderer from its
        // own geometry.
        if (!isCustomDynamicTool)
        {
            base.OnDraw(drawingContext, stylusPoints, geometry, fill);
            return;
        }

        // The width resolved on pen-down wins over the drawing attributes' width.
        var baseWidth = _resolvedBaseWidth ?? drawingAttributes.Width;

        for (var i = 0; i < stylusPoints.Count; i++)
        {
            var sp = stylusPoints[i];
            var point = new Point(sp.X, sp.Y);
            // The pressure range over the stroke so far decides below whether brush width follows
            // pressure or speed.
            _minPressureSeen = Math.Min(_minPressureSeen, sp.PressureFactor);
            _maxPressureSeen = Math.Max(_maxPressureSeen, sp.PressureFactor);
            var dist = _hasLast ? BrushDynamics.Distance(_last.X, _last.Y, point.X, point.Y) : 0.0;

            // Reject a too-large jump in the first few samples of a stroke.
            var earlyJump = _hasLast && !_jumpSuppressedThisStroke
                && _pointIndex < EarlyStrokeJumpGuardSamples
                && dist > EarlyStrokeJumpThresholdPx;

            // Only a point with a predecessor and no suppressed jump gets a connecting segment;
            // the rest are drawn as dots.
            if (_hasLast && !earlyJump)
            {
                double width;
                if (isBrush)
                {
                    // Spread above 0.04 selects pressure; constant pressure switches to speed,
                    // e.g. a 15 px step gives 1 - 15/30 = 0.5.
                    var pressureActive = (_maxPressureSeen - _minPressureSeen) > 0.04f;
                    var rawStep = pressureActive
                        ? BrushDynamics.PressureToWidthFactor(sp.PressureFactor)
                        : BrushDynamics.SpeedToWidthFactor(dist);
                    // With alpha 0.3, a previous 0.55 and a raw 1.0 give 0.3 + 0.7 * 0.55 = 0.685,
                    // so width changes lag a few samples.
                    _ema = BrushDynamics.EmaAlpha * rawStep + (1 - BrushDynamics.EmaAlpha) * _ema;
                    var taper = _pointIndex >= StartTaperSamples
                        ? 1.0
                        : BrushDynamics.BrushTaperFloor + (1 - BrushDynamics.BrushTaperFloor) * (_pointIndex / (double)StartTaperSamples);
                    // Never thinner than 5% of the base width.
                    width = Math.Max(baseWidth * _ema * taper, baseWidth * BrushDynamics.FinalFloor);
                }
                else
                {
                    // Pen and small tip map pressure linearly to 70–100% of the base width,
                    // without smoothing or taper.
                    width = Math.Max(baseWidth * BrushDynamics.PenPressureToWidthFactor(sp.PressureFactor), baseWidth * BrushDynamics.FinalFloor);
                }

                // Round caps let consecutive short segments overlap into a continuous line without
                // gaps at the joints.
                var pen = new Pen(fill, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                drawingContext.DrawLine(pen, _last, point);
            }
            else
            {
                if (earlyJump)
                {
                    DiagnosticLogBuffer.Append(
                        "wet_ink_diagnostic.log",
                        $"  EARLY JUMP SUPPRESSED dist={dist:F1} from=({_last.X:F1},{_last.Y:F1}) " +
                        $"to=({point.X:F1},{point.Y:F1})");
                    // The jump target becomes a new stroke start: taper and smoothing restart, and
                    // the flag blocks a second suppression in this stroke.
                    _pointIndex = 0;
                    _ema = InitialWidthFactor;
                    _jumpSuppressedThisStroke = true;
                }

                // Start dots use the brush taper floor or the pen pressure width, but never less
                // than 0.5 px across.
                var penWidth = isBrush
                    ? Math.Max(baseWidth * BrushDynamics.BrushTaperFloor, 0.5)
                    : Math.Max(baseWidth * BrushDynamics.PenPressureToWidthFactor(sp.PressureFactor), 0.5);
                var radius = penWidth / 2;
                drawingContext.DrawEllipse(fill, null, point, radius, radius);
            }
            // Every point, including a suppressed jump target, becomes the start of the next
            // segment, across batch boundaries too.
            _last = point;
            _hasLast = true;
            _pointIndex++;
        }
    }
}

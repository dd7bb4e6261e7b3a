/*
 * Checks that BuildBrushStroke narrows a 30-point, constant-pressure line at both ends to
 * BrushTaperFloor times the body width.
 */
using App.Annotation;

namespace App.Tests;

public sealed class BrushDynamicsTests
{
    [Fact]
    public void ABrushStrokeTapersToTheFloorAtBothEnds()
    {
        // Points 2 px apart are closer than the resample step, so none are added.
        var xs = Enumerable.Range(0, 30).Select(i => i * 2.0).ToList();
        var ys = xs.Select(_ => 100.0).ToList();
        var pressures = xs.Select(_ => 0.5f).ToList();

        var (_, _, widths) = BrushDynamics.BuildBrushStroke(xs, ys, pressures);

        Assert.Equal(30, widths.Length);
        var body = widths[15];
        Assert.Equal(body * BrushDynamics.BrushTaperFloor, widths[0], 4);
        Assert.Equal(body * BrushDynamics.BrushTaperFloor, widths[^1], 4);
        // The second width lies strictly between the floor and the body, so the taper ramps up
        // instead of stepping.
        Assert.True(widths[1] > widths[0] && widths[1] < body);
    }
}

using App.Annotation;
using App.Core;

namespace App.Tests;

[Collection("GlobalState")]
public sealed class TipStateTests : IDisposable
{
    private readonly uint _threshold = PenAutoDetectClassifier.Threshold;

    public void Dispose()
    {
        PenAutoDetectClassifier.Threshold = _threshold;
        RawHidTipState.Invalidate();
        RawHidTipState.StopCalibrationRecording();
    }

    [Fact]
    public void AFreshSampleIsClassifiedByTheThresholdWithEqualAsFlipTip()
    {
        PenAutoDetectClassifier.Threshold = 40;

        RawHidTipState.ReportSample(40);
        Assert.True(RawHidTipState.TryGetIsInvertedTip(out var atThreshold));
        Assert.True(atThreshold);

        RawHidTipState.ReportSample(39);
        Assert.True(RawHidTipState.TryGetIsInvertedTip(out var below));
        Assert.False(below);
    }

    [Fact]
    public void AnInvalidatedOrStaleSampleGivesNoAnswer()
    {
        RawHidTipState.ReportSample(500);
        RawHidTipState.Invalidate();
        Assert.False(RawHidTipState.TryGetIsInvertedTip(out _));

        RawHidTipState.ReportSample(500);
        Thread.Sleep(300);
        Assert.False(RawHidTipState.TryGetIsInvertedTip(out _));
    }

    [Fact]
    public void ACalibrationCaptureReturnsOnlyTheWidthsReportedWhileItRan()
    {
        RawHidTipState.ReportSample(1);
        RawHidTipState.StartCalibrationRecording();
        RawHidTipState.ReportSample(5);
        RawHidTipState.ReportSample(7);

        Assert.Equal(new uint[] { 5, 7 }, RawHidTipState.StopCalibrationRecording());
        RawHidTipState.ReportSample(9);
        Assert.Empty(RawHidTipState.StopCalibrationRecording());
    }
}

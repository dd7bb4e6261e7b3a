namespace App.Annotation;

/// <summary>
/// Hand-off point between the raw HID hook and the caller that sets
/// <see cref="PenTool.IsInvertedActive"/>: holds the last raw pen tip width and when it was
/// reported (Volatile-read/write safe across the hook thread and the UI thread, never locked),
/// plus a manual calibration capture of raw widths. Classification of the width is the
/// consumer's job, not this class's.
/// </summary>
public static class RawHidTipState
{
    /// <summary>
    /// long.MinValue marks no sample since startup or the last Invalidate; TryGetIsInvertedTip
    /// checks it before computing an age.
    /// </summary>
    private static long _lastSampleTickCount64 = long.MinValue; // Environment.TickCount64 of the last ReportSample
    private static uint _lastWidth;                              // raw Width of the last pen sample seen
    private static List<uint>? _recordingBuffer;                 // null outside a manual calibration capture

    private static readonly object RecordingLock = new(); // guards _recordingBuffer's null-vs-list identity check + Add against StopCalibrationRecording's swap-and-return

    /// <summary>
    /// Called by the raw HID hook with the RAW width value. Records the width and the current
    /// tick, logs the sample to the flip timing diagnostic log, and appends the width to an
    /// active calibration capture.
    /// </summary>
    public static void ReportSample(uint width)
    {
        // Width is written before the tick, so a reader that sees the new tick sees this width or
        // a later one.
        Volatile.Write(ref _lastWidth, width);
        Volatile.Write(ref _lastSampleTickCount64, Environment.TickCount64);
        DiagnosticLogBuffer.Append("flip_timing_diagnostic.log", $"RawHidTipState.ReportSample width={width} isFlip={App.Core.PenAutoDetectClassifier.IsFlipTip(width)} tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
        // Lock-free check skips the lock when no capture runs; the ?. inside covers a Stop that
        // lands between the check and the lock.
        if (Volatile.Read(ref _recordingBuffer) != null)
        {
            lock (RecordingLock)
            {
                _recordingBuffer?.Add(width);
            }
        }
    }

    /// <summary>
    /// Manual calibration tool — start capturing raw widths to a buffer distinct from the
    /// normal <c>_lastWidth</c>.
    /// </summary>
    public static void StartCalibrationRecording()
    {
        lock (RecordingLock)
        {
            // Starting again discards any capture already in progress.
            _recordingBuffer = new List<uint>();
        }
    }

    /// <summary>
    /// Stops manual calibration capture and returns everything recorded since
    /// <see cref="StartCalibrationRecording"/> — one width per reported sample, or an empty
    /// list if no capture was running.
    /// </summary>
    public static IReadOnlyList<uint> StopCalibrationRecording()
    {
        IReadOnlyList<uint>? captured;
        lock (RecordingLock)
        {
            captured = _recordingBuffer;
            // Nulling inside the lock means no Add can reach the list after it is returned.
            _recordingBuffer = null;
        }

        return captured ?? Array.Empty<uint>();
    }

    /// <summary>
    /// Forgets the last sample so the next stroke starts from a clean slate instead of
    /// inheriting the previous tip state.
    /// </summary>
    public static void Invalidate()
    {
        // Only the tick is reset; the old width stays but cannot be read until a new sample
        // refreshes the tick.
        Volatile.Write(ref _lastSampleTickCount64, long.MinValue);
        DiagnosticLogBuffer.Append("flip_timing_diagnostic.log", $"RawHidTipState.Invalidate tick={Environment.TickCount64} at={DateTime.UtcNow:HH:mm:ss.fff}");
    }

    /// <summary>
    /// Returns true with the inverted-tip classification of the last sample when that sample is
    /// at most 250 ms old; false when there is no sample since the last Invalidate or it is stale.
    /// </summary>
    public static bool TryGetIsInvertedTip(out bool isInvertedTip)
    {
        isInvertedTip = false;
        var lastSampleTick = Volatile.Read(ref _lastSampleTickCount64);
        var now = Environment.TickCount64; // 64-bit — no wraparound within process lifetime (~292M years)
        if (lastSampleTick == long.MinValue)
        {
            // No sample at all since the last Invalidate (or ever) — treat as no correction
            // available rather than computing an age from long.MinValue.
            DiagnosticLogBuffer.Append("flip_timing_diagnostic.log", $"RawHidTipState.TryGetIsInvertedTip result=NO_SAMPLE (invalidated/never set) tick={now} at={DateTime.UtcNow:HH:mm:ss.fff}");
            return false;
        }
        var age = now - lastSampleTick;
        // Samples more than 250 ms old count as no reading; exactly 250 ms still counts as fresh.
        if (age > 250)
        {
            DiagnosticLogBuffer.Append("flip_timing_diagnostic.log", $"RawHidTipState.TryGetIsInvertedTip result=STALE ageMs={age} staleThresholdMs=250 tick={now} at={DateTime.UtcNow:HH:mm:ss.fff}");
            return false;
        }
        // The width may already be newer than the tick checked above; classification uses whatever
        // is latest.
        isInvertedTip = App.Core.PenAutoDetectClassifier.IsFlipTip(Volatile.Read(ref _lastWidth));
        DiagnosticLogBuffer.Append("flip_timing_diagnostic.log", $"RawHidTipState.TryGetIsInvertedTip result=FRESH isInvertedTip={isInvertedTip} ageMs={age} tick={now} at={DateTime.UtcNow:HH:mm:ss.fff}");
        return true;
    }
}

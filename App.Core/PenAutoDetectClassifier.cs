namespace App.Core;

/// <summary>
/// Pure-logic and mockable FlipTip classifier.
/// </summary>
public static class PenAutoDetectClassifier {
    /// <summary>
    /// Starts at 100 until changed; being static, one value is shared by every caller in the
    /// process.
    /// </summary>
    private static uint _threshold = 100;

    /// <summary>
    /// Volatile reads and writes make a change from one thread visible to readers on other threads.
    /// </summary>
    public static uint Threshold { get => System.Threading.Volatile.Read(ref _threshold); set => System.Threading.Volatile.Write(ref _threshold, value); }

    /// <summary>
    /// Pure, mockable FlipTip classifier. The comparison is inclusive:
    /// a width equal to <see cref="Threshold"/> classifies as FlipTip.
    /// </summary>
    public static bool IsFlipTip(uint hidWidth) => hidWidth >= Threshold;
}

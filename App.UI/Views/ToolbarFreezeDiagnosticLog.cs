using App.Annotation;

namespace App.UI.Views;

/// <summary>
/// Diagnostic logging for the toolbar freeze investigation, buffered to
/// toolbar_freeze_diagnostic.log.
/// </summary>
internal static class ToolbarFreezeDiagnosticLog
{
    public static void Log(string message)
    {
        // Writes go through the shared buffer under this file name.
        DiagnosticLogBuffer.Append("toolbar_freeze_diagnostic.log", message);
    }
}

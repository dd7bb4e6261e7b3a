namespace App.Annotation;

/// <summary>
/// Diagnostic logging for the annotation tools, buffered to annotation_diagnostic.log.
/// </summary>
internal static class AnnotationDiagnosticLog
{
    public static void Log(string message)
    {
        // Writes go through the shared buffer under this file name.
        DiagnosticLogBuffer.Append("annotation_diagnostic.log", message);
    }
}

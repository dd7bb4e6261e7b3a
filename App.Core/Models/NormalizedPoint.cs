namespace App.Core.Models
{
    /// <summary>
    /// A stroke point as fractions of the 1920×1080 slide, with the pressure factor the renderer
    /// drew it with. Properties, not fields, so the default JSON serializer keeps every point.
    /// </summary>
    public readonly record struct NormalizedPoint(double X, double Y, float Pressure);
}

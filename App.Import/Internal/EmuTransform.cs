namespace App.Import.Internal;

// Carries an affine map from a shape's local coordinate space to the slide's EMU space, folding
// group-shape transforms together so nested groups work without special-casing depth.
public readonly struct EmuTransform
{
    public double OffsetX { get; }
    public double OffsetY { get; }
    public double ScaleX { get; }
    public double ScaleY { get; }

    public EmuTransform(double offsetX, double offsetY, double scaleX, double scaleY)
    {
        OffsetX = offsetX;
        OffsetY = offsetY;
        ScaleX = scaleX;
        ScaleY = scaleY;
    }

    // Maps a local coordinate/size to slide EMU using the scales carried by the transform
    // itself, so non-uniform group scaling (different ext vs chExt) still stretches correctly.
    public (double X, double Y, double Width, double Height) Apply(long localX, long localY,
        long localCx, long localCy)
    {
        // Example: offset 100, scale 0.5 and local x 40 give 100 + 40 * 0.5 = 120 EMU.
        var x = OffsetX + (localX * ScaleX);
        var y = OffsetY + (localY * ScaleY);
        var width = localCx * ScaleX;
        var height = localCy * ScaleY;
        return (x, y, width, height);
    }

    // Composes this (parent) transform with a child group's own transform so the child's children
    // map straight into parent/slide space. If a child ext is 0 that axis' scale is 1 (not a
    // degenerate division by zero).
    public EmuTransform ComposeGroup(long groupOffX, long groupOffY, long groupExtCx, long groupExtCy,
        long childOffX, long childOffY, long childExtCx, long childExtCy)
    {
        // The group's own off/ext are in the parent's local space, so they are mapped through this
        // transform first.
        var (parentOffX, parentOffY, parentCx, parentCy) = Apply(groupOffX, groupOffY, groupExtCx, groupExtCy);

        // Example: a group 2000 EMU wide in parent space with chExt 1000 gives a child scale of 2.
        var childScaleX = childExtCx == 0 ? 1d : parentCx / childExtCx;
        var childScaleY = childExtCy == 0 ? 1d : parentCy / childExtCy;
        // Subtracting chOff times the scale makes a child placed at chOff land exactly on the
        // group's mapped offset.
        var newOffX = parentOffX - (childOffX * childScaleX);
        var newOffY = parentOffY - (childOffY * childScaleY);

        return new EmuTransform(newOffX, newOffY, childScaleX, childScaleY);
    }

    public static readonly EmuTransform Identity = new(0d, 0d, 1d, 1d);
}

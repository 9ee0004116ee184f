namespace AutoStack.Processing;

/// Planet position, radius and half extents in reference-frame pixel
/// coordinates.
public struct PlanetGeometry
{
    public double X;
    public double Y;
    public double Radius;
    public double HalfWidth;
    public double HalfHeight;

    public PlanetGeometry(double x, double y, double r, double halfW, double halfH)
    {
        X = x;
        Y = y;
        Radius = r;
        HalfWidth = halfW;
        HalfHeight = halfH;
    }

    /// Scales all coordinates by `k` and translates the position by `offset`.
    public PlanetGeometry Scaled(double k, double offset) =>
        new(X * k + offset, Y * k + offset, Radius * k, HalfWidth * k, HalfHeight * k);
}

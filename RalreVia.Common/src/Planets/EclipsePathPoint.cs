namespace RalreVia.Common.Planets
{
    /// <summary>A point on an eclipse path; a latitude below -91 marks a longitude where the path line does not fall.</summary>
    public readonly record struct EclipsePathPoint(double longitude, double latitude)
    {
        public bool IsValid => latitude >= -91.0;
    }
}

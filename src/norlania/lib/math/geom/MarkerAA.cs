namespace norlania.lib.math.geom
{
    public enum MarkerType
    {
        Empty,
        Circular,
        Cross,
        Spherical
    }

    /// <summary>
    /// A marker: name, type, position in um (Point3D), scan angles (PointSph), normal, radius p1 in um,
    /// quality (lower is better), mean amplitude, drawing colour and picture position.
    /// </summary>
    public class MarkerAA
    {
        public string Name = "";
        public MarkerType Type;
        public VD3 Point3D, PointSph, Norm;
        public double p1, qual, AvgAmp;
        public int IColor;
        public double px, py;

        public MarkerAA()
        {
        }

        public MarkerAA(string name, double x, double y, double z, MarkerType type)
        {
            Name = name;
            Point3D = new VD3(x, y, z);
            Type = type;
        }

        public override string ToString()
        {
            return Name + " " + Point3D;
        }
    }
}

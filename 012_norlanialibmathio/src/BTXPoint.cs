namespace norlania.lib.math.io
{
    public struct BTXPoint
    {
        public float X;
        public float Y;
        public float Z;
        public int RGB;
    }
}

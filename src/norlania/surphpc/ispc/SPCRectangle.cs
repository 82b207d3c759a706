using System.Runtime.Serialization;

namespace norlania.surphpc.ispc
{
    /// <summary>
    /// Rectangle in pixels of the preview image.
    /// </summary>
    [DataContract]
    public class SPCRectangle
    {
        [DataMember]
        public int X { get; set; }

        [DataMember]
        public int Y { get; set; }

        [DataMember]
        public int Width { get; set; }

        [DataMember]
        public int Height { get; set; }

        /// <summary>
        /// Corners as {x1, y1, x2, y2}, the second one the last pixel inside.
        /// </summary>
        public int[] toPixels()
        {
            return new[] { X, Y, X + Width - 1, Y + Height - 1 };
        }
    }
}

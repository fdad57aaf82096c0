// Stand-in for the Navisworks host API: units and the small geometry value types (points,
// vectors, boxes, colours) that the add-ins read.
namespace Autodesk.Navisworks.Api
{
    /// <summary>
    /// Linear units of a document. MicroInches is a second spelling of Microinches; the add-ins use
    /// both.
    /// </summary>
    public enum Units
    {
        /// <summary>Metres.</summary>
        Meters = 0,

        /// <summary>Centimetres.</summary>
        Centimeters = 1,

        /// <summary>Millimetres.</summary>
        Millimeters = 2,

        /// <summary>Feet.</summary>
        Feet = 3,

        /// <summary>Inches.</summary>
        Inches = 4,

        /// <summary>Yards.</summary>
        Yards = 5,

        /// <summary>Kilometres.</summary>
        Kilometers = 6,

        /// <summary>Miles.</summary>
        Miles = 7,

        /// <summary>Micrometres.</summary>
        Micrometers = 8,

        /// <summary>Thousandths of an inch.</summary>
        Mils = 9,

        /// <summary>Millionths of an inch.</summary>
        Microinches = 10,

        /// <summary>Same value as <see cref="Microinches"/>.</summary>
        MicroInches = Microinches
    }

    /// <summary>
    /// A point in 3D, in document units.
    /// </summary>
    public class Point3D
    {
        /// <summary>
        /// Creates a point from its coordinates.
        /// </summary>
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>X coordinate.</summary>
        public double X { get; }

        /// <summary>Y coordinate.</summary>
        public double Y { get; }

        /// <summary>Z coordinate.</summary>
        public double Z { get; }
    }

    /// <summary>
    /// A point in 2D, as held by a property value.
    /// </summary>
    public class Point2D
    {
        internal Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>X coordinate.</summary>
        public double X { get; }

        /// <summary>Y coordinate.</summary>
        public double Y { get; }
    }

    /// <summary>
    /// A direction in 3D, such as the document's up and front vectors.
    /// </summary>
    public class Vector3D
    {
        internal Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>X component.</summary>
        public double X { get; }

        /// <summary>Y component.</summary>
        public double Y { get; }

        /// <summary>Z component.</summary>
        public double Z { get; }

        /// <summary>True when all three components are 0, as for a vector the scene leaves unset.</summary>
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
    }

    /// <summary>
    /// An axis-aligned box in world coordinates (document units).
    /// </summary>
    public class BoundingBox3D
    {
        internal BoundingBox3D(Point3D min, Point3D max, bool isEmpty)
        {
            Min = min;
            Max = max;
            IsEmpty = isEmpty;
        }

        /// <summary>Smallest corner; (0, 0, 0) for an empty box.</summary>
        public Point3D Min { get; }

        /// <summary>Largest corner; (0, 0, 0) for an empty box.</summary>
        public Point3D Max { get; }

        /// <summary>True when no geometry contributed to the box.</summary>
        public bool IsEmpty { get; }

        /// <summary>
        /// Builds a box from running per-axis bounds; bounds that never grew give an empty box.
        /// </summary>
        internal static BoundingBox3D FromBounds(double[] min, double[] max)
        {
            if (min[0] > max[0])
            {
                return new BoundingBox3D(new Point3D(0, 0, 0), new Point3D(0, 0, 0), true);
            }

            return new BoundingBox3D(new Point3D(min[0], min[1], min[2]), new Point3D(max[0], max[1], max[2]), false);
        }
    }

    /// <summary>
    /// An RGB colour with channels in 0..1.
    /// </summary>
    public class Color
    {
        internal Color(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        /// <summary>Red, 0..1.</summary>
        public double R { get; }

        /// <summary>Green, 0..1.</summary>
        public double G { get; }

        /// <summary>Blue, 0..1.</summary>
        public double B { get; }
    }
}

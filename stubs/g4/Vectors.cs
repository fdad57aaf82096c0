// Stand-in for geometry3Sharp (g4): the small value types the add-ins use (Vector3d, Vector3f,
// Index3i, AxisAlignedBox3d), written from their call sites.
using System;
using System.Globalization;

namespace g4
{
    /// <summary>
    /// A point or direction in 3D with double components. A struct, so copies are independent.
    /// </summary>
    public struct Vector3d
    {
        /// <summary>X component.</summary>
        public double x;

        /// <summary>Y component.</summary>
        public double y;

        /// <summary>Z component.</summary>
        public double z;

        /// <summary>
        /// Creates a vector from its three components.
        /// </summary>
        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>Component-wise sum.</summary>
        public static Vector3d operator +(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        /// <summary>Component-wise difference.</summary>
        public static Vector3d operator -(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        /// <summary>Negates every component.</summary>
        public static Vector3d operator -(Vector3d v)
        {
            return new Vector3d(-v.x, -v.y, -v.z);
        }

        /// <summary>Scales the vector by <paramref name="s"/>.</summary>
        public static Vector3d operator *(double s, Vector3d v)
        {
            return new Vector3d(s * v.x, s * v.y, s * v.z);
        }

        /// <summary>Scales the vector by <paramref name="s"/>.</summary>
        public static Vector3d operator *(Vector3d v, double s)
        {
            return new Vector3d(v.x * s, v.y * s, v.z * s);
        }

        /// <summary>
        /// The components as "x, y, z" in invariant culture, so log lines read the same everywhere.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", x, y, z);
        }
    }

    /// <summary>
    /// A 3D vector with float components (used for STL normals).
    /// </summary>
    public struct Vector3f
    {
        /// <summary>X component.</summary>
        public float x;

        /// <summary>Y component.</summary>
        public float y;

        /// <summary>Z component.</summary>
        public float z;

        /// <summary>
        /// Creates a vector from its three components.
        /// </summary>
        public Vector3f(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    /// <summary>
    /// Three integer ids, e.g. the vertex ids of one triangle.
    /// </summary>
    public struct Index3i
    {
        /// <summary>First id.</summary>
        public int a;

        /// <summary>Second id.</summary>
        public int b;

        /// <summary>Third id.</summary>
        public int c;

        /// <summary>
        /// Creates the triple (a, b, c).
        /// </summary>
        public Index3i(int a, int b, int c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }

        /// <summary>
        /// Index 0 is <see cref="a"/>, 1 is <see cref="b"/>, 2 is <see cref="c"/>; any other index throws.
        /// </summary>
        public int this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0:
                        return a;
                    case 1:
                        return b;
                    case 2:
                        return c;
                    default:
                        throw new IndexOutOfRangeException("Index3i index must be 0, 1 or 2.");
                }
            }
        }
    }

    /// <summary>
    /// An axis-aligned box. A mutable struct: <see cref="Contain"/> and <see cref="Expand"/> change the
    /// variable they are called on.
    /// </summary>
    public struct AxisAlignedBox3d
    {
        /// <summary>Lowest corner.</summary>
        public Vector3d Min;

        /// <summary>Highest corner.</summary>
        public Vector3d Max;

        /// <summary>
        /// An inverted box (Min at +MaxValue, Max at -MaxValue) that contains nothing, so the first
        /// <see cref="Contain"/> call makes it the box of that one point.
        /// </summary>
        public static AxisAlignedBox3d Empty
        {
            get
            {
                return new AxisAlignedBox3d
                {
                    Min = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue),
                    Max = new Vector3d(-double.MaxValue, -double.MaxValue, -double.MaxValue),
                };
            }
        }

        /// <summary>
        /// The largest of the three side lengths. Negative for <see cref="Empty"/>.
        /// </summary>
        public double MaxDim => Math.Max(Max.x - Min.x, Math.Max(Max.y - Min.y, Max.z - Min.z));

        /// <summary>
        /// Grows the box so that it includes <paramref name="v"/>.
        /// </summary>
        public void Contain(Vector3d v)
        {
            Min = new Vector3d(Math.Min(Min.x, v.x), Math.Min(Min.y, v.y), Math.Min(Min.z, v.z));
            Max = new Vector3d(Math.Max(Max.x, v.x), Math.Max(Max.y, v.y), Math.Max(Max.z, v.z));
        }

        /// <summary>
        /// Moves every face outwards by <paramref name="radius"/> (inwards when negative).
        /// </summary>
        public void Expand(double radius)
        {
            Min = new Vector3d(Min.x - radius, Min.y - radius, Min.z - radius);
            Max = new Vector3d(Max.x + radius, Max.y + radius, Max.z + radius);
        }
    }
}

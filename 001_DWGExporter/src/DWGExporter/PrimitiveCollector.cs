/*
 * Gathers triangle geometry from Navisworks COM primitive callbacks into a flat vertex list and a
 * triangle index buffer, and can copy the same triangles into a DMesh3. Lines, points and snap
 * points are only counted; none of their geometry is kept. Each triangle adds three new vertices
 * and nothing is welded, so Triangle never reuses an index. The first vertex colour that can be
 * read becomes FragmentColor, which stays white until then.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Navisworks.Api.Interop.ComApi;   // For InwSimpleVertex and InwSimplePrimitivesCB
using g4;                                        // For DMesh3 and Vector3d

namespace DWGExporter
{
    public class PrimitiveCollector : InwSimplePrimitivesCB
    {
        // Optional geometry4Sharp mesh that receives every collected triangle.
        private readonly DMesh3 _mesh;

        public bool HasColor { get; private set; }
        /// <summary>
        /// RGBA, each channel from 0 to 1, set once by the first triangle whose first vertex gives
        /// a readable colour.
        /// </summary>
        public float[] FragmentColor { get; private set; }

        public int TriangleCount { get; private set; }
        public int LineCount { get; private set; }
        public int PointCount { get; private set; }
        public int SnapPointCount { get; private set; }

        // Flat vertex list (X, Y, Z triples) and a triangle index buffer.
        public List<float[]> Vertices { get; } = new List<float[]>();
        /// <summary>
        /// Triangle is the only method here that appends, three entries per triangle, and each
        /// index is the position its vertex was just added at, so entry k refers to Vertices[k].
        /// </summary>
        public List<int> Indices { get; } = new List<int>();

        public PrimitiveCollector()
        {
            _mesh           = null;
            HasColor        = false;
            FragmentColor   = new float[] { 1f, 1f, 1f, 1f }; // white fallback
        }

        /// <summary>
        /// Optional constructor that feeds every triangle into a geometry4Sharp DMesh3.
        /// </summary>
        public PrimitiveCollector(DMesh3 mesh) : this()
        {
            // Chaining to this() sets the white colour fallback first, and rejecting null means
            // this constructor always has a mesh to feed.
            _mesh = mesh ?? throw new ArgumentNullException(nameof(mesh));
        }

        // ---- Callback overrides ----

        public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
        {
            TriangleCount++;

            // Append three vertices and one triangle index triple.
            float[] a = GetCoord(v1);
            float[] b = GetCoord(v2);
            float[] c = GetCoord(v3);

            // Count is read before Add, so each index is the position the new vertex lands at.
            int ia = Vertices.Count; Vertices.Add(a);
            int ib = Vertices.Count; Vertices.Add(b);
            int ic = Vertices.Count; Vertices.Add(c);

            Indices.Add(ia);
            Indices.Add(ib);
            Indices.Add(ic);

            if (_mesh != null)
            {
                // Feed the native collector output into geometry4Sharp without changing native triangle order.
                int da = _mesh.AppendVertex(new Vector3d(a[0], a[1], a[2]));
                int db = _mesh.AppendVertex(new Vector3d(b[0], b[1], b[2]));
                int dc = _mesh.AppendVertex(new Vector3d(c[0], c[1], c[2]));
                _mesh.AppendTriangle(da, db, dc);
            }

            // Only v1 is tried, once per triangle, until one colour succeeds; after that later
            // colours are ignored.
            if (!HasColor)
            {
                float[] col = GetColor(v1);
                if (col != null) { HasColor = true; FragmentColor = col; }
            }
        }

        public void Line(InwSimpleVertex v1, InwSimpleVertex v2)
        {
            LineCount++;
        }

        public void Point(InwSimpleVertex v1)
        {
            PointCount++;
        }

        public void SnapPoint(InwSimpleVertex v1)
        {
            SnapPointCount++;
        }

        private float[] GetCoord(InwSimpleVertex v)
        {
            // Read the vertex coordinate array (1-based COM array).
            Array raw = (Array)v.coord;
            // The COM array is 1-based, so elements 1 to 3 are X, Y and Z, each narrowed from
            // double to float.
            float x = (float)Convert.ToDouble(raw.GetValue(1));
            float y = (float)Convert.ToDouble(raw.GetValue(2));
            float z = (float)Convert.ToDouble(raw.GetValue(3));
            return new float[] { x, y, z };
        }

        private float[] GetColor(InwSimpleVertex v)
        {
            try
            {
                Array raw = (Array)v.color;
                // Returning null here means no colour was found, so a later triangle still gets
                // the chance to set one.
                if (raw == null || raw.Length == 0) return null;

                // Read the individual color channels.
                var channels = new List<float>();
                // Bounds are read from the array rather than assumed to be 1-based, and null items
                // are skipped, which shifts the later channels down.
                for (int i = raw.GetLowerBound(0); i <= raw.GetUpperBound(0); i++)
                {
                    object item = raw.GetValue(i);
                    if (item == null) continue;
                    channels.Add(Convert.ToSingle(item, CultureInfo.InvariantCulture));
                }

                if (channels.Count >= 3)
                {
                    // When three or more channels all fall between 0 and 255 they are taken as
                    // separate components. Example: (0.5, 128, 255) normalizes to 0.5, about 0.502
                    // and 1, and alpha is 1 when there is no fourth channel.
                    if (channels.TrueForAll(vv => !float.IsNaN(vv) && !float.IsInfinity(vv) && vv >= 0f && vv <= 255f))
                    {
                        float alpha = channels.Count >= 4 ? NormalizeComponent(channels[3]) : 1f;
                        return new float[]
                        {
                            NormalizeComponent(channels[0]),
                            NormalizeComponent(channels[1]),
                            NormalizeComponent(channels[2]),
                            alpha
                        };
                    }
                }

                // Fallback for a packed integer color value (ARGB).
                int packed = Convert.ToInt32(raw.GetValue(raw.GetLowerBound(0)), CultureInfo.InvariantCulture);
                // This branch is reached when there are fewer than three channels or any of them
                // is out of range; the first element is then read as packed ARGB. Example:
                // 0x80FF0000 gives alpha 128/255 ≈ 0.502, red 1, green 0, blue 0. The & 0xFF mask
                // strips the sign bits that the arithmetic shift copies in from a negative int. If
                // the conversion throws, the catch returns null.
                byte ap = (byte)((packed >> 24) & 0xFF);
                byte rp = (byte)((packed >> 16) & 0xFF);
                byte gp = (byte)((packed >> 8) & 0xFF);
                byte bp = (byte)(packed & 0xFF);
                return new float[]
                {
                    rp / 255f,
                    gp / 255f,
                    bp / 255f,
                    ap / 255f
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Values above 1 are taken to be on the 0 to 255 scale (2 becomes 2/255), but exactly 1
        /// stays full intensity. NaN or infinity becomes 1, and the result is clamped to the range
        /// 0 to 1.
        /// </summary>
        private static float NormalizeComponent(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return 1f;
            if (value > 1f) value /= 255f;
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;

namespace CustomTabSample
{
    /// <summary>
    /// One placed piece of geometry for the native NWC writer: a geometry key, the vertices and
    /// triangle indices that define the geometry (absent when the key refers to geometry written
    /// earlier), and a row-major 4x4 transform in the row-vector convention (translation at indices
    /// 12 to 14) that carries the local vertices into world millimetres.
    /// </summary>
    internal sealed class NativeNwcMeshInstance
    {
        private static readonly float[][] NoVertices = new float[0][];
        private static readonly int[] NoIndices = new int[0];

        private NativeNwcMeshInstance(
            string geometryKey,
            IReadOnlyList<float[]> vertices,
            IReadOnlyList<int> indices,
            int triangleCount,
            double[] transform,
            bool reverses,
            bool hasGeometryData)
        {
            GeometryKey = geometryKey;
            Vertices = vertices;
            Indices = indices;
            TriangleCount = triangleCount;
            Transform = transform;
            Reverses = reverses;
            HasGeometryData = hasGeometryData;
        }

        /// <summary>
        /// Identifies the native geometry definition. Instances with the same key share one
        /// definition, so only the first of them needs to carry vertex data. Never null: an
        /// instance built without a source key gets a key of its own that no other instance shares.
        /// </summary>
        public string GeometryKey { get; }

        /// <summary>
        /// True when <see cref="Vertices"/> and <see cref="Indices"/> hold the geometry. False for a
        /// reference to geometry that an earlier instance with the same key already defined.
        /// </summary>
        public bool HasGeometryData { get; }

        /// <summary>
        /// Vertex positions (x, y, z) in the geometry's own space; empty without geometry data.
        /// The positions are not scaled: the unit conversion lives in <see cref="Transform"/>.
        /// </summary>
        public IReadOnlyList<float[]> Vertices { get; }

        /// <summary>
        /// Three vertex indices per triangle; empty without geometry data.
        /// </summary>
        public IReadOnlyList<int> Indices { get; }

        /// <summary>
        /// Number of triangles the instance places, also for a reference without geometry data.
        /// </summary>
        public int TriangleCount { get; }

        /// <summary>
        /// Row-major 4x4 matrix of 16 values in the row-vector convention: a position p maps to
        /// p × Transform, with the translation at indices 12 to 14. It already contains the
        /// document-to-millimetre factor, so applying it under the item placement gives world
        /// millimetres.
        /// </summary>
        public double[] Transform { get; }

        /// <summary>
        /// True when <see cref="Transform"/> mirrors, so the triangle winding is reversed.
        /// </summary>
        public bool Reverses { get; }

        /// <summary>
        /// Builds an instance from one fragment's local geometry as the primitive collector read it.
        /// The vertices stay unscaled and uncentred. The returned transform is
        /// <paramref name="worldTransform"/> followed by a uniform scale S of
        /// <paramref name="docToMm"/>: the rotation, scale and translation columns are all
        /// multiplied by the factor. The item placement has only its translation row scaled
        /// (MainClass.ScaleTransformTranslation), which equals inverse(S) × placement × S, so the
        /// nested product local × (relative × S) × (inverse(S) × placement × S) is
        /// local × relative × placement × S = local × fragmentWorld × S, the world position in
        /// millimetres. Without a placement the same holds with <paramref name="worldTransform"/>
        /// as the full fragment matrix. For example, a vertex (1, 0, 0) with an identity transform
        /// in metres ends at (1000, 0, 0). Without a <paramref name="sourceGeometryKey"/> the
        /// instance gets a unique key, so its geometry is never shared.
        /// </summary>
        public static NativeNwcMeshInstance FromLocalGeometry(
            IReadOnlyList<float[]> vertices,
            IReadOnlyList<int> indices,
            IReadOnlyList<double> worldTransform,
            bool reverses,
            double docToMm,
            string? sourceGeometryKey)
        {
            if (vertices == null) throw new ArgumentNullException("vertices");
            if (indices == null) throw new ArgumentNullException("indices");
            if (indices.Count % 3 != 0)
                throw new ArgumentException("The index list must hold three indices per triangle.", "indices");

            foreach (float[] vertex in vertices)
                if (vertex == null || vertex.Length < 3)
                    throw new ArgumentException("Every vertex needs x, y and z.", "vertices");

            foreach (int index in indices)
                if (index < 0 || index >= vertices.Count)
                    throw new ArgumentException(
                        string.Format(CultureInfo.InvariantCulture, "Index {0} is outside the {1} vertices.", index, vertices.Count),
                        "indices");

            string key = string.IsNullOrWhiteSpace(sourceGeometryKey) ? CreateUniqueKey("local") : sourceGeometryKey!;
            return new NativeNwcMeshInstance(
                key,
                vertices,
                indices,
                indices.Count / 3,
                ScaleToMillimeters(worldTransform, docToMm),
                reverses,
                true);
        }

        /// <summary>
        /// Builds a reference to geometry that an earlier instance with the same
        /// <paramref name="sourceGeometryKey"/> defined. The transform is composed exactly as in
        /// <see cref="FromLocalGeometry"/>, because the shared vertices are the same unscaled local
        /// ones.
        /// </summary>
        public static NativeNwcMeshInstance FromExistingGeometry(
            string sourceGeometryKey,
            int triangleCount,
            IReadOnlyList<double> worldTransform,
            bool reverses,
            double docToMm)
        {
            if (string.IsNullOrWhiteSpace(sourceGeometryKey))
                throw new ArgumentException("A reference to existing geometry needs its source key.", "sourceGeometryKey");
            if (triangleCount < 0) throw new ArgumentOutOfRangeException("triangleCount");

            return new NativeNwcMeshInstance(
                sourceGeometryKey,
                NoVertices,
                NoIndices,
                triangleCount,
                ScaleToMillimeters(worldTransform, docToMm),
                reverses,
                false);
        }

        /// <summary>
        /// Builds an instance from a mesh already in world millimetres, such as a clipped boundary
        /// item. Vertex ids are renumbered densely, so id gaps left by removed elements do not
        /// matter, and vertices that no triangle uses are left out. The vertices are stored
        /// relative to the centre of their bounding box and the transform is a pure translation to
        /// that centre: single-precision vertices would lose detail at large world coordinates
        /// (about 32 mm at 500 km from the origin), while the translation keeps double precision.
        /// The key is unique, so the geometry is never shared.
        /// </summary>
        public static NativeNwcMeshInstance FromWorldMesh(g4.DMesh3 mesh)
        {
            if (mesh == null) throw new ArgumentNullException("mesh");

            // Only vertices that a triangle uses are kept, in order of first use, so isolated
            // vertices neither enter the geometry nor move the centre.
            var idToIndex = new Dictionary<int, int>();
            var positions = new List<g4.Vector3d>();
            var indices = new List<int>(mesh.TriangleCount * 3);
            foreach (int tid in mesh.TriangleIndices())
            {
                g4.Index3i triangle = mesh.GetTriangle(tid);
                for (int corner = 0; corner < 3; corner++)
                {
                    int vid = triangle[corner];
                    if (!idToIndex.TryGetValue(vid, out int index))
                    {
                        index = positions.Count;
                        idToIndex.Add(vid, index);
                        positions.Add(mesh.GetVertex(vid));
                    }
                    indices.Add(index);
                }
            }

            double centerX = 0d, centerY = 0d, centerZ = 0d;
            if (positions.Count > 0)
            {
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                foreach (g4.Vector3d v in positions)
                {
                    minX = Math.Min(minX, v.x); maxX = Math.Max(maxX, v.x);
                    minY = Math.Min(minY, v.y); maxY = Math.Max(maxY, v.y);
                    minZ = Math.Min(minZ, v.z); maxZ = Math.Max(maxZ, v.z);
                }
                centerX = (minX + maxX) / 2d;
                centerY = (minY + maxY) / 2d;
                centerZ = (minZ + maxZ) / 2d;
            }

            var vertices = new List<float[]>(positions.Count);
            foreach (g4.Vector3d v in positions)
                vertices.Add(new[] { (float)(v.x - centerX), (float)(v.y - centerY), (float)(v.z - centerZ) });

            double[] transform =
            {
                1d, 0d, 0d, 0d,
                0d, 1d, 0d, 0d,
                0d, 0d, 1d, 0d,
                centerX, centerY, centerZ, 1d
            };
            return new NativeNwcMeshInstance(
                CreateUniqueKey("world"),
                vertices,
                indices,
                indices.Count / 3,
                transform,
                false,
                true);
        }

        /// <summary>
        /// Returns worldTransform × diag(f, f, f, 1): the first three columns of every row are
        /// multiplied by the factor f, the last column is kept.
        /// </summary>
        private static double[] ScaleToMillimeters(IReadOnlyList<double> worldTransform, double docToMm)
        {
            if (worldTransform == null) throw new ArgumentNullException("worldTransform");
            if (worldTransform.Count != 16)
                throw new ArgumentException("The transform must hold 16 values.", "worldTransform");
            if (double.IsNaN(docToMm) || double.IsInfinity(docToMm) || docToMm <= 0d)
                throw new ArgumentOutOfRangeException("docToMm", docToMm, "The millimetre factor must be a positive number.");

            var scaled = new double[16];
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    scaled[row * 4 + column] = column < 3
                        ? worldTransform[row * 4 + column] * docToMm
                        : worldTransform[row * 4 + column];
            return scaled;
        }

        private static string CreateUniqueKey(string prefix)
        {
            return prefix + ":" + Guid.NewGuid().ToString("N");
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using g4;

/// <summary>
/// Binary STL layout: 80-byte header, 4-byte count, then 50 bytes per triangle.
/// </summary>
public static class STLExporter
{
    public static string GetExportPath()
    {
        string parentFolderPath = @"C:\Users\exampleuser\Desktop\Navis STL Export"; 

        // Ensure the folder exists
        if (!Directory.Exists(parentFolderPath))
            Directory.CreateDirectory(parentFolderPath);

        // Create a timestamped file name
        string fileName = $"NavisExport_{DateTime.Now:yyyyMMdd_HHmmss}.stl";

        // Return full path
        return Path.Combine(parentFolderPath, fileName);
    }



    // Writes 'mesh' as a binary STL to 'path'
    public static void SaveMeshAsBinarySTL(DMesh3 mesh, string path)
    {
        // FileMode.Create overwrites an existing file of the same name.
        using (FileStream fs = new FileStream(path, FileMode.Create))
        using (BinaryWriter writer = new BinaryWriter(fs))
        {
            // 1) Write 80-byte header
            byte[] header = new byte[80];
            // can place text if you want, but must remain 80 bytes
            Encoding.ASCII.GetBytes("Exported from Navisworks").CopyTo(header, 0);
            writer.Write(header);

            // 2) Write triangle count (4 bytes)
            int triCount = mesh.TriangleCount;
            // Count must match the triangles written below; 1000 triangles give 80 + 4 + 1000 × 50
            // = 50084 bytes.
            writer.Write(triCount);

            // 3) For each triangle: write normal (12 bytes), 3 vertices (36 bytes), 2 bytes "attribute"
            foreach (int tid in mesh.TriangleIndices())
            {
                // Normal is written as zero rather than computed from the triangle.
                var normal = new Vector3f(0f, 0f, 0f);

                // Write normal
                writer.Write(normal.x);
                writer.Write(normal.y);
                writer.Write(normal.z);

                var tri = mesh.GetTriangle(tid);
                for (int i = 0; i < 3; i++)
                {
                    int vidx = tri[i];
                    var v = mesh.GetVertex(vidx);

                    // Double coordinates narrow to float, losing precision on large model
                    // coordinates.
                    writer.Write((float)v.x);
                    writer.Write((float)v.y);
                    writer.Write((float)v.z);
                }

                // 2-byte attribute count (usually zero)
                writer.Write((ushort)0);
            }
        }
    }
}

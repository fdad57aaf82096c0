using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api.Interop.ComApi;

/// <summary>
/// Implementácia rozhrania InwSimplePrimitivesCB, slúži na zber primitív (trojuholníkov, línií, atď.)
/// z geometrie Navisworks modelu.
/// </summary>
public class PrimitiveCollector : InwSimplePrimitivesCB
{
    public List<float[]> Vertices = new List<float[]>();
    public List<int> Indices = new List<int>();

    // RGBA pre fragment (premenné odzrkadlujúce farbu prvého naberaného trojuholníka)
    public float[] FragmentColor { get; private set; } = new float[] { 1f, 1f, 1f, 1f };
    public bool HasColor { get; private set; } = false;

    // Pri trojuholníku
    public void Triangle(
        InwSimpleVertex v1,
        InwSimpleVertex v2,
        InwSimpleVertex v3
    )
    {
        // Each triangle appends three fresh vertices, so shared corners are never merged and
        // Indices is always 0,1,2,3,4,5 and so on.
        int i1 = Vertices.Count;
        Vertices.Add(GetCoord(v1));
        int i2 = Vertices.Count;
        Vertices.Add(GetCoord(v2));
        int i3 = Vertices.Count;
        Vertices.Add(GetCoord(v3));

        Indices.Add(i1);
        Indices.Add(i2);
        Indices.Add(i3);

        // Nastav farbu fragmentu iba raz podľa v1
        if (!this.HasColor)
        {
            // Only the first triangle that yields a colour sets FragmentColor; later triangles of
            // other colours do not change it.
            var c = GetColor(v1);
            if (c != null)
            {
                this.HasColor = true;
                this.FragmentColor = c;
            }
        }
    }

    // Čiary a body sa ignorujú
    public void Line(InwSimpleVertex v1, InwSimpleVertex v2) { }
    /// <summary>
    /// Lines, points and snap points add nothing, so a fragment made only of them leaves Vertices
    /// empty and FragmentColor white.
    /// </summary>
    public void Point(InwSimpleVertex v1) { }
    public void SnapPoint(InwSimpleVertex v1) { }

    private float[] GetCoord(InwSimpleVertex v)
    {
        Array arr = (Array)v.coord;
        // Pozor: COM poľe 1-based
        float x = (float)Convert.ToDouble(arr.GetValue(1));
        float y = (float)Convert.ToDouble(arr.GetValue(2));
        float z = (float)Convert.ToDouble(arr.GetValue(3));
        return new float[] { x, y, z };
    }

    private float[] GetColor(InwSimpleVertex v)
    {
        try
        {
            Array colorArr = v.color as Array;
            if (colorArr != null && colorArr.Length >= 3)
            {
                // Float channels red, green, blue and optionally alpha in 0..1, as the callback
                // hands them.
                int lb = colorArr.GetLowerBound(0);
                float af = colorArr.Length > 3 ? Convert.ToSingle(colorArr.GetValue(lb + 3)) : 1f;
                return new float[] { Convert.ToSingle(colorArr.GetValue(lb)), Convert.ToSingle(colorArr.GetValue(lb + 1)), Convert.ToSingle(colorArr.GetValue(lb + 2)), af };
            }
            if (colorArr != null && colorArr.Length > 0)
            {
                int c = Convert.ToInt32(colorArr.GetValue(1));
                // A single packed int is read as ARGB, for example 0xFF804020 gives a=255, r=128, g=64,
                // b=32, returned as RGBA floats 0.502, 0.251, 0.125, 1.0.
                byte a = (byte)((c >> 24) & 0xFF);
                byte r = (byte)((c >> 16) & 0xFF);
                byte g = (byte)((c >> 8) & 0xFF);
                byte b = (byte)((c >> 0) & 0xFF);
                float rf = r / 255f, gf = g / 255f, bf = b / 255f, af = a / 255f;
                return new float[] { rf, gf, bf, af };
            }
            return null;
        }
        catch
        {
            // Any failure reading the colour yields null, so the caller keeps looking at later
            // triangles.
            return null;
        }
    }
}

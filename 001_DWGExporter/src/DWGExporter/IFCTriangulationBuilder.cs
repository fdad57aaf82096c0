/*
 * Converts a g4 DMesh3 into an IFC4 triangulated face set and builds IFC surface styles from
 * colour components and a transparency value. BuildIfcTriangulatedFaceSet copies the mesh's
 * vertices into a point list and its triangles into 1-based index rows. AttachColorToFaceSet then
 * links a new style to that face set through an IfcStyledItem, while CreateSurfaceStyle builds the
 * same style without linking it. Both style builders pass colours through NormalizeColorComponent
 * and transparency through Clamp01, and name their entities with BuildStyleName, so equal inputs
 * yield equal names. Every entity is created in the given model's instances, and logger may be
 * null.
 */
using System;
using System.Collections.Generic;
using Xbim.Ifc;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.PresentationAppearanceResource;
using Xbim.Common;
using g4;

namespace DWGExporter
{
    public static class IFCTriangulationBuilder
    {
        public static IfcTriangulatedFaceSet BuildIfcTriangulatedFaceSet(
            IfcStore model,
            DMesh3 mesh,
            Action<string> logger)
        {
            logger?.Invoke($"   [BuildIfcTriangulatedFaceSet] => TriCount={mesh.TriangleCount}, VertCount={mesh.VertexCount}");

            var pointList = model.Instances.New<IfcCartesianPointList3D>();
            // Mesh vertex ids are mapped to dense 1-based positions in the point list because IFC
            // coordinate indices start at 1 and the ids need not be contiguous; for example, ids
            // 0, 2 and 5 become 1, 2 and 3.
            var oldToNew = new Dictionary<int, int>();
            int newIndex = 1;

            foreach (int vid in mesh.VertexIndices())
            {
                var v = mesh.GetVertex(vid);
                var row = new IfcItemSet<IfcLengthMeasure>
                {
                    (IfcLengthMeasure)v.x,
                    (IfcLengthMeasure)v.y,
                    (IfcLengthMeasure)v.z
                };
                // Rows are appended in the same order as newIndex grows, so row k of CoordList is
                // the point that oldToNew maps to k.
                pointList.CoordList.Add(row);

                oldToNew[vid] = newIndex;
                newIndex++;
            }

            var faceSet = model.Instances.New<IfcTriangulatedFaceSet>();
            faceSet.Coordinates = pointList;

            int faceCount = 0;
            foreach (int tid in mesh.TriangleIndices())
            {
                var tri = mesh.GetTriangle(tid);
                // Each triangle keeps its a, b, c order, so the mesh's winding carries over into
                // the face set.
                var row = new IfcItemSet<IfcPositiveInteger>
                {
                    (IfcPositiveInteger)oldToNew[tri.a],
                    (IfcPositiveInteger)oldToNew[tri.b],
                    (IfcPositiveInteger)oldToNew[tri.c]
                };
                faceSet.CoordIndex.Add(row);
                faceCount++;
            }

            logger?.Invoke($"   [BuildIfcTriangulatedFaceSet] => faceCount={faceCount}");
            return faceSet;
        }

        /// <summary>
        /// Creates new colour, rendering, style and styled-item entities on every call, with no
        /// reuse of styles made earlier, and returns the style after binding it to faceSet.
        /// </summary>
        public static IfcSurfaceStyle AttachColorToFaceSet(
            IfcStore model,
            IfcTriangulatedFaceSet faceSet,
            float colorR,
            float colorG,
            float colorB,
            double ifcTransparency,
            Action<string> logger)
        {
            double red = NormalizeColorComponent(colorR);
            double green = NormalizeColorComponent(colorG);
            double blue = NormalizeColorComponent(colorB);
            double transparency = Clamp01(ifcTransparency);

            var colourRGB = model.Instances.New<IfcColourRgb>();
            colourRGB.Name = BuildStyleName(red, green, blue, transparency);
            colourRGB.Red = (IfcNormalisedRatioMeasure)red;
            colourRGB.Green = (IfcNormalisedRatioMeasure)green;
            colourRGB.Blue = (IfcNormalisedRatioMeasure)blue;

            var surfaceStyle = model.Instances.New<IfcSurfaceStyle>();
            surfaceStyle.Name = colourRGB.Name;
            // BOTH makes the style apply to either side of each triangle, whatever its winding.
            surfaceStyle.Side = IfcSurfaceSide.BOTH;

            var styleRendering = model.Instances.New<IfcSurfaceStyleRendering>();
            styleRendering.SurfaceColour = colourRGB;
            // One colour entity serves as both surface and diffuse colour, and its name is shared
            // with the style and the styled item.
            styleRendering.DiffuseColour = colourRGB;
            styleRendering.Transparency = (IfcNormalisedRatioMeasure)transparency;

            surfaceStyle.Styles.Add(styleRendering);

            var styledItem = model.Instances.New<IfcStyledItem>();
            styledItem.Item = faceSet;
            styledItem.Name = colourRGB.Name;
            styledItem.Styles.Add(surfaceStyle);

            // ifcTransparency : 0 = opaque, 1 = transparent
            logger?.Invoke($"[AttachColorToFaceSet] => " +
                $"Navis RGB=({colorR:G6},{colorG:G6},{colorB:G6}), " +
                $"IFC RGB=({red:F5},{green:F5},{blue:F5}), " +
                $"IFC transparency={transparency:F5}");

            return surfaceStyle;
        }

        /// <summary>
        /// Builds the same style as AttachColorToFaceSet but with no IfcStyledItem and no logging,
        /// so the caller decides which item or items receive it.
        /// </summary>
        public static IfcSurfaceStyle CreateSurfaceStyle(
            IfcStore model,
            float colorR,
            float colorG,
            float colorB,
            double ifcTransparency)
        {
            double red = NormalizeColorComponent(colorR);
            double green = NormalizeColorComponent(colorG);
            double blue = NormalizeColorComponent(colorB);
            double transparency = Clamp01(ifcTransparency);
            string styleName = BuildStyleName(red, green, blue, transparency);

            var colourRGB = model.Instances.New<IfcColourRgb>();
            colourRGB.Name = styleName;
            colourRGB.Red = (IfcNormalisedRatioMeasure)red;
            colourRGB.Green = (IfcNormalisedRatioMeasure)green;
            colourRGB.Blue = (IfcNormalisedRatioMeasure)blue;

            var styleRendering = model.Instances.New<IfcSurfaceStyleRendering>();
            styleRendering.SurfaceColour = colourRGB;
            styleRendering.DiffuseColour = colourRGB;
            styleRendering.Transparency = (IfcNormalisedRatioMeasure)transparency;

            var surfaceStyle = model.Instances.New<IfcSurfaceStyle>();
            surfaceStyle.Name = styleName;
            surfaceStyle.Side = IfcSurfaceSide.BOTH;
            surfaceStyle.Styles.Add(styleRendering);

            return surfaceStyle;
        }

        /// <summary>
        /// Example: (0.5, 1.0, 0.0, 0.25) gives "TELMEREN RGB 128-255-000 T025"; inputs outside 0..1
        /// are clamped first.
        /// </summary>
        public static string BuildStyleName(double red, double green, double blue, double transparency)
        {
            // Components are scaled to 0..255 and rounded; for example, 0.2 gives 51, and 0.999
            // gives 254.745, which rounds to 255.
            int redByte = (int)Math.Round(Clamp01(red) * 255.0);
            int greenByte = (int)Math.Round(Clamp01(green) * 255.0);
            int blueByte = (int)Math.Round(Clamp01(blue) * 255.0);
            int transparencyPercent = (int)Math.Round(Clamp01(transparency) * 100.0);

            // D3 pads each number to three digits, so transparency 1.0 prints T100 and 0.05 prints
            // T005.
            return $"TELMEREN RGB {redByte:D3}-{greenByte:D3}-{blueByte:D3} T{transparencyPercent:D3}";
        }

        /// <summary>
        /// Accepts either a 0..1 component or a 0..255 one. Values above 1 and up to 255 are
        /// divided by 255, so 128 gives about 0.50196, while exactly 1.0 stays full intensity.
        /// Anything else is clamped, so 300 gives 1.0 and -5 gives 0.0.
        /// </summary>
        private static double NormalizeColorComponent(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                // A NaN or infinite input falls back to this fixed default component instead of
                // the 0.0 that Clamp01 would return.
                return 0.7450980392156863;
            }

            double normalized = value;
            if (normalized > 1.0 && normalized <= 255.0)
            {
                normalized /= 255.0;
            }

            return Clamp01(normalized);
        }

        /// <summary>
        /// NaN and both infinities map to 0.0, so +Infinity gives 0.0 rather than 1.0; finite
        /// values are clamped into 0..1.
        /// </summary>
        private static double Clamp01(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0.0;
            }

            if (value < 0.0)
            {
                return 0.0;
            }

            if (value > 1.0)
            {
                return 1.0;
            }

            return value;
        }
    }
}

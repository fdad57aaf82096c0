/*
 * Converts a g4 DMesh3 into IFC4 triangle geometry inside an IfcStore and gives it a colour.
 * BuildIfcTriangulatedFaceSet copies every mesh vertex into one shared point list and maps mesh
 * vertex ids to the 1-based positions that IFC triangle indices use. AttachColorToFaceSet then
 * links the returned face set to a surface style holding the colour and a transparency derived
 * from alpha. Both methods create their entities through model.Instances.New, and logging is
 * skipped when the logger is null.
 */
using System;
using System.Collections.Generic;
using g4;
using Xbim.Common;
using Xbim.Ifc;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.PresentationAppearanceResource;
using Xbim.Ifc4.PresentationOrganizationResource;
using Xbim.Ifc4.SharedComponentElements;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.GeometryResource;
using System.Linq;

namespace CustomTabSample
{
    public static class IFCTriangulationBuilder
    {
        /// <summary>
        /// Returns a face set whose Coordinates list holds each mesh vertex once and whose
        /// CoordIndex holds one index triple per mesh triangle.
        /// </summary>
        public static IfcTriangulatedFaceSet BuildIfcTriangulatedFaceSet(
            IfcStore model,
            DMesh3 mesh,
            Action<string> logger
        )
        {
            if (logger != null)
            {
                logger($"   [BuildIfcTriangulatedFaceSet] => TriCount={mesh.TriangleCount}, VertCount={mesh.VertexCount}");
            }

            // 1) Build IfcCartesianPointList3D
            var pointList = model.Instances.New<IfcCartesianPointList3D>();
            // DMesh3 vertex ids can have gaps, so each id is mapped to its 1-based position in
            // CoordList; for example, live ids 0, 2 and 5 become 1, 2 and 3.
            var vertexIndexMap = new Dictionary<int, int>();
            int pointCounter = 1;

            // This loop fixes the point order, and the triangle loop below resolves its corners
            // through the map built here.
            foreach (int vIdx in mesh.VertexIndices())
            {
                var v = mesh.GetVertex(vIdx);
                var itemSet = new IfcItemSet<IfcLengthMeasure>();
                itemSet.Add((IfcLengthMeasure)v.x);
                itemSet.Add((IfcLengthMeasure)v.y);
                itemSet.Add((IfcLengthMeasure)v.z);
                pointList.CoordList.Add(itemSet);
                vertexIndexMap[vIdx] = pointCounter++;
            }

            // 2) IfcTriangulatedFaceSet
            var faceSet = model.Instances.New<IfcTriangulatedFaceSet>();
            faceSet.Coordinates = pointList;

            int faceCount = 0;
            foreach (int tIdx in mesh.TriangleIndices())
            {
                var tri = mesh.GetTriangle(tIdx);
                var faceIndex = new IfcItemSet<IfcPositiveInteger>();
                // Corners keep the mesh's a, b, c order, so the face orientation follows the
                // mesh's winding.
                faceIndex.Add((IfcPositiveInteger)vertexIndexMap[tri.a]);
                faceIndex.Add((IfcPositiveInteger)vertexIndexMap[tri.b]);
                faceIndex.Add((IfcPositiveInteger)vertexIndexMap[tri.c]);
                faceSet.CoordIndex.Add(faceIndex);
                faceCount++;
            }

            if (logger != null)
            {
                logger($"   [BuildIfcTriangulatedFaceSet] => faceCount={faceCount}");
            }

            return faceSet;
        }

        // -------------------------------------------------------
        // B) ATTACH COLOR + ALPHA => IfcStyledItem
        // Transparency is computed as 1.0 - alpha
        // -------------------------------------------------------
        public static void AttachColorToFaceSet(
            IfcStore model,
            IfcTriangulatedFaceSet faceSet,
            float colorR,
            float colorG,
            float colorB,
            float alpha,
            Action<string> logger
        )
        {

            // Convert from alpha (0=transparent,1=opaque) to transparency
            double transparency = 1.0 - alpha;
            // The clamp keeps the value inside the 0..1 range of a normalised ratio; for example,
            // alpha 0.8 gives 0.2, and alpha 1.3 gives -0.3, which becomes 0.
            if (transparency < 0.0) transparency = 0.0;
            if (transparency > 1.0) transparency = 1.0;
            var colour = model.Instances.New<IfcColourRgb>();
            colour.Red = (IfcNormalisedRatioMeasure)(double)colorR;
            colour.Green = (IfcNormalisedRatioMeasure)(double)colorG;
            colour.Blue = (IfcNormalisedRatioMeasure)(double)colorB;

            var surfaceStyle = model.Instances.New<IfcSurfaceStyle>();
            // BOTH applies the style to both sides of each triangle, whatever their winding.
            surfaceStyle.Side = Xbim.Ifc4.Interfaces.IfcSurfaceSide.BOTH;

            var renderingStyle = model.Instances.New<IfcSurfaceStyleRendering>();
            renderingStyle.SurfaceColour = colour;

            renderingStyle.Transparency = (IfcNormalisedRatioMeasure)transparency;

            surfaceStyle.Styles.Add(renderingStyle);

            // The styled item is what binds the surface style to the face set geometry.
            var styledItem = model.Instances.New<IfcStyledItem>();
            styledItem.Item = faceSet;
            styledItem.Styles.Add(surfaceStyle);

            if (logger != null)
            {
                logger($"[AttachColorToFaceSet] => color=({colorR:F2},{colorG:F2},{colorB:F2}), alpha={alpha:F2}, => transparency={transparency:F2}");
            }
        }


    }
}

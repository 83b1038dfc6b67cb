using System;
using System.Collections.Generic;
using SDX = SlimDX;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Gfx.Tesselation;


namespace Zalrafen.Fonts
{
    /// <summary>
    /// Extruder helper class for the mesh font generator.
    /// </summary>
    public class VExtruder
    {
        // Fields ------------------------------------------------------
        private float extrusionDepth;
        /// <summary>
        /// Vertices the tesselator creates while building the front face without texture
        /// coordinates; their indices start at the vertexOffset field.
        /// </summary>
        private readonly List<CustomVertex.PositionNormal> additionalVertices = new List<CustomVertex.PositionNormal>();
        /// <summary>
        /// Vertices the tesselator creates while building the textured faces; cleared before each
        /// tesselation run, then appended after the outline vertices so the returned indices line
        /// up.
        /// </summary>
        private readonly List<CustomVertex.PositionNormalTextured> additionalVerticesUV = new List<CustomVertex.PositionNormalTextured>();
        
        /// <summary>
        /// Bevel profile from the style; the first entry is the inner edge at the face, the last
        /// entry is the outer edge at the hull.
        /// </summary>
        private BevelVector[] bevelCurveVectors;
        /// <summary>
        /// Zero means no bevel at all; the bevel loops then produce nothing and CreateBevel is
        /// skipped.
        /// </summary>
        private int bevelSteps;

        /// <summary>
        /// Inset applied to the outline for the front and back faces; nonzero only when a bevel
        /// curve is present.
        /// </summary>
        private float faceOffsetX;
        /// <summary>
        /// Inset applied to the outline for the hull, taken from the outer end of the bevel
        /// profile.
        /// </summary>
        private float hullOffsetX;
        /// <summary>
        /// Depth taken up by each bevel; the hull runs between -|hullOffsetZ| and -extrusionDepth +
        /// |hullOffsetZ|.
        /// </summary>
        private float hullOffsetZ;

        // If the style flags have the FrontSide bit set, noFrontFace will be set to false.
        // Same for the other flags (BackSide, Hull, FrontBevel, BackBevel).
        // This way we're able to use the same VExtruder instance to output different variants of the complete mesh font.
        private bool noFrontFace;    // Turn this off when we only want to output the hull and the bevel.
        /// <summary>
        /// Set from the missing Hull style flag; when true the side walls are not built.
        /// </summary>
        private bool noHull;        // This is to disable the whole extrusion effect.
        private bool noBackFace;        // Again, this is for disabling, this time we have a closer look on disabling the back (and depth) side.
        private bool noBackSideBevel;        // Do not output the bevel object at the back side.
        private bool noFrontSideBevel;        // Same for the front side.
        /// <summary>
        /// Computed once in the style constructor; when true Extrude returns false at once. The
        /// second constructor leaves it false.
        /// </summary>
        private bool noFaces;        // True when no part of the extrusion is output at all.

        /// <summary>
        /// Passed on to GetShrinkedPolygon only when an offset is negative; always false when there
        /// is no bevel curve.
        /// </summary>
        private bool fixSI;

        private VPolygon innerPolygon;    // shrunk by the face offset, used for the front and back faces
        private VPolygon outerPolygon;    // shrunk by the hull offset, used for the hull

        // UV mapping
        private SDX.Vector2 bbMin;
        /// <summary>
        /// Upper corner of the UV area; together with bbMin it maps positions onto 0..1 texture
        /// coordinates.
        /// </summary>
        private SDX.Vector2 bbMax;
        /// <summary>
        /// Width of the UV area. Zero width gives infinite or NaN U values, as the division is
        /// unchecked.
        /// </summary>
        private float w;
        /// <summary>
        /// Height of the UV area. V uses -Y because screen Y grows downwards while the outline Y
        /// grows upwards.
        /// </summary>
        private float h;

        /// <summary>
        /// Added to every index written, so the mesh can be placed after other vertices in a shared
        /// buffer.
        /// </summary>
        private uint globalVertexOffset;


        // Constructors ------------------------------------------------
        public VExtruder(VMeshFontStyle meshFontStyle, VBevelCurve bevelCurve, bool fixSI)
        {
            // Extrusion depth
            if (meshFontStyle.ExtrusionDepth >= 0f)
            {
                // The style depth is scaled into mesh units; a style depth of 2 with a factor of
                // 0.5 gives 1.
                extrusionDepth = meshFontStyle.ExtrusionDepth * VFontGeneratorMesh.MESH_FONT_EXTRUSION;
            }
            else
            {
                // Negative depths are clamped so the faces, hull and bevel never use a negative Z
                // range.
                extrusionDepth = 0f;
            }

            // Determine whether we need to output certain parts.
            noFrontFace = ((meshFontStyle.Flags & VMeshFontFlags.FrontSide) == 0);
            // Each part is controlled on its own by its own flag bit, so one extruder can produce
            // any mix of parts.
            noHull = ((meshFontStyle.Flags & VMeshFontFlags.Hull) == 0);
            noBackFace = ((meshFontStyle.Flags & VMeshFontFlags.BackSide) == 0);

            // Bevel set up
            if ((bevelCurve == null) || (bevelCurve.IsEmpty))
            {
                bevelSteps = 0;
                noFrontSideBevel = true;
                noBackSideBevel = true;
                // Without a bevel there is nothing to shrink, so the offsets are zero and the
                // polygon is used unchanged.
                this.fixSI = false;
                faceOffsetX = 0f;
                hullOffsetX = 0f;
                hullOffsetZ = 0f;
            }
            else
            {
                // The bevel flags only count when a non-empty bevel curve exists; otherwise both
                // bevels stay off.
                noFrontSideBevel = ((meshFontStyle.Flags & VMeshFontFlags.FrontBevel) == 0);
                noBackSideBevel = ((meshFontStyle.Flags & VMeshFontFlags.BackBevel) == 0);

                bevelCurveVectors = bevelCurve.Bevel;
                // All bevel loops below assume at least one entry; a one-entry curve gives no
                // strips, since the inner loops run to bevelSteps - 1.
                bevelSteps = bevelCurve.Bevel.Length;

                this.fixSI = fixSI;

                // In normal mode the faces shrink by the inner end of the profile and the hull by
                // the outer end. Mask mode negates and swaps the two ends, so the bevel grows
                // outwards from the outline instead.
                if ((meshFontStyle.Flags & VMeshFontFlags.MaskMode) == 0)
                {
                    faceOffsetX = bevelCurveVectors[0].Position.X;
                    hullOffsetX = bevelCurveVectors[bevelSteps - 1].Position.X;
                    hullOffsetZ = bevelCurveVectors[bevelSteps - 1].Position.Z;
                }
                else
                {
                    faceOffsetX = -bevelCurveVectors[bevelSteps - 1].Position.X;
                    hullOffsetX = -bevelCurveVectors[0].Position.X;
                    hullOffsetZ = bevelCurveVectors[bevelSteps - 1].Position.Z;
                }
            }

            // Check whether any part of the extrusion should appear at all
            noFaces = noFrontFace && noBackFace && noHull && noFrontSideBevel && noBackSideBevel;
        }

        /// <summary>
        /// Provided for compatibility with older Polygon class. No UV-Mapping available.
        /// </summary>
        public VExtruder(float extrDepth, BevelVector[] bevelCurve, float bevelRadius, bool noBackFace, bool noBackBevel, bool fixSI)
        {
            // Kept for the older Polygon code; it sets no offsets, no UV area and no face flags,
            // so all parts default to being output.
            extrusionDepth = extrDepth;
            bevelCurveVectors = bevelCurve;
            this.noBackFace = noBackFace;
            this.noBackSideBevel = noBackBevel;
            this.fixSI = fixSI;

            if (bevelCurve != null)
            {
                // bevelSteps follows the array length; a null array means no bevel.
                this.bevelSteps = bevelCurve.Length;
            }
            else
            {
                this.bevelSteps = 0;
            }
        }




        // Functions & Methods -----------------------------------------
        /// <summary>
        /// Extrude the given polygon. This function will return false, if the polygon is null or empty, if no part is to be output
        /// or if an error occured (the variables will be set to NULL).
        /// On a succesful extrusion, the function returns true. 
        /// </summary>
        /// <param name="polygon">The polygon that should be extruded.</param>
        /// <param name="globalVertexOffset">Offset added to all generated indices.</param>
        /// <param name="uvMin">Lower corner of the area used for the UV mapping.</param>
        /// <param name="uvMax">Upper corner of the area used for the UV mapping.</param>
        /// <param name="vertices">Vertex list generated by the extrusion process. The contained vertices are in PositionNormalTextured format.</param>
        /// <param name="indices">Corresponding index list (generated by the tesselator and the extrusion process).</param>
        /// <returns>A value of true means a successful extrusion. False means an error.</returns>
        public bool Extrude(VPolygon polygon, uint globalVertexOffset, SDX.Vector2 uvMin, SDX.Vector2 uvMax, out CustomVertex.PositionNormalTextured[] vertices, out uint[] indices)
        {
            // Zero results
            vertices = null;
            // The outputs stay null on every false return, so callers can test for null as well as
            // the result.
            indices = null;

            // Check conditions
            if (((polygon == null) || (polygon.VertexCount == 0)) || (noFaces == true))
            {
                // An empty outline or an extruder with every part switched off gives no mesh at
                // all.
                return false;
            }

            // Any exception in tesselation or generation turns into a false return with null
            // outputs.
            try
            {
                // Kept in a field because every Create step adds it to its indices.
                this.globalVertexOffset = globalVertexOffset;

                // Setting needed local vars
                ConfigurePolygons(polygon);
                this.bbMin = uvMin;
                this.bbMax = uvMax;
                w = bbMax.X - bbMin.X;
                // w and h divide each UV; an empty UV box makes every texture coordinate infinite
                // or NaN.
                h = bbMax.Y - bbMin.Y;

                // Allocate memory for the vertex list (calculated size is kind of worst case - better allocate more memory than necessary to prevent eventual reallocating)
                int predictedVertexListSize = polygon.GetVertexNumberAfterExtrusion(bevelSteps, noFrontFace, noFrontSideBevel, noHull, noBackFace, noBackSideBevel);
                List<CustomVertex.PositionNormalTextured> uvVertices = new List<CustomVertex.PositionNormalTextured>(predictedVertexListSize);
                List<uint> indexBuffer = new List<uint>(predictedVertexListSize * 2);

                // Running vertex count shared by the steps; each step bases its indices on it and
                // then moves it forward.
                int vertexOffset = 0;
                if (!noFrontFace || !noBackFace)
                {
                    CreateFrontAndBack(ref vertexOffset, ref uvVertices, ref indexBuffer);
                }

                // Hull and bevel need depth; a zero depth gives only flat faces.
                if (extrusionDepth > 0f)
                {
                    if (!noHull)
                    {
                        CreateExtrusion(ref vertexOffset, ref uvVertices, ref indexBuffer);
                    }

                    if (bevelSteps > 0)
                    {
                        CreateBevel(ref vertexOffset, ref uvVertices, ref indexBuffer);
                    }
                }

                // Order in the output is front, back, hull, front bevel, back bevel; the index
                // offsets depend on this order.
                vertices = uvVertices.ToArray();
                indices = indexBuffer.ToArray();
            }
            catch
            {
                vertices = null;
                indices = null;
                return false;
            }

            return true;
        }


        /// <summary>
        /// Picks the outlines for the faces and the hull, and builds the bevel normals that the
        /// hull and bevel read.
        /// </summary>
        private void ConfigurePolygons(VPolygon polygon)
        {
            // The shrunk copies are made only when there is both a bevel and some depth; otherwise
            // both outlines are the input polygon.
            if ((extrusionDepth > 0) && (bevelSteps > 0))
            {
                // Bevel normals are generated on the source polygon before shrinking.
                polygon.GenerateBevelNormals(false);
                innerPolygon = polygon;
                outerPolygon = polygon;

                if (faceOffsetX != 0f)
                {
                    // fixSI is applied only when shrinking with a negative offset.
                    if (faceOffsetX < 0f)
                    {
                        innerPolygon = polygon.GetShrinkedPolygon(faceOffsetX, fixSI);
                    }
                    else
                    {
                        innerPolygon = polygon.GetShrinkedPolygon(faceOffsetX, false);
                    }
                }

                if (hullOffsetX != 0f)
                {
                    if (hullOffsetX < 0f)
                    {
                        outerPolygon = polygon.GetShrinkedPolygon(hullOffsetX, fixSI);
                    }
                    else
                    {
                        outerPolygon = polygon.GetShrinkedPolygon(hullOffsetX, false);
                    }
                }
            }
            else
            {
                if (extrusionDepth > 0f)
                {
                    polygon.GenerateBevelNormals(false);
                }

                innerPolygon = polygon;
                outerPolygon = polygon;
            }
        }



        #region Tesselation Vertex Handler and additional vertex list

        /// <summary>
        /// This function gets called whenever tesselation introduced new vertices. A new vertex gets stored in a dynamic memory field and the next successional index gets returned, so the algo can continue with further calculations.
        /// </summary>
        private uint AddVertex(
            Tesselator tesselator,
            double x, double y, double z, VertexWeight[] weights)
        {
            // These vertices belong to the front face, so they sit at the front Z unless the front
            // face is off.
            float z1 = 0;

            if ((extrusionDepth >= 0) && (!noFrontFace))
            {
                z1 = -extrusionDepth;
            }

            this.additionalVertices.Add(new CustomVertex.PositionNormal((float)x, (float)y, z1, 0.0f, 0.0f, -1.0f));
            // The returned index counts from the vertexOffset field, which is set to the list
            // length just before tesselation, so new vertices follow the outline vertices.
            return ((uint)(vertexOffset + additionalVertices.Count - 1));
        }

        /// <summary>
        /// This function gets called whenever tesselation introduced new vertices. A new vertex gets stored in a dynamic memory field and the next successional index gets returned, so the algo can continue with further calculations.
        /// </summary>
        private uint AddVertexUV(
            Tesselator tesselator,
            double x, double y, double z, VertexWeight[] weights)
        {
            float z1 = 0;

            if ((extrusionDepth >= 0) && (!noFrontFace))
            {
                z1 = -extrusionDepth;
            }

            this.additionalVerticesUV.Add(new CustomVertex.PositionNormalTextured((float)x, (float)y, z1, 0f, 0f, -1f, ((float)x - bbMin.X) / w, (-(float)y - bbMin.Y) / h));
            // Same indexing rule as AddVertex, applied to the textured list.
            return ((uint)(vertexOffset + additionalVerticesUV.Count - 1));
        }

        /// <summary>
        /// Field read by the tesselator callbacks; it is separate from the ref vertexOffset
        /// parameters of the Create methods.
        /// </summary>
        private int vertexOffset = 0;

        #endregion Tesselation Vertex Handler and additional vertex list


        /// <summary>
        /// Adds the front face at Z = -extrusionDepth facing -Z, and the back face at Z = 0 facing
        /// +Z. One tesselation is shared by both faces.
        /// </summary>
        private void CreateFrontAndBack(ref int vertexOffset, ref List<CustomVertex.PositionNormalTextured> vertices, ref List<uint> indices)
        {
            // Both faces emit innerPolygon.VertexCount vertices even when outerPolygon supplies
            // the positions, so both outlines must have the same count.
            int vertexNumber = innerPolygon.VertexCount;

            int vertexOffset1 = 0;
            SDX.Vector2[] vertexList = null;
            uint[] polygonIndices = null;
            float frontZ = 0;

            // *** Setup the front and back faces ***
            if (!noFrontFace)
            {
                // With only the back bevel present, the front face takes the outer outline so it
                // meets the hull edge directly.
                if ((noFrontSideBevel) && (bevelSteps > 0) && (!noBackSideBevel))
                {
                    vertexList = outerPolygon.Vertices.ToArray();
                }
                else
                {
                    vertexList = innerPolygon.Vertices.ToArray();
                }

                // First pre-add all the vertices to the polygons list
                if (extrusionDepth >= 0)
                {
                    frontZ = -extrusionDepth;
                }
                for (int i = 0; i < vertexNumber; i++)
                {
                    vertices.Add(new CustomVertex.PositionNormalTextured(vertexList[i].X, vertexList[i].Y, frontZ, 0f, 0f, -1f, (vertexList[i].X - bbMin.X) / w, (-vertexList[i].Y - bbMin.Y) / h));
                }

                // Now we start tesselation
                additionalVerticesUV.Clear();
                // Tesselator indices are local to the front face; the outline vertices come first
                // and the added vertices follow them.
                this.vertexOffset = vertices.Count;
                Tesselator tesselator = new Tesselator(AddVertexUV, WindingRule.NonZero, false, 0);
                polygonIndices = tesselator.ProcessPolygons(innerPolygon);

                // Apply additional vertices to the common vertex list
                if (additionalVerticesUV.Count > 0)
                {
                    vertices.AddRange(additionalVerticesUV);
                }

                // Start of the back face block; the back face reuses the front indices shifted by
                // this amount.
                vertexOffset1 = vertices.Count;
                vertexOffset = vertices.Count;

                // Indices: Nothing to do for front face, just apply all the new indices to the common list
                if (globalVertexOffset == 0)
                {
                    indices.AddRange(polygonIndices);
                }
                else
                {
                    int pic = polygonIndices.Length;
                    for (int i = 0; i < pic; i++)
                    {
                        indices.Add(polygonIndices[i] + globalVertexOffset);
                    }
                }
            }

            if ((extrusionDepth >= 0) && (!noBackFace))
            {
                // With only the front bevel present, the back face takes the outer outline.
                // Otherwise it reuses the front choice, or the inner outline when the front was
                // skipped.
                if ((noBackSideBevel) && (bevelSteps > 0) && (!noFrontSideBevel))
                {
                    vertexList = outerPolygon.Vertices.ToArray();
                }
                else if ((vertexList == null) || ((noFrontSideBevel) && (bevelSteps > 0) && (!noBackSideBevel)))
                {
                    vertexList = innerPolygon.Vertices.ToArray();
                }

                // First pre-add all the vertices to the polygons list
                for (int i = 0; i < vertexNumber; i++)
                {
                    vertices.Add(new CustomVertex.PositionNormalTextured(vertexList[i].X, vertexList[i].Y, 0f, 0f, 0f, 1f, (vertexList[i].X - bbMin.X) / w, (-vertexList[i].Y - bbMin.Y) / h));
                }


                // Tesselate if not already happened before
                if (polygonIndices == null)
                {
                    // Now we start tesselation
                    additionalVerticesUV.Clear();
                    this.vertexOffset = vertices.Count;
                    Tesselator tess = new Tesselator(AddVertexUV, WindingRule.NonZero, false, 0);
                    polygonIndices = tess.ProcessPolygons(innerPolygon);
                }

                // Apply additional vertices to the common vertex list
                if (additionalVerticesUV.Count > 0)
                {
                    int pic = additionalVerticesUV.Count;
                    for (int i = 0; i < pic; i++)
                    {
                        // Copies of the front-face extra vertices, moved to Z = 0 and flipped to
                        // face +Z for the back face.
                        CustomVertex.PositionNormalTextured aV = additionalVerticesUV[i];
                        aV.Nz = 1f;
                        aV.Z = 0f;
                        vertices.Add(aV);
                    }
                }
                vertexOffset = vertices.Count;

                // Apply the calculated indices to the common list
                int polygonIndexNumber = polygonIndices.Length;
                // Front-relative tesselator indices still point correctly, because the back
                // vertices repeat the front layout from vertexOffset1.
                uint localVertexOffset = globalVertexOffset + (uint)vertexOffset1;
                // The second and third index of each triangle are swapped, reversing the winding
                // so the back face points the other way.
                for (int i = 0; i < polygonIndexNumber; i += 3)
                {
                    indices.Add(polygonIndices[i] + localVertexOffset);
                    indices.Add(polygonIndices[i + 2] + localVertexOffset);
                    indices.Add(polygonIndices[i + 1] + localVertexOffset);
                }
            }
        }


        /// <summary>
        /// Builds the side walls between two rings of the outer outline, the front ring at outerZ
        /// and the back ring at innerZ.
        /// </summary>
        private void CreateExtrusion(ref int vertexOffset, ref List<CustomVertex.PositionNormalTextured> vertices, ref List<uint> indices)
        {
            int vertexNumber = outerPolygon.VertexCount;
            float posX, posY, normX, normY, uvU, uvV;

            // Applying Z-Coords for inner and outer vertices
            float innerZ = -System.Math.Abs(hullOffsetZ);
            // The wall is shortened at each end by the bevel depth; depth 10 with hullOffsetZ 2
            // runs from -2 to -8.
            float outerZ = -extrusionDepth - innerZ;


            // Front and back bevel fixer - needs to be at the front when only the back-side bevel has to appear
            if ((noFrontSideBevel) && (!noBackSideBevel))
            {
                // With no front bevel the wall reaches all the way to the front face.
                outerZ = -extrusionDepth;
            }

            // Back bevel only - shift inner vertices to the front (they need to be where the back would be).
            if ((noBackSideBevel) && (!noFrontSideBevel))
            {
                innerZ = 0f;
            }

            // Sharp corners get two vertices, one per side normal, so the shading does not smooth
            // across them. The list must be ascending for the single-pass merge below.
            int[] sharpEdgeIndices = outerPolygon.SharpExtrEdgeIndices.ToArray();
            int sharpEdgeArrayIndex = 0;
            int nextSharpIndex = 0;

            int sharpEdgeIndexnumber = sharpEdgeIndices.Length;
            if (sharpEdgeIndexnumber > 0)
            {
                nextSharpIndex = sharpEdgeIndices[0];
            }
            else
            {
                nextSharpIndex = int.MaxValue;
            }

            int arrayIndex = 0;

            // Size of one ring: each outline vertex plus one extra per sharp corner. The back ring
            // starts this far after the front ring.
            int arrayIndex2 = sharpEdgeIndexnumber + vertexNumber;
            CustomVertex.PositionNormalTextured[] pnNormVertices = new CustomVertex.PositionNormalTextured[arrayIndex2 * 2];

            for (int i = 0; i < vertexNumber; i++)
            {
                // Each earlier sharp corner shifts the slots by one.
                arrayIndex = i + sharpEdgeArrayIndex;

                posX = outerPolygon.Vertices[i].X;
                posY = outerPolygon.Vertices[i].Y;
                uvU = (posX - bbMin.X) / w;
                uvV =  (-posY - bbMin.Y) / h;

                if (i < nextSharpIndex)
                {
                    normX = outerPolygon.BevelNormals[i].X;
                    normY = outerPolygon.BevelNormals[i].Y;

                    pnNormVertices[arrayIndex] = new CustomVertex.PositionNormalTextured(posX, posY, outerZ, normX, normY, 0, uvU, uvV);
                    pnNormVertices[arrayIndex + arrayIndex2] = new CustomVertex.PositionNormalTextured(posX, posY, innerZ, normX, normY, 0, uvU, uvV);
                }
                else
                {
                    // At a sharp corner the left normal goes in the first copy and the right
                    // normal in the next slot.
                    EdgeNormalVectors enV = outerPolygon.SharpEdgeNormals[i];

                    normX = enV.LeftNormal.X;
                    normY = enV.LeftNormal.Y;


                    pnNormVertices[arrayIndex] = new CustomVertex.PositionNormalTextured(posX, posY, outerZ, normX, normY, 0, uvU, uvV);
                    pnNormVertices[arrayIndex + arrayIndex2] = new CustomVertex.PositionNormalTextured(posX, posY, innerZ, normX, normY, 0, uvU, uvV);

                    // Gotta add another vertex (sharp edged vertex double)
                    sharpEdgeArrayIndex++;
                    arrayIndex++;
                    normX = enV.RightNormal.X;
                    normY = enV.RightNormal.Y;

                    pnNormVertices[arrayIndex] = new CustomVertex.PositionNormalTextured(posX, posY, outerZ, normX, normY, 0, uvU, uvV);
                    pnNormVertices[arrayIndex + arrayIndex2] = new CustomVertex.PositionNormalTextured(posX, posY, innerZ, normX, normY, 0, uvU, uvV);

                    if (sharpEdgeArrayIndex < sharpEdgeIndexnumber)
                    {
                        nextSharpIndex = sharpEdgeIndices[sharpEdgeArrayIndex];
                    }
                    else
                    {
                        nextSharpIndex = int.MaxValue;
                    }
                }
            }

            // Apply the new vertices to the common vertex list pnNormVertices
            vertices.AddRange(pnNormVertices);

            // Generating the indices of the hull.
            int treeIndexnumber = outerPolygon.FlatTreeList.Count;

            sharpEdgeArrayIndex = 0;
            nextSharpIndex = 0;
            int doubleVertexIndexOffset = 0;
            int contourStartOffset = 0;

            int treeNodePointNumber;

            if (sharpEdgeIndexnumber > 0)
            {
                nextSharpIndex = sharpEdgeIndices[0];
            }
            else
            {
                nextSharpIndex = int.MaxValue;
            }

            // Each edge of the hull consists of 6 indices (two triangles)
            uint start = (uint)(vertexOffset + globalVertexOffset);
            for (int k = 0; k < treeIndexnumber; k++)
            {
                VPolygonTree treeNode = outerPolygon.FlatTreeList[k];
                treeNodePointNumber = treeNode.PointCount;

                int tNPIndex = 0;
                for (int i = 0; i < treeNodePointNumber - 1; i++)
                {
                    tNPIndex = treeNode.Indices[i];
                    // Once a sharp corner is reached, later indices move by one to skip its
                    // duplicate. The edge leaving it then uses the copy with the right normal.
                    if (tNPIndex == nextSharpIndex)
                    {
                        doubleVertexIndexOffset++;

                        sharpEdgeArrayIndex++;
                        if (sharpEdgeArrayIndex < sharpEdgeIndexnumber)
                        {
                            nextSharpIndex = sharpEdgeIndices[sharpEdgeArrayIndex];
                        }
                        else
                        {
                            nextSharpIndex = int.MaxValue;
                        }
                    }
                    uint upHead = (uint)((treeNode.Indices[i]) + start + doubleVertexIndexOffset);
                    uint upTail = (uint)((treeNode.Indices[i + 1]) + start + doubleVertexIndexOffset);

                    indices.Add(upHead);
                    // Two triangles per edge join the front ring to the back ring, which starts
                    // arrayIndex2 later.
                    indices.Add((uint)((upHead) + arrayIndex2));        // Using Upper Left for calculation
                    indices.Add((uint)((upTail) + arrayIndex2));        // Upper Right
                    indices.Add(upHead);
                    indices.Add((uint)((upTail) + arrayIndex2));        // Upper Right
                    indices.Add(upTail);

                }

                // Calculate for the last vertex and the first of the current contour
                tNPIndex = treeNode.Indices[treeNodePointNumber - 1];
                if (tNPIndex == nextSharpIndex)
                {
                    doubleVertexIndexOffset++;

                    sharpEdgeArrayIndex++;
                    if (sharpEdgeArrayIndex < sharpEdgeIndexnumber)
                    {
                        nextSharpIndex = sharpEdgeIndices[sharpEdgeArrayIndex];
                    }
                    else
                    {
                        nextSharpIndex = int.MaxValue;
                    }
                }
                indices.Add((uint)((treeNode.Indices[treeNodePointNumber - 1]) + start + doubleVertexIndexOffset));
                indices.Add((uint)((treeNode.Indices[treeNodePointNumber - 1]) + start + arrayIndex2 + doubleVertexIndexOffset));
                // The closing edge returns to the contour's first vertex, using the offset that
                // applied when the contour started.
                indices.Add((uint)((treeNode.Indices[0]) + start + arrayIndex2 + contourStartOffset));
                indices.Add((uint)((treeNode.Indices[treeNodePointNumber - 1]) + start + doubleVertexIndexOffset));
                indices.Add((uint)((treeNode.Indices[0]) + start + arrayIndex2 + contourStartOffset));
                indices.Add((uint)((treeNode.Indices[0]) + start + contourStartOffset));

                // The next contour starts after all duplicates made so far.
                contourStartOffset = doubleVertexIndexOffset;
            }

            // *** Increment vertexOffset by the number of added vertices ***
            vertexOffset = vertexOffset + (vertexNumber + sharpEdgeIndexnumber) * 2;
        }




        /// <summary>
        /// Creates the vertices and indices of the front and back bevel with UV mapping.
        /// </summary>
        private void CreateBevel(ref int vertexOffset, ref List<CustomVertex.PositionNormalTextured> vertices, ref List<uint> indices)
        {
            // Each outline point gets a strip of bevelSteps vertices, going from the face edge to
            // the hull edge. The strips of neighbouring points are joined by triangle pairs.
            int treeIndexnumber = innerPolygon.FlatTreeList.Count;

            int treeNodePointNumber;
            int nodePoint1;
            uint vertexIndex;
            uint index;
            int i, k, l;

            // Base Z-offset for the front bevel
            float innerZ = -System.Math.Abs(hullOffsetZ);


            // Data will get stored in "bevelVertices" 
            BevelVector[] bevelVertices = null;

            // Index offsets used to build the triangles between neighbouring bevel rows.
            int a = 0, 
                b = (bevelSteps), 
                c = (1 + bevelSteps), 
                d = 0, 
                e = (1 + bevelSteps), 
                f = (1);
            int g = 0, gNext = 0;


            // * * * * SETUP FRONT OBJECT BEVEL STRIPS * * * *

            if (!noFrontSideBevel)
            {
                for (k = 0; k < treeIndexnumber; k++)
                {
                    VPolygonTree treeNode = innerPolygon.FlatTreeList[k];
                    treeNodePointNumber = treeNode.PointCount;
                    
                    for (i = 0; i < treeNodePointNumber; i++)
                    {
                        nodePoint1 = treeNode.Indices[i];

                        // Setting up bevel vertices (rotated onto the bevel normal, scaled where needed)
                        if (innerPolygon.NormalScale[nodePoint1] == 1f)
                        {
                            // Bevels with a NormalScale of exactly 1 skip the scaled copy of the
                            // profile.
                            bevelVertices = RotateBevel(innerPolygon.BevelNormals[nodePoint1]);
                        }
                        else
                        {
                            bevelVertices = RotateBevel(innerPolygon.BevelNormals[nodePoint1], innerPolygon.NormalScale[nodePoint1]);
                        }

                        // Add the vertices to the tesselator vertex field
                        SDX.Vector2 pos = innerPolygon.Vertices[nodePoint1];
                        // First vertex at extrusion depth Z
                        vertices.Add(new CustomVertex.PositionNormalTextured(pos.X, pos.Y, -extrusionDepth,
                            bevelVertices[0].BevelNormal.X, bevelVertices[0].BevelNormal.Y, bevelVertices[0].BevelNormal.Z, (pos.X - bbMin.X) / w, (-pos.Y - bbMin.Y) / h));

                        // Following vertices
                        for (l = 1; l < bevelSteps - 1; l++)
                        {
                            SDX.Vector3 bevPos = bevelVertices[l].Position;
                            SDX.Vector3 bevNorm = bevelVertices[l].BevelNormal;
                            vertices.Add(new CustomVertex.PositionNormalTextured(
                                pos.X + bevPos.X, pos.Y + bevPos.Y, bevPos.Z - extrusionDepth,
                                bevNorm.X, bevNorm.Y, bevNorm.Z, (pos.X + bevPos.X - bbMin.X) / w, (-(pos.Y + bevPos.Y) - bbMin.Y) / h));
                        }

                        // Now we have to add the outer vertex where the two vectors ought to join in one
                        SDX.Vector2 posOuter = outerPolygon.Vertices[nodePoint1];
                        SDX.Vector3 bOV = bevelVertices[bevelSteps - 1].BevelNormal;
                        vertices.Add(new CustomVertex.PositionNormalTextured(posOuter.X, posOuter.Y, -extrusionDepth - innerZ,
                            bOV.X, bOV.Y, bOV.Z, (posOuter.X - bbMin.X) / w, (-posOuter.Y - bbMin.Y) / h));
                    }

                    // Now sum up the final indices for the beveled vertices
                    uint start = (uint)(vertexOffset + globalVertexOffset);

                    for (int t = 0; t < treeNodePointNumber - 1; t++)
                    {
                        nodePoint1 = t * bevelSteps;

                        for (l = 0; l < bevelSteps - 1; l++)
                        {
                            vertexIndex = (uint)(start + nodePoint1 + l);

                            indices.Add(vertexIndex);
                            indices.Add((uint)(vertexIndex + c));
                            indices.Add((uint)(vertexIndex + b));

                            indices.Add(vertexIndex);
                            indices.Add((uint)(vertexIndex + f));
                            indices.Add((uint)(vertexIndex + e));
                        }
                    }

                    // Now only the last line is missing, entering at the start vertex
                    nodePoint1 = (treeNodePointNumber - 1) * bevelSteps;                // last line
                    a = 1;
                    g = nodePoint1;
                    gNext = nodePoint1 + 1;
                    f = 1;

                    for (l = 0; l < (bevelSteps - 1); l++)
                    {
                        index = (uint)(start + l);

                        indices.Add((uint)((index) + nodePoint1));
                        indices.Add((uint)((index) + a));
                        indices.Add(index);

                        indices.Add((uint)(( index) + g));
                        indices.Add((uint)(( index) + gNext));
                        indices.Add((uint)(( index) + f));
                    }


                    // Reset Indices-Variables for next iteration
                    a = 0;
                    b = (bevelSteps);
                    c = (1 + bevelSteps);
                    d = 0;
                    e = (1 + bevelSteps);
                    f = (1 );

                    g = 0;
                    gNext = 0;


                    // *** Increment vertex offset by added vertices (last calculation step only) ***
                    vertexOffset = vertices.Count;
                }
            }



            // * * * * SETUP BACK OBJECT BEVEL STRIPS * * * *

            if (!noBackSideBevel)
            {
                // The back bevel mirrors the front one: Z values and normal Z are negated, and
                // each triangle has the reverse winding.
                b = (bevelSteps);
                c = (1 + bevelSteps);
                d = 0;
                e = (1 + bevelSteps);
                f = (1);
                g = 0;

                for (k = 0; k < treeIndexnumber; k++)
                {
                    VPolygonTree treeNode = innerPolygon.FlatTreeList[k];
                    treeNodePointNumber = treeNode.PointCount;

                    for (i = 0; i < treeNodePointNumber; i++)
                    {
                        nodePoint1 = treeNode.Indices[i];

                        // Setting up bevel vertices (rotated onto the bevel normal, scaled where needed)
                        if (innerPolygon.NormalScale[nodePoint1] == 1f)
                        {
                            bevelVertices = RotateBevel(innerPolygon.BevelNormals[nodePoint1]);
                        }
                        else
                        {
                            bevelVertices = RotateBevel(innerPolygon.BevelNormals[nodePoint1], innerPolygon.NormalScale[nodePoint1]);
                        }

                        // Add the vertices to the tesselator vertex field
                        SDX.Vector2 pos = innerPolygon.Vertices[nodePoint1];
                        // First vertex at Z = 0
                        vertices.Add(new CustomVertex.PositionNormalTextured(pos.X, pos.Y, 0f,
                            bevelVertices[0].BevelNormal.X, bevelVertices[0].BevelNormal.Y, -bevelVertices[0].BevelNormal.Z, (pos.X - bbMin.X) / w, (-pos.Y - bbMin.Y) / h));

                        // Following vertices
                        for (l = 1; l < bevelSteps - 1; l++)
                        {
                            SDX.Vector3 bevPos = bevelVertices[l].Position;
                            SDX.Vector3 bevNorm = bevelVertices[l].BevelNormal;
                            vertices.Add(new CustomVertex.PositionNormalTextured(
                                pos.X + bevPos.X, pos.Y + bevPos.Y, -bevPos.Z,
                                bevNorm.X, bevNorm.Y, -bevNorm.Z, (pos.X + bevPos.X - bbMin.X) / w, (-(pos.Y + bevPos.Y) - bbMin.Y) / h));
                        }

                        // Now we have to add the outer vertex where the two vectors ought to join in one
                        SDX.Vector2 posOuter = outerPolygon.Vertices[nodePoint1];
                        SDX.Vector3 bOV = bevelVertices[bevelSteps - 1].BevelNormal;
                        // Outer end at innerZ, the back end of the hull wall.
                        vertices.Add(new CustomVertex.PositionNormalTextured(posOuter.X, posOuter.Y, innerZ,
                            bOV.X, bOV.Y, -bOV.Z, (posOuter.X - bbMin.X) / w, (-posOuter.Y - bbMin.Y) / h));
                    }

                    // Now sum up the final indices for the beveled vertices
                    uint start = (uint)(vertexOffset + globalVertexOffset);

                    for (int t = 0; t < treeNodePointNumber - 1; t++)
                    {
                        nodePoint1 = t * bevelSteps;

                        for (l = 0; l < bevelSteps - 1; l++)
                        {
                            vertexIndex = (uint)(start + nodePoint1 + l);

                            indices.Add(vertexIndex);
                            indices.Add((uint)(vertexIndex + b));
                            indices.Add((uint)(vertexIndex + c));

                            indices.Add(vertexIndex);
                            indices.Add((uint)(vertexIndex + e));
                            indices.Add((uint)(vertexIndex + f));
                        }
                    }

                    // Now only the last line is missing, entering at the start vertex
                    nodePoint1 = (treeNodePointNumber - 1) * bevelSteps;                // last line
                    b = 1;
                    d = nodePoint1;
                    e = 1;
                    g = nodePoint1 + 1;

                    for (l = 0; l < (bevelSteps - 1); l++)
                    {
                        index = (uint)(start + l);
                        indices.Add((uint)((index) + nodePoint1));
                        indices.Add(index);
                        indices.Add((uint)((index) + b));

                        indices.Add((uint)((index) + d));
                        indices.Add((uint)((index) + e));
                        indices.Add((uint)((index) + g));
                    }


                    // Reset Indices-Variables for next iteration
                    b = (bevelSteps);
                    c = (1 + bevelSteps);
                    d = 0;
                    e = (1 + bevelSteps);
                    f = (1);
                    g = 0;


                    // *** Increment vertex offset by added vertices (last calculation step only) ***
                    vertexOffset = vertices.Count;
                }
            }
        }




        /// <summary>
        /// Returns a list of bevel vectors. The list is an exact copy of the generic bevel vector list. Only the positions were rotated onto
        /// the same X/Y-Coordinate plane the direction vector is laying in. 
        /// </summary>
        private BevelVector[] RotateBevel(SDX.Vector2 direction)
        {
            BevelVector[] resBev = new BevelVector[bevelSteps];

            // Rotation matrix - without Z component
            // [ cos(phi)  -sin(phi) ]
            // [ sin(phi)   cos(phi) ]
            double phi = Math.Acos(direction.X);
            // Acos is only defined between 0-pi, so we need to determine to which half the angle 
            // shifts with just the Y component of the direction vector.
            if (direction.Y < 0f)
            {
                phi = -phi;
            }

            float c = direction.X;
            // The sine is negated, so the rotation turns the profile X axis onto direction.
            float s = (float)-Math.Sin(phi);
            float ms = -s;

            float posX;                            // calculation buffers
            float posY;

            for (int i = 0; i < bevelSteps; i++)
            {
                // Rotate the positions
                posX = bevelCurveVectors[i].Position.X;
                posY = bevelCurveVectors[i].Position.Y;

                resBev[i].Position.X = posX * c + posY * s;
                resBev[i].Position.Y = posX * ms + posY * c;
                resBev[i].Position.Z = bevelCurveVectors[i].Position.Z;

                // Rotate the normals
                posX = bevelCurveVectors[i].BevelNormal.X;
                posY = bevelCurveVectors[i].BevelNormal.Y;

                resBev[i].BevelNormal.X = posX * c + posY * s;
                resBev[i].BevelNormal.Y = posX * ms + posY * c;
                resBev[i].BevelNormal.Z = bevelCurveVectors[i].BevelNormal.Z;
            }
            return resBev;
        }



        /// <summary>
        /// Like RotateBevel but scales the bevel positions along X first.
        /// </summary>
        private BevelVector[] RotateBevel(SDX.Vector2 direction, float scaling)
        {
            BevelVector[] resBev = new BevelVector[bevelSteps];
            // Scaling is done on a copy so the shared profile keeps its original values.
            BevelVector[] bevel = (BevelVector[])bevelCurveVectors.Clone();

            double phi;
            float c, s, ms;

            // Scale Bevel
            if (scaling != 1f)
            {
                // Only the X offset is scaled. The Z values and the normals stay as they are.
                for (int i = 0; i < bevelSteps; i++)
                {
                    bevel[i].Position.X *= scaling;
                }
            }

            // Rotation matrix - without Z component
            // [ cos(phi)  -sin(phi) ]
            // [ sin(phi)   cos(phi) ]
            phi = Math.Acos(direction.X);
            // Acos is only defined between 0-pi, so we need to determine to which half the angle 
            // shifts with just the Y component of the direction vector.
            if (direction.Y < 0f)
            {
                phi = -phi;
            }

            c = direction.X;
            s = (float)-Math.Sin(phi);
            ms = -s;

            float posX;                            // calculation buffers
            float posY;

            for (int i = 0; i < bevelSteps; i++)
            {
                // Rotate the positions
                posX = bevel[i].Position.X;
                posY = bevel[i].Position.Y;

                resBev[i].Position.X = posX * c + posY * s;
                resBev[i].Position.Y = posX * ms + posY * c;
                resBev[i].Position.Z = bevel[i].Position.Z;

                // Rotate the normals
                posX = bevel[i].BevelNormal.X;
                posY = bevel[i].BevelNormal.Y;

                resBev[i].BevelNormal.X = posX * c + posY * s;
                resBev[i].BevelNormal.Y = posX * ms + posY * c;
                resBev[i].BevelNormal.Z = bevel[i].BevelNormal.Z;
            }
            return resBev;
        }
    }
}

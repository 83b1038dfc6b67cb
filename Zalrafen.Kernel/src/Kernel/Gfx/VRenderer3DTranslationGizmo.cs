/*
 * Provides the translation gizmo: it draws three arrows and a center ring around an object, finds
 * which part the mouse pressed, and turns later mouse moves into new PositionX, PositionY and
 * PositionZ values. A press runs MouseDownProcessing, which hit-tests the parts in gizmo space,
 * sets the active axis and selection, and calls InitializeMapping. That call picks a mapping plane
 * and stores the start point where the mouse ray meets it. Each move then intersects a fresh ray
 * with the same plane, measures the offset from the start point and adds it to the original
 * position. The mapping axes and start point are written at press time and read on every move, so
 * a move only has a meaning after a successful press.
 */
using System;
using SlimDX;    

namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Fills in the picking, mapping and drawing hooks of VRenderer3DTransformationGizmo;
    /// activeSelection, ActiveAxis, the Mapping matrices and the materials are used here but not
    /// declared in this class.
    /// </summary>
    public class VRenderer3DTranslationGizmo : VRenderer3DTransformationGizmo
    {        
        /// <summary>
        /// Segment count passed to the arrow and ring generators when the geometry is first built.
        /// </summary>
        private const int tessellationLevel = 36;
        
        //gizmo axis style geometry
        private Engine.GeometryHandle translationAxisGeo;
        /// <summary>
        /// One ring mesh, drawn three times per frame in perpendicular orientations to form the
        /// center handle, just as translationAxisGeo is one arrow drawn rotated for all three axes.
        /// </summary>
        private Engine.GeometryHandle centerRingGeo;
        /// <summary>
        /// Long lines drawn in an axis colour only while that axis is being dragged.
        /// </summary>
        private Engine.GeometryHandle axisXHighlightGeo, axisYHighlightGeo, axisZHighlightGeo;
        /// <summary>
        /// Each GenerateLineGeometry call writes these, so after the three calls they hold the
        /// counts from the z-axis line.
        /// </summary>
        private UInt16 axisHighlightNumberOfVertices, axisHighlightNumberOfFaces;

        #region Mapping helper fields
        /// <summary>
        /// Direction the drag is measured along; for an axis drag it is that axis and the only
        /// direction used.
        /// </summary>
        SlimDX.Vector3 primaryMappingAxis;
        /// <summary>
        /// Second in-plane direction; its cross product with the primary axis is the normal of the
        /// plane that mouse rays are intersected with.
        /// </summary>
        SlimDX.Vector3 secondaryMappingAxis;
        /// <summary>
        /// Where the mouse ray met the mapping plane on press; every move measures its offset from
        /// here, so each result is absolute from drag start and small per-move errors do not add
        /// up.
        /// </summary>
        SlimDX.Vector3 startPoint;
        #endregion              

        public VRenderer3DTranslationGizmo()            
        {
            // Makes DrawGizmo build the meshes on its first call, when a device is passed in.
            isGeometryInitialized = false;
        }

        #region Pure virtual member implementation

        /// <summary>
        /// Finds the gizmo part under the cursor and, if one was hit, prepares a drag. Each arrow
        /// is tested against a sphere around its tip and, when that misses, a thin box along its
        /// shaft; the smallest hit distance along the ray wins, so a part in front hides one behind
        /// it.
        /// </summary>
        protected override void MouseDownProcessing(VDevice device, System.Drawing.Point location, GizmoInstance gizmoInstance)
        {
            //no intersection test if a world matrix with a 0 scale factor is being utilized
            if (gizmoInstance.m_world.Determinant() == 0) return;

            //current viewing ray
            Ray ray;
            // The ray is built in gizmo-rendering space, so the hit shapes below are given in the
            // gizmo's local frame, with the arrows ending near 1.
            if (!CalculateViewRay(device, WorldForGizmoRendering, View, Projection, Viewport, location, out ray)) return;

            //hit test objects on each axis and center area
            //the center circle area
            BoundingSphere centerArea = new BoundingSphere(Vector3.Zero, CENTER_AREA_RADIUS);
            float centerDistance;   
            // A miss becomes float.MaxValue so it can never win the nearest-distance comparison
            // below.
            if (!BoundingSphere.Intersects(centerArea, ray, out centerDistance)) centerDistance = float.MaxValue;

            //the x axis
            //xAxisTop
            BoundingSphere xAxisTop = new BoundingSphere(new Vector3(0.9f, 0, 0), 0.12f);
            float xAxisTopDistance;
            if (!BoundingSphere.Intersects(xAxisTop, ray, out xAxisTopDistance))
            {
                //xAxisBottom
                BoundingBox xAxisBottom = new BoundingBox(new Vector3(CENTER_AREA_RADIUS, -0.05f, -0.05f), new Vector3(1, 0.05f, 0.05f));

                // The box runs from the center area's edge to 1 along x with a 0.1 square cross
                // section, so the shaft inside the center area is left to the center test.
                if (!BoundingBox.Intersects(xAxisBottom, ray, out xAxisTopDistance)) xAxisTopDistance = float.MaxValue;
            }

            //yAxisTop
            BoundingSphere yAxisTop = new BoundingSphere(new Vector3(0, 0.9f, 0), 0.12f);
            float yAxisTopDistance;
            if (!BoundingSphere.Intersects(yAxisTop, ray, out yAxisTopDistance))
            {
                //yAxisBottom
                BoundingBox yAxisBottom = new BoundingBox(new Vector3(-0.05f, CENTER_AREA_RADIUS, -0.05f), new Vector3(0.05f, 1.0f, 0.05f)); 
        
                if (!BoundingBox.Intersects(yAxisBottom, ray, out yAxisTopDistance)) yAxisTopDistance = float.MaxValue;
            }
            //zAxisTop
            BoundingSphere zAxisTop = new BoundingSphere(new Vector3(0, 0, 0.9f), 0.12f);
            float zAxisTopDistance;
            if (!BoundingSphere.Intersects(zAxisTop, ray, out zAxisTopDistance))
            {
                //zAxisBottom
                BoundingBox zAxisBottom = new BoundingBox(new Vector3(-0.05f, -0.05f, CENTER_AREA_RADIUS), new Vector3(0.05f, 0.05f, 1.0f));

                if (!BoundingBox.Intersects(zAxisBottom, ray, out zAxisTopDistance)) zAxisTopDistance = float.MaxValue;
            }
            //determine the axis closest to the camera and check if the the last test was successfull with the triangles or the sphere
            SelectionType selection = SelectionType.None;
            // Strict less-than means equal distances keep the earlier candidate: center before x,
            // x before y, y before z. For example distances 2.0, 3.5, 2.0 and MaxValue select
            // Center.
            float minDistance = float.MaxValue;
            
            if (centerDistance < minDistance)
            {
                minDistance = centerDistance;
                selection = SelectionType.Center;
            }
            if (xAxisTopDistance < minDistance)
            {
                minDistance = xAxisTopDistance;
                selection = SelectionType.xAxis;
            }
            if (yAxisTopDistance < minDistance)
            {
                minDistance = yAxisTopDistance;
                selection = SelectionType.yAxis;
            }
            if (zAxisTopDistance < minDistance)
            {
                minDistance = zAxisTopDistance;
                selection = SelectionType.zAxis;
            }

            // Nothing was hit, so the current selection and active axis are left unchanged.
            if (selection == SelectionType.None) return;

            //if an axis was hit the axis and the init have to be set in order prepare the move
            ActiveAxisCreated = false;
            // An instance without its own axis gets one created, and ActiveAxisCreated records
            // whether this press did so; if creation still leaves it null the press is dropped.
            if (gizmoInstance.m_axis == null)
            {
                CreateAxis(gizmoInstance);
                if (gizmoInstance.m_axis == null)
                {
                    return;
                }
                ActiveAxisCreated = true;
            }

            ActiveAxis = gizmoInstance.m_axis;
            this.activeSelection = selection;
            // InitializeMapping uses MappingWorld, MappingView, MappingProjection and
            // MappingViewport for the start point; SetMappingSystem is called before it.
            SetMappingSystem();
            if (!InitializeMapping(device, location))
            {
                // A failed mapping clears the drag so that later moves are ignored.
                ActiveAxis = null;
                activeSelection = SelectionType.None;
            }

        }
        /// <summary>
        /// Turns the current mouse position into new position values for the active axis. Both
        /// branches intersect a new mapping-space ray with the plane chosen at press time and
        /// project its offset from startPoint onto the mapping axes; the center branch keeps both
        /// projections, an axis branch only the primary one.
        /// </summary>
        protected override void MouseMoveProcessing(VDevice device, System.Drawing.Point location)
        {
            // compute change since last call

            Vector3 deltaVector;
            float xPositionChanged, yPositionChanged, zPositionChanged;

            if (activeSelection == SelectionType.Center)
            {
                Ray ray;
                // If no ray can be built, the move ends without touching the properties.
                if (CalculateViewRay(device, MappingWorld, MappingView, MappingProjection, MappingViewport, location, out ray))
                {
                    // Computes the intersection of the viewing ray with the plane that passes through the start point. 
                    Vector3 planeNormal = Vector3.Cross(primaryMappingAxis, secondaryMappingAxis);
                    // Ray-plane intersection for the plane n·x = 0 through the mapping-space
                    // origin, with t = -(P·n)/(D·n). Example: P=(0,0,-10), D=(0,0,1), n=(0,0,1)
                    // gives t=10 and a hit at the origin. The sign of n cancels out, so the order
                    // of the cross product does not matter.
                    Vector3 planeHit = ray.Position - ray.Direction * Vector3.Dot(ray.Position, planeNormal) / Vector3.Dot(ray.Direction, planeNormal);

                    // Determines the movement vector with respect to the two mapping directions.
                    float fMovement1 = Vector3.Dot(Vector3.Subtract(planeHit, startPoint), primaryMappingAxis);
                    float fMovement2 = Vector3.Dot(Vector3.Subtract(planeHit, startPoint), secondaryMappingAxis);
                    

                    // The delta is rebuilt from the two scalar offsets, each scaled back onto its
                    // mapping axis.
                    deltaVector = Vector3.Add((primaryMappingAxis * fMovement1), (secondaryMappingAxis * fMovement2));

                }
                else return;

            }
            else if(activeSelection == SelectionType.xAxis || activeSelection == SelectionType.yAxis || activeSelection == SelectionType.zAxis)
            {                
                Ray ray;
                float fMovementDelta = 0;
                if (CalculateViewRay(device, MappingWorld, MappingView, MappingProjection, MappingViewport, location, out ray))
                {
                    // Computes the intersection of the viewing ray with the plane that passes through the start point. 
                    Vector3 planeNormal = Vector3.Cross(primaryMappingAxis, secondaryMappingAxis);
                    // Same intersection as in the center branch; InitializeMapping chose the
                    // secondary axis so that the plane normal is the axis with the larger ray
                    // component, which keeps D·n away from zero.
                    Vector3 planeHit = ray.Position - ray.Direction * Vector3.Dot(ray.Position, planeNormal) / Vector3.Dot(ray.Direction, planeNormal);

                    // Determines the movement vector with respect to the mapping direction.
                    fMovementDelta = Vector3.Dot(Vector3.Subtract(planeHit, startPoint), primaryMappingAxis);                    
                }
                else return;

                Matrix mat = this.ActiveAxis.World;
                // Places the scalar movement on the dragged axis; any other selection leaves
                // without a change.
                switch (activeSelection)
                {                    
                    case SelectionType.xAxis:
                        {
                            // set change vector for x axis, based on mousemovements
                            deltaVector = new Vector3(fMovementDelta, 0, 0);
                            break;
                        }
                    case SelectionType.yAxis:
                        {
                            // set change vector for y axis, based on mousemovements
                            deltaVector = new Vector3(0, fMovementDelta, 0);
                            break;
                        }
                    case SelectionType.zAxis:
                        {
                            // set change vector for z axis, based on mousemovements
                            deltaVector = new Vector3(0, 0, fMovementDelta);
                            break;
                        }
                    default:
                        {
                            return;
                        }
                }
            }else return;

            // transform delta movement vector to object property space (if neccessary)
            if (!this.IsPropertyAligned)
            {
                // Without property alignment the delta is rotated and scaled by the axis world
                // matrix; TransformNormal ignores its translation, so only the direction and
                // length change.
                deltaVector = Vector3.TransformNormal(deltaVector, ActiveAxis.World);
            }

            
            // add delta movement to component values
            if (ShiftModifierActive && ControlModifierActive)
            {
                // Shift plus Control gives the finest step: a hundredth of the delta, rounded to
                // two decimals. Example: original 1.234 and delta 0.5 give 1.239, stored as 1.24.
                xPositionChanged = (float)Math.Round((double)(originalPositionX + deltaVector.X / 100f), 2);
                yPositionChanged = (float)Math.Round((double)(originalPositionY + deltaVector.Y / 100f), 2);
                zPositionChanged = (float)Math.Round((double)(originalPositionZ + deltaVector.Z / 100f), 2);
            }
            else if (ControlModifierActive)
            {
                // Control alone adds a tenth of the delta: 1.234 plus 0.05 gives 1.284, stored as
                // 1.28.
                xPositionChanged = (float)Math.Round((double)(originalPositionX + deltaVector.X / 10f), 2);
                yPositionChanged = (float)Math.Round((double)(originalPositionY + deltaVector.Y / 10f), 2);
                zPositionChanged = (float)Math.Round((double)(originalPositionZ + deltaVector.Z / 10f), 2);
            }
            else if (ShiftModifierActive)
            {
                // Shift alone snaps to whole units: 1.234 plus 0.5 gives 1.734, stored as 2.
                // Math.Round rounds halves to even by default, so 2.5 becomes 2.
                xPositionChanged = (float)Math.Round((double)(originalPositionX + deltaVector.X), 0);
                yPositionChanged = (float)Math.Round((double)(originalPositionY + deltaVector.Y), 0);
                zPositionChanged = (float)Math.Round((double)(originalPositionZ + deltaVector.Z), 0);
            }
            else
            {
                // Without modifiers the full delta is added and rounded to two decimals.
                xPositionChanged = (float)Math.Round((double)(originalPositionX + deltaVector.X), 2);
                yPositionChanged = (float)Math.Round((double)(originalPositionY + deltaVector.Y), 2);
                zPositionChanged = (float)Math.Round((double)(originalPositionZ + deltaVector.Z), 2);
            }

            // update component in datamodell
            ChangePropertyOnActiveAxis("PositionX", xPositionChanged);
            // All three properties are written on every move, even when only one axis is dragged,
            // each as its original value plus its delta component.
            ChangePropertyOnActiveAxis("PositionY", yPositionChanged);
            ChangePropertyOnActiveAxis("PositionZ", zPositionChanged);
        }

        /// <summary>
        /// Chooses the mapping plane for the current selection and records startPoint. The axis
        /// choice uses the ray in gizmo-rendering space, while the start point uses the ray in
        /// mapping space, as MouseMoveProcessing does, so a move back to the press position gives a
        /// zero offset.
        /// </summary>
        protected override Boolean InitializeMapping(VDevice device, System.Drawing.Point mousePosition)
        {
            //the mapping world used. Can be disabled to make mapping screen space independent
            Ray ray;
            if (!CalculateViewRay(device, WorldForGizmoRendering, View, Projection, Viewport, mousePosition, out ray)) return false;
            //set a screenAlignedMapping (initial plane parallel to front face of CoCo gizmo)
            switch (this.activeSelection)
            {
                case SelectionType.Center:
                    {
                        // The center handle moves in a screen-aligned plane whose two axes come
                        // from ComputeScreenAlignedMapping.
                        ComputeScreenAlignedMapping(device, out primaryMappingAxis, out secondaryMappingAxis);
                        break;
                    }
                case SelectionType.xAxis:
                    {
                        primaryMappingAxis = new Vector3(1, 0, 0);
                        // The secondary axis is the one with the smaller ray component, so the
                        // plane normal (X×Y = Z or X×Z = -Y) is the axis the ray runs along most.
                        // Example: direction (0.1, 0.2, 0.9) picks Y as secondary and Z as normal,
                        // giving D·n = 0.9.
                        if ((Math.Abs(ray.Direction.Z) > 0.00001f) && (Math.Abs(ray.Direction.Z) > Math.Abs(ray.Direction.Y)))
                        {
                            secondaryMappingAxis = new Vector3(0, 1, 0);
                        }
                        else if (Math.Abs(ray.Direction.Y) > 0.00001f && (Math.Abs(ray.Direction.Y) > Math.Abs(ray.Direction.Z)))
                        {
                            secondaryMappingAxis = new Vector3(0, 0, 1);
                        }
                        else
                        {
                            // When the ray runs almost along x, or its y and z parts are equal, no
                            // plane is chosen: the selection becomes None, no start point is set,
                            // and the method still returns true.
                            activeSelection = SelectionType.None;
                        }
                        break;
                    }
                case SelectionType.yAxis:
                    {
                        primaryMappingAxis = new Vector3(0, 1, 0);
                        // Same rule for y: Y×X = -Z or Y×Z = X becomes the normal.
                        if ((Math.Abs(ray.Direction.Z) > 0.00001f) && (Math.Abs(ray.Direction.Z) > Math.Abs(ray.Direction.X)))
                        {
                            secondaryMappingAxis = new Vector3(1, 0, 0);
                        }
                        else if (Math.Abs(ray.Direction.X) > 0.00001f && (Math.Abs(ray.Direction.X) > Math.Abs(ray.Direction.Z)))
                        {
                            secondaryMappingAxis = new Vector3(0, 0, 1);
                        }
                        else
                        {
                            activeSelection = SelectionType.None;
                        }
                        break;
                    }
                case SelectionType.zAxis:
                    {
                        primaryMappingAxis = new Vector3(0, 0, 1);
                        // Same rule for z: Z×Y = -X or Z×X = Y becomes the normal.
                        if ((Math.Abs(ray.Direction.X) > 0.00001f) && (Math.Abs(ray.Direction.X) > Math.Abs(ray.Direction.Y)))
                        {
                            secondaryMappingAxis = new Vector3(0, 1, 0);
                        }
                        else if (Math.Abs(ray.Direction.Y) > 0.00001f && (Math.Abs(ray.Direction.Y) > Math.Abs(ray.Direction.X)))
                        {
                            secondaryMappingAxis = new Vector3(1, 0, 0);
                        }
                        else
                        {
                            activeSelection = SelectionType.None;
                        }
                        break;
                    }
            }
            // Computes the start point for the mapping.
            if (activeSelection == SelectionType.Center)
            {

                Ray mappingRay;
                CalculateViewRay(device, MappingWorld, MappingView, MappingProjection, MappingViewport, mousePosition, out mappingRay);

                // Computes the intersection of the viewing ray with the plane that passes through the original object center. 
                Vector3 planeNormal = Vector3.Cross(primaryMappingAxis, secondaryMappingAxis);
                // Same origin-plane intersection as in MouseMoveProcessing, so press and moves
                // compare hits on one plane.
                Vector3 planeHit = mappingRay.Position - mappingRay.Direction * Vector3.Dot(mappingRay.Position, planeNormal) / Vector3.Dot(mappingRay.Direction, planeNormal);

                startPoint = planeHit;

            }
            else if (activeSelection == SelectionType.xAxis || activeSelection == SelectionType.yAxis || activeSelection == SelectionType.zAxis)
            {
                Ray mappingRay;
                CalculateViewRay(device, MappingWorld, MappingView, MappingProjection, MappingViewport, mousePosition, out mappingRay);

                // Computes the intersection of the viewing ray with the plane that passes through the original object center. 
                Vector3 planeNormal = Vector3.Cross(primaryMappingAxis, secondaryMappingAxis);
                Vector3 planeHit = mappingRay.Position - mappingRay.Direction * Vector3.Dot(mappingRay.Position, planeNormal) / Vector3.Dot(mappingRay.Direction, planeNormal);

                startPoint = planeHit;
            }

            return true;
        }

        /// <summary>
        /// Draws the arrows, their highlight lines and the center ring with materials that follow
        /// the selection. With a null axis every part gets the blended inactive material; otherwise
        /// a part keeps its colour only while it is selected or nothing is selected. In the front
        /// pass blending is turned off after each part; in the other pass it stays as set.
        /// </summary>
        protected override void DrawGizmo(VRenderer renderer, VDevice device, Boolean bFrontPass, Zalrafen.Basics.Axis axis)
        {
            // The flag is set before building, so the meshes are made once per ReleaseGeometry
            // cycle; materials come first because the highlight lines take their colours from the
            // axis materials.
            if (!isGeometryInitialized)
            {
                isGeometryInitialized = true;
                GenerateMaterials();
                GenerateTranslationAxisGeometry(device, tessellationLevel, out translationAxisGeo);
                GenerateRingGeometry(device, tessellationLevel, CENTER_AREA_RADIUS, 0.18f, 0.04f, out centerRingGeo);
                // Each highlight line uses its axis material's diffuse colour and alpha as its
                // vertex colour.
                GenerateLineGeometry(device, 100000f, new Engine.Vector4(ref xAxisMaterial.Diffuse, xAxisMaterial.Alpha), out axisXHighlightGeo, out axisHighlightNumberOfVertices, out axisHighlightNumberOfFaces);
                GenerateLineGeometry(device, 100000f, new Engine.Vector4(ref yAxisMaterial.Diffuse, yAxisMaterial.Alpha), out axisYHighlightGeo, out axisHighlightNumberOfVertices, out axisHighlightNumberOfFaces);
                GenerateLineGeometry(device, 100000f, new Engine.Vector4(ref zAxisMaterial.Diffuse, zAxisMaterial.Alpha), out axisZHighlightGeo, out axisHighlightNumberOfVertices, out axisHighlightNumberOfFaces);
            }


            //the Gizmo should not be influenced by clipping planes
            byte backupClippingPlaneCount = device.GfxState.ClipPlaneCount;
            // The clip-plane count is saved and set to zero so the gizmo is not cut by clipping
            // planes; it is restored at the end of the method.
            device.GfxState.ClipPlaneCount = 0;
            //Axis -X

            if (activeSelection == SelectionType.xAxis || activeSelection == SelectionType.None)
            {
                if (axis != null)
                {
                    device.GfxState.SetMtrl(ref xAxisMaterial);
                }
                else
                {
                    device.GfxState.BlendEnable = true;
                    device.GfxState.SetMtrl(ref inactiveMaterial);
                }
            }
            else
            {
                device.GfxState.BlendEnable = true;
                device.GfxState.SetMtrl(ref inactiveMaterial);
            }

            // The x arrow uses the gizmo world unchanged; the same arrow mesh is rotated below for
            // y and z.
            device.World = this.WorldForGizmoRendering;
            
            CacheAndSetState(device.GfxState);
            translationAxisGeo.Draw();

            if(bFrontPass) device.GfxState.BlendEnable = false;

            if (activeSelection == SelectionType.xAxis)
            {
                //draw the hightlight line
                device.GfxState.LightEnable = false;
                // Lighting is turned off and vertex colour is made emissive so the line shows its
                // own colour unlit; both are restored afterwards so the later parts are lit.
                device.GfxState.VertexColorMode = Zalrafen.Kernel.Engine.VertexColorMode.Emissive; 

                CacheAndSetState(device.GfxState);
                axisXHighlightGeo.Draw();

                device.GfxState.VertexColorMode = Zalrafen.Kernel.Engine.VertexColorMode.None;
                device.GfxState.LightEnable = true;
            }
            //Axis  -Y
            if (activeSelection == SelectionType.yAxis || activeSelection == SelectionType.None)
            {
                if (axis != null)
                {
                    device.GfxState.SetMtrl(ref yAxisMaterial);
                }
                else
                {
                    device.GfxState.BlendEnable = true;
                    device.GfxState.SetMtrl(ref inactiveMaterial);
                }
                
            }
            else
            {
                device.GfxState.BlendEnable = true;
                device.GfxState.SetMtrl(ref inactiveMaterial);
            }

            // RotationZ(π/2) turns local x into y; with row vectors the rotation is applied before
            // the gizmo world.
            device.World = SlimDX.Matrix.Multiply(SlimDX.Matrix.RotationZ((float)Math.PI / 2), WorldForGizmoRendering);

            CacheAndSetState(device.GfxState);
            translationAxisGeo.Draw();

            if (bFrontPass) device.GfxState.BlendEnable = false;

            if (activeSelection == SelectionType.yAxis)
            {
                //draw highlight line

                device.GfxState.LightEnable = false;
                device.GfxState.VertexColorMode = Zalrafen.Kernel.Engine.VertexColorMode.Emissive;

                CacheAndSetState(device.GfxState);
                axisYHighlightGeo.Draw();

                device.GfxState.VertexColorMode = Zalrafen.Kernel.Engine.VertexColorMode.None;
                device.GfxState.LightEnable = true;
            }
            //Axis -Z
            if (activeSelection == SelectionType.zAxis || activeSelection == SelectionType.None)
            {
                if (axis != null)
                {
                    device.GfxState.SetMtrl(ref zAxisMaterial);
                }
                else
                {
                    device.GfxState.BlendEnable = true;
                    device.GfxState.SetMtrl(ref inactiveMaterial);
                }
                
            }
            else
            {
                device.GfxState.BlendEnable = true;
                device.GfxState.SetMtrl(ref inactiveMaterial);
            }

            // RotationY(-π/2) turns local x into +z: the row vector (1,0,0) maps to (cos θ, 0,
            // -sin θ) = (0,0,1).
            device.World = SlimDX.Matrix.Multiply(SlimDX.Matrix.RotationY(-(float)Math.PI / 2), WorldForGizmoRendering);
            
            CacheAndSetState(device.GfxState);
            translationAxisGeo.Draw();

            if (bFrontPass) device.GfxState.BlendEnable = false;

            if (activeSelection == SelectionType.zAxis)
            {
                device.GfxState.LightEnable = false;
                device.GfxState.VertexColorMode = Zalrafen.Kernel.Engine.VertexColorMode.Emissive;

                CacheAndSetState(device.GfxState);
                axisZHighlightGeo.Draw();

                device.GfxState.VertexColorMode = Zalrafen.Kernel.Engine.VertexColorMode.None;
                device.GfxState.LightEnable = true;
            }

            // center objects
            if (activeSelection == SelectionType.Center || activeSelection == SelectionType.None)
            {
                if (axis != null)
                {
                    device.GfxState.SetMtrl(ref centerMaterial);
                }
                else
                {
                    device.GfxState.BlendEnable = true;
                    device.GfxState.SetMtrl(ref inactiveMaterial);
                }   
                
            }
            else
            {
                device.GfxState.BlendEnable = true;
                device.GfxState.SetMtrl(ref inactiveMaterial);
            }

            // The ring is drawn three times, once unrotated and once turned a quarter around y and
            // around x, giving three perpendicular rings.
            device.World = this.WorldForGizmoRendering;
            CacheAndSetState(device.GfxState);
            centerRingGeo.Draw();

            device.World = SlimDX.Matrix.Multiply(SlimDX.Matrix.RotationY((float)Math.PI / 2), WorldForGizmoRendering);
            CacheAndSetState(device.GfxState);
            centerRingGeo.Draw();

            device.World = SlimDX.Matrix.Multiply(SlimDX.Matrix.RotationX((float)Math.PI / 2), WorldForGizmoRendering);
            CacheAndSetState(device.GfxState);
            centerRingGeo.Draw();

            if (bFrontPass) device.GfxState.BlendEnable = false;

            //set back the original ClippingPlaneCount
            device.GfxState.ClipPlaneCount = backupClippingPlaneCount;

        }

        /// <summary>
        /// Destroys all five meshes and clears the flag, so the next DrawGizmo rebuilds them
        /// together with the materials.
        /// </summary>
        public override void ReleaseGeometry()
        {
            translationAxisGeo.Destroy();
            centerRingGeo.Destroy();

            axisXHighlightGeo.Destroy();
            axisYHighlightGeo.Destroy();
            axisZHighlightGeo.Destroy();

            isGeometryInitialized = false;
        }

       
        #endregion
    }
}

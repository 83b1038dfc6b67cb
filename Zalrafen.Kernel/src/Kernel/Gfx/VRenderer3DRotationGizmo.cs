/*
 * Drives a 3D rotation gizmo. It draws three axis rings and a small centre, hit-tests them, and
 * turns mouse drags into new RotationX, RotationY and RotationZ values, in degrees, on an axis
 * object. On mouse down it picks the nearest hit among the centre sphere and the three ring
 * cylinders, creates the axis object if there is none, and lets the base class set up the mapping
 * space. InitializeMapping then records the starting rotation matrix and the start angle. Each
 * mouse move maps the new ray to an angle with the same mapper chosen at mouse down: ring plane,
 * screen-aligned plane or edge-on orthogonal mapping. It turns the delta from the start angle into
 * Euler angles and writes them back, so mouse down must run first. Ring and line geometry is built
 * lazily on the first draw and destroyed by ReleaseGeometry.
 */
using System;
using System.Drawing;

using Zalrafen.Kernel.Engine;
using SlimDX;
using Vector3 = SlimDX.Vector3;
using Zalrafen.Basics;

namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// VRenderer3DRotationGizmo
    /// </summary>
    public class VRenderer3DRotationGizmo : VRenderer3DTransformationGizmo
    {
        /// <summary>
        /// Segment count for the centre rings; the outer axis ring mesh is generated with four
        /// times as many, 144, in DrawGizmo.
        /// </summary>
        private const int tessellationLevel = 36;

        /// <summary>
        /// Threshhold angle for ortho mapping
        /// </summary>
        private const float ORTHOGONAL_ANGLE_THRESHOLD = 0.0872f; // Math::Cos(85.0f/360.0f*2.0f*PI)    // 5degree

        // Scene's geometry.
        private GeometryHandle outerRingGeo = GeometryHandle.Null;
        /// <summary>
        /// These handles, with outerRingGeo above, start as Null, are all created in the first
        /// DrawGizmo that finds isGeometryInitialized false, and are all destroyed by
        /// ReleaseGeometry.
        /// </summary>
        private GeometryHandle centerRingGeo = GeometryHandle.Null;
        /// <summary>
        /// The highlight lines are drawn only for the ring that is the active selection; each is
        /// tinted at creation with its axis material's diffuse colour and alpha.
        /// </summary>
        private GeometryHandle axisXHighlightGeo = GeometryHandle.Null;
        private GeometryHandle axisYHighlightGeo = GeometryHandle.Null;
        private GeometryHandle axisZHighlightGeo = GeometryHandle.Null;

        private ushort axisHighlightNumberOfVertices;
        private ushort axisHighlightNumberOfFaces;

        /// <summary>
        /// Axis rotation matrix on mouse down
        /// </summary>
        private Matrix originalAxisRotationMatrix;

        /// <summary>
        /// angle on mouse down
        /// </summary>
        private float startAngle;

        /// <summary>
        /// current angle
        /// </summary>
        private float currentAngle;

        /// <summary>
        /// bool indicate ortho mapping is on or not
        /// </summary>
        private bool bUsingOrthogonalMapping;

        /// <summary>
        /// axis used for ortho mapping
        /// </summary>
        private Vector3 orthogonalMappingAxis;

        /// <summary>
        /// plane normal used for ortho mapping
        /// </summary>
        private Vector3 orthogonalMappingPlaneNormal;

        /// <summary>
        /// screen aligned mapping axes for center rotation
        /// </summary>
        private Vector3 screenAlignedMappingAxisX;
        /// <summary>
        /// Together with screenAlignedMappingAxisX this spans the plane used for centre dragging.
        /// Their cross product is both the plane normal in MapScreenSpaceToAngle and the rotation
        /// axis applied in MouseMoveProcessing. Both are filled once per drag in InitializeMapping.
        /// </summary>
        private Vector3 screenAlignedMappingAxisY;

        /// <summary>
        /// Construction
        /// </summary>
        public VRenderer3DRotationGizmo()
        {
            // Geometry creation needs a device, so it waits for the first DrawGizmo, which checks
            // this flag.
            this.isGeometryInitialized = false;
        }

        /// <summary>
        /// Mouse down event process
        /// </summary>
        /// <param name="device"></param>
        /// <param name="location"></param>
        /// <param name="gizmoInstance"></param>
        protected override void MouseDownProcessing(VDevice device, Point location, GizmoInstance gizmoInstance)
        {
            // Receives the extra output of the cylinder tests; only their distance output decides
            // the pick.
            var worldAxisZforIntersectionTest = default(Vector3);

            // calculate multiplied world matrix with parent world matrix
            Matrix worldXY;
            // Frames for the three rings: worldXY is the frame the X ring is tested in, worldXZ
            // the frame for the Y ring, and worldYZ the frame for the Z ring.
            Matrix worldXZ;
            Matrix worldYZ;
            Matrix multipliedWorldMatrix;
            // In aligned mode the rings follow the axis's own Euler rotation. Each ring gets the
            // frame built from the rotations nested outside it in the rotation order; otherwise
            // every ring shares the gizmo world.
            if (this.IsPropertyAligned && gizmoInstance.m_axis != null)
            {
                Matrix offsetWorld;
                // The rotation centre, placed in the gizmo world, becomes the origin of every ring
                // frame built below.
                offsetWorld = Matrix.Translation(gizmoInstance.m_axis.RotationCenterX, gizmoInstance.m_axis.RotationCenterY, gizmoInstance.m_axis.RotationCenterZ);
                multipliedWorldMatrix = Matrix.Multiply(offsetWorld, this.World);

                // With SlimDX row vectors, Multiply(R, M) applies R before M, so each prepended
                // rotation sits nearer the object. For ZXY the Y ring frame holds only Y, the X
                // ring frame adds X, and the Z ring frame adds Z, carrying the full rotation.
                // Degrees are converted inline with /180·π.
                switch (gizmoInstance.m_axis.RotationOrder)
                {
                    case Axis.AxisRotationOrder.ZXY:
                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationY(gizmoInstance.m_axis.RotationY / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldXZ = multipliedWorldMatrix;

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationX(gizmoInstance.m_axis.RotationX / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldXY = multipliedWorldMatrix;

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationZ(gizmoInstance.m_axis.RotationZ / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldYZ = multipliedWorldMatrix;
                        break;

                    // Same pattern: the rotation applied last, X here, is the outermost ring, and
                    // the one applied first, Z, is the innermost ring and carries all three.
                    case Axis.AxisRotationOrder.ZYX:
                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationX(gizmoInstance.m_axis.RotationX / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldXY = multipliedWorldMatrix;

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationY(gizmoInstance.m_axis.RotationY / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldXZ = multipliedWorldMatrix;

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationZ(gizmoInstance.m_axis.RotationZ / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldYZ = multipliedWorldMatrix;
                        break;

                    case Axis.AxisRotationOrder.YZX:
                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationX(gizmoInstance.m_axis.RotationX / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldXY = multipliedWorldMatrix;

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationZ(gizmoInstance.m_axis.RotationZ / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldYZ = multipliedWorldMatrix;

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationY(gizmoInstance.m_axis.RotationY / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldXZ = multipliedWorldMatrix;
                        break;

                    case Axis.AxisRotationOrder.YXZ:
                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationZ(gizmoInstance.m_axis.RotationZ / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldYZ = multipliedWorldMatrix;

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationX(gizmoInstance.m_axis.RotationX / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldXY = multipliedWorldMatrix;

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationY(gizmoInstance.m_axis.RotationY / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldXZ = multipliedWorldMatrix;
                        break;

                    case Axis.AxisRotationOrder.XYZ:
                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationZ(gizmoInstance.m_axis.RotationZ / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldYZ = multipliedWorldMatrix;

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationY(gizmoInstance.m_axis.RotationY / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldXZ = multipliedWorldMatrix;

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationX(gizmoInstance.m_axis.RotationX / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldXY = multipliedWorldMatrix;
                        break;

                    case Axis.AxisRotationOrder.XZY:
                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationY(gizmoInstance.m_axis.RotationY / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldXZ = multipliedWorldMatrix;

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationZ(gizmoInstance.m_axis.RotationZ / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldYZ = multipliedWorldMatrix;

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationX(gizmoInstance.m_axis.RotationX / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        worldXY = multipliedWorldMatrix;
                        break;

                    // Unknown rotation orders fall back to the plain gizmo world for every ring,
                    // while multipliedWorldMatrix keeps the rotation-centre offset for the centre
                    // test.
                    default:
                        worldXY = this.World;
                        worldXZ = this.World;
                        worldYZ = this.World;
                        break;
                }
            }
            else
            {
                // Without alignment or without an axis object, every ring and the centre share the
                // gizmo world.
                multipliedWorldMatrix = this.World;
                worldXY = this.World;
                worldXZ = this.World;
                worldYZ = this.World;
            }

            SelectionType selectedAxis = SelectionType.None;
            // Best hit distance so far. Each test below wins only if it is strictly closer, so on
            // a tie the earlier test keeps the selection: centre first, then X, Y and Z.
            var singleDistanceToIntersect = float.MaxValue;
            var distanceToIntersect = float.MaxValue;

            // calculate ViewScale for transparent picking area
            float viewScale = device.RenderSetupBaseViewport.Width / ((float)device.ScreenViewport.Width);

            // test Center
            Matrix aligendFrame = this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale);
            // The ray is computed in the unit-scaled frame, so the centre sphere and the cylinders
            // are tested in the gizmo's own local units.
            Ray viewRay;
            if (VRenderer3DTransformationGizmo.CalculateViewRay(device, aligendFrame, this.View, this.Projection, this.Viewport, location, out viewRay))
            {
                // The centre pick area is a sphere of CENTER_AREA_RADIUS at the frame origin; a
                // miss becomes float.MaxValue so it cannot beat any hit.
                BoundingSphere centerArea = new BoundingSphere(Vector3.Zero, VRenderer3DTransformationGizmo.CENTER_AREA_RADIUS);
                if (BoundingSphere.Intersects(centerArea, viewRay, out distanceToIntersect) == false)
                    distanceToIntersect = float.MaxValue;
            }

            if (distanceToIntersect < singleDistanceToIntersect)
            {
                singleDistanceToIntersect = distanceToIntersect;
                selectedAxis = SelectionType.Center;
            }

            // test xAxis
            Ray xRay;
            distanceToIntersect = float.MaxValue;
            // Each ring is tested in its own unit-scaled frame from the switch above, so an
            // aligned ring is picked in the frame that carries its rotation.
            aligendFrame = this.AdjustWorldMatrixToUnitScale(worldXY, viewScale);
            if (VRenderer3DTransformationGizmo.CalculateViewRay(device, aligendFrame, this.View, this.Projection, this.Viewport, location, out xRay))
            {
                // The X ring is hit-tested as a cylinder around the local X axis with the
                // arguments 1.0 and 0.15; a failed test again becomes float.MaxValue.
                if (VRenderer3DTransformationGizmo.IntersectCylinder(xRay, new Vector3(1.0f, 0.0f, 0.0f), 1.0f, 0.15f, out distanceToIntersect, out worldAxisZforIntersectionTest) == false)
                    distanceToIntersect = float.MaxValue;
            }

            if (distanceToIntersect < singleDistanceToIntersect)
            {
                singleDistanceToIntersect = distanceToIntersect;
                selectedAxis = SelectionType.xAxis;
                // The winning ring's ray replaces viewRay because CheckForOrthogonalMapping,
                // further down, must see the ray in the selected ring's frame.
                viewRay = xRay;
            }

            // test yAxis
            Ray yRay;
            distanceToIntersect = float.MaxValue;
            aligendFrame = this.AdjustWorldMatrixToUnitScale(worldXZ, viewScale);
            if (VRenderer3DTransformationGizmo.CalculateViewRay(device, aligendFrame, this.View, this.Projection, this.Viewport, location, out yRay))
            {
                // Same cylinder test around local Y, in the Y ring's frame.
                if (VRenderer3DTransformationGizmo.IntersectCylinder(yRay, new Vector3(0.0f, 1.0f, 0.0f), 1.0f, 0.15f, out distanceToIntersect, out worldAxisZforIntersectionTest) == false)
                    distanceToIntersect = float.MaxValue;
            }

            if (distanceToIntersect < singleDistanceToIntersect)
            {
                singleDistanceToIntersect = distanceToIntersect;
                selectedAxis = SelectionType.yAxis;
                viewRay = yRay;
            }

            // test zAxis
            Ray zRay;
            distanceToIntersect = float.MaxValue;
            aligendFrame = this.AdjustWorldMatrixToUnitScale(worldYZ, viewScale);
            if (VRenderer3DTransformationGizmo.CalculateViewRay(device, aligendFrame, this.View, this.Projection, this.Viewport, location, out zRay))
            {
                // Same cylinder test around local Z, in the Z ring's frame.
                if (VRenderer3DTransformationGizmo.IntersectCylinder(zRay, new Vector3(0.0f, 0.0f, 1.0f), 1.0f, 0.15f, out distanceToIntersect, out worldAxisZforIntersectionTest) == false)
                    distanceToIntersect = float.MaxValue;
            }

            if (distanceToIntersect < singleDistanceToIntersect)
            {
                singleDistanceToIntersect = distanceToIntersect;
                selectedAxis = SelectionType.zAxis;
                viewRay = zRay;
            }

            // nothing is selected
            if (selectedAxis == SelectionType.None)
            {
                // A click that misses everything returns before touching ActiveAxis or
                // activeSelection, so any earlier state stays as it was.
                return;
            }

            // If Axis is not there, create new one.
            this.ActiveAxisCreated = false;
            // Picking on an object without an axis creates one; ActiveAxisCreated records whether
            // this mouse down made it.
            if (gizmoInstance.m_axis == null)
            {
                VRenderer3DTransformationGizmo.CreateAxis(gizmoInstance);

                // CreateAxis may leave m_axis null; the drag is then dropped without selecting
                // anything.
                if (gizmoInstance.m_axis == null)
                {
                    // Loading is in progress.
                    return;
                }
                this.ActiveAxisCreated = true;
            }

            // Set Active Axis for manipulation
            this.ActiveAxis = gizmoInstance.m_axis;
            // activeSelection drives the mapper choice in this drag and the colouring in every
            // Draw method.
            this.activeSelection = selectedAxis;

            // Determine Mapping World and Ortho mapping
            this.SetMappingSystem();

            // for aligned rendering, modify the Mapping World
            if (this.IsPropertyAligned && this.ActiveAxis != null)
            {
                // Replaces the base mapping world with the frame of the picked element, so
                // mouse-move rays arrive in that ring's local space, where its rotation axis is
                // the matching unit axis.
                switch (this.activeSelection)
                {
                    case SelectionType.Center:
                        // The centre keeps the offset-only frame, with none of the ring rotations.
                        this.MappingWorld = multipliedWorldMatrix;
                        break;
                    case SelectionType.xAxis:
                        this.MappingWorld = worldXY;
                        break;
                    case SelectionType.yAxis:
                        this.MappingWorld = worldXZ;
                        break;
                    case SelectionType.zAxis:
                        this.MappingWorld = worldYZ;
                        break;
                }
            }

            // Check for Orthogonla Mapping
            if (selectedAxis != SelectionType.Center)
            {
                // Decided once per drag: when the picked ring is seen almost edge-on, later moves
                // use the orthogonal mapper instead of intersecting the ring's plane.
                this.bUsingOrthogonalMapping = this.CheckForOrthogonalMapping(device, viewRay);

                if (this.bUsingOrthogonalMapping == false)
                {
                    // Measures how long each unit axis of MappingWorld is in the gizmo rendering
                    // frame. If MappingWorld stretches X by 2, scaleFactorX is 2 and a 1/2 scale
                    // is prepended below, so the plane intersection works in unit-ring
                    // coordinates.
                    float scaleFactorX = Vector3.TransformNormal(Vector3.TransformNormal(new Vector3(1.0f, 0.0f, 0.0f), this.MappingWorld), Matrix.Invert(this.WorldForGizmoRendering)).Length();
                    float scaleFactorY = Vector3.TransformNormal(Vector3.TransformNormal(new Vector3(0.0f, 1.0f, 0.0f), this.MappingWorld), Matrix.Invert(this.WorldForGizmoRendering)).Length();
                    float scaleFactorZ = Vector3.TransformNormal(Vector3.TransformNormal(new Vector3(0.0f, 0.0f, 1.0f), this.MappingWorld), Matrix.Invert(this.WorldForGizmoRendering)).Length();

                    // A zero length would cause a division by zero in the scaling, so that axis is
                    // left unscaled instead.
                    if (scaleFactorX == 0.0f) scaleFactorX = 1.0f;
                    if (scaleFactorY == 0.0f) scaleFactorY = 1.0f;
                    if (scaleFactorZ == 0.0f) scaleFactorZ = 1.0f;

                    // The scale is prepended, so it only removes the per-axis stretch and leaves
                    // MappingWorld's rotation and translation as they are.
                    this.MappingWorld = Matrix.Multiply(Matrix.Scaling(1.0f / scaleFactorX, 1.0f / scaleFactorY, 1.0f / scaleFactorZ), this.MappingWorld);
                }
            }
            else
            {
                // Centre drags always use the screen-aligned mapper, never the orthogonal one.
                this.bUsingOrthogonalMapping = false;
            }

            // Setup Mapping
            if (this.InitializeMapping(device, location) == false)
            {
                // If the start ray cannot be computed, the drag is cancelled by clearing the
                // active axis and selection. A later MouseMoveProcessing then reaches its default
                // case and writes nothing.
                this.ActiveAxis = null;
                this.activeSelection = VRenderer3DTransformationGizmo.SelectionType.None;
            }
        }

        /// <summary>
        /// DegreeToRadians converter
        /// </summary>
        /// <param name="degree"></param>
        /// <returns></returns>
        private static float DegreeToRadians(float degree)
        {
            // Degrees to radians in double precision, narrowed back to float; 180 gives about
            // 3.14159.
            return (float)(degree * Math.PI / 180.0f);
        }

        /// <summary>
        /// Mouse move event process
        /// </summary>
        /// <param name="device"></param>
        /// <param name="location"></param>
        protected override void MouseMoveProcessing(VDevice device, Point location)
        {
            Ray viewRay;
            // Rays use the Mapping* matrices set up at mouse down, so each move is measured in the
            // same space as the start angle; if no ray results, the move is ignored.
            if (VRenderer3DTransformationGizmo.CalculateViewRay(device, this.MappingWorld, this.MappingView, this.MappingProjection, this.MappingViewport, location, out viewRay) == false)
            {
                return;
            }

            // The same mapper that produced startAngle in InitializeMapping has to be used here,
            // or the delta would mix angles from different planes. Passing currentAngle back in
            // lets the mapper unwrap past ±180 degrees.
            if (this.activeSelection == SelectionType.Center)
            {
                // Find the location on the mapping surface 
                this.currentAngle = this.MapScreenSpaceToAngle(device, viewRay, this.currentAngle);
            }
            else if (this.bUsingOrthogonalMapping)
            {
                // Find the location on the mapping surface 
                this.currentAngle = this.MapOrtogonalViewToAngle(device, viewRay, this.currentAngle);
            }
            else
            {
                // Find the location on the mapping surface 
                this.currentAngle = this.MapObjectSpaceToAngle(device, viewRay, this.currentAngle);
            }

            // Calculate the angle delta 
            float angleDelta = this.currentAngle - this.startAngle;

            // Consider the modifiers
            if (this.ShiftModifierActive && this.ControlModifierActive)
            {
                // Ctrl plus Shift slows the drag a hundredfold and Ctrl alone tenfold: a 30 degree
                // mouse sweep becomes 0.3 or 3 degrees.
                angleDelta /= 100.0f;
            }
            else if (this.ControlModifierActive)
            {
                angleDelta /= 10.0f;
            }

            // Retrieve the original Euler angles
            float rotationX = this.originalRotationX;
            // Starts from the angles the drag began with, which also built
            // originalAxisRotationMatrix, so each move applies the whole delta once instead of
            // piling up.
            float rotationY = this.originalRotationY;
            float rotationZ = this.originalRotationZ;

            // Marks that the Euler angles were set directly, so the matrix path below is skipped.
            bool isAxisUpdated = false;

            // Add the delta to specific angle if it's Manipulater Mode
            if (this.IsPropertyAligned)
            {
                // In aligned mode each ring already sits in the nested frame of its own Euler
                // angle, so dragging it just adds the delta to that one angle. A centre selection
                // is not handled here and still takes the matrix path.
                if ((this.activeSelection == SelectionType.xAxis) ||
                    (this.activeSelection == SelectionType.yAxis) ||
                    (this.activeSelection == SelectionType.zAxis))
                {
                    switch (this.activeSelection)
                    {
                        case SelectionType.xAxis:
                            rotationX = angleDelta + this.originalRotationX;
                            break;
                        case SelectionType.yAxis:
                            rotationY = angleDelta + this.originalRotationY;
                            break;
                        case SelectionType.zAxis:
                            rotationZ = angleDelta + this.originalRotationZ;
                            break;
                        default:
                            break;
                    }

                    isAxisUpdated = true;
                }
                
            }

            // Free rotation: builds the drag rotation about the picked local axis, or about the
            // screen-plane normal for the centre, composes it with the starting rotation, and
            // reads Euler angles back in the axis's rotation order.
            if (!isAxisUpdated)
            {
                // Need Rotation Matrix to adjust Euler
                Matrix transformationMatrix = Matrix.Identity;
                switch (this.activeSelection)
                {
                    // Determine which transformation to update
                    case SelectionType.Center:
                        // The centre rotates about the normal of the screen-aligned plane fixed at
                        // mouse down, with degrees converted to radians inline.
                        transformationMatrix = Matrix.RotationAxis(Vector3.Cross(this.screenAlignedMappingAxisX, this.screenAlignedMappingAxisY), (float)(angleDelta * Math.PI / 180.0f));
                        break;
                    case SelectionType.xAxis:
                        transformationMatrix = Matrix.RotationX((float)(angleDelta * Math.PI / 180.0f));
                        break;
                    case SelectionType.yAxis:
                        transformationMatrix = Matrix.RotationY((float)(angleDelta * Math.PI / 180.0f));
                        break;
                    case SelectionType.zAxis:
                        transformationMatrix = Matrix.RotationZ((float)(angleDelta * Math.PI / 180.0f));
                        break;
                    default:
                        // With no active selection there is nothing to rotate, so no property is
                        // written.
                        return;
                }

                // With row vectors the drag rotation acts first, in the axis's local space, and
                // the starting rotation after it.
                var resultMatrix = Matrix.Multiply(transformationMatrix, this.originalAxisRotationMatrix);

                // Extract Euler angles from Matrix
                bool isSingularSolution;
                // The singular-solution flag is not consulted; whatever angles the decomposition
                // returns are written back.
                MatrixDecomposition.ExtractEulerAngles(resultMatrix, this.ActiveAxis.RotationOrder, out rotationX, out rotationY, out rotationZ, out isSingularSolution);
            }

            // Round the Euler Angles
            if (this.ShiftModifierActive && !this.ControlModifierActive)
            {
                // Shift alone snaps to 15 degree steps: 37.4 gives round(2.49) = 2 and so 30,
                // while 52.6 gives round(3.51) = 4 and so 60.
                rotationX = (float)Math.Round((rotationX / 15.0f), 0) * 15.0f;
                rotationY = (float)Math.Round((rotationY / 15.0f), 0) * 15.0f;
                rotationZ = (float)Math.Round((rotationZ / 15.0f), 0) * 15.0f;
            }

            if (this.ShiftModifierActive && this.ControlModifierActive)
            {
                // Fine mode keeps three decimals; every other case, snapped values included, is
                // rounded to two.
                rotationX = (float)Math.Round(rotationX, 3);
                rotationY = (float)Math.Round(rotationY, 3);
                rotationZ = (float)Math.Round(rotationZ, 3);
            }
            else
            {
                rotationX = (float)Math.Round(rotationX, 2);
                rotationY = (float)Math.Round(rotationY, 2);
                rotationZ = (float)Math.Round(rotationZ, 2);
            }

            // Change Property on Axis
            this.ChangePropertyOnActiveAxis("RotationX", rotationX);
            // All three properties are written on every move, even when only one angle changed.
            this.ChangePropertyOnActiveAxis("RotationY", rotationY);
            this.ChangePropertyOnActiveAxis("RotationZ", rotationZ);
        }

        /// <summary>
        /// Setup data for mapping 
        /// </summary>
        /// <param name="device"></param>
        /// <param name="mouseLocation"></param>
        protected override bool InitializeMapping(VDevice device, Point mouseLocation)
        {
            // rebuild the Axis Rotation Matrix from it's rotation order
            switch (this.ActiveAxis.RotationOrder)
            {
                // ZXY composes as Rz·Rx·Ry, so with row vectors Z acts first and Y last. This
                // matches the ring nesting built for picking and drawing, and each case below
                // follows its order name the same way.
                case Axis.AxisRotationOrder.ZXY:
                    this.originalAxisRotationMatrix = Matrix.Multiply(Matrix.Multiply(Matrix.RotationZ(DegreeToRadians(this.originalRotationZ)),
                                                        Matrix.RotationX(DegreeToRadians(this.originalRotationX))),
                                                        Matrix.RotationY(DegreeToRadians(this.originalRotationY)));
                    break;

                case Axis.AxisRotationOrder.ZYX:
                    this.originalAxisRotationMatrix = Matrix.Multiply(Matrix.Multiply(Matrix.RotationZ(DegreeToRadians(this.originalRotationZ)),
                                                           Matrix.RotationY(DegreeToRadians(this.originalRotationY))),
                                                           Matrix.RotationX(DegreeToRadians(this.originalRotationX)));
                    break;

                case Axis.AxisRotationOrder.YZX:
                    this.originalAxisRotationMatrix = Matrix.Multiply(Matrix.Multiply(Matrix.RotationY(DegreeToRadians(this.originalRotationY)),
                                                           Matrix.RotationZ(DegreeToRadians(this.originalRotationZ))),
                                                           Matrix.RotationX(DegreeToRadians(this.originalRotationX)));
                    break;

                case Axis.AxisRotationOrder.YXZ:
                    this.originalAxisRotationMatrix = Matrix.Multiply(Matrix.Multiply(Matrix.RotationY(DegreeToRadians(this.originalRotationY)),
                                                           Matrix.RotationX(DegreeToRadians(this.originalRotationX))),
                                                           Matrix.RotationZ(DegreeToRadians(this.originalRotationZ)));
                    break;

                case Axis.AxisRotationOrder.XYZ:
                    this.originalAxisRotationMatrix = Matrix.Multiply(Matrix.Multiply(Matrix.RotationX(DegreeToRadians(this.originalRotationX)),
                                                           Matrix.RotationY(DegreeToRadians(this.originalRotationY))),
                                                           Matrix.RotationZ(DegreeToRadians(this.originalRotationZ)));
                    break;

                case Axis.AxisRotationOrder.XZY:
                    this.originalAxisRotationMatrix = Matrix.Multiply(Matrix.Multiply(Matrix.RotationX(DegreeToRadians(this.originalRotationX)),
                                                           Matrix.RotationZ(DegreeToRadians(this.originalRotationZ))),
                                                           Matrix.RotationY(DegreeToRadians(this.originalRotationY)));
                    break;

                default:
                    // An unrecognised rotation order starts the drag from no rotation.
                    this.originalAxisRotationMatrix = Matrix.Identity;
                    break;
            }

            // Retrieve View Ray to calcluate start Point
            Ray viewRay;
            // The start ray uses the same Mapping* state that MouseMoveProcessing uses, so the
            // start and current angles can be compared.
            if (VRenderer3DTransformationGizmo.CalculateViewRay(device, this.MappingWorld, this.MappingView, this.MappingProjection, this.MappingViewport, mouseLocation, out viewRay) == false)
            {
                return false;
            }

            // Setup current angle
            if (this.activeSelection == SelectionType.Center)
            {
                // The screen-aligned axes must exist before MapScreenSpaceToAngle runs, because it
                // builds its plane from them; they then stay fixed for the rest of the drag.
                this.ComputeScreenAlignedMapping(device, out this.screenAlignedMappingAxisX, out this.screenAlignedMappingAxisY);
                // A previous angle of 0 yields the raw atan2 value in (-180, 180], and setting
                // startAngle equal to currentAngle makes the first delta zero.
                this.startAngle = this.currentAngle = this.MapScreenSpaceToAngle(device, viewRay, 0.0f);
            }
            else if (this.bUsingOrthogonalMapping)
            {
                // Find the location on the mapping surface 
                this.startAngle = this.currentAngle = this.MapOrtogonalViewToAngle(device, viewRay, 0.0f);
            }
            else
            {
                // Find the location on the mapping surface 
                this.startAngle = this.currentAngle = this.MapObjectSpaceToAngle(device, viewRay, 0.0f);
            }

            // True lets MouseDownProcessing keep the selection; the only false return is a failed
            // start ray.
            return true;
        }

        /// <summary>
        /// Check for degrade to Orthogonal mapping mode
        /// </summary>
        /// <param name="device"></param>
        /// <param name="viewingRay"></param>
        /// <returns></returns>
        private bool CheckForOrthogonalMapping(VDevice device, Ray viewingRay)
        {
            // The ray is in the mapping frame, so its direction is compared with the ring's local
            // axis; normalising makes the dot product the cosine of the angle between them.
            Vector3 viewDirection = viewingRay.Direction;
            viewDirection.Normalize();
            Vector3 axis;
            switch (this.activeSelection)
            {
                case SelectionType.xAxis:
                    axis = new Vector3(1.0f, 0.0f, 0.0f);
                    break;
                case SelectionType.yAxis:
                    axis = new Vector3(0.0f, 1.0f, 0.0f);
                    break;
                case SelectionType.zAxis:
                    axis = new Vector3(0.0f, 0.0f, 1.0f);
                    break;
                default:
                    // Only axis rings can be seen edge-on; any other selection keeps normal
                    // mapping.
                    return false;
            }

            // calculate the angle between the camera direction and the axis
            if (Math.Abs(Vector3.Dot(viewDirection, axis)) > VRenderer3DRotationGizmo.ORTHOGONAL_ANGLE_THRESHOLD)
            {
                // A cosine above the threshold means the view is far enough from perpendicular to
                // the axis for the ring plane to be intersected; looking straight down the X axis
                // gives 1 and stays with ring-plane mapping.
                return false;
            }

            // set the various matrices for use during mouse move events
            this.orthogonalMappingAxis = Vector3.Cross(axis, viewDirection);
            this.orthogonalMappingAxis.Normalize();
            // The camera-facing plane through the origin, with this normal, is the one
            // MapOrtogonalViewToAngle intersects.
            this.orthogonalMappingPlaneNormal = viewDirection;
            // The unit axis is lengthened by its length in the gizmo rendering frame, which
            // changes how far along it the clamp to ±1 in MapOrtogonalViewToAngle is reached.
            this.orthogonalMappingAxis *= Vector3.TransformNormal(Vector3.TransformNormal(this.orthogonalMappingAxis, this.MappingWorld), Matrix.Invert(this.WorldForGizmoRendering)).Length();

            return true;
        }

        /// <summary>
        /// Mapping on Muse position to Radial degree in Axis rotation mode
        /// </summary>
        /// <param name="device"></param>
        /// <param name="viewingRay"></param>
        /// <param name="previousAngle"></param>
        /// <returns></returns>
        private float MapObjectSpaceToAngle(VDevice device, Ray viewingRay, float previousAngle)
        {
            float lambda = 0.0f;
            Vector3 localIntersectionPoint;
            // Each axis ring lies in the local plane where its own coordinate is zero; lambda is
            // the ray parameter at which Position + Direction·lambda reaches that plane.
            switch (this.activeSelection)
            {
                case SelectionType.xAxis:
                    lambda = -viewingRay.Position.X / viewingRay.Direction.X;
                    // A negative lambda puts the plane behind the ray origin, and 0 degrees is
                    // returned in that case.
                    if (lambda < 0.0f)
                    {
                        return 0.0f; //no intersection point
                    }
                    localIntersectionPoint = viewingRay.Position + viewingRay.Direction * lambda;
                    // X uses the hit's (Y, Z), Y uses (Z, X) and Z uses (X, Y). This cyclic order
                    // makes each ring's angle grow the same way around its axis; a hit at (0, 0,
                    // 1) on the X ring gives atan2(1, 0) = 90 degrees.
                    return MapLocalPointToRadialMapping(localIntersectionPoint.Y, localIntersectionPoint.Z, previousAngle);

                case SelectionType.yAxis:
                    lambda = -viewingRay.Position.Y / viewingRay.Direction.Y;
                    if (lambda < 0.0f)
                    {
                        return 0.0f; //no intersection point
                    }
                    localIntersectionPoint = viewingRay.Position + viewingRay.Direction * lambda;
                    return MapLocalPointToRadialMapping(localIntersectionPoint.Z, localIntersectionPoint.X, previousAngle);

                // The default case also covers zAxis and any other selection.
                default:
                    lambda = -viewingRay.Position.Z / viewingRay.Direction.Z;
                    if (lambda < 0.0f)
                    {
                        return 0.0f; //no intersection point
                    }
                    localIntersectionPoint = viewingRay.Position + viewingRay.Direction * lambda;
                    return MapLocalPointToRadialMapping(localIntersectionPoint.X, localIntersectionPoint.Y, previousAngle);
            }
        }

        /// <summary>
        /// Mapping on Muse position to Radial degree in Center mode
        /// </summary>
        /// <param name="device"></param>
        /// <param name="viewingRay"></param>
        /// <param name="previousAngle"></param>
        /// <returns></returns>
        private float MapScreenSpaceToAngle(VDevice device, Ray viewingRay, float previousAngle)
        {
            // intersect the ray with the mapping plane (which goes through the worldspace origin)
            Vector3 normal = Vector3.Cross(this.screenAlignedMappingAxisX, this.screenAlignedMappingAxisY);
            // Ray-plane intersection for a plane through the origin with normal n: P −
            // D·(P·n)/(D·n).
            Vector3 intersectingPoint = viewingRay.Position - viewingRay.Direction * Vector3.Dot(viewingRay.Position, normal) / Vector3.Dot(viewingRay.Direction, normal);
            
            // transform it into rotation-local space
            float X = Vector3.Dot(intersectingPoint, this.screenAlignedMappingAxisX);
            // Projecting the hit onto the two screen-aligned axes gives 2D coordinates whose angle
            // is the rotation about the plane normal.
            float Y = Vector3.Dot(intersectingPoint, this.screenAlignedMappingAxisY);

            return MapLocalPointToRadialMapping(X, Y, previousAngle);
        }

        /// <summary>
        /// Mapping on Muse position to Radial degree in Ortho mode
        /// </summary>
        /// <param name="device"></param>
        /// <param name="viewingRay"></param>
        /// <param name="previousAngle"></param>
        /// <returns></returns>
        private float MapOrtogonalViewToAngle(VDevice device, Ray viewingRay, float previousAngle)
        {
            // intersect the ray with the camera-facing plane (which goes through the origin)
            Vector3 intersectingPointOnPlane = viewingRay.Position - viewingRay.Direction * Vector3.Dot(viewingRay.Position, orthogonalMappingPlaneNormal) / Vector3.Dot(viewingRay.Direction, orthogonalMappingPlaneNormal);

            // impose the positional constraints, useful for the Y axis, to prevent the mouse from strattling on the far side of the radial
            float adjustedY = Math.Max(-1.0f, Math.Min(1.0f, Vector3.Dot(intersectingPointOnPlane, orthogonalMappingAxis)));

            // compute the new angle
            float effectiveAngle = VRenderer3DRotationGizmo.MapLocalPointToRadialMapping(adjustedY, (float)Math.Sqrt(1.0f - (adjustedY * adjustedY)), previousAngle);

            // The clamped position along the mapping axis is the first coordinate and sqrt(1 − y²)
            // ≥ 0 the second, so the raw angle lies in [0, 180]. A position of 1 gives 0, 0.5
            // gives 60, 0 gives 90 and −1 gives 180 degrees.
            return effectiveAngle;
        }

        /// <summary>
        /// Mapping on Muse position to Radial degree
        /// </summary>
        /// <param name="localPositionX"></param>
        /// <param name="localPositionY"></param>
        /// <param name="previousAngle"></param>
        /// <returns></returns>
        private static float MapLocalPointToRadialMapping(float localPositionX, float localPositionY, float previousAngle)
        {
            // compute the angle 
            if (Math.Abs(localPositionX) < 0.00001f && Math.Abs(localPositionY) < 0.00001f)
            {
                // Near the origin, atan2 jumps widely between tiny moves, so such points return 0
                // whatever previousAngle is.
                return 0.0f; // avoid taking the arc tan of ~0, which will cause a spike. 
            }

            // atan2 gives (-180, 180] in degrees; the rest places it on the turn previousAngle is
            // on, so the angle grows continuously past ±180.
            float effectiveAngle = (float)(Math.Atan2(localPositionY, localPositionX) / Math.PI * 180.0f);

            // the above c.y, cx takes care of singular poin tproblems, when dividing a number by 0
            // detect large jumps by comparing against the previous position
            // adjust according to ange trends
            float previousAngleInRemainder = previousAngle % 360.0f;

            // C# % keeps the dividend's sign, so the remainder lies in (-360, 0] in this branch
            // and in [0, 360) in the positive one.
            if (previousAngle < 0.0f)
            {
                if (effectiveAngle >= 90.0f && effectiveAngle <= 180.0f && (previousAngleInRemainder <= -90.0f || previousAngleInRemainder >= 0.0f) ||
                    (previousAngleInRemainder >= -270.0f && previousAngleInRemainder <= -180.0f && effectiveAngle >= 0.0f && effectiveAngle <= 90.0f) ||
                    (previousAngleInRemainder >= -360.0f && previousAngleInRemainder <= -270.0f && effectiveAngle >= -90.0f))
                {
                    // A jump across ±180 moves one extra turn down: with previousAngle −170 and a
                    // raw 170, Truncate gives 0, so the result is (0 − 1)·360 + 170 = −190.
                    effectiveAngle = ((float)Math.Truncate(previousAngle / 360.0f) - 1.0f) * 360.0f + effectiveAngle;
                }
                else
                {
                    // Otherwise it stays on the same turn: for −400, Truncate(−1.11) = −1, so a
                    // raw −45 becomes −360 − 45 = −405.
                    effectiveAngle = ((float)Math.Truncate(previousAngle / 360.0f)) * 360.0f + effectiveAngle;
                }
            }
            else if (previousAngle > 0.0f)
            {
                if (effectiveAngle <= -90.0f && effectiveAngle >= -180.0f && (previousAngleInRemainder >= 90.0f || previousAngleInRemainder <= 0.0f) ||
                    (previousAngleInRemainder <= 270.0f && previousAngleInRemainder >= 180.0f && effectiveAngle <= 0.0f && effectiveAngle >= -90.0f) ||
                    (previousAngleInRemainder <= 360.0f && previousAngleInRemainder >= 270.0f && effectiveAngle <= 90.0f))
                {
                    // Mirror case: previousAngle 170 and a raw −170 give (0 + 1)·360 − 170 = 190.
                    effectiveAngle = ((float)(Math.Truncate(previousAngle / 360.0f)) + 1.0f) * 360.0f + effectiveAngle;
                }
                else
                {
                    // Same turn: previousAngle 400 and a raw 45 give 1·360 + 45 = 405.
                    effectiveAngle = ((float)(Math.Truncate(previousAngle / 360.0f))) * 360.0f + effectiveAngle;
                }
            }

            // A previousAngle of exactly 0 skips both branches and returns the raw atan2 value.
            return effectiveAngle;
        }

        /// <summary>
        /// Draw Gizmo Rotatinon Ring
        /// </summary>
        /// <param name="renderer"></param>
        /// <param name="device"></param>
        /// <param name="bFrontPass"></param>
        /// <param name="axis"></param>
        protected override void DrawGizmo(VRenderer renderer, VDevice device, bool bFrontPass, Axis axis)
        {
            // Materials and all five geometries are built together on the first draw after
            // construction or after ReleaseGeometry; the flag is set before building.
            if (this.isGeometryInitialized == false)
            {
                this.isGeometryInitialized = true; 

                // The line colours below are read from xAxisMaterial, yAxisMaterial and
                // zAxisMaterial, so materials are generated first.
                this.GenerateMaterials();

                // One outer ring mesh serves all three axis rings and one small ring mesh serves
                // all three centre circles; the outer ring gets four times the centre ring's
                // segments.
                VRenderer3DTransformationGizmo.GenerateRingGeometry(device, tessellationLevel * 4, 1.0f, 0.98f, 0.1f, out this.outerRingGeo);
                VRenderer3DTransformationGizmo.GenerateRingGeometry(device, tessellationLevel, VRenderer3DTransformationGizmo.CENTER_AREA_RADIUS, 0.18f, 0.04f, out this.centerRingGeo);

                // The highlight lines bake their axis colour and alpha into vertex colours, which
                // is why the Draw methods switch to vertex-colour mode for them. Each call
                // overwrites the shared vertex and face count fields.
                VRenderer3DTransformationGizmo.GenerateLineGeometry(device, 100000.0f, new Zalrafen.Kernel.Engine.Vector4(ref this.xAxisMaterial.Diffuse, this.xAxisMaterial.Alpha), out this.axisXHighlightGeo, out this.axisHighlightNumberOfVertices, out this.axisHighlightNumberOfFaces);
                VRenderer3DTransformationGizmo.GenerateLineGeometry(device, 100000.0f, new Zalrafen.Kernel.Engine.Vector4(ref this.yAxisMaterial.Diffuse, this.yAxisMaterial.Alpha), out this.axisYHighlightGeo, out this.axisHighlightNumberOfVertices, out this.axisHighlightNumberOfFaces);
                VRenderer3DTransformationGizmo.GenerateLineGeometry(device, 100000.0f, new Zalrafen.Kernel.Engine.Vector4(ref this.zAxisMaterial.Diffuse, this.zAxisMaterial.Alpha), out this.axisZHighlightGeo, out this.axisHighlightNumberOfVertices, out this.axisHighlightNumberOfFaces);
            }

            // Calculate View Scale for transpalency missing bug
            var viewScale = device.RenderSetupBaseViewport.Width / ((float)device.ScreenViewport.Width);

            Matrix multipliedWorldMatrix;

            // Aligned drawing nests the ring frames as in MouseDownProcessing, drawing each ring
            // before the next rotation is prepended. Every frame is rescaled with
            // AdjustWorldMatrixToUnitScale and viewScale.
            if (this.IsPropertyAligned && axis != null)
            {
                Matrix offsetWorld;
                offsetWorld = Matrix.Translation(axis.RotationCenterX, axis.RotationCenterY, axis.RotationCenterZ);
                multipliedWorldMatrix = Matrix.Multiply(offsetWorld, this.World);
                switch(axis.RotationOrder)
                {
                    // For ZXY the Y ring is drawn in the offset frame, X after Y's rotation is
                    // prepended, and Z after X's is added too, so the innermost Z ring carries all
                    // three rotations.
                    case Axis.AxisRotationOrder.ZXY:
                        DrawAxisY(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationY(axis.RotationY / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        DrawAxisX(device,bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationX(axis.RotationX / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        DrawAxisZ(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));

                        break;
                    case Axis.AxisRotationOrder.ZYX:
                        DrawAxisX(device,bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationX(axis.RotationX / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        DrawAxisY(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationY(axis.RotationY / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        DrawAxisZ(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));

                        break;
                    case Axis.AxisRotationOrder.YZX:
                        DrawAxisX(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationX(axis.RotationX / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        DrawAxisZ(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationZ(axis.RotationZ / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        DrawAxisY(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));
                        
                        break;
                    // Here Z is the outermost ring and Y the innermost; the other orders follow
                    // their names the same way.
                    case Axis.AxisRotationOrder.YXZ:
                        DrawAxisZ(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationZ(axis.RotationZ / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        DrawAxisX(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationX(axis.RotationX / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        DrawAxisY(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));
                        break;
                    case Axis.AxisRotationOrder.XYZ:
                        DrawAxisZ(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationZ(axis.RotationZ / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        DrawAxisY(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationY(axis.RotationY / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        DrawAxisX(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));
                        break;
                    case Axis.AxisRotationOrder.XZY:
                        DrawAxisY(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationY(axis.RotationY / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        DrawAxisZ(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));

                        multipliedWorldMatrix = Matrix.Multiply(Matrix.RotationZ(axis.RotationZ / 180.0f * 3.14159265f), multipliedWorldMatrix);
                        DrawAxisX(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(multipliedWorldMatrix, viewScale));
                        break;

                    // An unknown rotation order draws no axis rings, only the centre below.
                    default:

                        break;

                }

            }
            else
            {
                // Unaligned or axis-less rings all use the gizmo rendering frame; with no axis
                // object bHasAxis is false and every ring gets the inactive material.
                DrawAxisX(device, bFrontPass, axis != null, this.WorldForGizmoRendering);
                DrawAxisY(device, bFrontPass, axis != null, this.WorldForGizmoRendering);
                DrawAxisZ(device, bFrontPass, axis != null, this.WorldForGizmoRendering);
            }

            if (this.IsPropertyAligned && axis != null)
            {
                // The aligned centre uses only the rotation-centre offset, with no ring rotation,
                // as in the centre pick.
                this.DrawCenter(device, bFrontPass, axis != null, this.AdjustWorldMatrixToUnitScale(Matrix.Multiply(Matrix.Translation(axis.RotationCenterX, axis.RotationCenterY, axis.RotationCenterZ), this.World), viewScale));
            }
            else
            {
                this.DrawCenter(device, bFrontPass, axis != null, this.WorldForGizmoRendering);
            }
        }

        /// <summary>
        /// Draw X Axis
        /// </summary>
        /// <param name="device"></param>
        /// <param name="bFrontPass"></param>
        /// <param name="bHasAxis"></param>
        /// <param name="renderFrame"></param>
        private void DrawAxisX(VDevice device, bool bFrontPass, bool bHasAxis, Matrix renderFrame)
        {
            // The X ring is drawn at 0.98 of the frame scale, the Z ring at 0.99 and the Y ring at
            // full size, so the three rings have slightly different radii.
            const float transparencyModifier = 0.98f;
            // Colour is shown only when an axis object exists and this ring is selected or nothing
            // is selected; otherwise blending is switched on and the grey inactive material is
            // used.
            if (((this.activeSelection == SelectionType.xAxis) || (this.activeSelection == SelectionType.None)) && bHasAxis)
            {
                device.GfxState.SetMtrl(ref this.xAxisMaterial);
            }
            else
            {
                // draw in gray scale
                device.GfxState.BlendEnable = true;
                device.GfxState.SetMtrl(ref this.inactiveMaterial);
            }

            // The ring mesh lies around local Z, since the Z ring draws it unrotated, so a quarter
            // turn about Y makes it the ring around X.
            device.World = Matrix.Multiply(Matrix.RotationY((float)(0.5f * Math.PI)), Matrix.Multiply(Matrix.Scaling(transparencyModifier, transparencyModifier, transparencyModifier), renderFrame));
            this.CacheAndSetState(device.GfxState);
            this.outerRingGeo.Draw(VertexFormat.PositionNormal, -1, 0.0f);
            // On the front pass blending is switched off after the ring; on the other pass it
            // stays as set for the draws that follow.
            if (bFrontPass)
            {
                device.GfxState.BlendEnable = false; // no longer need alpha;
            }

            if (this.activeSelection == SelectionType.xAxis)
            {
                // The highlight line is drawn unrotated for X. Lighting is off and the colour
                // source is vertex colour so the baked axis colour shows, and both are restored
                // afterwards for later draws.
                device.World = renderFrame;
                device.GfxState.LightEnable = false;
                device.GfxState.VertexColorMode = VertexColorMode.D3DMCS_COLOR1;
                this.CacheAndSetState(device.GfxState);
                this.axisXHighlightGeo.Draw(VertexFormat.PositionNormal, -1, 0.0f);
                device.GfxState.VertexColorMode = VertexColorMode.D3DMCS_MATERIAL;
                device.GfxState.LightEnable = true;
            }
        }

        /// <summary>
        /// Draw Y Axis
        /// </summary>
        /// <param name="device"></param>
        /// <param name="bFrontPass"></param>
        /// <param name="bHasAxis"></param>
        /// <param name="renderFrame"></param>
        private void DrawAxisY(VDevice device, bool bFrontPass, bool bHasAxis, Matrix renderFrame)
        {
            if (((this.activeSelection == SelectionType.yAxis) || (this.activeSelection == SelectionType.None)) && bHasAxis)
            {
                device.GfxState.SetMtrl(ref this.yAxisMaterial);
            }
            else
            {
                // draw in gray scale
                device.GfxState.BlendEnable = true;
                device.GfxState.SetMtrl(ref this.inactiveMaterial);
            }

            // A quarter turn about X tilts the ring mesh into the plane around Y.
            device.World = Matrix.Multiply(Matrix.RotationX((float)(0.5f * Math.PI)), renderFrame);
            this.CacheAndSetState(device.GfxState);
            this.outerRingGeo.Draw(VertexFormat.PositionNormal, -1, 0.0f);

            if (bFrontPass)
            {
                device.GfxState.BlendEnable = false; // no longer need alpha;
            }

            if (this.activeSelection == SelectionType.yAxis)
            {
                // A quarter turn about Z turns the highlight line, which lies along X unrotated,
                // onto the Y axis.
                device.World = Matrix.Multiply(Matrix.RotationZ((float)(0.5f * Math.PI)), renderFrame);
                device.GfxState.LightEnable = false;
                device.GfxState.VertexColorMode = VertexColorMode.D3DMCS_COLOR1;
                this.CacheAndSetState(device.GfxState);
                this.axisYHighlightGeo.Draw(VertexFormat.PositionNormal, -1, 0.0f);
                device.GfxState.VertexColorMode = VertexColorMode.D3DMCS_MATERIAL;
                device.GfxState.LightEnable = true;
            }

        }

        /// <summary>
        /// Draw Z Axis
        /// </summary>
        /// <param name="device"></param>
        /// <param name="bFrontPass"></param>
        /// <param name="bHasAxis"></param>
        /// <param name="renderFrame"></param>
        private void DrawAxisZ(VDevice device, bool bFrontPass, bool bHasAxis, Matrix renderFrame)
        {
            if (((this.activeSelection == SelectionType.zAxis) || (this.activeSelection == SelectionType.None)) && bHasAxis)
            {
                device.GfxState.SetMtrl(ref this.zAxisMaterial);
            }
            else
            {
                // draw in gray scale
                device.GfxState.BlendEnable = true;
                device.GfxState.SetMtrl(ref this.inactiveMaterial);
            }

            // The Z ring uses the mesh unrotated at 0.99 scale; the multiply by Identity leaves
            // the scale as it is.
            device.World = Matrix.Multiply(Matrix.Multiply(Matrix.Scaling(0.99f, 0.99f, 0.99f), Matrix.Identity), renderFrame);
            this.CacheAndSetState(device.GfxState);
            this.outerRingGeo.Draw(VertexFormat.PositionNormal, -1, 0.0f);

            if (bFrontPass)
            {
                device.GfxState.BlendEnable = false; // no longer need alpha;
            }

            if (this.activeSelection == SelectionType.zAxis)
            {
                // A quarter turn about Y turns the highlight line from X onto the Z axis.
                device.World = Matrix.Multiply(Matrix.RotationY((float)(0.5f*Math.PI)), renderFrame);
                device.GfxState.LightEnable = false;
                device.GfxState.VertexColorMode = VertexColorMode.D3DMCS_COLOR1;
                this.CacheAndSetState(device.GfxState);
                this.axisZHighlightGeo.Draw(VertexFormat.PositionNormal, -1, 0.0f);
                device.GfxState.VertexColorMode = VertexColorMode.D3DMCS_MATERIAL;
                device.GfxState.LightEnable = true;
            }

        }

        /// <summary>
        /// Draw Center Circle
        /// </summary>
        /// <param name="device"></param>
        /// <param name="bFrontPass"></param>
        /// <param name="bHasAxis"></param>
        /// <param name="renderFrame"></param>
        private void DrawCenter(VDevice device, bool bFrontPass, bool bHasAxis, Matrix renderFrame)
        {
            // The centre uses the same colour rule as the rings: coloured when an axis exists and
            // the centre is selected or nothing is.
            if (((this.activeSelection == SelectionType.Center) || (this.activeSelection == SelectionType.None)) && bHasAxis)
            {
                device.GfxState.SetMtrl(ref this.centerMaterial);
            }
            else
            {
                // draw in gray scale
                device.GfxState.BlendEnable = true;
                device.GfxState.SetMtrl(ref this.inactiveMaterial);
            }

            // The small ring is drawn three times, unrotated and then turned a quarter about Y and
            // about X, giving one circle in each coordinate plane.
            device.World = renderFrame;
            this.CacheAndSetState(device.GfxState);
            this.centerRingGeo.Draw(VertexFormat.PositionNormal, -1, 0.0f);

            device.World = Matrix.Multiply(Matrix.RotationY((float)(0.5f * Math.PI)), renderFrame);
            this.CacheAndSetState(device.GfxState);
            this.centerRingGeo.Draw(VertexFormat.PositionNormal, -1, 0.0f);

            device.World = Matrix.Multiply(Matrix.RotationX((float)(0.5f * Math.PI)), renderFrame);
            this.CacheAndSetState(device.GfxState);
            this.centerRingGeo.Draw(VertexFormat.PositionNormal, -1, 0.0f);

            // Blending is reset only on the front pass, as for the rings.
            if (bFrontPass)
            {
                device.GfxState.BlendEnable = false; // no longer need alpha;
            }
        }

        /// <summary>
        /// Release Geometry
        /// </summary>
		public override void ReleaseGeometry()
        {
            // All five handles are destroyed together; clearing the flag makes the next DrawGizmo
            // rebuild them and regenerate the materials.
            this.outerRingGeo.Destroy();
            this.centerRingGeo.Destroy();
            this.axisXHighlightGeo.Destroy();
            this.axisYHighlightGeo.Destroy();
            this.axisZHighlightGeo.Destroy();

            this.isGeometryInitialized = false;
        }
    }
}

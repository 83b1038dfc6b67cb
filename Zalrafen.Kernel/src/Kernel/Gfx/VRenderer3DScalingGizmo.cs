using System;
using SlimDX;
using Vector3 = SlimDX.Vector3;
using System.Drawing;
using Zalrafen.Kernel.Engine;
using Zalrafen.Config;

namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Represents a VRenderer3DScalingGizmo that scales an Axis with Mouse Messages
    /// </summary>
    public class VRenderer3DScalingGizmo : VRenderer3DTransformationGizmo
    {
        #region Member Variables and Constants


        /// <summary>
        /// This tessellation level is used for both the axis mesh and the ring mesh.
        /// </summary>
        private const int tessellationLevel = 36;

        private GeometryHandle scalingAxisGeo;
        private GeometryHandle centerRingGeo;
        private GeometryHandle axisXHighlightGeo;
        private GeometryHandle axisYHighlightGeo;
        private GeometryHandle axisZHighlightGeo;

        private UInt16 axisHighlightNumberOfVertices;
        private UInt16 axisHighlightNumberOfFaces;

        private Vector3 primaryMappingAxis;
        private Vector3 secondaryMappingAxis;
        private Vector3 startPoint;

        #endregion Member Variables and Constants

        #region Constructor
    
        /// <summary>
        /// Initializes a new instance of the VRenderer3DScalingGizmo class.
        /// </summary>
        public VRenderer3DScalingGizmo() : base()
        {
            // The geometry is built lazily on the first DrawGizmo, when a device is available.
            isGeometryInitialized = false;
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Processes a mouse down event
        /// </summary>
        /// <param name="device">The Device, to be used for calculating the view ray</param>
        /// <param name="location">Mouse Position</param>
        protected override void MouseDownProcessing(VDevice device,
                                                    Point location,
                                                    GizmoInstance gizmoInstance)
        {
            Ray ray;
            Boolean success = CalculateViewRay(device, WorldForGizmoRendering, View, Projection, Viewport, location, out ray);

            if (!success)
            {
                return;
            }

            // Hit test the scaling axis and rings.

            float distance;


            // A miss is turned into float.MaxValue so the centre can never win the nearest-hit
            // comparison below.
            if (!BoundingSphere.Intersects(new BoundingSphere(Vector3.Zero, CENTER_AREA_RADIUS), ray, out distance))
            {
                distance = float.MaxValue;
            }


            float distanceTry;
            // A ray that passes within 0.02 of the origin starts no drag, even when it also hits
            // the centre sphere or an axis.
            if (BoundingSphere.Intersects(new BoundingSphere(Vector3.Zero, 0.02f), ray, out distanceTry))
            {
                return;
            }

            // An axis counts as hit through either its end knob (sphere of radius 0.12 at 0.9) or
            // its shaft (a 0.1 thick box from CENTER_AREA_RADIUS to 1.0). When the sphere misses,
            // distanceTry holds the box result.
            if (!BoundingSphere.Intersects(new BoundingSphere(new Vector3(0.9f, 0, 0), 0.12f), ray, out distanceTry) &&
                !BoundingBox.Intersects(new BoundingBox(new Vector3(CENTER_AREA_RADIUS, -0.05f, -0.05f), new Vector3(1.0f, 0.05f, 0.05f)), ray, out distanceTry))
            {
                distanceTry = float.MaxValue;
            }

            float distanceX = distanceTry;


            if (!BoundingSphere.Intersects(new BoundingSphere(new Vector3(0, 0.9f, 0), 0.12f), ray, out distanceTry) &&
                !BoundingBox.Intersects(new BoundingBox(new Vector3(-0.05f, CENTER_AREA_RADIUS, -0.05f), new Vector3(0.05f, 1.0f, 0.05f)), ray, out distanceTry))
            {
                distanceTry = float.MaxValue;
            }

            float distanceY = distanceTry;


            if (!BoundingSphere.Intersects(new BoundingSphere(new Vector3(0, 0, 0.9f), 0.12f), ray, out distanceTry) &&
                !BoundingBox.Intersects(new BoundingBox(new Vector3(-0.05f, -0.05f, CENTER_AREA_RADIUS), new Vector3(0.05f, 0.05f, 1.0f)), ray, out distanceTry))
            {
                distanceTry = float.MaxValue;
            }

            float distanceZ = distanceTry;


            SelectionType selection = SelectionType.None;


            // The nearest hit wins. Because each test uses a strict "<", an exact tie keeps the
            // earlier candidate, in the order Center, X, Y, Z.
            float distanceNearest = float.MaxValue;

            if (distance < distanceNearest)
            {
                distanceNearest = distance;
                selection = SelectionType.Center;
            }

            if (distanceX < distanceNearest)
            {
                distanceNearest = distanceX;
                selection = SelectionType.xAxis;
            }

            if (distanceY < distanceNearest)
            {
                distanceNearest = distanceY;
                selection = SelectionType.yAxis;
            }

            if (distanceZ < distanceNearest)
            {
                distanceNearest = distanceZ;
                selection = SelectionType.zAxis;
            }


            if (selection == SelectionType.None)
            {
                // Nothing has been hit, so exit.
                return;
            }


            // This records whether the axis was created by this press, so later code can tell a
            // fresh axis from an existing one.
            ActiveAxisCreated = false;

            if (gizmoInstance.m_axis == null)
            {
                CreateAxis(gizmoInstance);

                if (gizmoInstance.m_axis == null)
                {
                    return;
                }

                ActiveAxisCreated = true;
            }

            // Axis has been hit, so remember the axis and the selection type.
            ActiveAxis = gizmoInstance.m_axis;
            activeSelection = selection;

            // Set the mapping system for mouse move processing.
            SetMappingSystem();

            // Initialize the Mapping
            if (!InitializeMapping(device, location))
            {
                // A failed mapping leaves no active drag, so the following mouse moves change
                // nothing.
                ActiveAxis = null;
                activeSelection = SelectionType.None;
            };

        }

        /// <summary>
        /// Process a Mouse Move event. Calculates the scaling value.
        /// </summary>
        /// <param name="device">The Device, to be used for calculating the view ray</param>
        /// <param name="location">Mouse position.</param>
        protected override void MouseMoveProcessing(VDevice device, Point location)
        {
            float mouse = 0;
            float origin = 0;

            // calculate scaling depending on selection type
            if (activeSelection == SelectionType.Center
                || activeSelection == SelectionType.xAxis
                || activeSelection == SelectionType.yAxis
                || activeSelection == SelectionType.zAxis)
            {

                /// <summary>
                /// Do the grunt work: intersect the mouse view ray with the mapping plane and project it onto the mapping axes.
                /// Note: Latter isn't necessary, we just need the mapping axis amongst the calculations.
                /// </summary>


                // Calculate the View-Ray with the Mapping world/view/projection
                Ray ray;

                // The ray is intersected with the plane through the origin that is spanned by the
                // two mapping axes: P - D * (P·n / D·n). For example, P=(0,0,5), D=(0,0,-1) and
                // n=(0,0,1) give t=-5, so the hit point is (0,0,0).
                Boolean success = CalculateViewRay(device, MappingWorld, MappingView, MappingProjection, MappingViewport, location, out ray);

                if (!success)
                {
                    return;
                }

                // Calculate the normal of Primary and Secondary Mapping Axis
                Vector3 mappingAxisNormal = Vector3.Cross(primaryMappingAxis, secondaryMappingAxis);

                // Calc the least square distance of the ray to the central point (0, 0, 0) for projection purpose
                Vector3 leastSquareDistance = ray.Position - (ray.Direction * (Vector3.Dot(ray.Position, mappingAxisNormal) / Vector3.Dot(ray.Direction, mappingAxisNormal)));

                // calc the Mouse and Origin value
                // Note: As the intial point and the current point are within the same plane use the MappingAxis' for value calculation.
                if (activeSelection == SelectionType.Center)
                {
                    // For the centre, the scale factor is the ratio of the current in-plane
                    // distance from the origin to the distance at press time. For example, an
                    // origin of 0.5 and a mouse value of 0.75 give a ratio of 1.5, so a scaling of
                    // 2 becomes 3.00.
                    mouse = (float)Math.Sqrt(Vector3.Dot(leastSquareDistance, primaryMappingAxis) * Vector3.Dot(leastSquareDistance, primaryMappingAxis) +
                                                Vector3.Dot(leastSquareDistance, secondaryMappingAxis) * Vector3.Dot(leastSquareDistance, secondaryMappingAxis));

                    origin = (float)Math.Sqrt(Vector3.Dot(startPoint, primaryMappingAxis) * Vector3.Dot(startPoint, primaryMappingAxis) +
                                                Vector3.Dot(startPoint, secondaryMappingAxis) * Vector3.Dot(startPoint, secondaryMappingAxis));
                }
                else
                {
                    // For an axis, the signed projection is used, so a drag past the centre to the
                    // other side yields a negative ratio and therefore a negative scale.
                    mouse = Vector3.Dot(leastSquareDistance, primaryMappingAxis);

                    origin = Vector3.Dot(startPoint, primaryMappingAxis);
                }


                // Calculate the resulting scale factors, use rounding to get a nicer (2 digit, 3 digit or whole number) value
                float xAxisOffset;
                float yAxisOffset;
                float zAxisOffset;

                // Shift+Ctrl shrinks the change a hundredfold: a ratio of 1.5 becomes a factor of
                // 1.005, so a scaling of 2 becomes 2.01.
                if (ShiftModifierActive && ControlModifierActive)
                {
                    // 3 digit accuracy = 0.001f
                    xAxisOffset = (float)Math.Round(originalScalingX * (1 + (((mouse / origin) - 1) / 100)), 3);
                    yAxisOffset = (float)Math.Round(originalScalingY * (1 + (((mouse / origin) - 1) / 100)), 3);
                    zAxisOffset = (float)Math.Round(originalScalingZ * (1 + (((mouse / origin) - 1) / 100)), 3);
                }
                else if (ControlModifierActive)
                {
                    // 2 digit accuracy = 0.01f
                    xAxisOffset = (float)Math.Round(originalScalingX * (1 + (((mouse / origin) - 1) / 10)), 2);
                    // Ctrl shrinks the change tenfold: a ratio of 1.5 becomes 1.05, so a scaling
                    // of 2 becomes 2.10.
                    yAxisOffset = (float)Math.Round(originalScalingY * (1 + (((mouse / origin) - 1) / 10)), 2);
                    zAxisOffset = (float)Math.Round(originalScalingZ * (1 + (((mouse / origin) - 1) / 10)), 2);
                }
                else if (ShiftModifierActive)
                {
                    // 0 digit accuracy, whole numbers
                    xAxisOffset = (float)Math.Round(originalScalingX * mouse / origin, 0);
                    // Math.Round uses banker's rounding here, so 2.5 becomes 2 while 2.8 becomes
                    // 3.
                    yAxisOffset = (float)Math.Round(originalScalingY * mouse / origin, 0);
                    zAxisOffset = (float)Math.Round(originalScalingZ * mouse / origin, 0);
                }
                else
                {
                    // Standard 2 digit accuracy
                    xAxisOffset = (float)Math.Round(originalScalingX * mouse / origin, 2);
                    yAxisOffset = (float)Math.Round(originalScalingY * mouse / origin, 2);
                    zAxisOffset = (float)Math.Round(originalScalingZ * mouse / origin, 2);
                }


                // change property on the active axis.
                switch (activeSelection)
                {
                    // Only the centre selection writes all three components. Each axis selection
                    // writes just its own component, even though all three values are computed.
                    case SelectionType.Center:
                        ChangePropertyOnActiveAxis("ScalingX", xAxisOffset);
                        ChangePropertyOnActiveAxis("ScalingY", yAxisOffset);
                        ChangePropertyOnActiveAxis("ScalingZ", zAxisOffset);
                        break;
                    case SelectionType.xAxis:
                        ChangePropertyOnActiveAxis("ScalingX", xAxisOffset);
                        break;
                    case SelectionType.yAxis:
                        ChangePropertyOnActiveAxis("ScalingY", yAxisOffset);
                        break;
                    case SelectionType.zAxis:
                        ChangePropertyOnActiveAxis("ScalingZ", zAxisOffset);
                        break;
                }
            }
        }

        /// <summary>
        /// This function initialises the mapping axes. Mapping axes are two orthonormal axes that lie within the plane the
        /// mouse is moved on (translate) or rotated around (rotate). A parameterised view ray (see gmtl library)
        /// can be intersected with the plane of the mapping axes so that the intersection point can be projected onto
        /// the mapping system.
        /// Mapping world/view/projection/viewport are not required, but they help verifying that it did actually work (see MouseMove).
        /// </summary>
        /// <param name="device">The Device, to be used for calculating the view ray</param>
        /// <param name="mousePosition">The mouse position at the time of initialisation.</param>
        /// <returns>success, true if successful, otherwise false.</returns>
        protected override bool InitializeMapping(VDevice device, Point mousePosition)
        {
            // Out ray is to get the direction amongst others only.
            Ray ray;
            if (!CalculateViewRay(device, WorldForGizmoRendering, View, Projection, Viewport, mousePosition, out ray))
            {
                return false;
            }


            switch (activeSelection)
            {
                case SelectionType.Center:

                    // Mapping axes need to be set up so that they are perpendicular to the view ray.
                    ComputeScreenAlignedMapping(device, out secondaryMappingAxis, out primaryMappingAxis);

                    break;

                case SelectionType.xAxis:
                    // Mapping plain needs to contain XAxis because scaling is done along this axis.
                    primaryMappingAxis = new Vector3(1, 0, 0);
                    // The secondary axis is the other axis that forms a plane whose normal is
                    // closest to the view ray. For example, a ray that is mostly along Z picks Y,
                    // giving the XY plane. If both components are equal or below 0.00001, the ray
                    // runs along X and the selection is dropped.
                    if (Math.Abs(ray.Direction.Z) > 0.00001f && Math.Abs(ray.Direction.Z) > Math.Abs(ray.Direction.Y))
                    {
                        secondaryMappingAxis = new Vector3(0, 1, 0);
                    }
                    else if (Math.Abs(ray.Direction.Y) > 0.00001f && Math.Abs(ray.Direction.Y) > Math.Abs(ray.Direction.Z))
                    {
                        secondaryMappingAxis = new Vector3(0, 0, 1);
                    }

                    // If the mouse view ray aligns with Axis, the camera is probably viewing the scales from the top or bottom. This means no scaling operation is possible.
                    else
                    {
                        activeSelection = SelectionType.None;
                    }

                    break;

                case SelectionType.yAxis:
                    // Mapping plain needs to contain YAxis because scaling is done along this axis.
                    primaryMappingAxis = new Vector3(0, 1, 0);
                    // This follows the same rule with Y as the primary axis: a mostly Z ray picks
                    // X, and a mostly X ray picks Z.
                    if (Math.Abs(ray.Direction.Z) > 0.00001f && Math.Abs(ray.Direction.Z) > Math.Abs(ray.Direction.X))
                    {
                        secondaryMappingAxis = new Vector3(1, 0, 0);
                    }
                    else if (Math.Abs(ray.Direction.X) > 0.00001f && Math.Abs(ray.Direction.X) > Math.Abs(ray.Direction.Z))
                    {
                        secondaryMappingAxis = new Vector3(0, 0, 1);
                    }

                    // If the mouse view ray aligns with Axis, the camera is probably viewing the scales from the top or bottom. This means no scaling operation is possible.
                    else
                    {
                        activeSelection = SelectionType.None;
                    }

                    break;
                case SelectionType.zAxis:
                    // Mapping plain needs to contain ZAxis because scaling is done along this axis.
                    primaryMappingAxis = new Vector3(0, 0, 1);
                    // This follows the same rule with Z as the primary axis: a mostly X ray picks
                    // Y, and a mostly Y ray picks X.
                    if (Math.Abs(ray.Direction.X) > 0.00001f && Math.Abs(ray.Direction.X) > Math.Abs(ray.Direction.Y))
                    {
                        secondaryMappingAxis = new Vector3(0, 1, 0);
                    }
                    else if (Math.Abs(ray.Direction.Y) > 0.00001f && Math.Abs(ray.Direction.Y) > Math.Abs(ray.Direction.X))
                    {
                        secondaryMappingAxis = new Vector3(1, 0, 0);
                    }

                    // If the mouse view ray aligns with Axis, the camera is probably viewing the scales from the top or bottom. This means no scaling operation is possible.
                    else
                    {
                        activeSelection = SelectionType.None;
                    }

                    break;
            }

            // Intersection point of mouse ray with viewing plane represent the starting point.
            Ray mappingRay;
            // The start point is taken with the mapping matrices, the same ones
            // MouseMoveProcessing uses, so that mouse and origin are measured in one space.
            CalculateViewRay(device, MappingWorld, MappingView, MappingProjection, MappingViewport, mousePosition, out mappingRay);

            // Calculate the normal of Primary and Secondary Mapping Axis
            Vector3 mappingAxisNormal = Vector3.Cross(primaryMappingAxis, secondaryMappingAxis);

            // This uses the same plane intersection as MouseMoveProcessing. The scale ratio is
            // measured against this point.
            startPoint = mappingRay.Position - (mappingRay.Direction * (Vector3.Dot(mappingRay.Position, mappingAxisNormal) / Vector3.Dot(mappingRay.Direction, mappingAxisNormal)));

            return true;
        }

        /// <summary>
        /// Responsible for drawing the Gizmo
        /// </summary>
        /// <param name="renderer">The renderer, which should be used for drawing</param>
        /// <param name="device">The device, which should be used for drawing</param>
        /// <param name="bFrontPass">Determines if it is the first pass over the gizmo</param>
        /// <param name="axis">The axis which is related to the gizmo (may be null)</param>
        protected override void DrawGizmo(VRenderer renderer, VDevice device, Boolean bFrontPass, Zalrafen.Basics.Axis axis)
        {


            /// <summary>
            /// First check if the geometry is already initalized
            /// </summary>
            if (!isGeometryInitialized)
            {
                // The flag is set first, and ReleaseGeometry clears it, which makes generation
                // happen once per release cycle.
                isGeometryInitialized = true;

                GenerateMaterials();

                /// <summary>
                /// Generate the geometry for the scaling axis
                /// </summary>
                GenerateScalingAxisGeometry(device, tessellationLevel, out scalingAxisGeo);

                /// <summary>
                /// Generate the geometry for the rings
                /// </summary>
                GenerateRingGeometry(device, tessellationLevel, CENTER_AREA_RADIUS, 0.18f, 0.04f, out centerRingGeo);

                // All three line geometries write the same vertex and face count fields, so those
                // fields keep the values from the last call.
                GenerateLineGeometry(device,
                                     100000f,
                                     new Zalrafen.Kernel.Engine.Vector4(ref xAxisMaterial.Diffuse, xAxisMaterial.Alpha),
                                     out axisXHighlightGeo,
                                     out axisHighlightNumberOfVertices,
                                     out axisHighlightNumberOfFaces);

                GenerateLineGeometry(device,
                                     100000f,
                                     new Zalrafen.Kernel.Engine.Vector4(ref yAxisMaterial.Diffuse, yAxisMaterial.Alpha),
                                     out axisYHighlightGeo,
                                     out axisHighlightNumberOfVertices,
                                     out axisHighlightNumberOfFaces);

                GenerateLineGeometry(device,
                                     100000f,
                                     new Zalrafen.Kernel.Engine.Vector4(ref zAxisMaterial.Diffuse, zAxisMaterial.Alpha),
                                     out axisZHighlightGeo,
                                     out axisHighlightNumberOfVertices,
                                     out axisHighlightNumberOfFaces);

            }

            /// <summary>
            /// Draw the x-axis
            /// </summary>
            if (activeSelection == SelectionType.xAxis || activeSelection == SelectionType.None)
            {
                // Without an axis, every part is drawn blended with the inactive material.
                if (axis == null)
                {
                    device.GfxState.BlendEnable = true;
                    device.GfxState.SetMtrl(ref inactiveMaterial);
                }
                else
                {
                    device.GfxState.SetMtrl(ref xAxisMaterial);
                }
            }
            else
            {
                // While a different part is being dragged, this axis is drawn blended with the
                // inactive material.
                device.GfxState.BlendEnable = true;
                device.GfxState.SetMtrl(ref inactiveMaterial);
            }

            device.World = WorldForGizmoRendering;
            CacheAndSetState(device.GfxState);
            scalingAxisGeo.Draw(VertexFormat.XYZ, -1);

            if (bFrontPass)
            {
                // After the front pass, blending is switched off before the next part is drawn.
                device.GfxState.BlendEnable = false;    // This prevents rendering objects behind it
            }

            if (activeSelection == SelectionType.xAxis)
            {
                // The highlight line is drawn unlit with its vertex colours. Lighting and vertex
                // colour mode are restored afterwards so the following parts are lit normally.
                device.GfxState.LightEnable = false;
                device.GfxState.VertexColorMode = VertexColorMode.Diffuse;

                CacheAndSetState(device.GfxState);
                axisXHighlightGeo.Draw(VertexFormat.XYZ, -1);

                device.GfxState.VertexColorMode = VertexColorMode.Off;
                device.GfxState.LightEnable = true;
            }


            /// <summary>
            /// Draw the y-axis
            /// </summary>
            if (activeSelection == SelectionType.yAxis || activeSelection == SelectionType.None)
            {
                if (axis == null)
                {
                    device.GfxState.BlendEnable = true;
                    device.GfxState.SetMtrl(ref inactiveMaterial);
                }
                else
                {
                    device.GfxState.SetMtrl(ref yAxisMaterial);
                }
            }
            else
            {
                device.GfxState.BlendEnable = true;
                device.GfxState.SetMtrl(ref inactiveMaterial);
            }

            // One axis mesh serves all three axes: a Z rotation of +90 degrees maps X onto Y.
            device.World = Matrix.Multiply(Matrix.RotationZ(DegToRad(90.0f)), WorldForGizmoRendering);
            CacheAndSetState(device.GfxState);
            scalingAxisGeo.Draw(VertexFormat.XYZ, -1);

            if (bFrontPass)
            {
                device.GfxState.BlendEnable = false;    // This prevents rendering objects behind it
            }

            if (activeSelection == SelectionType.yAxis)
            {
                device.GfxState.LightEnable = false;
                device.GfxState.VertexColorMode = VertexColorMode.Diffuse;
                CacheAndSetState(device.GfxState);

                axisYHighlightGeo.Draw(VertexFormat.XYZ, -1);

                device.GfxState.VertexColorMode = VertexColorMode.Off;
                device.GfxState.LightEnable = true;
            }


            /// <summary>
            /// Draw the z-axis
            /// </summary>
            if (activeSelection == SelectionType.zAxis || activeSelection == SelectionType.None)
            {
                if (axis == null)
                {
                    device.GfxState.BlendEnable = true;
                    device.GfxState.SetMtrl(ref inactiveMaterial);
                }
                else
                {
                    device.GfxState.SetMtrl(ref zAxisMaterial);
                }
            }
            else
            {
                device.GfxState.BlendEnable = true;
                device.GfxState.SetMtrl(ref inactiveMaterial);
            }

            // A Y rotation of -90 degrees maps the X axis mesh onto Z.
            device.World = Matrix.Multiply(Matrix.RotationY(DegToRad(-90.0f)), WorldForGizmoRendering);
            CacheAndSetState(device.GfxState);
            scalingAxisGeo.Draw(VertexFormat.XYZ, -1);

            if (bFrontPass)
            {
                device.GfxState.BlendEnable = false;    // This prevents rendering objects behind it
            }

            if (activeSelection == SelectionType.zAxis)
            {
                device.GfxState.LightEnable = false;
                device.GfxState.VertexColorMode = VertexColorMode.Diffuse;
                CacheAndSetState(device.GfxState);

                axisZHighlightGeo.Draw(VertexFormat.XYZ, -1);

                device.GfxState.VertexColorMode = VertexColorMode.Off;
                device.GfxState.LightEnable = true;
            }

            /// <summary>
            /// Render the 3 circles now (half transparent)
            /// </summary>
            if (activeSelection == SelectionType.Center || activeSelection == SelectionType.None)
            {
                if (axis == null)
                {
                    device.GfxState.BlendEnable = true;
                    device.GfxState.SetMtrl(ref inactiveMaterial);
                }
                else
                {
                    device.GfxState.SetMtrl(ref centerMaterial);
                }
            }
            else
            {
                device.GfxState.BlendEnable = true;
                device.GfxState.SetMtrl(ref inactiveMaterial);
            }

            device.World = WorldForGizmoRendering;
            CacheAndSetState(device.GfxState);
            centerRingGeo.Draw(VertexFormat.XYZ | VertexFormat.IndexShort, -1);

            // The one ring mesh is drawn three times, rotated into three perpendicular planes,
            // using the material chosen above.
            device.World = Matrix.Multiply(Matrix.RotationY(DegToRad(90.0f)), WorldForGizmoRendering);
            CacheAndSetState(device.GfxState);
            centerRingGeo.Draw(VertexFormat.XYZ | VertexFormat.IndexShort, -1);

            device.World = Matrix.Multiply(Matrix.RotationX(DegToRad(90.0f)), WorldForGizmoRendering);
            CacheAndSetState(device.GfxState);
            centerRingGeo.Draw(VertexFormat.XYZ | VertexFormat.IndexShort, -1);

            if (bFrontPass)
            {
                device.GfxState.BlendEnable = false;    // This prevents rendering objects behind it
            }


            // The render states cached while drawing are flushed at the end of each draw call.
            EngineApi.FlushStateCache(FlushFlags.All);
        }

        /// <summary>
        /// Responsible for releasing the allocated resources by the gizmo
        /// </summary>
        public override void ReleaseGeometry()
        {
            /// <summary>
            /// Release the geometry
            /// </summary>
            scalingAxisGeo.Destroy();
            centerRingGeo.Destroy();
            axisXHighlightGeo.Destroy();
            axisYHighlightGeo.Destroy();
            axisZHighlightGeo.Destroy();

            // Clearing the flag makes the next DrawGizmo regenerate the materials and all
            // geometry.
            isGeometryInitialized = false;
        }

        #endregion Methods
    }
}

/*
 * Provides the scene node for a volume and uses the volume's local box for picking. A screen pick
 * scales normalized x and y into viewport pixels, unprojects a near-to-far ray into object space,
 * intersects it with the box and reports the projected depth. A touch pick casts the touch ray,
 * marches a gravity-bent path of short rays, or tests whether the controller lies inside the box,
 * depending on the mode. Every path fetches the box through GetBoundingBoxData and gives up when
 * the result is not a Box. Any hit farther than closestFoundZ is dropped.
 */
namespace Zalrafen.Basics {
  using SlimDX;
  using Zalrafen.Kernel;
  using Zalrafen.Kernel.CModel;
  using Zalrafen.Kernel.Engine;
  using Zalrafen.Kernel.Gfx;
  using Zalrafen.Kernel.Input;
  using Zalrafen.Kernel.IO;
  using Zalrafen.Kernel.Sys;
  using Zalrafen.Kernel.Tools;
  using Vector3 = SlimDX.Vector3;
  using Vector2 = SlimDX.Vector2;

  partial class VVolume {
    private class ABS : AbsNode, IAbsGeometry, IAbsBaseExt, IAbsBase, IAbsGesture, IRayIntersection {
      /// <summary>
      /// Typed reference to the owning volume, used for its Site when choosing the viewport.
      /// </summary>
      private VVolume volume;

      public ABS(VVolume vVolume) : base(vVolume) {
        volume = vVolume;
      }

      /// <summary>
      /// The Geometry flag is cleared before InvalidateGeometry runs, so a later validation does
      /// nothing until the group is invalidated again. While the node is manually blocked, the flag
      /// stays set and is handled on a later pass.
      /// </summary>
      protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked) {
        if (!manualBlocked && (InvalidGroups & AbsGroup.Geometry) != 0) {
          InvalidGroups &= ~AbsGroup.Geometry;
          InvalidateGeometry();
        }
      }

      /// <summary>
      /// Returns false when the device is neither filtered nor set to render unfiltered.
      /// </summary>
      protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context) {
        if (!device.IsFiltered && !device.RenderUnfiltered) return false;
        return true;
      }

      public bool FindIntersection(VDevice device, float x, float y, float closestFoundZ, bool onlyBoundingVolumes,
                                   out float zDepth, out Vector3 worldPosition) {
        Vector3 position = new Vector3(float.NaN, float.NaN, float.NaN);
        zDepth = float.NaN;
        worldPosition = new Vector3(float.NaN, float.NaN, float.NaN);

        // retrieve local bounding box
        BBData boundingBoxData = new BBData();
        if (!((VVolume)Linkable).GetBoundingBoxData(ref boundingBoxData) || 
            boundingBoxData.Type != AbsBoundingBoxType.Box) {
          return false;
        }

        // retrieve the transformation
        Matrix worldTransform = RetrieveAbsoluteWorldMatrix(false);
        Matrix projectionTransform = RetrieveAbsoluteProjectionMatrix(false, device);
        Matrix viewTransform = RetrieveAbsoluteViewMatrix(false);

        // In cluster preview mode on the local machine for this pipe, the cluster preview viewport
        // scales x and y; otherwise the device's cluster viewport does.
        Viewport viewport;
        // the preview is used only in cluster preview mode
        if (MachineManager.LocalInternal[volume.Site.PipeIndexPositive].RenderSetupMode == VRenderSetupMode.ClusterPreview) {
          viewport = MachineManager.LocalInternal[volume.Site.PipeIndexPositive].RenderSetup.ClusterPreviewViewport;
        }
        else {
          viewport = device.RenderSetupClusterViewport;
        }
        
        Viewport absoluteViewport = RetrieveAbsoluteViewport(false, device, true);
        
        // x and y are fractions of that viewport: x = 0.5 on a 1920-pixel-wide viewport gives 960.
        // The pixel point must then fall inside the node's absolute viewport.
        Vector2 normalized = new Vector2(x * viewport.Width, y * viewport.Height);
        if (normalized.X < absoluteViewport.X || normalized.X > absoluteViewport.X + absoluteViewport.Width ||
          normalized.Y < absoluteViewport.Y || normalized.Y > absoluteViewport.Y + absoluteViewport.Height) {
          position = new Vector3(float.NaN, float.NaN, float.NaN);
          worldPosition = new Vector3(float.NaN, float.NaN, float.NaN);
          return false;
        }
        position.X = normalized.X; 
        position.Y = normalized.Y;

        // Negative pixels are rejected even when the absolute viewport starts below zero.
        if (normalized.X < 0 || normalized.Y < 0) return false;

        // Depths 0 and 1 are the near and far planes. Unprojecting through projection, view and
        // world puts both points in the box's object space.
        Vector3 start = new Vector3(normalized.X, normalized.Y, 0);
        Vector3 end = new Vector3(normalized.X, normalized.Y, 1f);

        start = VMath.Unproject(start, absoluteViewport, projectionTransform, viewTransform, worldTransform);
        // end becomes the direction vector from the near point to the far point rather than a
        // position.
        end = VMath.Unproject(end, absoluteViewport, projectionTransform, viewTransform, worldTransform) - start;

        float distance = -1.0f;

        if (!BoundingBox.Intersects(new BoundingBox(boundingBoxData.V1, boundingBoxData.V2), new Ray(start, Vector3.Normalize(end)), out distance)) {
          return false;
        }
        // With the direction normalized, Ray.Intersects returns the distance in object space units;
        // dividing by end.Length() turns it into a fraction of the near-to-far span, so 0 is the
        // near plane and 1 is the far plane.
        distance = distance / end.Length();

        // The hit point lies on the unnormalized near-to-far vector at the fraction computed
        // above.
        Vector3 intersectPointInObjectSpace = start + end * distance;

        // Projecting the hit back through world, view and projection gives a screen depth in the 0
        // to 1 range, which is the value compared with closestFoundZ.
        Matrix composedMatrix = Matrix.Multiply(worldTransform, Matrix.Multiply(viewTransform, projectionTransform));
        position = Vector3.Project(intersectPointInObjectSpace, absoluteViewport.X, absoluteViewport.Y, absoluteViewport.Width, absoluteViewport.Height, 0f, 1f, composedMatrix);
        
        // no need to search for a closer raytrace object - there is no such
        if (position.Z > closestFoundZ) {
          position = new Vector3(float.NaN, float.NaN, float.NaN);
          worldPosition = new Vector3(float.NaN, float.NaN, float.NaN);
          return false;
        }

        // z must not exceed 1
        if (position.Z > 1) {
          position = new Vector3(float.NaN, float.NaN, float.NaN);
          worldPosition = new Vector3(float.NaN, float.NaN, float.NaN);
          return false;
        }

        zDepth = position.Z;
        // zDepth is the projected screen depth, while worldPosition is the hit transformed out of
        // object space.
        worldPosition = Vector3.TransformCoordinate(intersectPointInObjectSpace, worldTransform);
        return true;
      }

      /// <summary>
      /// zDepth means different things per mode: a fraction of the ray in the Raytrace modes, a
      /// distance from the path start in BoundingVolumeRayPath, and the value BoxIntersect.IsInside
      /// reports for the controller test.
      /// </summary>
      public bool FindIntersection(VDevice device, DeviceMultiTouch.TouchEventEntry teEntry, float closestFoundZ, bool onlyBoundingVolumes,
                                   out float zDepth, out Vector3 worldPosition) {
        // Unlike the screen version, worldPosition starts at zero rather than NaN.
        worldPosition = Vector3.Zero;
        zDepth = float.NaN;

        if (teEntry.IntersectMode == TouchMethodEnum.BoundingVolumeNone)
          return false;

        Matrix worldTransform = RetrieveAbsoluteWorldMatrix(false);

        // retrieve local bounding box
        BBData boundingBoxData = new BBData();
        if (!((VVolume)Linkable).GetBoundingBoxData(ref boundingBoxData) ||
           boundingBoxData.Type != AbsBoundingBoxType.Box) {
          return false;
        }

        Vector3 v1 = boundingBoxData.V1;
        Vector3 v2 = boundingBoxData.V2;

        // TouchMethodEnum.Raytrace or TouchMethodEnum.RaytraceMax
        if (teEntry.IntersectMode == TouchMethodEnum.Raytrace || teEntry.IntersectMode == TouchMethodEnum.RaytraceMax) {
          Vector3 touchStart = new Vector3(), touchEnd = new Vector3();
          // Both vectors come back in the box's object space. touchEnd serves as the ray
          // direction, and its length is the unit for the fraction computed below.
          teEntry.GetRayVectorsInObjectSpace(ref worldTransform, ref touchStart, ref touchEnd);

          float distance = -1.0f;
          if (!BoundingBox.Intersects(new BoundingBox(v1, v2), new Ray(touchStart, Vector3.Normalize(touchEnd)), out distance)) {
            return false;
          }
          
          // The hit distance becomes a fraction of touchEnd. RaytraceMax then caps it with Range,
          // and anything farther than closestFoundZ is rejected.
          distance = distance / touchEnd.Length();

          // verify min or max distance
          if (teEntry.IntersectMode == TouchMethodEnum.RaytraceMax && distance > teEntry.Range)
            return false;

          if (distance > closestFoundZ)
            return false;

          zDepth = distance;

          Vector3 intersectPointInObjectSpace = touchStart + touchEnd * distance;
          worldPosition = Vector3.TransformCoordinate(intersectPointInObjectSpace, worldTransform);
          return true;

        }
        // TouchMethodEnum.BoundingVolumeRayPath 
        else if (teEntry.IntersectMode == TouchMethodEnum.BoundingVolumeRayPath) {
          // A fresh entry for the same touch and state carries the short segment rays, so teEntry
          // is left untouched.
          DeviceMultiTouch.TouchEventEntry rayPathEntry = new DeviceMultiTouch.TouchEventEntry(teEntry.Touch, teEntry.State);
          Matrix teMatrix = rayPathEntry.TouchMatrix;

          // The path starts at the matrix translation row and heads along its third row.
          Vector3 position = new Vector3(teMatrix.M41, teMatrix.M42, teMatrix.M43);
          Vector3 direction = new Vector3(teMatrix.M31, teMatrix.M32, teMatrix.M33);
          float range = teEntry.Range;
          // The drop grows with the square of the travelled fraction. With Gravity 0.1 and Range
          // 10, yOffsetCalculated is -10, so at t = 0.5 the path has sunk by 2.5.
          float yOffsetCalculated = -teEntry.Gravity * range * range;

          const int iterations = 64;

          // The path is split into 64 straight segments; segment i runs from t = i/64 to t =
          // (i+1)/64.
          for (int i = 0; i < iterations; i++) {
            float pos = (float)i / (float)(iterations);
            float nextPos = (float)(i + 1) / (float)(iterations);

            // interpolate...
            Vector3 start = position + direction * range * pos;
            start.Y += yOffsetCalculated * pos * pos;

            Vector3 end = position + direction * range * nextPos;
            end.Y += (yOffsetCalculated * nextPos * nextPos);

            Vector3 v = end - start;
            float length = v.Length();
            Vector3 n = Vector3.Normalize(end - start);
            // Each segment is written into the matrix as a start point and unit direction, and
            // MakeLimitedRay caps the ray at the segment's length.
            teMatrix.M41 = start.X;
            teMatrix.M42 = start.Y;
            teMatrix.M43 = start.Z;
            teMatrix.M31 = n.X;
            teMatrix.M32 = n.Y;
            teMatrix.M33 = n.Z;

            rayPathEntry.MakeLimitedRay(ref teMatrix, length);

            // Segments are tested one at a time and the first hit wins, so segments farther along
            // the path are never tested once one hits.
            if (FindIntersection(device, rayPathEntry, closestFoundZ, onlyBoundingVolumes, out zDepth, out worldPosition)) {
              // The reported depth becomes the straight-line distance from the path start to the
              // hit, not the length along the curve.
              v = worldPosition - position;
              zDepth = v.Length();
              return true;
            }
          }
          return false;
        }

        // remaining modes: test whether the controller position lies inside the box
        Vector3 position2 = teEntry.ControllerPosition;
        // On a hit, worldPosition stays the controller's own position; only the outside case
        // resets it to zero.
        worldPosition = position2;

        // The inverted world matrix moves the controller into object space, where the box corners
        // are defined.
        Matrix tempMat = worldTransform;
        tempMat.Invert();

        position2 = Vector3.TransformCoordinate(ref position2, ref tempMat);

        float distanceToCenter;
        bool isInside = BoxIntersect.IsInside(v1, v2, position2, out distanceToCenter);

        if (!isInside) {
          worldPosition = Vector3.Zero;
          return false;
        }

        // A result farther than closestFoundZ is dropped, but worldPosition keeps the controller
        // position in that case.
        if (distanceToCenter > closestFoundZ)
          return false;

        zDepth = distanceToCenter;
        return true;
      }

      /// <summary>
      /// The node maps no gestures and binds no touches. It accepts every touch type, but its touch
      /// handlers do nothing, so it takes part only in hit testing.
      /// </summary>
      public GestureMappingType GetGestureMappingType() {
        return GestureMappingType.None;
      }

      public bool HasBoundTouch(Touch touch) {
        return false;
      }

      public void ReleaseAllTouches() {
      }

      public bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod) {
        return true;
      }

      public void HandleTouchBegin(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry) {
      }

      public void HandleTouchUpdate(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry) {
      }

      public void HandleTouchRemove(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry, bool isCanceled) {
      }
    }
  }
}

namespace Zalrafen.Fonts
{
  using SDX = SlimDX;
  using System;

  /// <summary>
  /// Holds an edge profile as a list of points and normals in the X/Z plane, plus its bounding box.
  /// Every profile starts at the origin.
  /// </summary>
  public class VBevelCurve
  {
    private BevelVector[] bevelVectors = null;
    private VMeshFontBevel bevelStyle = VMeshFontBevel.None;

    private float minX = 0, minZ = 0;
    private float width = 0, height = 0;

    public BevelVector[] Bevel { get { return this.bevelVectors; } }
    public VMeshFontBevel Style { get { return this.bevelStyle; } }

    public float MinX { get { return this.minX; } }
    public float MinZ { get { return this.minZ; } }

    public float Width { get { return this.width; } }
    public float Height { get { return this.height; } }

    public bool IsEmpty { get { return (this.bevelVectors == null || this.bevelVectors.Length == 0); } }


    /// <summary>
    /// Used only by CreateBevelCurve, which fills the fields directly.
    /// </summary>
    private VBevelCurve() { }

    /// <summary>
    /// The caller's array is kept, not copied, so the origin shift in CheckConsistency also changes
    /// the caller's points.
    /// </summary>
    public VBevelCurve(BevelVector[] bevelVectors)
    {
      this.bevelVectors = bevelVectors;
      this.bevelStyle = VMeshFontBevel.Custom;
      this.CheckConsistency();
    }


    /// <summary>
    /// Always returns true, and an empty or null profile is accepted. If the first point is off the
    /// origin, every point is moved by the same amount. For example, a first point at (2, 0, -1)
    /// moves all points by (-2, 0, +1).
    /// </summary>
    internal bool CheckConsistency()
    {
      if (this.bevelVectors == null || this.bevelVectors.Length == 0)
      {
        // No geometry data provided at all...
        return true;
      }

      double minX = this.bevelVectors[0].Position.X;
      double minZ = this.bevelVectors[0].Position.Z;

      if (minX != 0 || minZ != 0)
      {
        // Not Ok... we need to make sure that the start of the bevel is in the origin...
        for (int i = 0, n = bevelVectors.Length; i < n; i++)
        {
          // shift all the vectors, to match the start position...
          bevelVectors[i].Position.X -= (float)minX;
          bevelVectors[i].Position.Z -= (float)minZ;
        }
      }

      this.CalculateBoundingBox();
      return true;
    }

    /// <summary>
    /// MinX and MinZ can be negative, because only the first point is pinned to the origin.
    /// RectangleBevel, for example, gives MinZ = -height. An empty profile leaves the earlier
    /// values in place.
    /// </summary>
    private void CalculateBoundingBox()
    {
      if (this.bevelVectors == null || this.bevelVectors.Length == 0)
      {
        // No geometry anyway...
        return;
      }

      // The BevelCurve is always drawn from back-to-front, which means from down-to-up...
      int count = this.bevelVectors.Length;
      // The extreme seeds let the first point set both min and max. The guard above ensures there
      // is at least one point.
      float minX = float.MaxValue, maxX = float.MinValue;
      float minZ = float.MaxValue, maxZ = float.MinValue;
      for (int i = 0; i < count; i++)
      {
        if (this.bevelVectors[i].Position.X < minX)
        {
          minX = this.bevelVectors[i].Position.X;
        }
        if (this.bevelVectors[i].Position.X > maxX)
        {
          maxX = this.bevelVectors[i].Position.X;
        }

        if (this.bevelVectors[i].Position.Z < minZ)
        {
          minZ = this.bevelVectors[i].Position.Z;
        }
        if (this.bevelVectors[i].Position.Z > maxZ)
        {
          maxZ = this.bevelVectors[i].Position.Z;
        }
      }

      this.minX = minX;
      this.minZ = minZ;

      this.width = maxX - minX;
      this.height = maxZ - minZ;
    }

    /// <summary>
    /// Moves every point by the last point's X, so the far end lands at X = 0. A quarter circle of
    /// radius r then spans X from -r to 0. MinX and Width keep their earlier values until
    /// CalculateBoundingBox runs again.
    /// </summary>
    private void TransformToInnerBevel()
    {
      // When we want to create an InnerBevel (where the Geometry is drawn around the bevel)
      // we need to shift the HORIZONTAL axis (normally facing up) by the width of the bevel
      // to make sure it's positive oriented along the new normal vector...
      if (this.bevelVectors == null || this.bevelVectors.Length == 0)
      {
        // No geometry anyway...
        return;
      }

      int count = this.bevelVectors.Length;
      float shift = this.bevelVectors[count - 1].Position.X;

      // The BevelVectors are oriented facing away, so every TOP vector should point AWAY from the geometry,
      // meaning the HORIZONTAL should point DOWN, which is NEGATIVE in this case.
      // In order to move the horizontal vectors to point AWAY, we move them by the width of the geometry...
      for (int i = 0; i < count; i++)
      {
        this.bevelVectors[i].Position.X -= shift;
      }

      // The curve should now be positioned in such way that the outside...
      // ... of the curve (the part that should be placed AGAINST the outline geometry) should be in exact 0,0
      // The bevel will stretch to the inside of the geometry...
    }

    /// <summary>
    /// Main entry point, to create the Bevel, attach it to Mesh Style object and be forgotten :)
    /// </summary>
    /// <param name="meshStyle"></param>
    /// <returns>VBevelCurve object correctly oriented to run as separate CCW or CW geometry.
    /// Bevel itself is placed outside the geometry, its start point is in origin, and endpoint is away from the geometry...</returns>
    public static VBevelCurve CreateBevelCurve(VMeshFontStyle meshStyle)
    {
      // A null style gives a null curve, not an empty one.
      if (meshStyle == null || meshStyle.Bevel == VMeshFontBevel.None)
      {
        // No bevel at all...
        return null;
      }

      var bCurve = new VBevelCurve();

      BevelVector[] vectors = null;

      int steps = 0;
      float BEVEL_SIZE = meshStyle.BevelSize * VFontGeneratorMesh.MESH_FONT_EXTRUSION; // Scale it, so it related to the actual Font Size...

      // Only the round styles use steps. An unlisted quality leaves steps at 0, so the arc has
      // just its two end points.
      if (meshStyle.Bevel == VMeshFontBevel.Rounded || meshStyle.Bevel == VMeshFontBevel.RoundedInverse || meshStyle.Bevel == VMeshFontBevel.TopRounded)
      {
        switch (meshStyle.Quality)
        {
          case VFontQuality.Low:
            steps = 2;
            break;
          case VFontQuality.Medium:
            steps = 4;
            break;
          case VFontQuality.High:
            steps = 6;
            break;
          case VFontQuality.VeryHigh:
            steps = 8;
            break;
        }
      }

      // A style not handled here, such as Custom, leaves vectors null, so IsEmpty is true. A
      // factory also returns null when BEVEL_SIZE is zero or negative.
      switch (meshStyle.Bevel)
      {
        case VMeshFontBevel.Bevel30:
          vectors = VBevelVectorsFactory.LinearBevel(30, BEVEL_SIZE);
          break;
        case VMeshFontBevel.Bevel45:
          vectors = VBevelVectorsFactory.LinearBevel(45, BEVEL_SIZE);
          break;
        case VMeshFontBevel.Bevel60:
          vectors = VBevelVectorsFactory.LinearBevel(60, BEVEL_SIZE);
          break;
        case VMeshFontBevel.Rounded:
          vectors = VBevelVectorsFactory.QuarterCircleBevel(BEVEL_SIZE, steps, false);
          break;
        case VMeshFontBevel.RoundedInverse:
          vectors = VBevelVectorsFactory.QuarterCircleBevel(BEVEL_SIZE, steps, true);
          break;
        case VMeshFontBevel.TopRounded:
          // A half circle spans twice the angle of a quarter, so doubling keeps a similar angular
          // spacing. At Medium, 4 steps become 8: a quarter circle gets pi/10 per step and this
          // gets pi/9.
          steps *= 2;
          vectors = VBevelVectorsFactory.HalfCircleBevel(BEVEL_SIZE, steps);
          break;
        case VMeshFontBevel.TopSquare:
          vectors = VBevelVectorsFactory.RectangleBevel(BEVEL_SIZE, BEVEL_SIZE);
          break;
        case VMeshFontBevel.TopTriangle:
          vectors = VBevelVectorsFactory.TriangleBevel(BEVEL_SIZE, BEVEL_SIZE);
          break;
        case VMeshFontBevel.Step1:
          vectors = VBevelVectorsFactory.StepsBevel(1, BEVEL_SIZE, BEVEL_SIZE);
          break;
        case VMeshFontBevel.Step2:
          vectors = VBevelVectorsFactory.StepsBevel(2, BEVEL_SIZE, BEVEL_SIZE);
          break;
        case VMeshFontBevel.Step3:
          vectors = VBevelVectorsFactory.StepsBevel(3, BEVEL_SIZE, BEVEL_SIZE);
          break;
      }

      bCurve.bevelVectors = vectors;
      bCurve.bevelStyle = meshStyle.Bevel;
      // CheckConsistency is not needed here, because every factory profile already starts at (0,
      // 0, 0).
      bCurve.CalculateBoundingBox();

      return bCurve;
    }


    /// <summary>
    /// This class contains factory methods to create geometry for various types of predefined extrusion bevels.
    /// </summary>
    internal static class VBevelVectorsFactory
    {
      /// <summary>
      /// Degrees-to-radians factor, pi/180.
      /// </summary>
      static float RAD = 0.017453292f;

      /// <summary>
      /// Only angles strictly between 0 and 90 are accepted; otherwise null. The profile is one
      /// straight segment, and both ends share its normal.
      /// </summary>
      internal static BevelVector[] LinearBevel(float degrees, float radius)
      {
        if (degrees <= 0 || degrees >= 90) return null;

        var bVectors = new BevelVector[2];

        // the exterior of the bevel should always looks DOWN negative Z, which is -90 will look exactly down...
        float normalZ = (float)Math.Cos((-90 + degrees) * RAD);
        float normalX = (float)Math.Sin((-90 + degrees) * RAD);

        // The radius is accounting for both axes....
        float x2 = (float)Math.Cos(degrees * RAD) * radius;
        float z2 = (float)Math.Sin(degrees * RAD) * radius;

        bVectors[0] = new BevelVector(new SDX.Vector3(0, 0, 0), new SDX.Vector3(normalZ, 0, normalX));
        bVectors[1] = new BevelVector(new SDX.Vector3(x2, 0, z2), new SDX.Vector3(normalZ, 0, normalX));

        return bVectors;
      }


      /// <summary>
      /// Each step adds a riser with normal +X, then a tread with normal -Z. Corner points are
      /// repeated with each normal so the edges stay sharp. With 2 steps of size 1x1 the path runs
      /// (0,0), (0,0.5), (0.5,0.5), (0.5,1), (1,1).
      /// </summary>
      internal static BevelVector[] StepsBevel(int steps, float width, float height)
      {
        // The bevel will be calculated starting from the BACKFRONT, DOWN to UP...
        if (steps <= 0 || width <= 0 || height <= 0) return null;

        var stepsBevelVectors = new BevelVector[steps * 4];

        int stepsIndex = 0;

        float stepXValue = width / (float)steps;
        float stepZValue = height / (float)steps;

        float currentX = 0, currentZ = 0;
        for (int i = 0; i < steps; i++)
        {
          // We look LEFT and from the INSIDE, then simulate Top and External Side CCW...
          BevelVector currentBVector = new BevelVector();

          currentBVector.BevelNormal = new SDX.Vector3(1, 0, 0);
          currentBVector.Position = new SDX.Vector3(currentX, 0, currentZ);
          stepsBevelVectors[stepsIndex++] = currentBVector;

          currentZ += stepZValue;
          currentBVector = new BevelVector();
          currentBVector.BevelNormal = new SDX.Vector3(1, 0, 0);
          currentBVector.Position = new SDX.Vector3(currentX, 0, currentZ);
          stepsBevelVectors[stepsIndex++] = currentBVector;

          currentBVector.BevelNormal = new SDX.Vector3(0, 0, -1);
          currentBVector.Position = new SDX.Vector3(currentX, 0, currentZ);
          stepsBevelVectors[stepsIndex++] = currentBVector;

          currentX += stepXValue;

          currentBVector = new BevelVector();
          currentBVector.BevelNormal = new SDX.Vector3(0, 0, -1);
          currentBVector.Position = new SDX.Vector3(currentX, 0, currentZ);
          stepsBevelVectors[stepsIndex++] = currentBVector;

        }

        return stepsBevelVectors;
      }


      /// <summary>
      /// steps is the number of interior points, so steps = 0 gives a straight chamfer. The convex
      /// arc is centred at (0, 0, r) and the concave arc at (r, 0, 0). Both run from (0, 0) to (r,
      /// r). With steps = 1, the convex middle point is (0.707r, 0, 0.293r).
      /// </summary>
      internal static BevelVector[] QuarterCircleBevel(float radius, int steps, bool concave)
      {
        // The bevel will be calculated starting from the BACKFRONT, DOWN to UP...
        if (radius <= 0 || steps < 0) return null;

        var circleBevelVectors = new BevelVector[steps + 2]; // Need start and end points...

        int index = 0;

        float stepValue = (float)(Math.PI / (2 * (steps + 1)));

        if (!concave)
        {
          float currentAngle = -((float)Math.PI / 2) + stepValue;
          circleBevelVectors[index++] = new BevelVector(new SDX.Vector3(0, 0, 0), new SDX.Vector3(0, 0, -1));
          for (int i = 0; i < steps; i++)
          {
            float normalX = (float)Math.Cos(currentAngle);
            float normalZ = (float)Math.Sin(currentAngle);

            currentAngle += stepValue;

            var currentBVector = new BevelVector();
            currentBVector.Position = new SDX.Vector3(normalX * radius, 0, (normalZ * radius) + radius);
            currentBVector.BevelNormal = new SDX.Vector3(normalX, 0, normalZ);
            circleBevelVectors[index++] = currentBVector;
          }

          circleBevelVectors[index] = new BevelVector(new SDX.Vector3(radius, 0, radius), new SDX.Vector3(1, 0, 0));
        }
        else
        {
          float currentAngle = (float)Math.PI - stepValue;
          circleBevelVectors[index++] = new BevelVector(new SDX.Vector3(0, 0, 0), new SDX.Vector3(1, 0, 0));
          for (int i = 0; i < steps; i++)
          {
            float normalX = (float)Math.Cos(currentAngle);
            float normalZ = (float)Math.Sin(currentAngle);

            currentAngle -= stepValue;

            var currentBVector = new BevelVector();
            currentBVector.Position = new SDX.Vector3((normalX * radius) + radius, 0, (normalZ * radius));
            // Negated so the normal points away from the arc centre. With steps = 1 it is (0.707,
            // 0, -0.707).
            currentBVector.BevelNormal = new SDX.Vector3(-normalX, 0, -normalZ);
            circleBevelVectors[index++] = currentBVector;
          }

          circleBevelVectors[index] = new BevelVector(new SDX.Vector3(radius, 0, radius), new SDX.Vector3(0, 0, -1));
        }

        return circleBevelVectors;
      }

      /// <summary>
      /// Centred at (r, 0, 0) and running from (0, 0) to (2r, 0). Interior angles lie between -pi
      /// and 0, so the arc dips into negative Z. Height therefore never exceeds r.
      /// </summary>
      internal static BevelVector[] HalfCircleBevel(float radius, int steps)
      {
        // The bevel will be calculated starting from the BACKFRONT, DOWN to UP...
        if (radius <= 0 || steps < 0) return null;

        var circleBevelVectors = new BevelVector[2 + steps]; // Need start and end points...

        int index = 0;

        float stepValue = (float)(Math.PI / (steps + 1));

        float currentAngle = -(float)Math.PI + stepValue;
        circleBevelVectors[index++] = new BevelVector(new SDX.Vector3(0, 0, 0), new SDX.Vector3(-1, 0, 0));
        for (int i = 0; i < steps; i++)
        {
          float normalX = (float)Math.Cos(currentAngle);
          float normalZ = (float)Math.Sin(currentAngle);

          currentAngle += stepValue;

          var currentBVector = new BevelVector();
          currentBVector.Position = new SDX.Vector3((normalX * radius) + radius, 0, normalZ * radius);
          currentBVector.BevelNormal = new SDX.Vector3(normalX, 0, normalZ);
          circleBevelVectors[index++] = currentBVector;
        }

        circleBevelVectors[index] = new BevelVector(new SDX.Vector3(2 * radius, 0, 0), new SDX.Vector3(1, 0, 0));

        return circleBevelVectors;
      }

      /// <summary>
      /// The profile drops to -height, so MinZ = -height. Each corner appears twice, once with each
      /// neighbouring side's normal.
      /// </summary>
      internal static BevelVector[] RectangleBevel(float width, float height)
      {
        if (width <= 0 || height <= 0) return null;

        var outlineBevelVectors = new BevelVector[6];

        outlineBevelVectors[0] = new BevelVector(new SDX.Vector3(0, 0, 0), new SDX.Vector3(-1, 0, 0));
        outlineBevelVectors[1] = new BevelVector(new SDX.Vector3(0, 0, -height), new SDX.Vector3(-1, 0, 0));
        outlineBevelVectors[2] = new BevelVector(new SDX.Vector3(0, 0, -height), new SDX.Vector3(0, 0, -1));
        outlineBevelVectors[3] = new BevelVector(new SDX.Vector3(width, 0, -height), new SDX.Vector3(0, 0, -1));
        outlineBevelVectors[4] = new BevelVector(new SDX.Vector3(width, 0, -height), Zalrafen.Kernel.Gfx.Vector3Ex.X);
        outlineBevelVectors[5] = new BevelVector(new SDX.Vector3(width, 0, 0), Zalrafen.Kernel.Gfx.Vector3Ex.X);

        return outlineBevelVectors;
      }

      internal static BevelVector[] TriangleBevel(float width, float height)
      {
        if (width <= 0 || height <= 0) return null;

        var outlineBevelVectors = new BevelVector[4];

        // Halved, so the tip sits at half the requested depth. Width 2 with height 2 puts the tip
        // at (1, 0, -1).
        height /= 2;

        double angle = Math.Atan2(-height, width / 2);

        // Perpendicular to the first side. For the 2x2 example, the first side's normal is
        // (-0.707, 0, -0.707) and the mirrored side's is (0.707, 0, -0.707).
        float normalX = (float)Math.Cos(angle - (Math.PI / 2));
        float normalZ = (float)Math.Sin(angle - (Math.PI / 2));

        outlineBevelVectors[0] = new BevelVector(new SDX.Vector3(0, 0, 0), new SDX.Vector3(normalX, 0, normalZ));
        outlineBevelVectors[1] = new BevelVector(new SDX.Vector3((float)width / 2, 0, -(float)height), new SDX.Vector3(normalX, 0, normalZ));
        outlineBevelVectors[2] = new BevelVector(new SDX.Vector3((float)width / 2, 0, -(float)height), new SDX.Vector3(-normalX, 0, normalZ));
        outlineBevelVectors[3] = new BevelVector(new SDX.Vector3(width, 0, 0), new SDX.Vector3(-normalX, 0, normalZ));


        return outlineBevelVectors;
      }

    }

  }
}

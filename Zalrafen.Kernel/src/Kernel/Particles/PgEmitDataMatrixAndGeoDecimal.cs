/*
 * Two emit-data providers that write position, forward and tangent vectors into the per-particle
 * float records laid out by the data emitter. PgEmitDataMatrix uses each array matrix's fourth,
 * third and second rows as position, forward and tangent, and fills particles past the array with
 * fixed fallback values. PgEmitDataGeoDecimal reads its float array as pairs of latitude and
 * longitude in degrees and places particles on a sphere whose radius and center come from its
 * properties. Past the end of the array it clamps, wraps or writes zeros, and in Cut mode it
 * limits the count emitted.
 */
using System;
using SlimDX;
using Zalrafen.Kernel.CModel;
using System.Drawing.Design;
using System.ComponentModel;
using Zalrafen.Basics;
using Zalrafen.Kernel.Gfx;

using Vector3 = SlimDX.Vector3;
using Vector4 = SlimDX.Vector4;
using Zalrafen.Kernel.Engine;


namespace Zalrafen.Kernel.Particles
{
  [MetaData]
  public class PgEmitDataMatrix : PgEmitDataArray<Matrix>
  {
    public override string DisplayName
    {
      get
      {
        return DN;
      }
    }

    public override string StaticName
    {
      get
      {
        return DN;
      }
    }

    public PgEmitDataMatrix(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    /// <summary>
    /// These three attributes are requested so the layout reserves the position, forward and
    /// tangent slots written below.
    /// </summary>
    internal override ParaEmitDataAttr RequiredAttributes
    {
      get { return ParaEmitDataAttr.UsePos | ParaEmitDataAttr.UseForward | ParaEmitDataAttr.UseTangent; }
    }

    internal override unsafe void UpdateParticleData(int count, ref EmitDataLayout layout, float[] dest)
    {
      int len = 0;
      if (this.data != null)
      {
        len = Math.Min(count, this.data.Length);
        for (int p = 0; p < len; p++)
        {
          // Each particle's record starts at p times the stride; the attribute offsets are
          // relative to that start.
          int offset = p * layout.Stride;
          dest[offset + layout.PosOffset] = this.data[p].M41;
          dest[offset + layout.PosOffset + 1] = this.data[p].M42;
          dest[offset + layout.PosOffset + 2] = this.data[p].M43;

          dest[offset + layout.ForwardOffset] = this.data[p].M31;
          dest[offset + layout.ForwardOffset + 1] = this.data[p].M32;
          dest[offset + layout.ForwardOffset + 2] = this.data[p].M33;

          dest[offset + layout.TangentOffset] = this.data[p].M21;
          dest[offset + layout.TangentOffset + 1] = this.data[p].M22;
          dest[offset + layout.TangentOffset + 2] = this.data[p].M23;
        }
      }

      // Particles past the array, or all of them when data is null, sit at the origin with short
      // vectors along +z for forward and +y for tangent.
      for (int p = len; p < count; p++)
      {
        int offset = p * layout.Stride;
        dest[offset + layout.PosOffset] = 0;
        dest[offset + layout.PosOffset + 1] = 0;
        dest[offset + layout.PosOffset + 2] = 0;

        dest[offset + layout.ForwardOffset] = 0;
        dest[offset + layout.ForwardOffset + 1] = 0;
        dest[offset + layout.ForwardOffset + 2] = 0.1f;

        dest[offset + layout.TangentOffset] = 0;
        dest[offset + layout.TangentOffset + 1] = 0.1f;
        dest[offset + layout.TangentOffset + 2] = 0;
      }
    }
  }

  [MetaData]
  public class PgEmitDataGeoDecimal : PgEmitDataArray<float>
  {
    /// <summary>
    /// Sphere radius, copied into radius by Validate.
    /// </summary>
    [OrdinaryProperty(null, BGroup = BGroup.B, Sort = 20, Group = 2, Default = 1.0f, Min = 0.0f, Max = float.MaxValue, Step = .1f)]
    protected VSingle Radius;

    private float radius;

    [OrdinaryProperty(null, BGroup = BGroup.B, Sort = 25, Group = 2, Default = 0.0f, Min = float.MinValue, Max = float.MaxValue, Step = .1f)]
    protected VSingle CenterX;

    [OrdinaryProperty(null, BGroup = BGroup.B, Sort = 26, Group = 2, Default = 0.0f, Min = float.MinValue, Max = float.MaxValue, Step = .1f)]
    protected VSingle CenterY;

    [OrdinaryProperty(null, BGroup = BGroup.B, Sort = 27, Group = 2, Default = 0.0f, Min = float.MinValue, Max = float.MaxValue, Step = .1f)]
    protected VSingle CenterZ;

    /// <summary>
    /// Sphere center, copied from CenterX, CenterY and CenterZ by Validate.
    /// </summary>
    Vector41 center;

    public override string DisplayName
    {
      get
      {
        return DN;
      }
    }

    public override string StaticName
    {
      get
      {
        return DN;
      }
    }

    public PgEmitDataGeoDecimal(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
    }

    /// <summary>
    /// A change in group B copies the properties into the fields Set reads and marks the data
    /// dirty, so the emitter's next Update rewrites the records.
    /// </summary>
    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      base.Validate(renderer, device, ref groups);
      if (groups.HasFlag(BGroup.B))
      {
        radius = Radius.Value;
        center.x = CenterX.Value;
        center.y = CenterY.Value;
        center.z = CenterZ.Value;
        this.dataChange = true;
      }
    }

    internal override ParaEmitDataAttr RequiredAttributes
    {
      get { return ParaEmitDataAttr.UsePos | ParaEmitDataAttr.UseForward | ParaEmitDataAttr.UseTangent; }
    }

    internal override unsafe void UpdateParticleData(int count, ref EmitDataLayout layout, float[] dest)
    {
      int len = 0;
      // Two floats make one particle, so 7 floats give 3 particles; an odd trailing float is
      // ignored.
      if (data != null)
        len = Math.Min(count, data.Length / 2);
      for (int p = 0; p < len; p++)
      {
        int dp = p * 2;
        Set(layout, dest, p * layout.Stride, data[dp], data[dp + 1]);
      }

      // Clamp repeats the last pair: with 3 pairs and count 5, particles 3 and 4 use pair 2.
      if (beyondArray == BeyondArrayEnum.Clamp && len != 0)
      {
        for (int p = len; p < count; p++)
        {
          int dp = (len - 1) * 2;
          Set(layout, dest, p * layout.Stride, data[dp], data[dp + 1]);
        }
      }
      else if (beyondArray == BeyondArrayEnum.Wrap && len != 0)
      {
        // Wrap cycles the pairs: with 3 pairs and count 5, particles 3 and 4 use pairs 0 and 1.
        for (int p = len; p < count; p++)
        {
          int dp = (p % len) * 2;
          Set(layout, dest, p * layout.Stride, data[dp], data[dp + 1]);
        }
      }
      else
      {
        // With no data, or in any other mode, Set(0, 0) puts the particle at center plus (0, 0,
        // radius) with forward (0, 0, 1) and tangent (0, 1, 0).
        for (int p = len; p < count; p++)
        {
          Set(layout, dest, p * layout.Stride, 0, 0);
        }
      }

      // Only Cut with data limits the emitted count to the pairs read; -1 leaves the count to the
      // other providers.
      this.CurrentCount = (beyondArray == PgEmitDataProvider.BeyondArrayEnum.Cut && len != 0) ? len : -1;
    }

    /// <summary>
    /// Writes one particle at latitude lat and longitude lon, in degrees, on the sphere of the
    /// radius around the center: its position, the outward normal as forward and north as
    /// tangent. Latitude 0, longitude 0 lies on +z, latitude 90 on +y.
    /// </summary>
    void Set(EmitDataLayout layout, float[] dest, int offset, float lat, float lon)
    {
      // The degrees are converted to radians. The normal below has unit length, so radius scales
      // it straight into the position.
      double phi = lat * Math.PI / 180.0, lambda = lon * Math.PI / 180.0;
      float nx = (float)(Math.Cos(phi) * Math.Sin(lambda));
      float ny = (float)Math.Sin(phi);
      float nz = (float)(Math.Cos(phi) * Math.Cos(lambda));

      dest[offset + layout.PosOffset] = center.x + nx * radius;
      dest[offset + layout.PosOffset + 1] = center.y + ny * radius;
      dest[offset + layout.PosOffset + 2] = center.z + nz * radius;

      dest[offset + layout.ForwardOffset] = nx;
      dest[offset + layout.ForwardOffset + 1] = ny;
      dest[offset + layout.ForwardOffset + 2] = nz;

      // This is the derivative of the normal with respect to latitude. It has unit length and is
      // perpendicular to forward, e.g. (0, 1, 0) at latitude 0 and longitude 0.
      dest[offset + layout.TangentOffset] = (float)(-Math.Sin(phi) * Math.Sin(lambda));
      dest[offset + layout.TangentOffset + 1] = (float)Math.Cos(phi);
      dest[offset + layout.TangentOffset + 2] = (float)(-Math.Sin(phi) * Math.Cos(lambda));
    }
  }
}

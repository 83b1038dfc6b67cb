using SlimDX;
using Zalrafen.Kernel.CModel;
using System.Drawing.Design;
using System.Drawing;
using Zalrafen.Basics;
using Zalrafen.Kernel.Gfx;

using Vector3 = SlimDX.Vector3;
using Vector4 = SlimDX.Vector4; 

namespace Zalrafen.Kernel.Particles
{
  /// <summary>
  /// Emits particles whose attributes come from the chosen Data providers, placed by Transform.
  /// Count and PathOut sit in group A.
  /// </summary>
  [MetaData]
  public class PgEmitData : PgEmitFixed, IDynamicIcon
  {
    [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 11, Default = 0, Min = 0, Max = 1000000)]
    protected VInt32 Count;
    private int count;
    [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 12, Default = PathDest.Stateful, PropertyType = typeof(PathDest))]
    protected VInt32 PathOut;

    [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 21),
    PropertyGroupOption(
    typeof(PgEmitDataPos),
    typeof(PgEmitDataPosSingle),
    typeof(PgEmitDataPosRange),
    typeof(PgEmitDataPosArc),
    typeof(PgEmitDataSpeed),
    typeof(PgEmitDataForward),
    typeof(PgEmitDataTangent),
    typeof(PgEmitDataMatrix),
    null,
    typeof(PgEmitDataColorAlpha),
    typeof(PgEmitDataColorAlphaFloat),
    typeof(PgEmitDataColor),
    typeof(PgEmitDataColorFloat),
    typeof(PgEmitDataAlpha),
    null,
    typeof(PgEmitDataSize),
    typeof(PgEmitDataAux),
    typeof(PgEmitDataSpriteRotation),
    typeof(PgEmitDataAnimation),
    null,
    typeof(PgEmitDataRange),
    typeof(PgEmitDataRandom),
    typeof(PgEmitDataMulti),
    typeof(PgEmitDataGeoDecimal), Label = "Data Source"
    )]
    internal VGroupPropertyList<PgEmitDataProvider> Data;
    private IGroupPropertyList<PgEmitDataProvider> data;

    [OrdinaryProperty(null, BGroup = BGroup.B, Sort = 31, OldNames = "Position"),
    PropertyGroupOption(typeof(PgRefMatrixIdentity),
    typeof(PgRefMatrixManual),
    typeof(PgRefMatrixSimpleScale),
    typeof(PgRefMatrixAnchor),
    typeof(PgRefMatrixTransform),
    typeof(PgRefMatrixProperty)
    )]
    internal VGroupProperty<PgRefMatrix> Transform;

    public override string StaticName
    {
      get
      {
        return DN;
      }
    }

    public PgEmitData(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
      // Transform starts as the identity preset, so particles stay untransformed until another
      // preset is picked.
      Transform.SelectPreset<PgRefMatrixIdentity>(null);
    }

    protected override void CreateMembers()
    {
      base.CreateMembers();
    }

    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      base.Validate(renderer, device, ref groups);

      // A change in group A sets both change flags and adds BGroup.pg to the caller's groups. The
      // caller therefore sees a particle-level change as well.
      if (groups.HasFlag(BGroup.A))
      {
        this.changedFlag = true;
        this.changedFlagExtra = true;
        groups = groups | BGroup.pg;
      }
    }

    internal override void AfterInit(ParticleModuleInstance geninst)
    {
      // The cast needs geninst to be this class's Instance, or it throws. Hide2 receives true when
      // the module's Simulation value is nonzero.
      Hide2((uint)((Instance)geninst).Pg.ModuleInfo.Simulation != 0);
    }

    /// <summary>
    /// Per-instance state. Para is a raw pointer, so it is only valid while the memory it points to
    /// stays allocated. Attributes and Layout describe how provider values sit in buffer.
    /// </summary>
    private class Instance : ParticleModuleInstance
    {
      public unsafe ParaEmitData* Para;
      public bool continuousUpdate;

      public ParaEmitDataAttr Attributes;
      public EmitDataLayout Layout;

      public float[] buffer;
    }
    #region IDynamicIcon Members

    public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
    {
      return classIconProvider.GetClassIcon(typeof(PgEmitData));
    }

    #endregion
  }

  /// <summary>
  /// Emits particles from the Geometry chosen in group A, placed by Transform in group B.
  /// </summary>
  [MetaData]
  public class PgEmitNexusMesh : PgEmitFixed, IDynamicIcon
  {
    [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 1),
    PropertyGroupOption(
    typeof(PgRectangle),
    typeof(PgRoundedRectangle),
    typeof(PgCube),
    typeof(PgSphere),
    typeof(PgCircle),
    typeof(PgCylinder),
    typeof(PgCone),
    typeof(PgTorus),
    typeof(PgMeshLoader),
    null,
    typeof(PgGeometryProperty)
    )]
    protected VGroupProperty<PgGeometryBase> Geometry;

    [OrdinaryProperty(null, BGroup = BGroup.B, Sort = 3, OldNames = "Position"),
    PropertyGroupOption(typeof(PgRefMatrixIdentity),
    typeof(PgRefMatrixManual),
    typeof(PgRefMatrixSimpleScale),
    typeof(PgRefMatrixAnchor),
    typeof(PgRefMatrixTransform),
    typeof(PgRefMatrixProperty)
    )]
    internal VGroupProperty<PgRefMatrix> Transform;

    public override string StaticName
    {
      get
      {
        return DN;
      }
    }

    public PgEmitNexusMesh(IGroupProperty groupProperty, PropertyGroupPreset preset)
      : base(groupProperty, preset)
    {
      // Transform starts as the identity preset, the same as in PgEmitData.
      Transform.SelectPreset<PgRefMatrixIdentity>(null);
    }

    VResMesh GeoResource;
    internal override void AfterInit(ParticleModuleInstance geninst)
    {
      // Uses the same Simulation-based Hide2 rule as PgEmitData, and the same cast requirement on
      // geninst.
      Hide2((uint)((Instance)geninst).Pg.ModuleInfo.Simulation != 0);
    }

    private class Instance : ParticleModuleInstance
    {
      public unsafe ParaEmitNexusMesh* Para;
      public bool continuousUpdate;
    }
    #region IDynamicIcon Members

    public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
    {
      // Reuses the class icon of PgEmitMeshVertex, not an icon of its own.
      return classIconProvider.GetClassIcon(typeof(PgEmitMeshVertex));
    }

    #endregion
  }
}

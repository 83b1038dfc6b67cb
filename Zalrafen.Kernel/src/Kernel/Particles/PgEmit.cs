/*
 * Two particle emitter modules that register with a particle stream and write into the parameter
 * blocks the stream hands back. PgEmitData collects its enabled data providers, merges their
 * required attributes into one packed float record per particle, lets each provider write its part
 * into a shared buffer and passes that buffer to its module. PgEmitNexusMesh instead gives its
 * module a mesh handle built from the chosen geometry. Both need Init before Update: Init creates
 * the per-stream Instance and its parameter pointer, and Update rewrites transform and simulation
 * settings only when a property, the matrix or a continuously updating transform calls for it.
 */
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
  [MetaData]
  public class PgEmitData : PgEmitFixed, IDynamicIcon
  {
    /// <summary>
    /// Upper particle count, read once in Init into count, which then sizes the record buffer in
    /// every Update.
    /// </summary>
    [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 11, Default = 0, Min = 0, Max = 1000000)]
    protected VInt32 Count;
    private int count;
    /// <summary>
    /// Stored as an integer and cast to PathDest when Init writes it to the parameter block.
    /// </summary>
    [OrdinaryProperty(null, BGroup = BGroup.A, Sort = 12, Default = PathDest.Stateful, PropertyType = typeof(PathDest))]
    protected VInt32 PathOut;

    /// <summary>
    /// Update walks this list in order and skips null and disabled items. A later provider writes
    /// after an earlier one into the same buffer, so it wins where both write the same floats.
    /// </summary>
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
    /// <summary>
    /// Snapshot of Data taken in Init; while it is null, Update collects no providers.
    /// </summary>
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
      // Starts the transform on the identity preset.
      Transform.SelectPreset<PgRefMatrixIdentity>(null);
    }

    protected override void CreateMembers()
    {
      base.CreateMembers();
    }

    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
    {
      base.Validate(renderer, device, ref groups);

      // A change in group A sets both flags and adds BGroup.pg to the caller's groups.
      // changedFlagExtra seeds dataChange in Update, which forces the records to be rebuilt.
      if (groups.HasFlag(BGroup.A))
      {
        this.changedFlag = true;
        this.changedFlagExtra = true;
        groups = groups | BGroup.pg;
      }
    }

    /// <summary>
    /// Registers the data emitter; the particle count and the path output are set here only.
    /// </summary>
    internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
    {
      var inst = new Instance() { Pg = this };

      System.IntPtr par;
      // AddModule returns the module and, through par, its parameter block; Para points into that
      // block and Update writes through it.
      inst.Module = stream.AddModule(ModuleName.PKSYS_MODID_EMITDATA, out par);
      inst.Para = (ParaEmitData*)par;

      // count and data are snapshots; Update sizes the buffer against this count and not against
      // Count.Value.
      count = Count.Value;
      data = Data.Value;
      inst.Para->MaxCount = count;
      inst.Para->PathOut = (PathDest)PathOut.Value;
      return inst;
    }

    /// <summary>
    /// Writes the placement when a property or the matrix changed. The providers' attributes
    /// make the record layout: each attribute present gets its place in every particle's record,
    /// in the order of ParaEmitDataAttr. The records are rebuilt when a provider's data or layout
    /// changed, and handed to the module.
    /// </summary>
    internal override unsafe void Update(ParticleModuleInstance geninst, ref Zalrafen.Kernel.Engine.Matrix44A ms2ws, bool matrixchanged)
    {
      var inst = (Instance)geninst;
      if (inst.Module == null)
        return;

      if (changedFlag || matrixchanged || inst.continuousUpdate)
      {
        // The transform reports through continuousUpdate whether it must be re-evaluated each
        // frame; while true, this block runs on every Update. With no transform, the identity
        // matrix is written.
        var m = Transform.Value?.GetMatrixDruingSetup(out inst.continuousUpdate, ref ms2ws);
        inst.Para->Ms2Ws = m ?? Zalrafen.Kernel.Engine.Matrix44A.Identity;
        Control.Value?.Update(&inst.Para->Sim);
      }

      // The union of the enabled providers' attributes decides the layout, and any provider's
      // dirty flag forces a rebuild.
      var providers = new System.Collections.Generic.List<PgEmitDataProvider>();
      ParaEmitDataAttr attributes = 0;
      bool dataChange = changedFlagExtra, layoutChange = false;
      if (data != null)
      {
        foreach (var p in Data.Value.Items)
        {
          if (p == null || !p.IsEnabled) continue;
          providers.Add(p);
          attributes |= p.RequiredAttributes;
          dataChange |= p.dataChange;
          layoutChange |= p.layoutChange;
        }
      }

      // A layout is rebuilt when the attribute set changes and on the first pass, when no buffer
      // exists yet.
      if (attributes != inst.Attributes || inst.buffer == null)
      {
        inst.Attributes = attributes;
        inst.Layout = MakeLayout(attributes);
        layoutChange = true;
      }

      // With no change in data or layout, the buffer already handed to the module stays as it is.
      if (!(dataChange || layoutChange))
        return;

      // For example, count 100 with stride 9 gives 900 floats. The array is reused and cleared
      // when the size matches, so floats no provider writes read as zero.
      if (inst.buffer == null || inst.buffer.Length != count * inst.Layout.Stride)
        inst.buffer = new float[count * inst.Layout.Stride];
      else
        System.Array.Clear(inst.buffer, 0, inst.buffer.Length);

      // A provider that cuts its data short limits the particles emitted; the smallest such
      // count wins.
      int current = -1;
      foreach (var p in providers)
      {
        p.UpdateParticleData(count, ref inst.Layout, inst.buffer);
        p.dataChange = false;
        p.layoutChange = false;
        // For example, providers reporting -1, 40 and 25 give 25; if every provider reports -1,
        // the full count is used.
        if (p.CurrentCount >= 0 && (current < 0 || p.CurrentCount < current))
          current = p.CurrentCount;
      }

      inst.Para->Attributes = attributes;
      inst.Para->CurrentCount = current < 0 ? count : current;
      fixed (float* pointer = inst.buffer)
      {
        // The size is given in bytes, four per float, e.g. 3600 for 900 floats. The buffer is
        // pinned only for the length of this call.
        inst.Module.SetExtraData(4 * inst.buffer.Length, (System.IntPtr)pointer);
      }
    }

    /// <summary>
    /// Positions, speeds, forward and tangent vectors take three floats, colour with alpha and
    /// each aux channel four, size, width, length, sprite rotation, animation and lifetime one.
    /// </summary>
    static EmitDataLayout MakeLayout(ParaEmitDataAttr attributes)
    {
      var layout = new EmitDataLayout();
      int stride = 0;
      // Places an attribute at the end of the record so far and grows the stride. An attribute
      // that is not present gets offset 0 and takes no space.
      System.Func<ParaEmitDataAttr, int, int> place = (attr, size) =>
      {
        if ((attributes & attr) == 0) return 0;
        int offset = stride;
        stride += size;
        return offset;
      };
      // For example, Pos|Forward|Tangent gives Pos 0, Forward 3, Tangent 6 and stride 9; every
      // other offset is 0.
      layout.PosOffset = place(ParaEmitDataAttr.Pos, 3);
      layout.SpeedOffset = place(ParaEmitDataAttr.Speed, 3);
      layout.ForwardOffset = place(ParaEmitDataAttr.Forward, 3);
      layout.TangentOffset = place(ParaEmitDataAttr.Tangent, 3);
      layout.ColorAlphaOffset = place(ParaEmitDataAttr.ColorAlpha, 4);
      layout.SizeOffset = place(ParaEmitDataAttr.Size, 1);
      layout.WidthOffset = place(ParaEmitDataAttr.Width, 1);
      layout.LengthOffset = place(ParaEmitDataAttr.Length, 1);
      layout.SpriteRotationOffset = place(ParaEmitDataAttr.SpriteRotation, 1);
      layout.AnimationOffset = place(ParaEmitDataAttr.SpriteAnimation, 1);
      layout.LifetimeOffset = place(ParaEmitDataAttr.Lifetime, 1);
      layout.Aux0Offset = place(ParaEmitDataAttr.Aux0, 4);
      layout.Aux1Offset = place(ParaEmitDataAttr.Aux1, 4);
      layout.Aux2Offset = place(ParaEmitDataAttr.Aux2, 4);
      layout.Aux3Offset = place(ParaEmitDataAttr.Aux3, 4);
      layout.Stride = stride;
      return layout;
    }

    /// <summary>
    /// Hide2 receives whether the module's Simulation value is nonzero.
    /// </summary>
    internal override void AfterInit(ParticleModuleInstance geninst)
    {
      Hide2((uint)((Instance)geninst).Pg.ModuleInfo.Simulation != 0);
    }

    /// <summary>
    /// Per-stream state. Attributes and Layout are kept so Update can tell when the record layout
    /// changes, and buffer is reused between rebuilds.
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

    /// <summary>
    /// The icon is the same one for every instance.
    /// </summary>
    public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
    {
      return classIconProvider.GetClassIcon(typeof(PgEmitData));
    }

    #endregion
  }

  /// <summary>
  /// Emitter whose module is given a mesh handle from the chosen geometry, plus a transform and
  /// simulation settings like those of PgEmitData.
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
      Transform.SelectPreset<PgRefMatrixIdentity>(null);
    }

    /// <summary>
    /// Kept across Init calls so the geometry can hand back the previous resource.
    /// </summary>
    VResMesh GeoResource;

    /// <summary>
    /// Registers the nexus mesh emitter with the mesh of Geometry.
    /// </summary>
    internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
    {
      var inst = new Instance() { Pg = this };

      System.IntPtr par;
      inst.Module = stream.AddModule(ModuleName.EmitNexusMesh, out par);
      inst.Para = (ParaEmitNexusMesh*)par;

      // The previous resource is passed back so the geometry is reused when unchanged.
      GeoResource = Geometry.Value?.GetGeometry(renderer, device, GeoResource);
      // GetMeshHandle is passed null when no geometry is selected.
      inst.Para->MeshHandle = GetMeshHandle(GeoResource);
      return inst;
    }

    internal override unsafe void Update(ParticleModuleInstance geninst, ref Zalrafen.Kernel.Engine.Matrix44A ms2ws, bool matrixchanged)
    {
      var inst = (Instance)geninst;
      // Nothing is rewritten unless a property changed, the matrix changed or the transform asked
      // for continuous updates.
      if (inst.Module == null || !(changedFlag || matrixchanged || inst.continuousUpdate))
        return;

      var m = Transform.Value?.GetMatrixDruingSetup(out inst.continuousUpdate, ref ms2ws);
      inst.Para->Ms2Ws = m ?? Zalrafen.Kernel.Engine.Matrix44A.Identity;
      Control.Value?.Update(&inst.Para->Sim);
    }

    internal override void AfterInit(ParticleModuleInstance geninst)
    {
      // Hide2 receives whether the module's Simulation value is nonzero.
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
      return classIconProvider.GetClassIcon(typeof(PgEmitMeshVertex));
    }

    #endregion
  }
}

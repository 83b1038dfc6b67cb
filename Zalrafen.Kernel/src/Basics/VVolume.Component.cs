/*
 * Defines a box-shaped volume whose extent along each axis comes from a size and an alignment, and
 * reports that box as its local bounding box. The seven settings are group A values created in the
 * constructor, and the serialization pair writes and reads them back in one fixed order. The box
 * corners are computed lazily into bbMin and bbMax behind the haveBB flag. Validation of group A
 * clears that flag, so the next GetBoundingBoxData call rebuilds the corners. The nested ABS node
 * uses the same box for hit testing.
 */
namespace Zalrafen.Basics {
  using System.ComponentModel;
  using System.Runtime.Serialization;
  using SlimDX;
  using Zalrafen.Kernel;
  using Zalrafen.Kernel.CModel;
  using Zalrafen.Kernel.Gfx;
  using Zalrafen.Kernel.IO;
  using Zalrafen.Kernel.Sys;

  [MetaData]
  public partial class VVolume : VSingleLinkable, IAbsBoundingBox, IBoundingBoxDependant, IManagedCategories, IDoNotOptimize {
    /// <summary>
    /// Each value is created in group A, the group that ValidateComponent2 answers by dropping the
    /// cached box.
    /// </summary>
    protected VSingle _SizeX, _SizeY, _SizeZ;
    /// <summary>
    /// Alignments are stored as plain ints; the properties cast them to and from the per-axis
    /// alignment enums.
    /// </summary>
    protected VInt32 _AlignX, _AlignY, _AlignZ;
    protected VBoolean _Override;

    protected override BGroup InputGroups {
      get { return BGroup.A; }
    }

    [VCategory("Size")]
    [DefaultValue(1f)]
    public float SizeX {
      get { return _SizeX.Value; }
      set { _SizeX.SetValue(value); }
    }

    [VCategory("Size")]
    [DefaultValue(1f)]
    public float SizeY {
      get { return _SizeY.Value; }
      set { _SizeY.SetValue(value); }
    }

    [VCategory("Size")]
    [DefaultValue(1f)]
    public float SizeZ {
      get { return _SizeZ.Value; }
      set { _SizeZ.SetValue(value); }
    }

    [VCategory("Align")]
    [DefaultValue(VAlignmentX.Center)]
    public VAlignmentX AlignX {
      get { return (VAlignmentX)_AlignX.Value; }
      set { _AlignX.SetValue((int)value); }
    }

    [VCategory("Align")]
    [DefaultValue(VAlignmentY.Center)]
    public VAlignmentY AlignY {
      get { return (VAlignmentY)_AlignY.Value; }
      set { _AlignY.SetValue((int)value); }
    }

    [VCategory("Align")]
    [DefaultValue(VAlignmentZ.Center)]
    public VAlignmentZ AlignZ {
      get { return (VAlignmentZ)_AlignZ.Value; }
      set { _AlignZ.SetValue((int)value); }
    }

    [VCategory("Bounding Box"), DefaultValue(false), Sort(0, 0)]
    public bool Override {
      get { return _Override.Value; }
      set { _Override.SetValue(value); }
    }

    public VVolume(VSite site, string name) : base(site, name) {
      _SizeX = new VSingle(BGroup.A, this, 1.0f);
      _SizeY = new VSingle(BGroup.A, this, 1.0f);
      _SizeZ = new VSingle(BGroup.A, this, 1.0f);
      _AlignX = new VInt32(BGroup.A, this, 0);
      _AlignY = new VInt32(BGroup.A, this, 0);
      _AlignZ = new VInt32(BGroup.A, this, 0);
      _Override = new VBoolean(BGroup.A, this, false);

      _SizeX.Favored = true;
      _SizeY.Favored = true;
      _SizeZ.Favored = true;
    }


    #region Serialization

    /// <summary>
    /// Writes the base data, then version 2, then the seven values; Deserialize reads them in
    /// exactly this order, so reordering either side would assign values to the wrong fields or
    /// fail a cast.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context) {
      base.Serialize(serializer, context);

      serializer.WriteVersion(2);

      serializer.Write(_SizeX);
      serializer.Write(_SizeY);
      serializer.Write(_SizeZ);
      serializer.Write(_AlignX);
      serializer.Write(_AlignY);
      serializer.Write(_AlignZ);
      serializer.Write(_Override);
    }

    /// <summary>
    /// Replaces the value objects created by the constructor with the deserialized ones.
    /// </summary>
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(2);

      _SizeX = (VSingle)deserializer.ReadObject();
      _SizeY = (VSingle)deserializer.ReadObject();
      _SizeZ = (VSingle)deserializer.ReadObject();
      _AlignX = (VInt32)deserializer.ReadObject();
      _AlignY = (VInt32)deserializer.ReadObject();
      _AlignZ = (VInt32)deserializer.ReadObject();
      _Override = (VBoolean)deserializer.ReadObject();
    }

    #endregion

    /// <summary>
    /// Only group A changes matter here: they invalidate the abs nodes' geometry and force the box
    /// to be recomputed, and the incoming groups are returned unchanged.
    /// </summary>
    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
      if ((groups & BGroup.A) != 0) {
        if (absNodes != null) {
          absNodes.Invalidate(AbsGroup.Geometry);
          absNodes.InvalidateRevNodes();
        }

        haveBB = false; // rebuild the cache next time instead!
      }

      return groups;
    }

    protected override AbsNodeBase CreateAbsNode() {
      return new ABS(this);
    }

    #region IAbsBoundingBox Members

    /// <summary>
    /// Cleared by validation and whenever the component is blocked or inactive, so the next active
    /// call recomputes the corners.
    /// </summary>
    protected bool haveBB;
    Vector3  bbMin;
    Vector3 bbMax;

    public bool GetBoundingBoxData(ref BBData bbData) {
      // A blocked component fails with a default BBData, which makes both ABS hit tests return
      // false.
      if (__blocked) {
        haveBB = false;
        bbData = new BBData();
        return false;
      }
      bbData.V3 = Vector3Ex.Empty;
      // An inactive component still succeeds but reports type None, which the hit tests also treat
      // as no box.
      if (__inactive) {
        haveBB = false;
        bbData.V1 = Vector3Ex.Empty;
        bbData.V2 = Vector3Ex.Empty;
        bbData.Type = AbsBoundingBoxType.None;
        return true;
      }

      if (!haveBB) {
       haveBB = true;

        float sx = _SizeX.Value;
        float sy = _SizeY.Value;
        float sz = _SizeZ.Value;
        VAlignmentX ax = AlignX;
        VAlignmentY ay = AlignY;
        VAlignmentZ az = AlignZ;


        // Each axis takes its span from its alignment. With sx = 2, Right gives -2..0, Center
        // gives -1..1 and Left gives 0..2; Top/Bottom on Y and Rear/Front on Z follow the same
        // pattern. Any other value leaves both ends at 0.
        bbMin.X = ax == VAlignmentX.Right ? -sx : ax == VAlignmentX.Center ? -sx / 2 : 0;
        bbMin.Y = ay == VAlignmentY.Top   ? -sy : ay == VAlignmentY.Center ? -sy / 2 : 0;
        bbMin.Z = az == VAlignmentZ.Rear  ? -sz : az == VAlignmentZ.Center ? -sz / 2 : 0;

        bbMax.X = ax == VAlignmentX.Center ?  sx / 2 : ax == VAlignmentX.Left   ? sx : 0;
        bbMax.Y = ay == VAlignmentY.Center ?  sy / 2 : ay == VAlignmentY.Bottom ? sy : 0;
        bbMax.Z = az == VAlignmentZ.Center ?  sz / 2 : az == VAlignmentZ.Front  ? sz : 0;
      }
      
      bbData.V1 = bbMin;
      bbData.V2 = bbMax;
      bbData.Type = AbsBoundingBoxType.Box;

      return true;
    }

    #endregion

    [Localizable(false)]
    static readonly string[] SORTED = new[] { "Size", "Align" };

    #region IManagedCategories Members
    public bool CanSort { get { return true; } }
    public string[] GetDefaultCollapsed () { return null; }
    /// <summary>
    /// Size is listed before Align; the Bounding Box category is not in the list.
    /// </summary>
    public string[] GetSortedCats () { return SORTED; }
    #endregion

    #region IBoundingBoxDependant Members
    public AbsBBValidationType GetBBValidationType() {
      return AbsBBValidationType.Dynamic;
    }
    /// <summary>
    /// Requests an override only while Override is set and the component is not inactive; otherwise
    /// it returns None.
    /// </summary>
    public AbsBBValidationType GetDynamicBBValidationType() {
      if (_Override.Value && !__inactive)
        return AbsBBValidationType.Override;

      return AbsBBValidationType.None;
    }
    public void InvalidateDueBBValidation(AbsGroup absGroup) {
    }
    #endregion

    #region IDoNotOptimize Members
    public OptimzationBanReason GetReason() {
      return OptimzationBanReason.HierarchyLogic;
    }
    #endregion
  }
}

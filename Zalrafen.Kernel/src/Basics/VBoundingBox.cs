/*
 * Publishes the oriented bounding box of the first node linked to this component as read-only,
 * bindable outputs: the eight corner coordinates, the three extents and an axis-aligned flag. The
 * only input is the calculation mode in group A. When A is invalid, ValidateComponent2 reads the
 * box from the first node. Depending on the mode bits it takes the minimal box or the stored one,
 * and can move it into world space. It copies each value into the outputs and adds group a when
 * any output changed. The nested ABS node invalidates geometry, world and, in absolute mode, the
 * box itself, and IBoundingBoxDependant callbacks feed back into group A.
 */
namespace Zalrafen.Basics
{
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Sys;
    using SlimDX;
    using System.ComponentModel;
    using System.Runtime.Serialization;

    /// <summary>
    /// Component whose outputs all derive from one bounding box; the categories below group each
    /// corner's three coordinates so the property grid shows them together.
    /// </summary>
    [MetaData]
    public class VBoundingBox : VSingleLinkable, IBoundingBoxDependant, IManagedCategories {
        /// <summary>
        /// Category order handed out by GetSortedCats; the strings must match the VCategory names
        /// on the properties to take effect, and "Mode" is not listed.
        /// </summary>
        [Localizable(false)]
        private static readonly string[] SORTED = new string[] { "FrontTopLeft", "FrontTopRight", "FrontBottomLeft", "FrontBottomRight", "RearTopLeft", "RearTopRight", "RearBottomLeft", "RearBottomRight", "Size", "Align" };

        /// <summary>
        /// Stored as a plain int so the BoundingBoxModes values can be combined; ValidateComponent2
        /// tests the MinimalBox and Absolute bits separately with bitwise AND.
        /// </summary>
        protected VInt32 _CalculationMode;
        /// <summary>
        /// The 24 corner fields follow one naming scheme: F/R for front or rear, T/B for top or
        /// bottom, L/R for left or right, then the axis. Each is filled from the matching corner of
        /// the computed box.
        /// </summary>
        protected VSingle _FTL_X;
        protected VSingle _FTL_Y;
        protected VSingle _FTL_Z;
        protected VSingle _FTR_X;
        protected VSingle _FTR_Y;
        protected VSingle _FTR_Z;
        protected VSingle _FBL_X;
        protected VSingle _FBL_Y;
        protected VSingle _FBL_Z;
        protected VSingle _FBR_X;
        protected VSingle _FBR_Y;
        protected VSingle _FBR_Z;
        protected VSingle _RTL_X;
        protected VSingle _RTL_Y;
        protected VSingle _RTL_Z;
        protected VSingle _RTR_X;
        protected VSingle _RTR_Y;
        protected VSingle _RTR_Z;
        protected VSingle _RBL_X;
        protected VSingle _RBL_Y;
        protected VSingle _RBL_Z;
        protected VSingle _RBR_X;
        protected VSingle _RBR_Y;
        protected VSingle _RBR_Z;
        /// <summary>
        /// Copied from the computed box's own IsAxisAligned each validation.
        /// </summary>
        protected VBoolean _IsAxisAligned;
        /// <summary>
        /// Width, Height and Depth take the box's XDim, YDim and ZDim in that order.
        /// </summary>
        protected VSingle _Width;
        protected VSingle _Height;
        protected VSingle _Depth;

        /// <summary>
        /// The default 0 sets no mode bits, so validation uses the node's stored objectOrientedBB
        /// without any world transform. Setting a value goes through SetValue on the group A field,
        /// which is the input group that drives recalculation.
        /// </summary>
        [DefaultValue((BoundingBoxModes)0), Sort(20, 1), VCategory("Mode")]
        public BoundingBoxModes CalculationMode {
            get {
                return (BoundingBoxModes)this._CalculationMode.Value;
            }
            set {
                this._CalculationMode.SetValue((int)value);
            }
        }

        /// <summary>
        /// Every coordinate and size property is getter-only and bindable as a source. Values
        /// change only in ValidateComponent2 or when Deserialize replaces the field objects.
        /// </summary>
        [VBindable(VBindableSupport.Source), VCategory("FrontTopLeft")]
        public float FTL_X {
            get {
                return this._FTL_X.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("FrontTopLeft")]
        public float FTL_Y {
            get {
                return this._FTL_Y.Value;
            }
        }
        [VCategory("FrontTopLeft"), VBindable(VBindableSupport.Source)]
        public float FTL_Z {
            get {
                return this._FTL_Z.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("FrontTopRight")]
        public float FTR_X {
            get {
                return this._FTR_X.Value;
            }
        }
        [VCategory("FrontTopRight"), VBindable(VBindableSupport.Source)]
        public float FTR_Y {
            get {
                return this._FTR_Y.Value;
            }
        }
        [VCategory("FrontTopRight"), VBindable(VBindableSupport.Source)]
        public float FTR_Z {
            get {
                return this._FTR_Z.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("FrontBottomLeft")]
        public float FBL_X {
            get {
                return this._FBL_X.Value;
            }
        }
        [VCategory("FrontBottomLeft"), VBindable(VBindableSupport.Source)]
        public float FBL_Y {
            get {
                return this._FBL_Y.Value;
            }
        }
        [VCategory("FrontBottomLeft"), VBindable(VBindableSupport.Source)]
        public float FBL_Z {
            get {
                return this._FBL_Z.Value;
            }
        }
        [VCategory("FrontBottomRight"), VBindable(VBindableSupport.Source)]
        public float FBR_X {
            get {
                return this._FBR_X.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("FrontBottomRight")]
        public float FBR_Y {
            get {
                return this._FBR_Y.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("FrontBottomRight")]
        public float FBR_Z {
            get {
                return this._FBR_Z.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("RearTopLeft")]
        public float RTL_X {
            get {
                return this._RTL_X.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("RearTopLeft")]
        public float RTL_Y {
            get {
                return this._RTL_Y.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("RearTopLeft")]
        public float RTL_Z {
            get {
                return this._RTL_Z.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("RearTopRight")]
        public float RTR_X {
            get {
                return this._RTR_X.Value;
            }
        }
        [VCategory("RearTopRight"), VBindable(VBindableSupport.Source)]
        public float RTR_Y {
            get {
                return this._RTR_Y.Value;
            }
        }
        [VCategory("RearTopRight"), VBindable(VBindableSupport.Source)]
        public float RTR_Z {
            get {
                return this._RTR_Z.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("RearBottomLeft")]
        public float RBL_X {
            get {
                return this._RBL_X.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("RearBottomLeft")]
        public float RBL_Y {
            get {
                return this._RBL_Y.Value;
            }
        }
        [VCategory("RearBottomLeft"), VBindable(VBindableSupport.Source)]
        public float RBL_Z {
            get {
                return this._RBL_Z.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("RearBottomRight")]
        public float RBR_X {
            get {
                return this._RBR_X.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("RearBottomRight")]
        public float RBR_Y {
            get {
                return this._RBR_Y.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("RearBottomRight")]
        public float RBR_Z {
            get {
                return this._RBR_Z.Value;
            }
        }
        [VBindable(VBindableSupport.Source), VCategory("Align")]
        public bool IsAxisAligned {
            get {
                return this._IsAxisAligned.Value;
            }
        }
        [VCategory("Size"), VBindable(VBindableSupport.Source)]
        public float Width {
            get {
                return this._Width.Value;
            }
        }
        [VCategory("Size"), VBindable(VBindableSupport.Source)]
        public float Height {
            get {
                return this._Height.Value;
            }
        }
        [VCategory("Size"), VBindable(VBindableSupport.Source)]
        public float Depth {
            get {
                return this._Depth.Value;
            }
        }

        /// <summary>
        /// Group A is declared as the input group; every output field lives in group a instead, so
        /// writing outputs does not count as an input change.
        /// </summary>
        protected override BGroup InputGroups {
            get { return BGroup.A; }
        }

        /// <summary>
        /// The mode starts in group A with value 0, and every output starts at zero or false in
        /// group a until the first validation with a linked node fills them.
        /// </summary>
        public VBoundingBox(VSite site, string name)
            : base(site, name) {
            _CalculationMode = new VInt32(BGroup.A, this, 0);

            _FTL_X = new VSingle(BGroup.a, this, 0);
            _FTL_Y = new VSingle(BGroup.a, this, 0);
            _FTL_Z = new VSingle(BGroup.a, this, 0);

            _FTR_X = new VSingle(BGroup.a, this, 0);
            _FTR_Y = new VSingle(BGroup.a, this, 0);
            _FTR_Z = new VSingle(BGroup.a, this, 0);

            _FBL_X = new VSingle(BGroup.a, this, 0);
            _FBL_Y = new VSingle(BGroup.a, this, 0);
            _FBL_Z = new VSingle(BGroup.a, this, 0);

            _FBR_X = new VSingle(BGroup.a, this, 0);
            _FBR_Y = new VSingle(BGroup.a, this, 0);
            _FBR_Z = new VSingle(BGroup.a, this, 0);

            _RTL_X = new VSingle(BGroup.a, this, 0);
            _RTL_Y = new VSingle(BGroup.a, this, 0);
            _RTL_Z = new VSingle(BGroup.a, this, 0);

            _RTR_X = new VSingle(BGroup.a, this, 0);
            _RTR_Y = new VSingle(BGroup.a, this, 0);
            _RTR_Z = new VSingle(BGroup.a, this, 0);

            _RBL_X = new VSingle(BGroup.a, this, 0);
            _RBL_Y = new VSingle(BGroup.a, this, 0);
            _RBL_Z = new VSingle(BGroup.a, this, 0);

            _RBR_X = new VSingle(BGroup.a, this, 0);
            _RBR_Y = new VSingle(BGroup.a, this, 0);
            _RBR_Z = new VSingle(BGroup.a, this, 0);

            _Width = new VSingle(BGroup.a, this, 0);
            _Height = new VSingle(BGroup.a, this, 0);
            _Depth = new VSingle(BGroup.a, this, 0);
            _IsAxisAligned = new VBoolean(BGroup.a, this, false);
        }


        /// <summary>
        /// The version byte 1 is written after the base data, then the fields in a fixed order.
        /// Deserialize reads them back positionally, so adding, removing or reordering a field here
        /// requires the same change there.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context) {
            base.Serialize(serializer, context);
            // This writes version 1 of the "Bounding Box" record. Deserialize checks for the same
            // byte.
            serializer.WriteVersion((byte)1, Zalrafen6.V6_04, "Bounding Box", false);

            serializer.Write(_CalculationMode);

            serializer.Write(_FTL_X);
            serializer.Write(_FTL_Y);
            serializer.Write(_FTL_Z);

            serializer.Write(_FTR_X);
            serializer.Write(_FTR_Y);
            serializer.Write(_FTR_Z);

            serializer.Write(_FBL_X);
            serializer.Write(_FBL_Y);
            serializer.Write(_FBL_Z);

            serializer.Write(_FBR_X);
            serializer.Write(_FBR_Y);
            serializer.Write(_FBR_Z);

            serializer.Write(_RTL_X);
            serializer.Write(_RTL_Y);
            serializer.Write(_RTL_Z);

            serializer.Write(_RTR_X);
            serializer.Write(_RTR_Y);
            serializer.Write(_RTR_Z);

            serializer.Write(_RBL_X);
            serializer.Write(_RBL_Y);
            serializer.Write(_RBL_Z);

            serializer.Write(_RBR_X);
            serializer.Write(_RBR_Y);
            serializer.Write(_RBR_Z);

            serializer.Write(_Width);
            serializer.Write(_Height);
            serializer.Write(_Depth);
            serializer.Write(_IsAxisAligned);
        }
        /// <summary>
        /// Replaces the field objects the constructor created with the ones read back, in exactly
        /// the order Serialize wrote them. Each ReadObject result is cast to the expected V type,
        /// so a mismatch in order fails at the cast.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion((byte)1);

            _CalculationMode = (VInt32)deserializer.ReadObject();

            _FTL_X = (VSingle)deserializer.ReadObject();
            _FTL_Y = (VSingle)deserializer.ReadObject();
            _FTL_Z = (VSingle)deserializer.ReadObject();

            _FTR_X = (VSingle)deserializer.ReadObject();
            _FTR_Y = (VSingle)deserializer.ReadObject();
            _FTR_Z = (VSingle)deserializer.ReadObject();

            _FBL_X = (VSingle)deserializer.ReadObject();
            _FBL_Y = (VSingle)deserializer.ReadObject();
            _FBL_Z = (VSingle)deserializer.ReadObject();

            _FBR_X = (VSingle)deserializer.ReadObject();
            _FBR_Y = (VSingle)deserializer.ReadObject();
            _FBR_Z = (VSingle)deserializer.ReadObject();

            _RTL_X = (VSingle)deserializer.ReadObject();
            _RTL_Y = (VSingle)deserializer.ReadObject();
            _RTL_Z = (VSingle)deserializer.ReadObject();

            _RTR_X = (VSingle)deserializer.ReadObject();
            _RTR_Y = (VSingle)deserializer.ReadObject();
            _RTR_Z = (VSingle)deserializer.ReadObject();

            _RBL_X = (VSingle)deserializer.ReadObject();
            _RBL_Y = (VSingle)deserializer.ReadObject();
            _RBL_Z = (VSingle)deserializer.ReadObject();

            _RBR_X = (VSingle)deserializer.ReadObject();
            _RBR_Y = (VSingle)deserializer.ReadObject();
            _RBR_Z = (VSingle)deserializer.ReadObject();

            _Width = (VSingle)deserializer.ReadObject();
            _Height = (VSingle)deserializer.ReadObject();
            _Depth = (VSingle)deserializer.ReadObject();
            _IsAxisAligned = (VBoolean)deserializer.ReadObject();

        }

        /// <summary>
        /// Recomputes outputs only when group A is in the incoming groups and at least one linked
        /// node exists. Otherwise the groups are returned unchanged and the previous output values
        /// stay.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
            if ((groups & BGroup.A) != 0)
                if (absNodes != null && absNodes.Nodes != null && absNodes.Nodes.Length > 0) {

                    // Only the first linked node is consulted; any further nodes in absNodes.Nodes
                    // are ignored.
                    OOBB bb = OOBB.Empty;
                    // The minimal box is used only when its mode bit is set and the node has a
                    // DepBB. With MinimalBox set but DepBB null, the code falls back to the stored
                    // objectOrientedBB.
                    if ((_CalculationMode.Value & (int)BoundingBoxModes.MinimalBox) != 0 && absNodes.Nodes[0].RevNode.DepBB != null)
                        absNodes.Nodes[0].RevNode.GetMinimumOOBB(ref bb);
                    else
                        bb = absNodes.Nodes[0].RevNode.objectOrientedBB;

                    // Absolute mode transforms the chosen box by the first node's world matrix,
                    // but only while that node is connected. When it is not connected, the box
                    // silently stays untransformed. With both bits set, the minimal box is
                    // computed first and then transformed.
                    if ((_CalculationMode.Value & (int)BoundingBoxModes.Absolute) != 0)
                        if (absNodes.Nodes[0].IsConnected())
                            bb.Transform(((IAbsWorld)absNodes.Nodes[0]).WorldMatrix);

                    // Collects whether any output changed. Every SetValue still runs, so all
                    // outputs are updated even after the first change is found.
                    bool addGroup = false;

                    // Each assignment sets addGroup when SetValue returns true. For example, if
                    // only the width goes from 2 to 3, just _Width reports true and group a is
                    // still added.
                    if (_FTL_X.SetValue(bb.FTL.X))
                        addGroup = true;
                    if (_FTL_Y.SetValue(bb.FTL.Y))
                        addGroup = true;
                    if (_FTL_Z.SetValue(bb.FTL.Z))
                        addGroup = true;

                    if (_FTR_X.SetValue(bb.FTR.X))
                        addGroup = true;
                    if (_FTR_Y.SetValue(bb.FTR.Y))
                        addGroup = true;
                    if (_FTR_Z.SetValue(bb.FTR.Z))
                        addGroup = true;

                    if (_FBL_X.SetValue(bb.FBL.X))
                        addGroup = true;
                    if (_FBL_Y.SetValue(bb.FBL.Y))
                        addGroup = true;
                    if (_FBL_Z.SetValue(bb.FBL.Z))
                        addGroup = true;

                    if (_FBR_X.SetValue(bb.FBR.X))
                        addGroup = true;
                    if (_FBR_Y.SetValue(bb.FBR.Y))
                        addGroup = true;
                    if (_FBR_Z.SetValue(bb.FBR.Z))
                        addGroup = true;

                    if (_RTL_X.SetValue(bb.RTL.X))
                        addGroup = true;
                    if (_RTL_Y.SetValue(bb.RTL.Y))
                        addGroup = true;
                    if (_RTL_Z.SetValue(bb.RTL.Z))
                        addGroup = true;

                    if (_RTR_X.SetValue(bb.RTR.X))
                        addGroup = true;
                    if (_RTR_Y.SetValue(bb.RTR.Y))
                        addGroup = true;
                    if (_RTR_Z.SetValue(bb.RTR.Z))
                        addGroup = true;

                    if (_RBL_X.SetValue(bb.RBL.X))
                        addGroup = true;
                    if (_RBL_Y.SetValue(bb.RBL.Y))
                        addGroup = true;
                    if (_RBL_Z.SetValue(bb.RBL.Z))
                        addGroup = true;

                    if (_RBR_X.SetValue(bb.RBR.X))
                        addGroup = true;
                    if (_RBR_Y.SetValue(bb.RBR.Y))
                        addGroup = true;
                    if (_RBR_Z.SetValue(bb.RBR.Z))
                        addGroup = true;

                    // The extents come from the box's XDim, YDim and ZDim, not from differences of
                    // the corner values above.
                    if (_Width.SetValue(bb.XDim)) addGroup = true;
                    if (_Height.SetValue(bb.YDim)) addGroup = true;
                    if (_Depth.SetValue(bb.ZDim)) addGroup = true;

                    // The axis-aligned flag follows the transformed box, so a world rotation can
                    // change it from true to false.
                    if (_IsAxisAligned.SetValue(bb.IsAxisAligned)) addGroup = true;

                    // Adding group a signals that the outputs changed. When nothing changed, the
                    // returned groups are the same as the incoming ones.
                    if (addGroup)
                        groups |= BGroup.a;
                }
            return groups;
        }

        /// <summary>
        /// Supplies the nested ABS node type for this component.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode() {
            return new ABS(this);
        }



        /// <summary>
        /// Node type tied to one VBoundingBox through bbox, so it can read the owner's calculation
        /// mode during its own validation.
        /// </summary>
        class ABS : AbsNode, IAbsWorld {

            VBoundingBox bbox;
            public ABS(VBoundingBox vVolume)
                : base(vVolume) {
                bbox = vVolume;
            }

            /// <summary>
            /// Does nothing when manualBlocked is true. Otherwise it handles the Geometry and
            /// InactiveWorld flags independently, so both can be handled in one call.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked) {


                if (!manualBlocked) {
                    // The Geometry flag is cleared before InvalidateGeometry runs.
                    if ((this.InvalidGroups & AbsGroup.Geometry) != 0) {
                        this.InvalidGroups &= ~AbsGroup.Geometry;
                        this.InvalidateGeometry();
                    }


                    // A world change only affects the box values in Absolute mode, so only then is
                    // the node's box invalidated with the Runtime validation type. That matches
                    // the type GetBBValidationType reports.
                    if ((this.InvalidGroups & AbsGroup.InactiveWorld) != 0) {
                        this.InvalidateWorld();

                        if ((bbox._CalculationMode.Value & (int)BoundingBoxModes.Absolute) != 0)
                            RevNode.Invalidate(AbsBBValidationType.Runtime, false);
                    }


                }
            }



            /// <summary>
            /// The node takes part only when the device is filtered or set to render unfiltered.
            /// With both false, Setup returns false.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context) {
                if (!device.IsFiltered && !device.RenderUnfiltered) return false;
                return true;
            }

    #region IAbsWorld Members

            /// <summary>
            /// Exposes the world matrix that ValidateComponent2 reads through IAbsWorld when
            /// Absolute mode is set.
            /// </summary>
            public SlimDX.Matrix WorldMatrix {
                get { return World.WorldMatrix; }
            }

            /// <summary>
            /// The explicit IAbsWorld members pass the geo system and ApplyWorld straight through
            /// to World.
            /// </summary>
            GeoSystem IAbsWorld.GetGeoSystem {
                get { return World.GetGeoSystem; }
            }

            void IAbsWorld.ApplyWorld(VDevice device) {
                World.ApplyWorld(device);
            }

    #endregion
        }

        /// <summary>
        /// Always true, so the categories are ordered by GetSortedCats.
        /// </summary>
        public bool CanSort {
            get { return true; }
        }

        /// <summary>
        /// Returning null leaves no category collapsed by default.
        /// </summary>
        public string[] GetDefaultCollapsed() {
            return null;
        }

        public string[] GetSortedCats() {
            return SORTED;
        }

        /// <summary>
        /// Both the static and the dynamic box validation types are Runtime.
        /// </summary>
        public AbsBBValidationType GetBBValidationType() {
            return AbsBBValidationType.Runtime;
        }

        public AbsBBValidationType GetDynamicBBValidationType() {
            return AbsBBValidationType.Runtime;
        }

        /// <summary>
        /// Any box validation notice, whatever absGroup it names, invalidates input group A. The
        /// next ValidateComponent2 then re-reads the box and refreshes all outputs.
        /// </summary>
        public void InvalidateDueBBValidation(AbsGroup absGroup) {
            Invalidate(BGroup.A);
        }
    }
}

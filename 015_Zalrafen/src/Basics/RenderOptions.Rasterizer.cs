/*
 * Collects colour-write, culling, fill-mode and line settings and applies them to the device's
 * render options. The four colour flags and four enum-typed settings are stored as observable
 * values. When group bit 1 is flagged, ValidateComponent2 folds the flags into one
 * ColorWriteEnable mask and casts the integers back to their enums in the state_ fields. SetupAbs
 * passes those five fields to RenderOptions.Setup, and RestoreAbs calls Restore. The enum settings
 * start at a per-type value from EnumEx.GetExtension, which the Reset methods put back.
 */
namespace Zalrafen.Basics {
    [Zalrafen.Kernel.CModel.VToolBoxItemAttribute("RenderOptions", "", "Icons.RenderOptions.png", "Zalrafen.Nodes.Design")]
    [Zalrafen.Kernel.CModel.SortAttribute(40)]
    [System.ComponentModel.CategoryAttribute("Render Options")]
    [Zalrafen.Kernel.CModel.ClassIconAttribute("Icons.RenderOptions.png", "Zalrafen.Nodes.Design")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    public class RenderOptions : Zalrafen.Basics.RenderOptionsBase, Zalrafen.Kernel.CModel.IManagedCategories {
        /// <summary>
        /// The state_ fields are the device-ready copy: ValidateComponent2 writes them and SetupAbs
        /// reads them. Before the first validation they hold the C# defaults, so state_color is 0.
        /// </summary>
        private Microsoft.DirectX.Direct3D.ColorWriteEnable state_color;
        private Microsoft.DirectX.Direct3D.Cull state_cull;
        private Microsoft.DirectX.Direct3D.FillMode state_fill;
        private Zalrafen.Kernel.YesNo state_line;
        private Zalrafen.Kernel.YesNo state_last;
        protected Zalrafen.Kernel.CModel.VBoolean _ColorWriteR;
        protected Zalrafen.Kernel.CModel.VBoolean _ColorWriteG;
        protected Zalrafen.Kernel.CModel.VBoolean _ColorWriteB;
        protected Zalrafen.Kernel.CModel.VBoolean _ColorWriteA;
        /// <summary>
        /// The enum-typed settings are held as 32-bit integers, and the properties cast to and from
        /// the enum types on each access.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VInt32 _BackfaceCulling;
        protected Zalrafen.Kernel.CModel.VInt32 _FillMode;
        protected Zalrafen.Kernel.CModel.VInt32 _LinesAntiAlias;
        protected Zalrafen.Kernel.CModel.VInt32 _LinesLastPixel;
        /// <summary>
        /// Per-enum value from EnumEx.GetExtension, computed once per type when the class is first
        /// used. Each one is the starting value of the matching integer settings and the value its
        /// Reset method restores; InheritYesNo serves both line settings.
        /// </summary>
        private static Microsoft.DirectX.Direct3D.Cull InheritCull = ((Microsoft.DirectX.Direct3D.Cull)(Zalrafen.Kernel.EnumEx.GetExtension(typeof(Microsoft.DirectX.Direct3D.Cull))));
        private static Microsoft.DirectX.Direct3D.FillMode InheritFill = ((Microsoft.DirectX.Direct3D.FillMode)(Zalrafen.Kernel.EnumEx.GetExtension(typeof(Microsoft.DirectX.Direct3D.FillMode))));
        private static Zalrafen.Kernel.YesNo InheritYesNo = ((Zalrafen.Kernel.YesNo)(Zalrafen.Kernel.EnumEx.GetExtension(typeof(Zalrafen.Kernel.YesNo))));
        /// <summary>
        /// All four colour channels start enabled, and the four enum settings start at their
        /// Inherit values, all in group bit 1.
        /// </summary>
        public RenderOptions(Zalrafen.Kernel.CModel.VSite site, System.String name) : base(site, name) {
            this._ColorWriteR = new Zalrafen.Kernel.CModel.VBoolean(((Zalrafen.Kernel.CModel.BGroup)(1)), this, true);
            this._ColorWriteG = new Zalrafen.Kernel.CModel.VBoolean(((Zalrafen.Kernel.CModel.BGroup)(1)), this, true);
            this._ColorWriteB = new Zalrafen.Kernel.CModel.VBoolean(((Zalrafen.Kernel.CModel.BGroup)(1)), this, true);
            this._ColorWriteA = new Zalrafen.Kernel.CModel.VBoolean(((Zalrafen.Kernel.CModel.BGroup)(1)), this, true);
            this._BackfaceCulling = new Zalrafen.Kernel.CModel.VInt32(((Zalrafen.Kernel.CModel.BGroup)(1)), this, ((int)(RenderOptions.InheritCull)));
            this._FillMode = new Zalrafen.Kernel.CModel.VInt32(((Zalrafen.Kernel.CModel.BGroup)(1)), this, ((int)(RenderOptions.InheritFill)));
            this._LinesAntiAlias = new Zalrafen.Kernel.CModel.VInt32(((Zalrafen.Kernel.CModel.BGroup)(1)), this, ((int)(RenderOptions.InheritYesNo)));
            this._LinesLastPixel = new Zalrafen.Kernel.CModel.VInt32(((Zalrafen.Kernel.CModel.BGroup)(1)), this, ((int)(RenderOptions.InheritYesNo)));
            // Only BackfaceCulling and FillMode are marked Favored.
            this._BackfaceCulling.Favored = true;
            this._FillMode.Favored = true;
        }
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [Zalrafen.Kernel.CModel.SortAttribute(1)]
        [System.ComponentModel.CategoryAttribute("ColorWrite")]
        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool ColorWriteR {
            // One of four channel flags that ValidateComponent2 ORs into state_color; this one
            // maps to Red, and G, B and A map to Green, Blue and Alpha.
            get {
                return ((bool)(this._ColorWriteR.Value));
            }
            set {
                this._ColorWriteR.SetValue(value);
            }
        }
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [Zalrafen.Kernel.CModel.SortAttribute(2)]
        [System.ComponentModel.CategoryAttribute("ColorWrite")]
        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool ColorWriteG {
            get {
                return ((bool)(this._ColorWriteG.Value));
            }
            set {
                this._ColorWriteG.SetValue(value);
            }
        }
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [Zalrafen.Kernel.CModel.SortAttribute(3)]
        [System.ComponentModel.CategoryAttribute("ColorWrite")]
        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool ColorWriteB {
            get {
                return ((bool)(this._ColorWriteB.Value));
            }
            set {
                this._ColorWriteB.SetValue(value);
            }
        }
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [Zalrafen.Kernel.CModel.SortAttribute(4)]
        [System.ComponentModel.CategoryAttribute("ColorWrite")]
        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool ColorWriteA {
            get {
                return ((bool)(this._ColorWriteA.Value));
            }
            set {
                this._ColorWriteA.SetValue(value);
            }
        }
        /// <summary>
        /// Has no DefaultValue attribute; ResetBackfaceCulling puts back InheritCull instead.
        /// </summary>
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [System.ComponentModel.CategoryAttribute("Backface")]
        public Microsoft.DirectX.Direct3D.Cull BackfaceCulling {
            get {
                return ((Microsoft.DirectX.Direct3D.Cull)(this._BackfaceCulling.Value));
            }
            set {
                // The enum is stored as its integer value and the getter casts it back. An integer
                // cast to an enum does not throw, so a stored value comes back even if it names no
                // member.
                this._BackfaceCulling.SetValue(((int)(value)));
            }
        }
        /// <summary>
        /// The private Reset&lt;Name&gt; form follows the System.ComponentModel convention that
        /// property descriptors look up by reflection to reset a property to its default.
        /// </summary>
        private void ResetBackfaceCulling() {
            this.BackfaceCulling = RenderOptions.InheritCull;
        }
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [System.ComponentModel.CategoryAttribute("FillMode")]
        public Microsoft.DirectX.Direct3D.FillMode FillMode {
            get {
                return ((Microsoft.DirectX.Direct3D.FillMode)(this._FillMode.Value));
            }
            set {
                this._FillMode.SetValue(((int)(value)));
            }
        }
        private void ResetFillMode() {
            this.FillMode = RenderOptions.InheritFill;
        }
        /// <summary>
        /// Typed as YesNo with InheritYesNo as its default; LinesLastPixel uses the same type and
        /// default.
        /// </summary>
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [System.ComponentModel.CategoryAttribute("Lines")]
        public Zalrafen.Kernel.YesNo LinesAntiAlias {
            get {
                return ((Zalrafen.Kernel.YesNo)(this._LinesAntiAlias.Value));
            }
            set {
                this._LinesAntiAlias.SetValue(((int)(value)));
            }
        }
        private void ResetLinesAntiAlias() {
            this.LinesAntiAlias = RenderOptions.InheritYesNo;
        }
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [System.ComponentModel.CategoryAttribute("Lines")]
        public Zalrafen.Kernel.YesNo LinesLastPixel {
            get {
                return ((Zalrafen.Kernel.YesNo)(this._LinesLastPixel.Value));
            }
            set {
                this._LinesLastPixel.SetValue(((int)(value)));
            }
        }
        private void ResetLinesLastPixel() {
            this.LinesLastPixel = RenderOptions.InheritYesNo;
        }
        protected override Zalrafen.Kernel.IO.VEdition Edition {
            get {
                return (Zalrafen.Kernel.IO.VEdition.ENGINE);
            }
        }
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context) {
            base.Serialize(serializer, context);
            // Deserialize reads these eight values after the same version byte and in the same
            // order, so the two lists must stay in step.
            serializer.WriteVersion(((System.Byte)(1)));
            serializer.Write(this._ColorWriteR);
            serializer.Write(this._ColorWriteG);
            serializer.Write(this._ColorWriteB);
            serializer.Write(this._ColorWriteA);
            serializer.Write(this._BackfaceCulling);
            serializer.Write(this._FillMode);
            serializer.Write(this._LinesAntiAlias);
            serializer.Write(this._LinesLastPixel);
        }
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context) {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(((System.Byte)(1)));
            // The read objects replace those built in the constructor. The state_ fields keep
            // their old values until ValidateComponent2 runs again.
            this._ColorWriteR = ((Zalrafen.Kernel.CModel.VBoolean)(deserializer.ReadObject()));
            this._ColorWriteG = ((Zalrafen.Kernel.CModel.VBoolean)(deserializer.ReadObject()));
            this._ColorWriteB = ((Zalrafen.Kernel.CModel.VBoolean)(deserializer.ReadObject()));
            this._ColorWriteA = ((Zalrafen.Kernel.CModel.VBoolean)(deserializer.ReadObject()));
            this._BackfaceCulling = ((Zalrafen.Kernel.CModel.VInt32)(deserializer.ReadObject()));
            this._FillMode = ((Zalrafen.Kernel.CModel.VInt32)(deserializer.ReadObject()));
            this._LinesAntiAlias = ((Zalrafen.Kernel.CModel.VInt32)(deserializer.ReadObject()));
            this._LinesLastPixel = ((Zalrafen.Kernel.CModel.VInt32)(deserializer.ReadObject()));
        }
        protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.CModel.BGroup groups) {
            unchecked {
                if ((groups & ((Zalrafen.Kernel.CModel.BGroup)(1))) != 0) {
                    // The mask is rebuilt from zero, so a cleared flag drops its channel. With
                    // only R and A set the mask is Red|Alpha; with all four cleared it is 0, and
                    // no colour channel is written.
                    this.state_color = 0;
                    if (this._ColorWriteR.Value) {
                        this.state_color |= Microsoft.DirectX.Direct3D.ColorWriteEnable.Red;
                    }
                    if (this._ColorWriteG.Value) {
                        this.state_color |= Microsoft.DirectX.Direct3D.ColorWriteEnable.Green;
                    }
                    if (this._ColorWriteB.Value) {
                        this.state_color |= Microsoft.DirectX.Direct3D.ColorWriteEnable.Blue;
                    }
                    if (this._ColorWriteA.Value) {
                        this.state_color |= Microsoft.DirectX.Direct3D.ColorWriteEnable.Alpha;
                    }
                    // The integers are cast back to their enum types as they stand, so the Inherit
                    // values pass through unchanged.
                    this.state_cull = ((Microsoft.DirectX.Direct3D.Cull)(this._BackfaceCulling.Value));
                    this.state_fill = ((Microsoft.DirectX.Direct3D.FillMode)(this._FillMode.Value));
                    this.state_line = ((Zalrafen.Kernel.YesNo)(this._LinesAntiAlias.Value));
                    this.state_last = ((Zalrafen.Kernel.YesNo)(this._LinesLastPixel.Value));
                }
            }
            // groups is returned as received.
            return groups;
        }
        public override System.Boolean SetupAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context) {
            {
                // Hands all five prepared values to one Setup call; RestoreAbs undoes it with the
                // matching Restore.
                device.VRS.RenderOptions.Setup(this.state_color, this.state_cull, this.state_fill, this.state_line, this.state_last);
                return true;
            }
        }
        public override void RestoreAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context) {
            {
                device.VRS.RenderOptions.Restore();
            }
        }
        public bool CanSort {
            get {
                unchecked {return true;}
            }
        }
        public string[] GetDefaultCollapsed() {
            unchecked {
                // Returns null rather than an empty array, so a caller reading it gets null when
                // there are no collapsed categories.
                return null;
            }
        }
        public string[] GetSortedCats() {
            unchecked {
                // Category display order: Backface, FillMode, ColorWrite, Lines, then State.
                return new string[] {"Backface", "FillMode", "ColorWrite", "Lines", "State"};
            }
        }
    }
}

/*
 * Holds point size and point-scale settings, clamps them into a device-ready copy and applies that
 * copy to the device's point state. When group bit 1 is flagged, ValidateComponent2 copies the
 * eight property values into the s_ fields. It clamps most of them to 0..MAX_POINT_SIZE and keeps
 * ScaleMax no lower than ScaleMin. SetupAbs passes the clamped copy to Points.Setup, and
 * RestoreAbs calls Points.Restore. Serialize and Deserialize write and read the eight values in
 * one fixed order behind version byte 1.
 */
namespace Zalrafen.Basics {
    [Zalrafen.Kernel.CModel.VToolBoxItemAttribute("PointOptions", "", "Icons.PointOptions.png", "Zalrafen.Nodes.Design")]
    [System.ComponentModel.CategoryAttribute("Render Options")]
    [Zalrafen.Kernel.CModel.ClassIconAttribute("Icons.PointOptions.png", "Zalrafen.Nodes.Design")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    public class PointOptions : Zalrafen.Basics.RenderOptionsBase {
        /// <summary>
        /// Upper bound of 64, used by the clamps in ValidateComponent2 and as the initial ScaleMax;
        /// it matches the 64 in the MinMax attributes.
        /// </summary>
        private const float MAX_POINT_SIZE = 64;
        protected Zalrafen.Kernel.CModel.VSingle _Size;
        protected Zalrafen.Kernel.CModel.VBoolean _Sprites;
        protected Zalrafen.Kernel.CModel.VBoolean _ScaleEnable;
        protected Zalrafen.Kernel.CModel.VSingle _ScaleConst;
        protected Zalrafen.Kernel.CModel.VSingle _ScaleLinear;
        protected Zalrafen.Kernel.CModel.VSingle _ScaleQuadric;
        protected Zalrafen.Kernel.CModel.VSingle _ScaleMin;
        protected Zalrafen.Kernel.CModel.VSingle _ScaleMax;
        /// <summary>
        /// Every value is created in group bit 1, the group ValidateComponent2 tests. Size and
        /// ScaleConst start at 1, ScaleLinear, ScaleQuadric and ScaleMin at 0, ScaleMax at 64, and
        /// both flags false.
        /// </summary>
        public PointOptions(Zalrafen.Kernel.CModel.VSite site, System.String name) : base(site, name) {
            this._Size = new Zalrafen.Kernel.CModel.VSingle(((Zalrafen.Kernel.CModel.BGroup)(1)), this, 1F);
            this._Sprites = new Zalrafen.Kernel.CModel.VBoolean(((Zalrafen.Kernel.CModel.BGroup)(1)), this, false);
            this._ScaleEnable = new Zalrafen.Kernel.CModel.VBoolean(((Zalrafen.Kernel.CModel.BGroup)(1)), this, false);
            this._ScaleConst = new Zalrafen.Kernel.CModel.VSingle(((Zalrafen.Kernel.CModel.BGroup)(1)), this, 1F);
            this._ScaleLinear = new Zalrafen.Kernel.CModel.VSingle(((Zalrafen.Kernel.CModel.BGroup)(1)), this, 0F);
            this._ScaleQuadric = new Zalrafen.Kernel.CModel.VSingle(((Zalrafen.Kernel.CModel.BGroup)(1)), this, 0F);
            this._ScaleMin = new Zalrafen.Kernel.CModel.VSingle(((Zalrafen.Kernel.CModel.BGroup)(1)), this, 0F);
            this._ScaleMax = new Zalrafen.Kernel.CModel.VSingle(((Zalrafen.Kernel.CModel.BGroup)(1)), this, PointOptions.MAX_POINT_SIZE);
            // ScaleLinear and ScaleQuadric are the two values not marked Favored.
            this._Size.Favored = true;
            this._Sprites.Favored = true;
            this._ScaleEnable.Favored = true;
            this._ScaleConst.Favored = true;
            this._ScaleMin.Favored = true;
            this._ScaleMax.Favored = true;
        }
        /// <summary>
        /// Whatever value is stored, ValidateComponent2 clamps its own copy to the same 0..64 range
        /// before it reaches the device.
        /// </summary>
        [Zalrafen.Kernel.CModel.MinMaxAttribute(0F, 64F)]
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [System.ComponentModel.CategoryAttribute("Points")]
        [System.ComponentModel.DefaultValueAttribute(4F)]
        public float Size {
            get {
                return ((float)(this._Size.Value));
            }
            set {
                this._Size.SetValue(value);
            }
        }
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [System.ComponentModel.CategoryAttribute("Points")]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool Sprites {
            get {
                return ((bool)(this._Sprites.Value));
            }
            set {
                this._Sprites.SetValue(value);
            }
        }
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [Zalrafen.Kernel.CModel.SortAttribute(1)]
        [System.ComponentModel.CategoryAttribute("Scale")]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool ScaleEnable {
            get {
                return ((bool)(this._ScaleEnable.Value));
            }
            set {
                this._ScaleEnable.SetValue(value);
            }
        }
        /// <summary>
        /// MinMax gives only a lower bound here, but ValidateComponent2 also caps its copy at 64.
        /// </summary>
        [Zalrafen.Kernel.CModel.MinMaxAttribute(0F)]
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [Zalrafen.Kernel.CModel.SortAttribute(4)]
        [System.ComponentModel.CategoryAttribute("Scale")]
        [System.ComponentModel.DefaultValueAttribute(1F)]
        public float ScaleConst {
            get {
                return ((float)(this._ScaleConst.Value));
            }
            set {
                this._ScaleConst.SetValue(value);
            }
        }
        [Zalrafen.Kernel.CModel.MinMaxAttribute(0F)]
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [Zalrafen.Kernel.CModel.SortAttribute(5)]
        [System.ComponentModel.CategoryAttribute("Scale")]
        [System.ComponentModel.DefaultValueAttribute(0F)]
        public float ScaleLinear {
            get {
                return ((float)(this._ScaleLinear.Value));
            }
            set {
                this._ScaleLinear.SetValue(value);
            }
        }
        /// <summary>
        /// Unlike the other scale values, ValidateComponent2 copies this one without any clamp.
        /// </summary>
        [Zalrafen.Kernel.CModel.MinMaxAttribute(0F)]
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [Zalrafen.Kernel.CModel.SortAttribute(6)]
        [System.ComponentModel.CategoryAttribute("Scale")]
        [System.ComponentModel.DefaultValueAttribute(0F)]
        public float ScaleQuadric {
            get {
                return ((float)(this._ScaleQuadric.Value));
            }
            set {
                this._ScaleQuadric.SetValue(value);
            }
        }
        [Zalrafen.Kernel.CModel.MinMaxAttribute(0F, 64F)]
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [Zalrafen.Kernel.CModel.SortAttribute(2)]
        [System.ComponentModel.CategoryAttribute("Scale")]
        [System.ComponentModel.DefaultValueAttribute(0F)]
        public float ScaleMin {
            get {
                return ((float)(this._ScaleMin.Value));
            }
            set {
                this._ScaleMin.SetValue(value);
            }
        }
        /// <summary>
        /// ValidateComponent2 raises its copy to ScaleMin when it is lower, so the range passed to
        /// the device never has max below min.
        /// </summary>
        [Zalrafen.Kernel.CModel.MinMaxAttribute(0F, 64F)]
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [Zalrafen.Kernel.CModel.SortAttribute(3)]
        [System.ComponentModel.CategoryAttribute("Scale")]
        [System.ComponentModel.DefaultValueAttribute(64F)]
        public float ScaleMax {
            get {
                return ((float)(this._ScaleMax.Value));
            }
            set {
                this._ScaleMax.SetValue(value);
            }
        }
        protected override Zalrafen.Kernel.IO.VEdition Edition {
            get {
                return (Zalrafen.Kernel.IO.VEdition.ENGINE);
            }
        }
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context) {
            base.Serialize(serializer, context);
            // Deserialize reads the values back in this exact order after version byte 1, so the
            // eight writes and the eight reads must stay in step.
            serializer.WriteVersion(((System.Byte)(1)));
            serializer.Write(this._Size);
            serializer.Write(this._Sprites);
            serializer.Write(this._ScaleEnable);
            serializer.Write(this._ScaleConst);
            serializer.Write(this._ScaleLinear);
            serializer.Write(this._ScaleQuadric);
            serializer.Write(this._ScaleMin);
            serializer.Write(this._ScaleMax);
        }
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context) {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(((System.Byte)(1)));
            // Each read object replaces the one built in the constructor. The s_ copy is not
            // refreshed here; it changes only through ValidateComponent2.
            this._Size = ((Zalrafen.Kernel.CModel.VSingle)(deserializer.ReadObject()));
            this._Sprites = ((Zalrafen.Kernel.CModel.VBoolean)(deserializer.ReadObject()));
            this._ScaleEnable = ((Zalrafen.Kernel.CModel.VBoolean)(deserializer.ReadObject()));
            this._ScaleConst = ((Zalrafen.Kernel.CModel.VSingle)(deserializer.ReadObject()));
            this._ScaleLinear = ((Zalrafen.Kernel.CModel.VSingle)(deserializer.ReadObject()));
            this._ScaleQuadric = ((Zalrafen.Kernel.CModel.VSingle)(deserializer.ReadObject()));
            this._ScaleMin = ((Zalrafen.Kernel.CModel.VSingle)(deserializer.ReadObject()));
            this._ScaleMax = ((Zalrafen.Kernel.CModel.VSingle)(deserializer.ReadObject()));
        }
        protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.CModel.BGroup groups) {
            unchecked {
                if ((groups & ((Zalrafen.Kernel.CModel.BGroup)(1))) != 0) {
                    // Size is clamped to 0..64: -3 becomes 0, 80 becomes 64, and 4 stays 4.
                    this.s_size = ((float)(this._Size.Value));
                    if (this.s_size < 0F) {
                        this.s_size = 0F;
                    }
                    else if (this.s_size > PointOptions.MAX_POINT_SIZE) {
                        this.s_size = PointOptions.MAX_POINT_SIZE;
                    }
                    this.s_sprites = ((bool)(this._Sprites.Value));
                    this.s_scale = ((bool)(this._ScaleEnable.Value));
                    // ScaleConst and ScaleLinear get the same 0..64 clamp as Size.
                    this.s_scaleA = ((float)(this._ScaleConst.Value));
                    if (this.s_scaleA < 0F) {
                        this.s_scaleA = 0F;
                    }
                    else if (this.s_scaleA > PointOptions.MAX_POINT_SIZE) {
                        this.s_scaleA = PointOptions.MAX_POINT_SIZE;
                    }
                    this.s_scaleB = ((float)(this._ScaleLinear.Value));
                    if (this.s_scaleB < 0F) {
                        this.s_scaleB = 0F;
                    }
                    else if (this.s_scaleB > PointOptions.MAX_POINT_SIZE) {
                        this.s_scaleB = PointOptions.MAX_POINT_SIZE;
                    }
                    // ScaleQuadric is copied as it is, with no clamp.
                    this.s_scaleC = ((float)(this._ScaleQuadric.Value));
                    // ScaleMin is clamped to 0..64 before ScaleMax is checked, because ScaleMax is
                    // compared against the clamped value, not the stored one.
                    this.s_scaleMin = ((float)(this._ScaleMin.Value));
                    if (this.s_scaleMin < 0F) {
                        this.s_scaleMin = 0F;
                    }
                    else if (this.s_scaleMin > PointOptions.MAX_POINT_SIZE) {
                        this.s_scaleMin = PointOptions.MAX_POINT_SIZE;
                    }
                    // ScaleMax is first raised to ScaleMin, else capped at 64. With ScaleMin 10
                    // and ScaleMax 5 the copy becomes 10; with ScaleMax 100 it becomes 64; a
                    // negative ScaleMax with ScaleMin 0 becomes 0. Since ScaleMin is at most 64,
                    // the result always lies in ScaleMin..64.
                    this.s_scaleMax = ((float)(this._ScaleMax.Value));
                    if (this.s_scaleMax < this.s_scaleMin) {
                        this.s_scaleMax = this.s_scaleMin;
                    }
                    else if (this.s_scaleMax > PointOptions.MAX_POINT_SIZE) {
                        this.s_scaleMax = PointOptions.MAX_POINT_SIZE;
                    }
                }
            }
            // groups is returned unchanged.
            return groups;
        }
        public override System.Boolean SetupAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context) {
            {
                // Passes the clamped copy in the order size, min, max, scale flag, sprite flag,
                // then the three scale coefficients, which is not the order the properties are
                // declared in.
                device.VRS.Points.Setup(this.s_size, this.s_scaleMin, this.s_scaleMax, this.s_scale, this.s_sprites, this.s_scaleA, this.s_scaleB, this.s_scaleC);
                return true;
            }
        }
        public override void RestoreAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context) {
            {
                // Undoes the point setup made by SetupAbs.
                device.VRS.Points.Restore();
            }
        }
        /// <summary>
        /// Device-ready copies filled by ValidateComponent2. Until it runs they hold the C#
        /// defaults of 0 and false, not the property values.
        /// </summary>
        float s_size;
        bool s_sprites;
        bool s_scale;
        float s_scaleA;
        float s_scaleB;
        float s_scaleC;
        float s_scaleMin;
        float s_scaleMax;
    }
}

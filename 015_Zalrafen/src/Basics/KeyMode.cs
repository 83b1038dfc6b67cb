/*
 * Turns two boolean properties, Fill and Key, into one of four fixed alpha-blending and
 * colour-write setups on the device. ValidateComponent2 packs the two values into keycode when
 * group bit 1 is flagged. SetupAbs switches on keycode to apply the matching blend factors and
 * channel mask, and RestoreAbs calls Restore on both blending and render options. Serialize and
 * Deserialize keep the two values in a fixed order behind version byte 1, and the
 * IManagedCategories members give the property categories their order.
 */
namespace Zalrafen.Basics {
    [Zalrafen.Kernel.CModel.VToolBoxItemAttribute("Key", "", "Icons.AlphaBlending.png", "Zalrafen.Nodes.Design")]
    [System.ComponentModel.CategoryAttribute("Render Options")]
    [Zalrafen.Kernel.CModel.ClassIconAttribute("Icons.AlphaBlending.png", "Zalrafen.Nodes.Design")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    public class KeyMode : Zalrafen.Basics.RenderOptionsBase, Zalrafen.Kernel.CModel.IManagedCategories {
        /// <summary>
        /// Backing value for Fill; it becomes bit 0 of keycode.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VBoolean _Fill;
        /// <summary>
        /// Backing value for Key; it becomes bit 1 of keycode.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VBoolean _Key;
        /// <summary>
        /// Reports group bit 1, the group both backing values are created in and the one
        /// ValidateComponent2 tests.
        /// </summary>
        protected override Zalrafen.Kernel.CModel.BGroup InputGroups {
            get {
                return ((Zalrafen.Kernel.CModel.BGroup)(1));
            }
        }
        public KeyMode(Zalrafen.Kernel.CModel.VSite site, System.String name) : base(site, name) {
            // Both values start true, which matches the DefaultValue attributes and the initial
            // keycode of 3.
            this._Fill = new Zalrafen.Kernel.CModel.VBoolean(((Zalrafen.Kernel.CModel.BGroup)(1)), this, true);
            this._Key = new Zalrafen.Kernel.CModel.VBoolean(((Zalrafen.Kernel.CModel.BGroup)(1)), this, true);
            this._Key.Favored = true;
            this._Fill.Favored = true;
        }
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [Zalrafen.Kernel.CModel.SortAttribute(1)]
        [System.ComponentModel.CategoryAttribute("Key")]
        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool Fill {
            get {
                return ((bool)(this._Fill.Value));
            }
            set {
                this._Fill.SetValue(value);
            }
        }
        [Zalrafen.Kernel.CModel.VBindableAttribute()]
        [Zalrafen.Kernel.CModel.SortAttribute(2)]
        [System.ComponentModel.CategoryAttribute("Key")]
        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool Key {
            get {
                return ((bool)(this._Key.Value));
            }
            set {
                this._Key.SetValue(value);
            }
        }
        protected override Zalrafen.Kernel.IO.VEdition Edition {
            get {
                return (Zalrafen.Kernel.IO.VEdition.ENGINE);
            }
        }
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context) {
            base.Serialize(serializer, context);
            // Deserialize reads this same version byte and then the values in the same order, so
            // the writes and reads must change together.
            serializer.WriteVersion(((System.Byte)(1)));
            serializer.Write(this._Fill);
            serializer.Write(this._Key);
        }
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context) {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(((System.Byte)(1)));
            // The read objects replace the ones built in the constructor, which is why Favored is
            // set again on them below.
            this._Fill = ((Zalrafen.Kernel.CModel.VBoolean)(deserializer.ReadObject()));
            this._Key = ((Zalrafen.Kernel.CModel.VBoolean)(deserializer.ReadObject()));
            this._Fill.Favored = true;
            this._Key.Favored = true;
        }
        protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.CModel.BGroup groups) {
            unchecked {
                // Recomputes keycode only when group bit 1 is flagged; otherwise the last code
                // stays. The groups argument is returned unchanged.
                if ((groups & ((Zalrafen.Kernel.CModel.BGroup)(1))) != 0) {
                    // Fill supplies bit 0 and Key bit 1: Fill true and Key false gives 1, Fill
                    // false and Key true gives 2, both true gives 3.
                    System.Int32 code = this._Fill.Value ? 1 : 0;
                    code |= this._Key.Value ? 2 : 0;
                    this.keycode = code;
                }
            }
            return groups;
        }
        public override System.Boolean SetupAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context) {
            {
                // keycode can only be 0 to 3, so one case always runs. In Direct3D blending the
                // result is source times the first factor plus destination times the second; One
                // with Zero keeps the source value, while SourceAlpha with InvSourceAlpha mixes
                // the two by source alpha.
                switch (this.keycode) {
                case 0: {
                    // Neither flag: the first factor pair blends by source alpha, and the mask
                    // leaves out Alpha, so the target's alpha is not written.
                    device.VRS.AlphaBlending.Setup(Zalrafen.Kernel.YesNo.YES, Zalrafen.Kernel.YesNo.NO, Microsoft.DirectX.Direct3D.Blend.SourceAlpha, Microsoft.DirectX.Direct3D.Blend.InvSourceAlpha, Microsoft.DirectX.Direct3D.BlendOperation.Add, Microsoft.DirectX.Direct3D.Blend.SourceAlpha, Microsoft.DirectX.Direct3D.Blend.InvSourceAlpha, Microsoft.DirectX.Direct3D.BlendOperation.Add);
                    device.VRS.RenderOptions.Setup(Microsoft.DirectX.Direct3D.ColorWriteEnable.Blue | Microsoft.DirectX.Direct3D.ColorWriteEnable.Green | Microsoft.DirectX.Direct3D.ColorWriteEnable.Red);
                    break;
                }
                case 1: {
                    // Fill only: the first pair One/Zero writes the source as it is, the second
                    // pair Zero/One keeps the destination, and Alpha is again masked out.
                    device.VRS.AlphaBlending.Setup(Zalrafen.Kernel.YesNo.YES, Zalrafen.Kernel.YesNo.YES, Microsoft.DirectX.Direct3D.Blend.One, Microsoft.DirectX.Direct3D.Blend.Zero, Microsoft.DirectX.Direct3D.BlendOperation.Add, Microsoft.DirectX.Direct3D.Blend.Zero, Microsoft.DirectX.Direct3D.Blend.One, Microsoft.DirectX.Direct3D.BlendOperation.Add);
                    device.VRS.RenderOptions.Setup(Microsoft.DirectX.Direct3D.ColorWriteEnable.Blue | Microsoft.DirectX.Direct3D.ColorWriteEnable.Green | Microsoft.DirectX.Direct3D.ColorWriteEnable.Red);
                    break;
                }
                case 2: {
                    // Key only: the first pair blends by source alpha, the second pair One/One
                    // adds source to destination, and the mask now includes Alpha.
                    device.VRS.AlphaBlending.Setup(Zalrafen.Kernel.YesNo.YES, Zalrafen.Kernel.YesNo.YES, Microsoft.DirectX.Direct3D.Blend.SourceAlpha, Microsoft.DirectX.Direct3D.Blend.InvSourceAlpha, Microsoft.DirectX.Direct3D.BlendOperation.Add, Microsoft.DirectX.Direct3D.Blend.One, Microsoft.DirectX.Direct3D.Blend.One, Microsoft.DirectX.Direct3D.BlendOperation.Add);
                    device.VRS.RenderOptions.Setup(Microsoft.DirectX.Direct3D.ColorWriteEnable.Blue | Microsoft.DirectX.Direct3D.ColorWriteEnable.Green | Microsoft.DirectX.Direct3D.ColorWriteEnable.Red | Microsoft.DirectX.Direct3D.ColorWriteEnable.Alpha);
                    break;
                }
                case 3: {
                    // Both flags: the first pair One/Zero writes the source as it is, the second
                    // pair adds as in case 2, and Alpha is written.
                    device.VRS.AlphaBlending.Setup(Zalrafen.Kernel.YesNo.YES, Zalrafen.Kernel.YesNo.YES, Microsoft.DirectX.Direct3D.Blend.One, Microsoft.DirectX.Direct3D.Blend.Zero, Microsoft.DirectX.Direct3D.BlendOperation.Add, Microsoft.DirectX.Direct3D.Blend.One, Microsoft.DirectX.Direct3D.Blend.One, Microsoft.DirectX.Direct3D.BlendOperation.Add);
                    device.VRS.RenderOptions.Setup(Microsoft.DirectX.Direct3D.ColorWriteEnable.Blue | Microsoft.DirectX.Direct3D.ColorWriteEnable.Green | Microsoft.DirectX.Direct3D.ColorWriteEnable.Red | Microsoft.DirectX.Direct3D.ColorWriteEnable.Alpha);
                    break;
                }
                }
                // Returns true whatever keycode holds.
                return true;
            }
        }
        public override void RestoreAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context) {
            {
                // Undoes both setups made in SetupAbs, blending first and then render options.
                device.VRS.AlphaBlending.Restore();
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
                return new string[] {};
            }
        }
        /// <summary>
        /// Category display order: Key first, then State.
        /// </summary>
        public string[] GetSortedCats() {
            unchecked {
                return new string[] {"Key", "State"};
            }
        }
        /// <summary>
        /// Starts at 3, the code for both defaults true, so SetupAbs matches the default properties
        /// until ValidateComponent2 recomputes it.
        /// </summary>
        int keycode = 3;
    }
}

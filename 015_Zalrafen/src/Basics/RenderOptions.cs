/*
 * Defines render-state components that capture alpha-test and alpha-blend settings and apply them
 * around a node's rendering. Each setting is kept in a bindable value holder tagged with the
 * texture group. ValidateComponent2 copies the current holder values into private fields when the
 * texture group is validated. SetupAbs hands those cached fields to the matching state object on
 * device.VRS, and RestoreAbs asks that object to restore. Validation has to run before SetupAbs
 * for the applied state to match the properties. Serialization writes a version number and then
 * the holders in a fixed order that the reader mirrors.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
    using Zalrafen.Kernel.Sys;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel;

    #region Base-classes

    /// <summary>
    /// Shared base that declares the texture group as its input and adds its own version-1 marker
    /// after the base data. Every subclass stream therefore carries this marker before the
    /// subclass's own version.
    /// </summary>
    public class RenderOptionsBase : VSingleLinkable
    {
        protected override BGroup InputGroups { get { return BGroup.Texture; } }

        public RenderOptionsBase(VSite site, string name) : base(site, name)
        { }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }

    }
    #endregion

    #region Alpha Function

    [
    Category("Render Options"), 
    VToolBoxItem("Alpha Testing", "", "Icons.AlphaTesting.png", "Zalrafen.Nodes.Design"),
    ClassIconAttribute("Icons.AlphaTesting.png", "Zalrafen.Nodes.Design"),
    EditorBrowsableAttribute(EditorBrowsableState.Never)
    ]
    public class AlphaFunction : RenderOptionsBase
    {
        /// <summary>
        /// Initial values come from EnumEx.GetExtension for each enum type, not from the
        /// DefaultValue attributes. The int holders store them cast to int, and the properties cast
        /// them back.
        /// </summary>
        private static YesNo InheritYesNo = (YesNo)EnumEx.GetExtension(typeof(YesNo));
        private static Microsoft.DirectX.Direct3D.Compare InheritCompare = (Microsoft.DirectX.Direct3D.Compare)EnumEx.GetExtension(typeof(Microsoft.DirectX.Direct3D.Compare));

        #region Properties
        protected VInt32 _Enabled;
        protected VInt32 _Function;
        protected VBoolean _RefInherit;
        protected VInt32 _RefAlpha;

        [Category("Alpha Test"), DefaultValue(YesNo.No), VBindable]
        public YesNo Enabled
        {
            get { return (YesNo)_Enabled.Value;}
            set { _Enabled.SetValue((int)value); }
        }

        [Category("Alpha Test"), DefaultValue((Microsoft.DirectX.Direct3D.Compare)0), VBindable]
        public Microsoft.DirectX.Direct3D.Compare Function
        {
            get { return (Microsoft.DirectX.Direct3D.Compare)_Function.Value;}
            set { _Function.SetValue((int)value); }
        }

        [Category("Alpha Test"), VBindable, DefaultValue(true)]
        public bool RefInherit
        {
            get { return _RefInherit.Value;}
            set { _RefInherit.SetValue(value); }
        }

      
        /// <summary>
        /// The holder accepts any int. ValidateComponent2 clamps it to 0..255 before it reaches the
        /// device.
        /// </summary>
        [Category("Alpha Test"), VBindable, DefaultValue(0), MinMax(0, 255)]
        public int RefAlpha
        {
            get { return _RefAlpha.Value;}
            set { _RefAlpha.SetValue(value); }
        }
        #endregion

        public AlphaFunction(VSite site, string name) : base(site, name)
        {
            _Enabled = new VInt32(BGroup.Texture, this, (int)InheritYesNo);
            _Function = new VInt32(BGroup.Texture, this, (int)InheritCompare);
            _RefInherit = new VBoolean(BGroup.Texture, this, true);
            _RefAlpha = new VInt32(BGroup.Texture, this, 0);

            _Enabled.Favored = true;
            _Function.Favored = true;
            _RefInherit.Favored = true;
            _RefAlpha.Favored = true;
        }

        #region Serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Enabled);
            serializer.Write(_Function);
            serializer.Write(_RefInherit);
            serializer.Write(_RefAlpha);
        }

        /// <summary>
        /// Order must match Serialize exactly: Enabled, Function, RefInherit, RefAlpha.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Enabled = (VInt32)deserializer.ReadObject();
            _Function = (VInt32)deserializer.ReadObject();
            _RefInherit = (VBoolean)deserializer.ReadObject();
            _RefAlpha = (VInt32)deserializer.ReadObject();
        }
        #endregion

        /// <summary>
        /// Snapshot of the holder values, taken in ValidateComponent2 and read by SetupAbs. Before
        /// the first validation these fields hold zero values and false.
        /// </summary>
        YesNo state_enable;
        Microsoft.DirectX.Direct3D.Compare state_compare;
        bool state_refinherit;
        int state_refalpha;

        /// <summary>
        /// Refreshes the snapshot only when the texture bit is set. The groups come back unchanged,
        /// so this component adds no output group of its own.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Texture) != BGroup.Zero)
            {
                state_enable = (YesNo)_Enabled.Value;
                state_compare = (Microsoft.DirectX.Direct3D.Compare)_Function.Value;
                state_refinherit = _RefInherit.Value;
                state_refalpha = _RefAlpha.Value;
                // Clamps to a byte range, e.g. 300 becomes 255 and -5 becomes 0.
                if (state_refalpha < 0)
                    state_refalpha = 0;
                else if (state_refalpha > 255)
                    state_refalpha = 255;
            }

            return groups;
        }

        /// <summary>
        /// Pushes the cached snapshot, not the live holder values, to the device's alpha-function
        /// state, and always reports true.
        /// </summary>
        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            device.VRS.AlphaFunction.Setup(
                state_enable, state_compare, 
                state_refinherit, state_refalpha);
            return true;
        }

        /// <summary>
        /// Undoes SetupAbs through the same device state object. No cached values are passed.
        /// </summary>
        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            device.VRS.AlphaFunction.Restore();
        }
    }

    #endregion

    #region Alpha Blending

    [
    EditorBrowsableAttribute(EditorBrowsableState.Never),
    Category("Render Options"), 
    VToolBoxItem("Alpha Blending", "", "Icons.AlphaBlending.png", "Zalrafen.Nodes.Design"),
    ClassIconAttribute("Icons.AlphaBlending.png", "Zalrafen.Nodes.Design")
    ]
    public class AlphaBlending : RenderOptionsBase, IManagedCategories
    {
        /// <summary>
        /// Start values per enum type, as in AlphaFunction. The Blend value seeds both source and
        /// destination factors, for color and for alpha.
        /// </summary>
        private static YesNo InheritYesNo = (YesNo)EnumEx.GetExtension(typeof(YesNo));
        private static Microsoft.DirectX.Direct3D.Blend InheritBlend = (Microsoft.DirectX.Direct3D.Blend)EnumEx.GetExtension(typeof(Microsoft.DirectX.Direct3D.Blend));
        private static Microsoft.DirectX.Direct3D.BlendOperation InheritBlendOperation = (Microsoft.DirectX.Direct3D.BlendOperation)EnumEx.GetExtension(typeof(Microsoft.DirectX.Direct3D.BlendOperation));

        protected override BGroup InputGroups { get { return BGroup.Texture; } }

        #region Properties
        protected VInt32 _Enabled;
        [VBindable, Category("General"), DefaultValue(YesNo.No), Sort(1)]
        public YesNo Enabled
        {
            get { return (YesNo)_Enabled.Value;}
            set { _Enabled.SetValue((int)value); }
        }

        /// <summary>
        /// Constant blend color. Validation packs it into an int with ToArgb.
        /// </summary>
        private VColor _BlendFactor;
        [Visual(VisualFlag.All | VisualFlag.NoWrapOption), VBindable, Category("General"), DefaultValue(typeof(System.Drawing.Color), "White"), WithAlpha(true)]
        public System.Drawing.Color BlendFactor
        {
            get { return _BlendFactor.Value; }
            set { _BlendFactor.SetValue(value); }
        }

		
        protected VInt32 _ColorSource;
        [VBindable, Category("Color"), DefaultValue((Microsoft.DirectX.Direct3D.Blend)0), Sort(1)]
        public Microsoft.DirectX.Direct3D.Blend ColorSource
        {
            get { return (Microsoft.DirectX.Direct3D.Blend)_ColorSource.Value;}
            set { _ColorSource.SetValue((int)value); }
        }

        protected VInt32 _ColorDestination;
        [VBindable, Category("Color"), DefaultValue((Microsoft.DirectX.Direct3D.Blend)0), Sort(2)]
        public Microsoft.DirectX.Direct3D.Blend ColorDestination
        {
            get { return (Microsoft.DirectX.Direct3D.Blend)_ColorDestination.Value;}
            set { _ColorDestination.SetValue((int)value); }
        }

        protected VInt32 _ColorOperation;
        [VBindable, Category("Color"), DefaultValue((Microsoft.DirectX.Direct3D.BlendOperation)0), Sort(3)]
        public Microsoft.DirectX.Direct3D.BlendOperation ColorOperation
        {
            get { return (Microsoft.DirectX.Direct3D.BlendOperation)_ColorOperation.Value;}
            set { _ColorOperation.SetValue((int)value); }
        }

        protected VInt32 _SeparateAlphaBlend;
        [VBindable, Category("Alpha"), DefaultValue(YesNo.No), Sort(1)]
        public YesNo SeparateAlphaBlend
        {
            get { return (YesNo)_SeparateAlphaBlend.Value;}
            set { _SeparateAlphaBlend.SetValue((int)value); }
        }

        protected VInt32 _AlphaSource;
        [VBindable, Category("Alpha"), DefaultValue((Microsoft.DirectX.Direct3D.Blend)0), Sort(2)]
        public Microsoft.DirectX.Direct3D.Blend AlphaSource
        {
            get { return (Microsoft.DirectX.Direct3D.Blend)_AlphaSource.Value;}
            set { _AlphaSource.SetValue((int)value); }
        }

        protected VInt32 _AlphaDestination;
        [VBindable, Category("Alpha"), DefaultValue((Microsoft.DirectX.Direct3D.Blend)0), Sort(3)]
        public Microsoft.DirectX.Direct3D.Blend AlphaDestination
        {
            get { return (Microsoft.DirectX.Direct3D.Blend)_AlphaDestination.Value;}
            set { _AlphaDestination.SetValue((int)value); }
        }

        protected VInt32 _AlphaOperation;
        [VBindable, Category("Alpha"), DefaultValue((Microsoft.DirectX.Direct3D.BlendOperation)0), Sort(4)]
        public Microsoft.DirectX.Direct3D.BlendOperation AlphaOperation
        {
            get { return (Microsoft.DirectX.Direct3D.BlendOperation)_AlphaOperation.Value;}
            set { _AlphaOperation.SetValue((int)value); }
        }
        #endregion

        public AlphaBlending(VSite site, string name) : base(site, name)
        {
            _Enabled = new VInt32(BGroup.Texture, this, (int)InheritYesNo);
            _BlendFactor = new VColor(BGroup.Texture, this, System.Drawing.Color.White);
            _ColorSource = new VInt32(BGroup.Texture, this, (int)InheritBlend);
            _ColorDestination = new VInt32(BGroup.Texture, this, (int)InheritBlend);
            _ColorOperation = new VInt32(BGroup.Texture, this, (int)InheritBlendOperation);
            _SeparateAlphaBlend = new VInt32(BGroup.Texture, this, (int)InheritYesNo);
            _AlphaSource = new VInt32(BGroup.Texture, this, (int)InheritBlend);
            _AlphaDestination = new VInt32(BGroup.Texture, this, (int)InheritBlend);
            _AlphaOperation = new VInt32(BGroup.Texture, this, (int)InheritBlendOperation);

            // Every holder except SeparateAlphaBlend and BlendFactor is marked Favored.
            _Enabled.Favored = true;
            _ColorSource.Favored = true;
            _ColorDestination.Favored = true;
            _ColorOperation.Favored = true;
            _AlphaSource.Favored = true;
            _AlphaDestination.Favored = true;
            _AlphaOperation.Favored = true;
        }

        #region Serialization
        /// <summary>
        /// Version 2 appends SeparateAlphaBlend and BlendFactor after the seven version-1 holders.
        /// The write order differs from the property declaration order, and Deserialize depends on
        /// this exact order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);
            serializer.Write(_Enabled);
            serializer.Write(_ColorSource);
            serializer.Write(_ColorDestination);
            serializer.Write(_ColorOperation);
            serializer.Write(_AlphaSource);
            serializer.Write(_AlphaDestination);
            serializer.Write(_AlphaOperation);
            serializer.Write(_SeparateAlphaBlend);
            serializer.Write(_BlendFactor);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            short version = deserializer.ReadVersion(2);
            _Enabled = (VInt32)deserializer.ReadObject();
            _ColorSource = (VInt32)deserializer.ReadObject();
            _ColorDestination = (VInt32)deserializer.ReadObject();
            _ColorOperation = (VInt32)deserializer.ReadObject();
            _AlphaSource = (VInt32)deserializer.ReadObject();
            _AlphaDestination = (VInt32)deserializer.ReadObject();
            _AlphaOperation = (VInt32)deserializer.ReadObject();
            // A version-1 stream ends after AlphaOperation, so these two holders are rebuilt with
            // the constructor's defaults instead of being read. For version 2 they are read in the
            // order they were written.
            _SeparateAlphaBlend = version < 2 ? new VInt32(BGroup.Texture, this, (int)InheritYesNo) : (VInt32)deserializer.ReadObject();
            _BlendFactor = version < 2 ? new VColor(BGroup.Texture, this, System.Drawing.Color.White) : (VColor)deserializer.ReadObject();
        }
        #endregion

        /// <summary>
        /// Cached snapshot for SetupAbs, filled in ValidateComponent2. en holds Enabled and sa
        /// holds SeparateAlphaBlend. cS, cD and cO hold the color source, destination and
        /// operation, and aS, aD and aO hold the alpha ones. bf holds the packed BlendFactor.
        /// </summary>
        YesNo en, sa;
        Microsoft.DirectX.Direct3D.Blend cS, cD, aS, aD;
        Microsoft.DirectX.Direct3D.BlendOperation cO, aO;
        int bf;

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Texture) != BGroup.Zero)
            {
                en = (YesNo)_Enabled.Value;
                sa = (YesNo)_SeparateAlphaBlend.Value;
                cS = (Microsoft.DirectX.Direct3D.Blend)_ColorSource.Value;
                cD = (Microsoft.DirectX.Direct3D.Blend)_ColorDestination.Value;
                cO = (Microsoft.DirectX.Direct3D.BlendOperation)_ColorOperation.Value;
                aS = (Microsoft.DirectX.Direct3D.Blend)_AlphaSource.Value;
                aD = (Microsoft.DirectX.Direct3D.Blend)_AlphaDestination.Value;
                aO = (Microsoft.DirectX.Direct3D.BlendOperation)_AlphaOperation.Value;
                // ToArgb packs the color into one int with alpha in the top byte. For example,
                // opaque white becomes 0xFFFFFFFF, which reads as -1 when signed.
                bf = _BlendFactor.Value.ToArgb();
            }
            return groups;
        }

        /// <summary>
        /// Passes the snapshot to device.VRS.AlphaBlending in this order: enable, separate-alpha,
        /// color triple, alpha triple, factor. The live holders are not read here.
        /// </summary>
        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            device.VRS.AlphaBlending.Setup(
                en, sa,
                cS, cD, cO,
                aS, aD, aO,
                bf);

            return true;
        }

        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            device.VRS.AlphaBlending.Restore();
        }

        /// <summary>
        /// IManagedCategories members. Sorting is allowed, the collapsed-category list is empty,
        /// and GetSortedCats gives the category order.
        /// </summary>
        public bool CanSort { get { return true; } } 
        public string[] GetDefaultCollapsed()
        {
            return new string[0];
        }
        public string[] GetSortedCats()
        {
            return new string[] { "General", "Color", "Alpha", "State" }; 
        }
    }
    #endregion
}

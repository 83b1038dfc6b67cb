using System;
#if STANDALONE
using VKernel;
#else
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;

using SlimDX;
using Zalrafen.Kernel.Engine;
using System.ComponentModel;
#endif

namespace Zalrafen.Shader
{
    [MetaData]
    public class OverlayRect : ShaderBaseIPP , Zalrafen.Kernel.CModel.IDoNotOptimize
    {
        protected override BGroup InputGroups
        {
            get
            {
                return base.InputGroups | BGroup.A;
            }
        }

        private VInt32 _AlphaMode;
        private VInt32 _ScreenAligned;

        public OverlayRect(VSite site, string name)
            : base(site, name)
        {
            _AlphaMode = new VInt32(BGroup.A, this, (int)AlphaBlendingMode.AlphaBlended);
            _ScreenAligned = new VInt32(BGroup.A, this, (int)YesNo.No);

            _AlphaMode.Favored = true;
            _ScreenAligned.Favored = true;
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);

            serializer.Write(_AlphaMode);
            serializer.Write(_ScreenAligned);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);

            _AlphaMode = (VInt32)deserializer.ReadObject();
            _ScreenAligned = (VInt32)deserializer.ReadObject();
        }

        [VBindable]
        [VCategory("Overlay")]
        [DefaultValue(AlphaBlendingMode.AlphaBlended)]
        public AlphaBlendingMode AlphaMode { get { return (AlphaBlendingMode)_AlphaMode.Value; } set { _AlphaMode.SetValue((int)value); } }

        [VCategory("RenderMode")]
        [DefaultValue(YesNo.Inherit)]
        [Sort(1, 0)]
        public YesNo ScreenAligned { get { return (YesNo)_ScreenAligned.Value; } set { _ScreenAligned.SetValue((int)value); } }

        protected AlphaBlendingMode alphaMode;
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {

            if ((groups & BGroup.A) != BGroup.None)
            {
                alphaMode = (AlphaBlendingMode)_AlphaMode.Value;
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        protected override AbsShader CreateAbsShaderNode()
        {
            return new ABSOverlay(this);
        }


        protected override string PixelShaderSource
        {
            get { return null; }
        }

        protected override string PixelShaderEntry
        {
            get { return null; }
        }

        protected override string PixelShaderProfile
        {
            get { return null; }
        }

        protected override Version PixelShaderVersion
        {
            get { return null; }
        }

        protected override string VertexShaderSource
        {
            get { return null; }
        }

        protected override string VertexShaderEntry
        {
            get { return null; }
        }

        protected override string VertexShaderProfile
        {
            get { return null; }
        }

        protected override Version VertexShaderVersion
        {
            get { return null; }
        }

        #region IDoNotOptimize Members

        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Rendering;
        }

        #endregion

        class ABSOverlay : ABS
        {
            public ABSOverlay(OverlayRect overlay) : base(overlay) { this.overlay = overlay; }

            OverlayRect overlay;
            protected override AlphaBlendingMode AlphaMode
            {
                get
                { 
                    return overlay.alphaMode;
                }
            }

            protected override void ApplyShader(VDevice device)
            {
                this.Shader.ApplyShader(device);
            }

            protected override ShaderType GetShaderType
            {
                get { return this.Shader.GetShaderType; }
            }

            protected override void OnTransformationChanged(SMT invalidSMT, VDevice device)
            {
            }

            protected override SMT RequiredTransformation
            {
                get
                {
                    return SMT.None;
                }
            }

            public override Zalrafen.Kernel.Gfx.RenderSetupManipulator RenderSetupFlags(Zalrafen.Kernel.Gfx.RenderSetupManipulator currentFlags = RenderSetupManipulator.AllOff)
            {
                if(this.overlay._ScreenAligned.Value == (int)YesNo.Yes)
                    return RenderSetupManipulator.AllOff;
                else if(overlay._ScreenAligned.Value == (int)YesNo.Inherit)
                    return RenderSetupManipulator.Transformation | RenderSetupManipulator.ZFunction | RenderSetupManipulator.Texture;
                else
                    return this.RenderSetup.RenderSetupFlags(currentFlags);
            }

        }
    }
}

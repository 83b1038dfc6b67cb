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

namespace Zalrafen.Shader.Reflections
{
    [MetaData]
    public class SimpleReflection : ShaderBaseSingleLinkable
    {
        protected override BGroup InputGroups
        {
            get
            {
                return base.InputGroups | BGroup.A;
            }
        }

        protected VSingle _Reflectivity;

        public SimpleReflection(VSite site, string name)
            : base(site, name)
        {
            _Reflectivity = new VSingle(BGroup.A, this, 50.0f);
            _Reflectivity.Favored = true;
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_Reflectivity);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Reflectivity = (VSingle)deserializer.ReadObject();
        }



        [VCategory("Reflectivity")]
        [DefaultValue(50f)]
        [Percentage]
        [MinMax(0f, 100f, 1f)]
        public float Reflectivity
        {
            get { return _Reflectivity.Value; }
            set { _Reflectivity.SetValue(value); }
        }


        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {

            float reflFac = _Reflectivity.Value / 100f;
            if (reflFac < 0)
                reflFac = 0;
            else if (reflFac > 1)
                reflFac = 1;

            reflectivity = new SlimDX.Vector4(reflFac, reflFac, reflFac, reflFac);

            return base.ValidateComponent2(renderer, device, groups);
        }

        SlimDX.Vector4 reflectivity;


        #region Shaders


        protected override string VertexShaderSource
        {
            get { return GetSourceFromResource("Nodes.Shader.Reflections.SimpleReflection.vsh"); }
        }

        protected override string VertexShaderEntry
        {
            get { return "main"; }
        }

        protected override Version VertexShaderVersion
        {
            get { return new Version(1, 1); }
        }

        protected override string VertexShaderProfile
        {
            get  { return "vs_1_1"; }
        }

        protected override string PixelShaderSource
        {
            get { return GetSourceFromResource("Nodes.Shader.Reflections.SimpleReflection.psh"); }
        }

        protected override string PixelShaderEntry
        {
            get { return "main"; }
        }

        protected override Version PixelShaderVersion
        {
            get { return new Version(2, 0); }
        }

        protected override string PixelShaderProfile
        {
            get { return "ps_2_0"; }
        }


        #endregion

        protected override Zalrafen.Kernel.Sys.AbsNodeBase CreateAbsNode()
        {
            return base.CreateAbsNode();
        }


        protected override AbsShader CreateAbsShaderNode()
        {
            return new ABS(this);
        }

        class ABS : AbsShader
        {
            static VSamplerState sampler = new VSamplerState(VStructUsage.Custom);

            static ABS()
            {
                sampler.AddressU = TexAddress.Clamp;
                sampler.AddressV = TexAddress.Clamp;
            }

            SimpleReflection reflect;
            public ABS(SimpleReflection reflect) : base(reflect) { this.reflect = reflect; }

            protected override SMT RequiredTransformation
            {
                get { return SMT.None; }
            }

            protected override void OnTransformationChanged(SMT invalidSMT, VDevice device)
            {
            }

            ExtraShaderPara oldExtra = new ExtraShaderPara();

            bool defaultTexSet;
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                setupDone = false;
                if (Inactive) return true;


                if(!device.VRS.Texture.IsDefaultOnTop && !device.VRS.Texture.IsCubeTextureOnTop(0))
                {
                    device.VRS.Texture.Setup(VTextureStage.Override);
                    defaultTexSet = true;
                }

                device.GfxState.SaveExtra(ref oldExtra);

                device.GfxState.ShaderControl = ShaderControlMode.Auto;
                device.GfxState.SpecialShader = SpecialShaderMode.Reflect3D;

                device.VRS.Shader.Setup(this);

                setupDone = true;

                return true;
            }

            bool setupDone;


            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (setupDone)
                {
                    device.GfxState.RestoreExtra(ref oldExtra);
                    if (defaultTexSet)
                    {
                        device.VRS.Texture.Restore();
                        defaultTexSet = false;
                    }
                    device.VRS.Shader.Restore();
                }
            }

            Zalrafen.Kernel.Engine.Vector4[] psdata = new Zalrafen.Kernel.Engine.Vector4[6];

            protected override void ApplyShader(VDevice device)
            {
                if (setupDone)
                {
                    Matrix w = GetCurrentAbsMatrix(SMT.World, device);
                    psdata[0].Set(w.M11, w.M21, w.M31, w.M41);
                    psdata[1].Set(w.M12, w.M22, w.M32, w.M42);
                    psdata[2].Set(w.M13, w.M23, w.M33, w.M43);

                    Zalrafen.Kernel.Engine.Vector3 viewPosition = View.ViewPosition;
                    Color4 topColor = device.VRS.Material.GetTopColor();
                    psdata[3].Set(ref viewPosition, 0);
                    psdata[4].Set(ref topColor, device.VRS.Material.GetTopAlpha());
                    psdata[5].Set(reflect.reflectivity.X, 0, 0, 0);

                    device.GfxState.SetExtraPara(psdata, 4 , 2);
                }
            }


            protected override ShaderType GetShaderType
            {
                get
                {
                    return setupDone ? ShaderType.VertexPixel : ShaderType.None;
                }
            }

        }

    }
}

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
using Vector3 = SlimDX.Vector3;
using System.ComponentModel;
#endif

namespace Zalrafen.Shader
{
    [MetaData]
    public class Corona : ShaderBase
    {
        protected override BGroup InputGroups
        {
            get
            {
                return base.InputGroups | BGroup.A;
            }
        }

        protected VSingle _Size;
        [VCategory("Corona")]
        [DefaultValue(10.0f)]
        [MinMax(0f, float.MaxValue, 1.0f)]
        [Sort(1, 0)]
        public float Size { get { return _Size.Value; } set { _Size.SetValue(value); } }

        protected VSingle _Strength;
        [VCategory("Corona")]
        [DefaultValue(2.5f)]
        [MinMax(0f, float.MaxValue, 0.1f)]
        [Sort(2, 0)]
        public float Strength { get { return _Strength.Value; } set { _Strength.SetValue(value); } }

        protected VSingle _Exponent;
        [VCategory("Corona")]
        [DefaultValue(5.0f)]
        [MinMax(0f, float.MaxValue, 0.1f)]
        [Sort(3, 0)]
        public float Exponent { get { return _Exponent.Value; } set { _Exponent.SetValue(value); } }

        protected VInt32 _AlphaMode;
        [VBindable]
        [VCategory("Alpha")]
        [DefaultValue(AlphaBlendingMode.Additive)]
        public AlphaBlendingMode AlphaMode { get { return (AlphaBlendingMode)_AlphaMode.Value; } set { _AlphaMode.SetValue((int)value); } }

        public Corona(VSite site, string name)
            : base(site, name)
        {
            _Strength = new VSingle(BGroup.A, this, 2.5f);
            _Exponent = new VSingle(BGroup.A, this, 5f);
            _Size = new VSingle(BGroup.A, this, 10f);
            _AlphaMode = new VInt32(BGroup.A, this, (int)AlphaBlendingMode.Additive);

            _Strength.Favored = true;
            _Exponent.Favored = true;
            _Size.Favored = true;
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);

            serializer.Write(_Strength);
            serializer.Write(_Exponent);
            serializer.Write(_Size);
            serializer.Write(_AlphaMode);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);
            _Strength = (VSingle)deserializer.ReadObject();
            _Exponent = (VSingle)deserializer.ReadObject();
            _Size = (VSingle)deserializer.ReadObject();
            _AlphaMode = (VInt32)deserializer.ReadObject();
        }


        float strength;
        float exponent;
        float size;
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {

            if ((groups & BGroup.A) != BGroup.None)
            {
                strength = _Strength.Value;
                exponent = _Exponent.Value;
                size = _Size.Value;
                alphaMode = (AlphaBlendingMode)_AlphaMode.Value;
            }

            defaultTexture = (VResTexture)renderer.ResourceManager.GetResource(this, defaultTexture, DefaultShaderTexGenerator.Singleton, new PS("Nodes.Shader.Corona.Corona.png"), device);




            return base.ValidateComponent2(renderer, device, groups);
        }

        VResTexture defaultTexture;

        AlphaBlendingMode alphaMode;
        VResMesh resMesh;

        protected override void ValidateOtherResources(VRenderer renderer, VDevice device)
        {
            resMesh = (VResMesh)renderer.ResourceManager.GetResource(this, resMesh,
                Zalrafen.Basics.GeoGenerator.RectangleRG.SINGLETON, new Zalrafen.Basics.GeoGenerator.RectanglePS(1, 1, VAlignmentX.Center, VAlignmentY.Center, 1, 1), device);
        }


        #region Shaders


        protected override string VertexShaderSource
        {
            get { return GetSourceFromResource("Nodes.Shader.Corona.Corona.vsh"); }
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
            get { return GetSourceFromResource("Nodes.Shader.Corona.Corona.psh"); }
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
            Corona corona;
            public ABS(Corona corona) : base(corona) { this.corona = corona; }

            protected override SMT RequiredTransformation
            {
                get { return SMT.WorldViewProjection; }
            }


            float glow;
            float alpha;
            float size;

            protected override void OnTransformationChanged(SMT invalidSMT, VDevice device)
            {

                if ((invalidSMT & SMT.View) != SMT.None)
                {
                    Matrix v = GetLocalAbsMatrix(SMT.View, device);

                    psdata[5].Set(v.M11, v.M21, v.M31, 0);
                    psdata[6].Set(v.M12, v.M22, v.M32, 0);
                }

                if ((invalidSMT & SMT.WorldView) != SMT.None)
                {
                    Matrix wv = GetLocalAbsMatrix(SMT.World, device);

                    Vector3 center = new Vector3(wv.M41, wv.M42, wv.M43);
                    Vector3 faceNormal = Vector3.TransformCoordinate(new Vector3(0, 0, 1), wv) - center;
                    faceNormal.Normalize();

                    Vector3 viewNormal = center - View.ViewPosition;
                    viewNormal.Normalize();

                    glow = Vector3.Dot(faceNormal, viewNormal);
                    if (glow < 0) glow = 0; else if (glow > 1) glow = 1;

                    var centerVS = Vector3.TransformCoordinate(new Vector3(1, 1, 1), wv) - center;

                    size = centerVS.Length() / 1.7320508f;

                    psdata[4].x = center.X;
                    psdata[4].y = center.Y;
                    psdata[4].z = center.Z;
                    psdata[10].z = glow;
                }

            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (Inactive) return;


                if (glow == 0 || alpha == 0) return;

                if (corona.resMesh.IsValid)
                {
                    if (defaultTexSet)
                    {
                        device.VRS.Texture.Restore();
                        defaultTexSet = false;
                    }



                    device.GfxState.RestoreExtra(ref oldExtra);

                    device.VRS.ZFunction.Restore();
                    device.VRS.RenderOptions.Restore();

                    switch (corona.alphaMode)
                    {
                        case AlphaBlendingMode.Overwrite:
                            device.VRS.AlphaBlending.Restore();
                            device.VRS.AlphaFunction.Restore();
                            break;
                        case AlphaBlendingMode.AlphaBlended:
                        case AlphaBlendingMode.Additive:
                        case AlphaBlendingMode.PreMultAlpha:
                            device.VRS.AlphaBlending.Restore();
                            break;
                    }
                }
            }

            ExtraShaderPara oldExtra = new ExtraShaderPara();

            bool defaultTexSet;
            Zalrafen.Kernel.Engine.Vector4[] psdata = new Zalrafen.Kernel.Engine.Vector4[11];

            protected override void ApplyShader(VDevice device)
            {
            }


            protected override ShaderType GetShaderType
            {
                get { return ShaderType.None; }
            }

        }

    }
}

/*
 * Defines two shader nodes that pass hand-packed Vector4 parameter blocks to vertex and pixel
 * shaders loaded from embedded resources: a specular bump lighting node and a two-texture mixer.
 * Each node keeps its editable values in group-A VSingle or VMatrix inputs. When group A is
 * flagged, ValidateComponent2 copies those values into plain fields, and it loads a default
 * texture whenever the cached one is null or no longer alive. A private ABS class per node does
 * the per-draw work: Setup saves the device's extra shader parameters, sets the shader mode and
 * may push a texture override, and Restore undoes what Setup recorded in its setupDone and
 * defaultTexSet flags. SpecularBump refills its lighting block in ApplyShader on every apply,
 * while TextureMixer writes its whole block once in Setup and leaves ApplyShader empty.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using SlimDX;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Shader
{
    namespace Lighting
    {
        /// <summary>
        /// Lighting node with one editable input, the bump value, which reaches the shader as the w
        /// of psdata slot 8, beside the specular colour.
        /// </summary>
        [MetaData]
        public class SpecularBump : ShaderBaseSingleLinkable
        {
            /// <summary>
            /// Bump input in group A, created with 1 to match the DefaultValue on BumpValue;
            /// Deserialize replaces this instance with the one read from the stream.
            /// </summary>
            protected VSingle _BumpValue;

            protected override BGroup InputGroups
            {
                get
                {
                    // ORs BGroup.A into the base's groups; the bump input is created in group A,
                    // and ValidateComponent2 tests that bit before copying it.
                    return base.InputGroups | BGroup.A;
                }
            }

            public SpecularBump(Zalrafen.Kernel.CModel.VSite site, string name)
                : base(site, name)
            {
                _BumpValue = new VSingle(BGroup.A, this, 1);

                // this value seems to be almost always interesting
                _BumpValue.Favored = true;
            }

            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                // Version 1 is written after the base data and before the bump value, and
                // Deserialize reads in the same order, so the two methods must keep matching
                // sequences.
                serializer.WriteVersion(1);

                serializer.Write(_BumpValue);
            }

            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                deserializer.ReadVersion(1);

                // The cast assumes the next object in the stream is the VSingle written by
                // Serialize.
                _BumpValue = (VSingle)deserializer.ReadObject();
            }

            /// <summary>
            /// MinMax limits editing to -1..1 in 0.1 steps. The setter goes through SetValue on the
            /// input, and the shader sees the new value only after ValidateComponent2 copies it
            /// into bumpiness.
            /// </summary>
            [VCategory("Bump"), System.ComponentModel.DefaultValue(1.0F), MinMax(-1.0F, 1.0F, 0.1F)]
            public float BumpValue
            {
                get
                {
                    return _BumpValue.Value;
                }
                set
                {
                    _BumpValue.SetValue(value);
                }
            }

            // bumpiness
            private float bumpiness;

            /// <summary>
            /// Per-draw half of SpecularBump. Setup may override the texture and switches the
            /// device into compiled noise-specular mode. ApplyShader packs camera, texture mapping,
            /// light and material data into psdata slots 0–14, and Restore reverts what Setup
            /// changed.
            /// </summary>
            private class ABS : AbsShader
            {
                private SpecularBump specBump;

                public ABS(SpecularBump specBump)
                    : base(specBump)
                {
                    this.specBump = specBump;
                }


                /// <summary>
                /// Receives the device's extra shader parameters in Setup so that Restore can put
                /// them back.
                /// </summary>
                private Zalrafen.Kernel.Engine.ExtraShaderPara oldExtra = new Zalrafen.Kernel.Engine.ExtraShaderPara();
                /// <summary>
                /// Fifteen-slot block reused on every apply; each slot's meaning is set only by the
                /// order of the Set calls in ApplyShader.
                /// </summary>
                private Zalrafen.Kernel.Engine.Vector4[] psdata = new Zalrafen.Kernel.Engine.Vector4[15];

                private static SlimDX.Matrix DefaultTexMap;
                static ABS()
                {
                    DefaultTexMap = SlimDX.Matrix.Identity;
                    DefaultTexMap.M11 = 10;
                    DefaultTexMap.M22 = 10;
                }

                protected override SMT RequiredTransformation
                {
                    get
                    {
                        // Asks the base for no transformation; ApplyShader fetches the WorldView
                        // and View matrices itself through GetCurrentAbsMatrix.
                        return SMT.None;
                    }
                }

                protected override void OnTransformationChanged(SMT invalidSMT, Zalrafen.Kernel.Gfx.VDevice device)
                {
                }

                /// <summary>
                /// Becomes true only at the end of a Setup that got past the Inactive check. Until
                /// then Restore and ApplyShader do nothing and GetShaderType reports None.
                /// </summary>
                private bool setupDone = false;
                /// <summary>
                /// True when Setup pushed a texture override, so Restore knows one Texture.Restore
                /// is owed.
                /// </summary>
                private bool defaultTexSet = false;

                protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
                {
                    // Cleared first, so an inactive node, which still returns true, leaves Restore
                    // and ApplyShader with nothing to undo or send.
                    setupDone = false;

                    if (Inactive) return true;

                    // If the default texture is on top, it is replaced by this node's Dimple
                    // texture, or by null if that has not loaded yet. Otherwise an override
                    // without a texture is pushed when stage 0 does not hold a simple texture.
                    if (device.VRS.Texture.IsDefaultOnTop)
                    {
                        device.VRS.Texture.Setup(VTextureStage.Override, specBump.defaultTexture != null ? specBump.defaultTexture.Texture : null);
                        defaultTexSet = true;
                    }
                    else
                        if (!device.VRS.Texture.IsSimpleTextureOnTop(0))
                        {
                            device.VRS.Texture.Setup(VTextureStage.Override);
                            defaultTexSet = true;
                        }

                    // Saved before the shader state below is changed, so Restore returns the
                    // device to exactly the earlier extra parameters.
                    device.GfxState.SaveExtra(ref oldExtra);

                    device.GfxState.ShaderControl = Zalrafen.Kernel.Engine.ShaderControlMode.GSC_COMPILED;

                    // Starts in the directional mode; ApplyShader switches between the point and
                    // spec modes according to the top light's type.
                    device.GfxState.SpecialShader = Zalrafen.Kernel.Engine.SpecialShaderMode.GSS_NOISE_SPEC;

                    device.VRS.Shader.Setup(this);

                    setupDone = true;
                    return true;
                }

                protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
                {
                    // Undoes the texture override, the shader setup and the extra parameters, and
                    // is skipped entirely when Setup returned early.
                    if (setupDone)
                    {
                        if (defaultTexSet)
                        {
                            device.VRS.Texture.Restore();
                            defaultTexSet = false;
                        }

                        device.VRS.Shader.Restore();


                        device.GfxState.RestoreExtra(ref oldExtra);
                    }
                }

                protected override void ApplyShader(VDevice device)
                {
                    // Runs only after a completed Setup and rebuilds the whole block each time, so
                    // light and material changes between draws are picked up.
                    if (setupDone)
                    {
                        var viewMatrix = GetCurrentAbsMatrix(SMT.WorldView, device);

                        var mat1 = device.VRS.Texture[0].GetTopMapping();
                        var mat2 = device.VRS.Texture[1].GetTopMapping();

                        // Each slot takes one column of the WorldView matrix, starting with M11,
                        // M21, M31, M41. A world-view translation of (5, 0, -20) therefore shows
                        // up as the w values 5, 0 and -20 in slots 0, 1 and 2.
                        psdata[0].Set(viewMatrix.M11, viewMatrix.M21, viewMatrix.M31, viewMatrix.M41);
                        psdata[1].Set(viewMatrix.M12, viewMatrix.M22, viewMatrix.M32, viewMatrix.M42);
                        psdata[2].Set(viewMatrix.M13, viewMatrix.M23, viewMatrix.M33, viewMatrix.M43);

                        // The two texture mappings send only the first two columns' x, y and z,
                        // with w set to 0, so M41 and M42 of each mapping are not passed on.
                        psdata[3].Set(mat1.M11, mat1.M21, mat1.M31, 0);
                        psdata[4].Set(mat1.M12, mat1.M22, mat1.M32, 0);

                        psdata[5].Set(mat2.M11, mat2.M21, mat2.M31, 0);
                        psdata[6].Set(mat2.M12, mat2.M22, mat2.M32, 0);

                        Zalrafen.Kernel.Engine.Vector3 ac, dd, sc, pos;
                        ac = new Zalrafen.Kernel.Engine.Vector3();
                        dd = new Zalrafen.Kernel.Engine.Vector3();
                        sc = new Zalrafen.Kernel.Engine.Vector3();
                        pos = new Zalrafen.Kernel.Engine.Vector3();

                        SlimDX.Vector3 l;
                        Zalrafen.Kernel.Engine.Vector4 at = new Zalrafen.Kernel.Engine.Vector4();

                        // Only point lights take the position path; every other light type takes
                        // the direction path.
                        var type = device.VRS.Lights.GetTopLightType();

                        if (type == Zalrafen.Kernel.Engine.LightType.SLT_POINT)
                        {
                            // If the top point light cannot be read, a fallback light at (0, 0,
                            // -30) with white dd and ac is used, and sc keeps its constructed
                            // value.
                            if (!device.VRS.Lights.GetTopLightColorPosAndAtt(ref dd, ref sc, ref ac, ref pos,
                                                                     ref at))
                            {
                                pos.Set(0, 0, -30);
                                Color white = Color.White;
                                dd = white;
                                white = Color.White;
                                ac = white;
                            }

                            // Chosen on every apply, so the mode follows the top light from one
                            // draw to the next.
                            device.GfxState.SpecialShader = Zalrafen.Kernel.Engine.SpecialShaderMode.GSS_NOISE_POINT;

                            // pos transform to ms
                            var goEa =
                                SlimDX.Vector3.Transform(pos.ToSlim(),
                                                      GetCurrentAbsMatrix(SMT.View, device));

                            // Only x, y and z of the View-transformed position go into slot 7.
                            l = new SlimDX.Vector3(goEa.X, goEa.Y, goEa.Z);
                        }
                        else
                        {
                            // On this path pos receives the light direction. The fallback is (0,
                            // 0, 1) with white dd and ac, and at is never filled, so it keeps its
                            // constructed value.
                            if (!device.VRS.Lights.GetTopLightColorAndDir(ref dd, ref sc, ref ac, ref pos))
                            {
                                pos.Set(0, 0, 1);
                                Color white = Color.White;
                                dd = white;
                                white = Color.White;
                                ac = white;
                            }

                            // Resets the mode so that an earlier point light does not leave
                            // GSS_NOISE_POINT set. The direction is then rotated by the View
                            // matrix without translation and negated.
                            device.GfxState.SpecialShader = Zalrafen.Kernel.Engine.SpecialShaderMode.GSS_NOISE_SPEC;

                            // normal transform to ms
                            l = SlimDX.Vector3.TransformNormal(pos.ToSlim(),
                                                            GetCurrentAbsMatrix(SMT.View, device)) * -1.0f;
                        }

                        SlimDX.Color4 ambient = new SlimDX.Color4();
                        SlimDX.Color4 difColor = new SlimDX.Color4();
                        SlimDX.Color4 specColor = new SlimDX.Color4();
                        SlimDX.Color4 emissive = new SlimDX.Color4();

                        float power = 0;

                        // m reports whether a top material was found; the colours and power are
                        // only meaningful when it is true.
                        var m = device.VRS.Material.GetTopMaterial(ref ambient, ref difColor,
                                                                   ref specColor,
                                                                   ref emissive, ref power);

                        var alpha = device.VRS.Material.GetTopAlpha();

                        // but if we always want to have specular highlight, also
                        // force the power to a resonable low value, turning the spec
                        // color into copy of dif
                        if (!m || !device.VRS.MaterialOptions.TopSpecularEnabled())
                        {
                            // A power of -1 in the w of slot 11 covers both cases, no material and
                            // specular disabled; otherwise the material's own power is sent.
                            power = -1;
                        }

                        // Slots 7–14 hold the light vector, specular colour with bumpiness,
                        // diffuse with alpha, ambient with attenuation w, emissive with power, and
                        // then sc, dd and ac with attenuation x, y and z in their w.
                        psdata[7].Set(ref l, 0);

                        // bumpiness is the value ValidateComponent2 last copied from the bump
                        // input, read here through the outer node.
                        psdata[8].Set(ref specColor, specBump.bumpiness);

                        // diffuse
                        psdata[9].Set(ref difColor, alpha);

                        psdata[10].Set(ref ambient, at.w);

                        psdata[11].Set(ref emissive, power);

                        psdata[12].Set(ref sc, at.x);
                        psdata[13].Set(ref dd, at.y);
                        psdata[14].Set(ref ac, at.z);

                        // Called only after every slot has been written for this apply.
                        device.GfxState.SetExtraPara(psdata, 8, 7);
                    }
                }

                protected override ShaderType GetShaderType
                {
                    get
                    {
                        // Reports VertexPixel only after a completed Setup, so an inactive node
                        // asks for no shader.
                        if (!setupDone)
                            return ShaderType.None;

                        return ShaderType.VertexPixel;
                    }
                }
            }

            /// <summary>
            /// Dimple texture loaded in ValidateComponent2 and read by ABS.Setup; it is null before
            /// the first validation.
            /// </summary>
            private VResTexture defaultTexture;

            protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
            {
                // Copies the bump input into bumpiness only when group A is flagged. The default
                // texture is reloaded whenever the cached one is missing or dead, with the old one
                // passed to GetResource, and then the base runs with the same groups.
                if ((groups & BGroup.A) != 0)
                {
                    bumpiness = _BumpValue.Value;
                }

                if (defaultTexture == null || !defaultTexture.IsAlive)
                {
                    defaultTexture = (VResTexture)renderer.ResourceManager.GetResource(this, defaultTexture, DefaultShaderTexGenerator.Singleton, new PS("Nodes.Shader.Lighting.Dimple.png"   ), device);
                }

                return base.ValidateComponent2(renderer, device, groups);
            }


            // Overrides
            protected override string VertexShaderSource
            {
                get
                {
                    // Both shader sources are read from embedded resources and compiled with entry
                    // main against the 2.0 vertex and pixel profiles.
                    return GetSourceFromResource("Nodes.Shader.Lighting.SpecularBump.vsh");
                }
            }

            protected override string VertexShaderEntry
            {
                get
                {
                    return "main";
                }
            }

            protected override Version VertexShaderVersion
            {
                get
                {
                    return new Version(2, 0);
                }
            }

            protected override string VertexShaderProfile
            {
                get
                {
                    return "vs_2_0";
                }
            }

            protected override string PixelShaderSource
            {
                get
                {
                    return GetSourceFromResource("Nodes.Shader.Lighting.SpecularBump.psh");
                }
            }

            protected override string PixelShaderEntry
            {
                get
                {
                    return "main";
                }
            }

            protected override Version PixelShaderVersion
            {
                get
                {
                    return new Version(2, 0);
                }
            }

            protected override string PixelShaderProfile
            {
                get
                {
                    return "ps_2_0";
                }
            }

            protected override AbsNodeBase CreateAbsNode()
            {
                return base.CreateAbsNode();
            }

            protected override ShaderBase.AbsShader CreateAbsShaderNode()
            {
                // Each call builds a new ABS bound to this node, so the per-draw state (psdata,
                // flags and saved extras) lives in the ABS rather than in the node.
                return new ABS(this);
            }
        }
    }
}

namespace Zalrafen.Shader.Texturing
{
    /// <summary>
    /// Mixes two textures, each with its own 4x4 transformation and RGBA offset, edited under the
    /// categories Texture 0 and Texture 1. All ten inputs are in group A and are packed for the
    /// shader by ValidateComponent2 and ABS.Setup.
    /// </summary>
    [MetaData]
    public class TextureMixer : Zalrafen.Shader.ShaderBaseSingleLinkable, IManagedCategories
    {
        protected override BGroup InputGroups
        {
            get
            {
                return base.InputGroups | BGroup.A;
            }
        }

        /// <summary>
        /// Transposed copies of the two matrix inputs, refreshed in ValidateComponent2 and read by
        /// ABS.Setup.
        /// </summary>
        private SlimDX.Matrix transformation0 = SlimDX.Matrix.Identity;
        private SlimDX.Matrix transformation1 = SlimDX.Matrix.Identity;


        /// <summary>
        /// Offsets packed as X=R, Y=G, Z=B, W=A.
        /// </summary>
        private SlimDX.Vector4 rgbaOffset0 = SlimDX.Vector4.Zero;
        private SlimDX.Vector4 rgbaOffset1 = SlimDX.Vector4.Zero;

        /// <summary>
        /// Checker texture used when the default texture is on top; null before the first
        /// validation.
        /// </summary>
        private VResTexture defaultTexture;

        #region Serialization
        public TextureMixer(VSite site, string name)
            : base(site, name)
        {
            // Every input starts at identity or 0, which matches the DefaultValue attributes on
            // the float properties.
            _Transformation0 = new Zalrafen.Kernel.CModel.VMatrix(BGroup.A, this, SlimDX.Matrix.Identity);


            _R_Offset0 = new VSingle(BGroup.A, this, 0.0F);

            _G_Offset0 = new VSingle(BGroup.A, this, 0.0F);


            _B_Offset0 = new VSingle(BGroup.A, this, 0.0F);


            _A_Offset0 = new VSingle(BGroup.A, this, 0.0F);


            _Transformation1 = new Zalrafen.Kernel.CModel.VMatrix(BGroup.A, this, SlimDX.Matrix.Identity);


            _R_Offset1 = new VSingle(BGroup.A, this, 0.0F);

            _G_Offset1 = new VSingle(BGroup.A, this, 0.0F);


            _B_Offset1 = new VSingle(BGroup.A, this, 0.0F);


            _A_Offset1 = new VSingle(BGroup.A, this, 0.0F);
        }
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // After the version come matrix 0, the R, G, B and A offsets for texture 0, matrix 1
            // and the texture 1 offsets. Deserialize reads the same ten objects in the same order
            // and casts each one, so both lists must change together.
            serializer.WriteVersion(1);

            serializer.Write(_Transformation0);

            serializer.Write(_R_Offset0);

            serializer.Write(_G_Offset0);

            serializer.Write(_B_Offset0);

            serializer.Write(_A_Offset0);

            serializer.Write(_Transformation1);

            serializer.Write(_R_Offset1);

            serializer.Write(_G_Offset1);

            serializer.Write(_B_Offset1);

            serializer.Write(_A_Offset1);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _Transformation0 = (Zalrafen.Kernel.CModel.VMatrix)deserializer.ReadObject();

            _R_Offset0 = (VSingle)deserializer.ReadObject();

            _G_Offset0 = (VSingle)deserializer.ReadObject();

            _B_Offset0 = (VSingle)deserializer.ReadObject();

            _A_Offset0 = (VSingle)deserializer.ReadObject();

            _Transformation1 = (Zalrafen.Kernel.CModel.VMatrix)deserializer.ReadObject();

            _R_Offset1 = (VSingle)deserializer.ReadObject();

            _G_Offset1 = (VSingle)deserializer.ReadObject();

            _B_Offset1 = (VSingle)deserializer.ReadObject();

            _A_Offset1 = (VSingle)deserializer.ReadObject();
        }
        #endregion

        #region Input Properties

        #region Input Matrix 0
        /// <summary>
        /// Has no DefaultValue attribute; ResetTransformation0 provides the reset to identity
        /// instead.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VMatrix _Transformation0;
        [VCategory("Texture 0")]
        public SlimDX.Matrix Transformation0
        {
            get
            {
                return _Transformation0.Value;
            }
            set
            {
                _Transformation0.SetValue(value);
            }
        }

        /// <summary>
        /// Follows the Reset-plus-property-name pattern that System.ComponentModel property
        /// descriptors find by reflection, which lets an editor restore Transformation0 to
        /// identity.
        /// </summary>
        private void ResetTransformation0()
        {
            _Transformation0.Value = MatrixEx.Identity;
        }
        #endregion

        #region Input RGBA_Offset
        /// <summary>
        /// The Sort attributes order R, G, B and A within the Texture 0 category.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _R_Offset0;
        [VCategory("Texture 0")]
        [System.ComponentModel.DefaultValue(0.0F)]
        [Sort(0)]
        public float R_Offset0
        {
            get
            {
                return _R_Offset0.Value;
            }
            set
            {
                _R_Offset0.SetValue(value);
            }
        }
        protected Zalrafen.Kernel.CModel.VSingle _G_Offset0;
        [VCategory("Texture 0")]
        [System.ComponentModel.DefaultValue(0.0F)]
        [Sort(1)]
        public float G_Offset0
        {
            get
            {
                return _G_Offset0.Value;
            }
            set
            {
                _G_Offset0.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _B_Offset0;
        [VCategory("Texture 0")]
        [System.ComponentModel.DefaultValue(0.0F)]
        [Sort(2)]
        public float B_Offset0
        {
            get
            {
                return _B_Offset0.Value;
            }
            set
            {
                _B_Offset0.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _A_Offset0;
        [VCategory("Texture 0")]
        [System.ComponentModel.DefaultValue(0.0F)]
        [Sort(3)]
        public float A_Offset0
        {
            get
            {
                return _A_Offset0.Value;
            }
            set
            {
                _A_Offset0.SetValue(value);
            }
        }
        #endregion

        #region Input Matrix 1
        protected Zalrafen.Kernel.CModel.VMatrix _Transformation1;
        [VCategory("Texture 1")]
        public SlimDX.Matrix Transformation1
        {
            get
            {
                return _Transformation1.Value;
            }
            set
            {
                _Transformation1.SetValue(value);
            }
        }

        /// <summary>
        /// Same reset pattern as ResetTransformation0, here for Transformation1.
        /// </summary>
        private void ResetTransformation1()
        {
            _Transformation1.Value = MatrixEx.Identity;
        }
        #endregion

        #region Input RGBA_Offset
        /// <summary>
        /// The Sort attributes order R, G, B and A within the Texture 1 category.
        /// </summary>
        protected Zalrafen.Kernel.CModel.VSingle _R_Offset1;
        [VCategory("Texture 1")]
        [System.ComponentModel.DefaultValue(0.0F)]
        [Sort(0)]
        public float R_Offset1
        {
            get
            {
                return _R_Offset1.Value;
            }
            set
            {
                _R_Offset1.SetValue(value);
            }
        }
        protected Zalrafen.Kernel.CModel.VSingle _G_Offset1;
        [VCategory("Texture 1")]
        [System.ComponentModel.DefaultValue(0.0F)]
        [Sort(1)]
        public float G_Offset1
        {
            get
            {
                return _G_Offset1.Value;
            }
            set
            {
                _G_Offset1.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _B_Offset1;
        [VCategory("Texture 1")]
        [System.ComponentModel.DefaultValue(0.0F)]
        [Sort(2)]
        public float B_Offset1
        {
            get
            {
                return _B_Offset1.Value;
            }
            set
            {
                _B_Offset1.SetValue(value);
            }
        }

        protected Zalrafen.Kernel.CModel.VSingle _A_Offset1;
        [VCategory("Texture 1")]
        [System.ComponentModel.DefaultValue(0.0F)]
        [Sort(3)]
        public float A_Offset1
        {
            get
            {
                return _A_Offset1.Value;
            }
            set
            {
                _A_Offset1.SetValue(value);
            }
        }
        #endregion

        #endregion

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // When group A is flagged, both matrices are transposed and the offsets repacked. For
            // example, a user translation of (2, 3, 0) stored in M41 and M42 moves to M14 and M24
            // of transformation0, and ABS.Setup then sends it as the w of slots 1 and 2.
            if ((groups & BGroup.A) != 0)
            {
                transformation0 = SlimDX.Matrix.Transpose(_Transformation0.Value);

                rgbaOffset0.W = _A_Offset0.Value;
                rgbaOffset0.X = _R_Offset0.Value;
                rgbaOffset0.Y = _G_Offset0.Value;
                rgbaOffset0.Z = _B_Offset0.Value;

                transformation1 = SlimDX.Matrix.Transpose(_Transformation1.Value);

                rgbaOffset1.W = _A_Offset1.Value;
                rgbaOffset1.X = _R_Offset1.Value;
                rgbaOffset1.Y = _G_Offset1.Value;
                rgbaOffset1.Z = _B_Offset1.Value;
            }

            // Reloads the checker texture whenever the cached one is missing or no longer alive,
            // passing the old one to GetResource.
            if (defaultTexture == null || !defaultTexture.IsAlive)
            {
                defaultTexture = (VResTexture)renderer.ResourceManager.GetResource(this, defaultTexture, DefaultShaderTexGenerator.Singleton, new PS("Internal.Images.checker.png"), device);
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        protected override string VertexShaderSource
        {
            get
            {
                // The vertex shader uses the 1.1 profile and the pixel shader 2.0; both are read
                // from embedded resources with entry main.
                return GetSourceFromResource("Nodes.Shader.Texture.TextureMixer.vsh");
            }
        }

        protected override string VertexShaderEntry
        {
            get
            {
                return "main";
            }
        }

        protected override Version VertexShaderVersion
        {
            get
            {
                return new Version(1, 1);
            }
        }

        protected override string VertexShaderProfile
        {
            get
            {
                return "vs_1_1";
            }
        }

        protected override string PixelShaderSource
        {
            get
            {
                return GetSourceFromResource("Nodes.Shader.Texture.TextureMixer.psh");
            }
        }

        protected override string PixelShaderEntry
        {
            get
            {
                return "main";
            }
        }

        protected override Version PixelShaderVersion
        {
            get
            {
                return new Version(2, 0);
            }
        }

        protected override string PixelShaderProfile
        {
            get
            {
                return "ps_2_0";
            }
        }

        protected override AbsNodeBase CreateAbsNode()
        {
            return base.CreateAbsNode();
        }

        protected override ShaderBase.AbsShader CreateAbsShaderNode()
        {
            // A new ABS per call, which holds this node's per-draw state.
            return new ABS(this);
        }


        /// <summary>
        /// Does all of its work in Setup: it fills psdata, saves and replaces the extra parameters,
        /// sets merged control and the texture mode, and may push a texture override. ApplyShader
        /// is empty and GetShaderType reports None.
        /// </summary>
        private class ABS : ShaderBase.AbsShader
        {
            private TextureMixer texMix;

            /// <summary>
            /// Identity mapping sent in slots 6–7 when defaultTexSet is true on entry to Setup.
            /// </summary>
            private static SlimDX.Matrix DefaultTexMap;
            static ABS()
            {
                DefaultTexMap = SlimDX.Matrix.Identity;
            }

            public ABS(TextureMixer texMix)
                : base(texMix)
            {
                this.texMix = texMix;
            }

            /// <summary>
            /// Fifteen-slot block filled in Setup; the slot meanings come from the order of the Set
            /// calls there.
            /// </summary>
            private Zalrafen.Kernel.Engine.Vector4[] psdata = new Zalrafen.Kernel.Engine.Vector4[15];
            private Zalrafen.Kernel.Engine.ExtraShaderPara oldExtra = new Zalrafen.Kernel.Engine.ExtraShaderPara();

            protected override SMT RequiredTransformation
            {
                get
                {
                    return SMT.None;
                }
            }

            protected override void OnTransformationChanged(SMT invalidSMT, Zalrafen.Kernel.Gfx.VDevice device)
            {
            }

            private bool setupDone = false;
            private bool defaultTexSet = false;

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                setupDone = false;

                // As in SpecularBump, an inactive node returns true with setupDone false, so
                // Restore does nothing.
                if (Inactive) return true;

                Zalrafen.Kernel.Engine.SpecialShaderMode mode = Zalrafen.Kernel.Engine.SpecialShaderMode.GSS_NONE;
                SlimDX.Matrix m;

                m = new SlimDX.Matrix();
                // defaultTexSet still holds what the previous Setup decided, because it is
                // assigned further down and cleared by Restore; when it is false, the mapping
                // comes from the texture stack.
                if (!defaultTexSet)
                {
                    // A mapping at index 1 means two textures: it goes to slots 6–7, the top
                    // mapping goes to 13–14, and the mode becomes GSS_BITMAP_BITMAP. Otherwise
                    // only the top mapping is sent, in 6–7, and the mode stays GSS_NONE.
                    if (device.VRS.Texture.GetMappingFromTop(1, out m))
                    {
                        // Only the first two columns' x, y and z are sent, with w set to 0.
                        psdata[6].Set(m.M11, m.M21, m.M31, 0);
                        psdata[7].Set(m.M12, m.M22, m.M32, 0);

                        m = device.VRS.Texture.GetTopMapping();
                        psdata[13].Set(m.M11, m.M21, m.M31, 0);
                        psdata[14].Set(m.M12, m.M22, m.M32, 0);

                        mode = Zalrafen.Kernel.Engine.SpecialShaderMode.GSS_BITMAP_BITMAP;
                    }
                    else
                    {
                        m = device.VRS.Texture.GetTopMapping();
                        psdata[6].Set(m.M11, m.M21, m.M31, 0);
                        psdata[7].Set(m.M12, m.M22, m.M32, 0);
                    }
                }
                else
                {
                    m = DefaultTexMap;
                    psdata[6].Set(m.M11, m.M21, m.M31, 0);
                    psdata[7].Set(m.M12, m.M22, m.M32, 0);
                }

                // Slot 0 is white, with the top material alpha in w.
                psdata[0].Set(1, 1, 1, device.VRS.Material.GetTopAlpha());

                // Because transformation0 was transposed in ValidateComponent2, writing its rows
                // here puts the columns of the edited matrix into slots 1–4.
                m = texMix.transformation0;
                psdata[1].Set(m.M11, m.M12, m.M13, m.M14);
                psdata[2].Set(m.M21, m.M22, m.M23, m.M24);
                psdata[3].Set(m.M31, m.M32, m.M33, m.M34);
                psdata[4].Set(m.M41, m.M42, m.M43, m.M44);

                // Slot 5 carries the texture 0 offset in R, G, B, A order; slot 12 does the same
                // for texture 1.
                psdata[5].Set(texMix.rgbaOffset0.X, texMix.rgbaOffset0.Y, texMix.rgbaOffset0.Z, texMix.rgbaOffset0.W);

                m = texMix.transformation1;
                psdata[8].Set(m.M11, m.M12, m.M13, m.M14);
                psdata[9].Set(m.M21, m.M22, m.M23, m.M24);
                psdata[10].Set(m.M31, m.M32, m.M33, m.M34);
                psdata[11].Set(m.M41, m.M42, m.M43, m.M44);

                psdata[12].Set(texMix.rgbaOffset1.X, texMix.rgbaOffset1.Y, texMix.rgbaOffset1.Z, texMix.rgbaOffset1.W);


                // Saved before SetExtraPara, so Restore can return the device to its earlier
                // parameters.
                device.GfxState.SaveExtra(ref oldExtra);

                // The whole block is set here, because ApplyShader sends nothing later.
                device.GfxState.SetExtraPara(psdata, 0, 15);

                device.GfxState.ShaderControl = Zalrafen.Kernel.Engine.ShaderControlMode.GSC_MERGED;

                device.GfxState.SpecialShader = mode;

                // The texture override comes after the parameters are set; its result decides the
                // mapping branch taken on the next Setup.
                if (device.VRS.Texture.IsDefaultOnTop)
                {
                    device.VRS.Texture.Setup(VTextureStage.Override, texMix.defaultTexture != null ? texMix.defaultTexture.Texture : null);
                    defaultTexSet = true;
                }
                else
                    if (!device.VRS.Texture.IsSimpleTextureOnTop(0))
                    {
                        device.VRS.Texture.Setup(VTextureStage.Override);
                        defaultTexSet = true;
                    }

                setupDone = true;
                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Pops the texture override if one was pushed and restores the saved extra
                // parameters. There is no shader restore, because this Setup makes no shader setup
                // call.
                if (setupDone)
                {
                    if (defaultTexSet)
                    {
                        device.VRS.Texture.Restore();
                        defaultTexSet = false;
                    }

                    device.GfxState.RestoreExtra(ref oldExtra);
                }

            }

            protected override void ApplyShader(VDevice device)
            {

            }

            protected override Zalrafen.Kernel.Gfx.ShaderType GetShaderType
            {
                get
                {
                    // Always None, whether or not Setup completed.
                    return ShaderType.None;
                }
            }

        }


        #region IManagedCategories Members

        public bool CanSort
        {
            // Lets the categories be ordered by GetSortedCats.
            get { return true; }
        }


        public string[] GetDefaultCollapsed()
        {
            // Returns null rather than a list of category names.
            return null;
        }

        #region locale

        /// <summary>
        /// The names match the VCategory strings on the properties and put Texture 0 before Texture
        /// 1; Localizable(false) marks them as fixed keys.
        /// </summary>
        [System.ComponentModel.Localizable(false)]
        private static string[] SORTED = new string[]{
            "Texture 0",
            "Texture 1",
        };

        #endregion


        public string[] GetSortedCats()
        {
            // Returns the shared static array itself, not a copy.
            return SORTED;
        }
        #endregion
    }
}

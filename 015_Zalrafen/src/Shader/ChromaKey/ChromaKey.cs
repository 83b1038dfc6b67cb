/*
 * Defines a chroma-key shader node with three editable parameters (hue, range and bright clip)
 * held as VSingle values in the SHADER_PARAMS group and saved and loaded in a fixed order. When
 * that group is validated, the degree values are scaled to fractions of a full turn and cached in
 * plain fields before the base validation runs. Shader sources, profiles, entry points and a
 * one-texture-coordinate vertex format are supplied through the ShaderBase overrides. Rendering
 * goes through the nested ABS node, whose Setup binds the shader only when it was built and whose
 * Restore undoes that binding only in the same case.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Shader.ChromaKey
{
    [VToolBoxItem("ChromaKey", "ChromaKey", "Icons.ChromaKey.png", "Zalrafen.Nodes.Design")]
    [ClassIcon("Icons.ChromaKey.png", "Zalrafen.Nodes.Design")]
    [Category("Shader")]
    public class ChromaKey : ShaderBaseSingleLinkable, IManagedCategories
    {
        protected VSingle _Hue;
        protected VSingle _Range;
        protected VSingle _BrightClip;

        /// <summary>
        /// Copies prepared by ValidateComponent2: hue and range as fractions of 360, brightClip
        /// unchanged.
        /// </summary>
        float hue;
        float range;
        float brightClip;

        /// <summary>
        /// Adds SHADER_PARAMS to the base input groups; the three VSingle values are created in
        /// that group, and ValidateComponent2 refreshes the cached copies only when it is present.
        /// </summary>
        protected override BGroup InputGroups { get { return base.InputGroups | BGroup.SHADER_PARAMS; } }

        public ChromaKey(VSite site, string name) : base(site, name)
        {
            // Defaults match the DefaultValue attributes on the properties: hue 120, range 10,
            // bright clip 0.
            _Hue = new VSingle(BGroup.SHADER_PARAMS, this, 120.0f);
            _Range = new VSingle(BGroup.SHADER_PARAMS, this, 10.0f);
            _BrightClip = new VSingle(BGroup.SHADER_PARAMS, this, 0.0f);
            _Hue.Favored = true;
            _Range.Favored = true;
            _BrightClip.Favored = true;
        }        

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 1 header; Deserialize reads it back before the values, so the write order
            // here must stay in step with the read order there.
            serializer.WriteVersion(1);

            serializer.Write(_Hue);
            serializer.Write(_Range);
            serializer.Write(_BrightClip);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            // Read in the same order Serialize wrote them: hue, range, bright clip.
            _Hue = (VSingle)deserializer.ReadObject();
            _Range = (VSingle)deserializer.ReadObject();
            _BrightClip = (VSingle)deserializer.ReadObject();
        }

        /// <summary>
        /// Degrees around the hue circle, 0 to 360 in steps of 1.
        /// </summary>
        [Sort(1)]
        [Category("Key")]
        [DefaultValue(120.0f)]
        [MinMax(0.0f, 360.0f, 1.0f)]
        public float Hue
        {
            get { return _Hue.Value; }
            set { _Hue.SetValue(value); }
        }

        /// <summary>
        /// Degrees, 0 to 180 in steps of 1.
        /// </summary>
        [DefaultValue(10.0f)]
        [Category("Key")]
        [Sort(2)]
        [MinMax(0.0f, 180.0f, 1.0f)]
        public float Range
        {
            get { return _Range.Value; }
            set { _Range.SetValue(value); }
        }

        /// <summary>
        /// 0 to 1 in steps of 0.1; unlike the other two it is not rescaled in ValidateComponent2.
        /// </summary>
        [Category("Key")]
        [Sort(3)]
        [DefaultValue(0.0f)]
        [MinMax(0.0f, 1.0f, 0.1f)]
        public float BrightClip
        {
            get { return _BrightClip.Value; }
            set { _BrightClip.SetValue(value); }
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {                  
            if ((groups & BGroup.SHADER_PARAMS) != 0)
            {                
                // Scales degrees into fractions of a turn: the default hue 120 gives 120/360 ≈
                // 0.333 and range 10 gives about 0.0278.
                hue = _Hue.Value / 360.0f;
                range = _Range.Value / 360.0f;
                brightClip = _BrightClip.Value;
            }

            return base.ValidateComponent2(renderer, device, groups);
        }        
        protected override VVertexType VertexType { get { return VVertexType.DiffuseTexture1; } }
        /// <summary>
        /// The vertex stage loads the program stored under the EdgeDetection resource name; with
        /// these versions ShaderBase's hardware check requires vertex shader 1.1 and pixel shader
        /// 2.0.
        /// </summary>
        protected override string VertexShaderSource { get { return GetSourceFromResource("Shader.EdgeDetection.EdgeDetection.vsh"); } }
        protected override string VertexShaderEntry { get { return "main"; } }
        protected override Version VertexShaderVersion { get { return new Version(1, 1); } }
        protected override string VertexShaderProfile { get { return "vs_1_1"; } }
        protected override string PixelShaderSource { get { return GetSourceFromResource("Shader.ChromaKey.ChromaKey.psh"); } }
        protected override string PixelShaderEntry { get { return "main"; } }
        protected override Version PixelShaderVersion { get { return new Version(2, 0); } }
        protected override string PixelShaderProfile { get { return "ps_2_0"; } }

        /// <summary>
        /// Defers to ShaderBase, which returns CreateAbsShaderNode, so the render node is an ABS.
        /// </summary>
        protected override Zalrafen.Kernel.Sys.AbsNodeBase CreateAbsNode()
        {            
            return base.CreateAbsNode();
        }

        protected override ShaderBase.AbsShader CreateAbsShaderNode()
        {
            return new ABS(this);
        }

        #region IManagedCategories Members

        public bool CanSort { get { return true; } }
        public string[] GetDefaultCollapsed() { return null; }
        /// <summary>
        /// Category order in the property grid is Key, then State; null from GetDefaultCollapsed
        /// lists no collapsed categories.
        /// </summary>
        public string[] GetSortedCats() { return new string[] { "Key", "State" }; }

        #endregion

        /// <summary>
        /// Render-side node; RequiredTransformation is None, so ShaderBase's Validate2 never calls
        /// OnTransformationChanged for it.
        /// </summary>
        class ABS : AbsShader
        {    
            /// <summary>
            /// Layouts use Pack = 1 so fields sit back to back; psc holds one Vector4 and vsc one
            /// Matrix.
            /// </summary>
            private PS_CONSTANTS psc;
            private VS_CONSTANTS vsc;

            ChromaKey chroma;
            bool setupDone;

            [StructLayout(LayoutKind.Sequential, Pack = 1)] 
            internal struct PS_CONSTANTS
            {
                public Vector4 Parameter1;                                        
            }

            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            internal struct VS_CONSTANTS
            {
                public Matrix WorldViewProj;
            }

            public ABS(ChromaKey chroma)
                : base(chroma)
            {
                this.chroma = chroma;
                psc = new PS_CONSTANTS();
                vsc = new VS_CONSTANTS();
            }
            protected override SMT RequiredTransformation { get { return SMT.None; } }
            protected override void OnTransformationChanged(SMT invalidSMT)
            {
            }

            /// <summary>
            /// One texture coordinate set, matching the DiffuseTexture1 vertex type.
            /// </summary>
            protected override int TextureCoordinateCount() { return 1; }

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Cleared first so Restore does nothing if this pass returns early or the shader
                // is invalid.
                setupDone = false;

                // An inactive node reports success without touching device state.
                if (Inactive) return true;

                if (chroma.shaderValid)
                {                    
                    // If stage 0 does not already hold a simple texture on top, Setup is called
                    // there with null before the shader is bound.
                    if (!device.VRS.Texture.IsSimpleTextureOnTop(VTextureStage.Stage0))
                        device.VRS.Texture.Setup(VTextureStage.Stage0, null);
                
                    device.VRS.Shader.Setup(this);

                    setupDone = true;
                }

                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Undoes only the shader binding Setup made on this pass, keeping the two calls
                // paired.
                if (setupDone) 
                    device.VRS.Shader.Restore();
            }
       }      
    }
}

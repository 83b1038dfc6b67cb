/*
 * Provides the shared base for shader nodes: when the SHADERS group is validated it checks the
 * adapter's shader versions, caching the outcome per adapter, then obtains a vertex declaration,
 * vertex shader and optional pixel shader from the renderer's resource manager and records success
 * in shaderValid. Subclasses supply the vertex type, sources, profiles, entry points and required
 * versions through abstract properties. The nested AbsShader render node forwards world, view and
 * projection data, reports a vertex type only when the hardware check passed, and tells subclasses
 * which of their needed transformations changed. DefaultShaderTexGenerator builds texture
 * resources from named assembly resources.
 */
using System;
using Microsoft.DirectX.Direct3D;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Shader
{
    public abstract class ShaderBase : VLinkable
    {
        /// <summary>
        /// Set by ValidateComponent2; true only when the hardware check passed and every requested
        /// resource came back valid.
        /// </summary>
        protected bool shaderValid = false;
        protected VResVertexDecl resVertexDecl;
        protected VResVertexShader resVertexShader;
        protected VResPixelShader resPixelShader;

        protected abstract VVertexType VertexType { get; }
        protected abstract Version VertexShaderVersion { get; }
        protected abstract Version PixelShaderVersion { get; }
        protected abstract string VertexShaderSource { get; }
        protected abstract string PixelShaderSource { get; }
        protected abstract string VertexShaderProfile { get; }
        protected abstract string PixelShaderProfile { get; }
        protected abstract string VertexShaderEntry { get; }
        protected abstract string PixelShaderEntry { get; }


        protected override BGroup InputGroups { get { return BGroup.SHADERS; } }

        /// <summary>
        /// Cache for HardwareCheck; -1 means no adapter has been checked yet, which also makes
        /// HardwareValid false.
        /// </summary>
        private bool lastCheckResult = false;
        private int lastCheckedAdapter = -1;

        public ShaderBase(VSite site, string name)
            : base(site, name)
        {            
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Shaders are rebuilt only when SHADERS is among the groups being validated; other
            // groups go straight to the base.
            if ((groups & BGroup.SHADERS) != 0)
            {
                if (HardwareCheck(renderer, device))
                {
                    // ValidateOtherResources runs whether or not generation succeeded, but only
                    // after a passed hardware check.
                    shaderValid = GenerateShader(renderer, device);

                    ValidateOtherResources(renderer, device);
                }
                else   
                {
                    shaderValid = false;
                }
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        /// <summary>
        /// Hook for subclasses to build extra resources; empty here.
        /// </summary>
        protected virtual void ValidateOtherResources(VRenderer renderer, VDevice device)
        {
        }

        private bool GenerateShader(VRenderer renderer, VDevice device)
        {
            // Each request hands the current resource back to the manager for reuse. With
            // VertexType Unknown nothing is requested and the field is checked as it stands, so a
            // null field fails here.
            if (VertexType != VVertexType.Unknown) resVertexDecl = (VResVertexDecl)renderer.ResourceManager.GetResource(this, resVertexDecl, VResVertexDecl.RG.SINGLETON,
                new VResVertexDecl.PS(VVertexTypeElements.Get(VertexType)), device);
            if (resVertexDecl == null || !resVertexDecl.IsValid) return false;

            string source;

            // Steps run as declaration, vertex shader, pixel shader, and the first invalid one
            // returns false without requesting the later ones.
            source = VertexShaderSource;
            // A null vertex source skips the request and leaves resVertexShader as it was; the
            // check below then fails if none was ever built.
            if (source != null) resVertexShader = (VResVertexShader)renderer.ResourceManager.GetResource(this, resVertexShader, VResVertexShader.RG.SINGLETON,
                new VResVertexShader.PS(source, VertexShaderProfile, VertexShaderEntry), device);
            if (resVertexShader == null || !resVertexShader.IsValid) return false;

            source = PixelShaderSource;
            // The pixel shader is optional: a null source skips it and the method can still return
            // true.
            if (source != null)
            {
                resPixelShader = (VResPixelShader)renderer.ResourceManager.GetResource(this, resPixelShader, VResPixelShader.RG.SINGLETON,
                    new VResPixelShader.PS(source, PixelShaderProfile, PixelShaderEntry), device);
                if (resPixelShader == null || !resPixelShader.IsValid) return false;
            }
            
            return true;
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // Force a recheck of the card capabilities.
            lastCheckedAdapter = -1;
            lastCheckResult = false;
        }        

        protected abstract AbsShader CreateAbsShaderNode();
        /// <summary>
        /// Routes through CreateAbsShaderNode so every subclass's render node is an AbsShader.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return CreateAbsShaderNode();
        }

        private bool HardwareCheck(VRenderer renderer, VDevice device)
        {
            int adapter = device.CreateParams.AdapterOrdinal;
            // Reuses the cached result for the same adapter, so a failed check is not retried
            // until the ordinal changes or deserialization resets the cache; e.g. once adapter 0
            // fails, later calls with adapter 0 return false without querying caps again.
            if (adapter == lastCheckedAdapter)
            {
                return lastCheckResult;
            }
            
            // The cache is updated before the check so an exception leaves this adapter recorded
            // as failed.
            lastCheckResult = false;
            lastCheckedAdapter = adapter;
            try
            {
                HardwareCheck(renderer, device, adapter);
                lastCheckResult = true;
                return true;
            }
            catch
            {
                // Any exception, including the version messages thrown below, counts as
                // unsupported; the message is not kept.
                return false;
            }
        }

        private void HardwareCheck(VRenderer renderer, VDevice device, int adapter)
        {
            // Queries the hardware device type's caps for this adapter; a null required version
            // skips that comparison. Example: a pixel shader requirement of 2.0 on a card
            // reporting 1.4 throws, since 1.4 < 2.0.
            Microsoft.DirectX.Direct3D.Caps caps = Manager.GetDeviceCaps(adapter, DeviceType.Hardware);
            if (VertexShaderVersion != null && caps.VertexShaderVersion < VertexShaderVersion) throw new Exception(string.Format("Vertex Shader Version {0} not supported", VertexShaderVersion.ToString(2)));
            if (PixelShaderVersion != null && caps.PixelShaderVersion < PixelShaderVersion) throw new Exception(string.Format("Pixel Shader Version {0} not supported", PixelShaderVersion.ToString(2)));
            ValidateHardware(renderer, device, caps);
        }

        /// <summary>
        /// Extra hook for subclasses; throwing from it marks the hardware unsupported through the
        /// catch in HardwareCheck.
        /// </summary>
        protected virtual void ValidateHardware(VRenderer renderer, VDevice device, Microsoft.DirectX.Direct3D.Caps caps)
        {
        }

        /// <summary>
        /// Returns the whole text of the named manifest resource from the assembly holding
        /// BlurTexture, or null when no such resource exists; the using blocks dispose the stream
        /// and reader.
        /// </summary>
        protected static string GetSourceFromResource(string name)
        {
            using (System.IO.Stream s =
                typeof(BlurTexture).Assembly.GetManifestResourceStream(name))
                if (s != null)
                    using (System.IO.StreamReader r = new System.IO.StreamReader(s))
                    {
                        return r.ReadToEnd();
                    }
                else return null;
        }

        /// <summary>
        /// Render node paired with a ShaderBase; it reads the owner's cached hardware result and
        /// vertex type.
        /// </summary>
        protected abstract class AbsShader : AbsNode, IAbsWorld, IAbsProjection, IAbsView, IAbsShader
        {
            /// <summary>
            /// Selects which matrices to combine; Inverse and Transpose are modifiers applied after
            /// combining.
            /// </summary>
            [FlagsAttribute]
            protected enum SMT
            {
                None = 0,
                World = 0x1,
                View = 0x2,
                Projection = 0x4,
                Inverse = 0x8,
                Transpose = 0x10,
                WorldView = World | View,
                ViewProjection = View | Projection,
                WorldViewProjection = World | View | Projection,
            }

            /// <summary>
            /// The three abstract groups whose invalidation Validate2 reacts to.
            /// </summary>
            protected const AbsGroup TRANSFORMATION = AbsGroup.WORLD | AbsGroup.VIEW | AbsGroup.PROJECTION;

            private ShaderBase shaderBase;

            /// <summary>
            /// True only after a check has run for some adapter and passed; false again after
            /// OnDeserialization resets the cache.
            /// </summary>
            protected bool HardwareValid { get { return shaderBase.lastCheckedAdapter >= 0 && shaderBase.lastCheckResult; } }

            public AbsShader(ShaderBase shaderBase) : base(shaderBase)
            {
                this.shaderBase = shaderBase;
            }

            public virtual Microsoft.DirectX.Matrix WorldMatrix { get { return World.WorldMatrix; } }
            public virtual void ApplyWorld(VDevice device) { World.ApplyWorld(device); }
            public virtual Microsoft.DirectX.Matrix ProjectionMatrix { get { return Projection.ProjectionMatrix; } }
            public virtual void ApplyProjection(VDevice device) { Projection.ApplyProjection(device); }
            public virtual Microsoft.DirectX.Matrix ViewMatrix { get { return View.ViewMatrix; } }
            public virtual Microsoft.DirectX.Vector3 ViewDirection { get { return View.ViewDirection; } }
            public virtual Microsoft.DirectX.Vector3 ViewPosition { get { return View.ViewPosition
            ; } }
            public virtual void ApplyView(VDevice device) { View.ApplyView(device); }

            public virtual VVertexType VertexType
            {
                // Unknown when the hardware check has not passed, so callers get no usable vertex
                // format.
                get { return HardwareValid ? shaderBase.VertexType : VVertexType.Unknown; }
            }

            protected abstract ShaderType ApplyShader(VDevice device);
            ShaderType IAbsShader.ApplyShader(VDevice device) { return ApplyShader(device); }
            protected abstract int TextureCoordinateCount();
            int IAbsShader.TextureCoordinateCount() { return TextureCoordinateCount(); }

            protected abstract SMT RequiredTransformation { get; }
            protected abstract void OnTransformationChanged(SMT invalidSMT);

            /// <summary>
            /// Acts only when not manually blocked and some transformation group is invalid. For an
            /// active node it intersects RequiredTransformation with the invalid groups and reports
            /// only the overlap: with WorldViewProjection required and only VIEW invalid,
            /// OnTransformationChanged receives View.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked)
                {
                    AbsGroup g = (AbsGroup)InvalidGroups & TRANSFORMATION;
                    if ((g & TRANSFORMATION) != 0)
                    {
                        if (!Inactive)
                        {
                            SMT sm = RequiredTransformation;

                            if (sm != SMT.None)
                            {
                                SMT invalidSMT = SMT.None;

                                if ((sm & SMT.World) != 0 && ((AbsGroup)InvalidGroups & AbsGroup.WORLD) != 0)
                                {
                                    invalidSMT |= SMT.World;
                                }

                                if ((sm & SMT.View) != 0 && ((AbsGroup)InvalidGroups & AbsGroup.VIEW) != 0)
                                {
                                    invalidSMT |= SMT.View;
                                }

                                if ((sm & SMT.Projection) != 0 && ((AbsGroup)InvalidGroups & AbsGroup.PROJECTION) != 0)
                                {
                                    invalidSMT |= SMT.Projection;
                                }

                                if (invalidSMT != SMT.None)
                                {
                                    OnTransformationChanged(invalidSMT);
                                }
                            }
                        }

                        // Propagation runs for each invalid group separately, whether or not the
                        // node is inactive.
                        if (((AbsGroup)InvalidGroups & AbsGroup.WORLD) != 0)
                        {
                            this.InvalidateWorld();
                        }

                        if (((AbsGroup)InvalidGroups & AbsGroup.VIEW) != 0)
                        {
                            this.InvalidateView();
                        }

                        if (((AbsGroup)InvalidGroups & AbsGroup.PROJECTION) != 0)
                        {
                            this.InvalidateProjection();
                        }
                    }
                }
            }

            /// <summary>
            /// Takes World, multiplies by View, then Projection (Matrix.Multiply(a, b) is a times
            /// b), using only flagged ones; with none flagged the result stays identity. Inverse
            /// applies to the combined matrix, then Transpose, so WorldViewProjection | Transpose
            /// yields the transpose of World·View·Projection.
            /// </summary>
            protected Microsoft.DirectX.Matrix GetLocalAbsMatrix(SMT mType)
            {
                Microsoft.DirectX.Matrix retVal = Microsoft.DirectX.Matrix.Identity;
                // Marks whether retVal already holds a matrix, so the first flagged one is
                // assigned rather than multiplied into identity.
                bool valid = false;

                if ((mType & SMT.World) != 0)
                {
                    retVal = World.WorldMatrix;
                    valid = true;
                }
                if ((mType & SMT.View) != 0)
                {
                    if (!valid)
                    {
                        retVal = View.ViewMatrix;
                    }
                    else
                    {
                        retVal = Microsoft.DirectX.Matrix.Multiply(retVal, View.ViewMatrix);
                    }
                    valid = true;
                }
                if ((mType & SMT.Projection) != 0)
                {
                    if (!valid)
                    {
                        retVal = Projection.ProjectionMatrix;
                    }
                    else
                    {
                        retVal = Microsoft.DirectX.Matrix.Multiply(retVal, Projection.ProjectionMatrix);
                    }
                }
                if ((mType & SMT.Inverse) != 0)
                {
                    retVal.Invert();
                }
                if ((mType & SMT.Transpose) != 0)
                {
                    retVal = Microsoft.DirectX.Matrix.TransposeMatrix(retVal);
                }

                return retVal;
            }

            /// <summary>
            /// Same combination as GetLocalAbsMatrix, but reads the matrices on top of the device's
            /// world, view and projection stacks at call time instead of this node's own inputs.
            /// </summary>
            protected Microsoft.DirectX.Matrix GetCurrentAbsMatrix(SMT mType, VDevice device)
            {
                Microsoft.DirectX.Matrix retVal = Microsoft.DirectX.Matrix.Identity;
                bool valid = false;

                if ((mType & SMT.World) != 0)
                {
                    retVal = device.VRS.World.Top.WorldMatrix;
                    valid = true;
                }
                if ((mType & SMT.View) != 0)
                {
                    if (!valid)
                    {
                        retVal = device.VRS.View.Top.ViewMatrix;
                    }
                    else
                    {
                        retVal = Microsoft.DirectX.Matrix.Multiply(retVal, device.VRS.View.Top.ViewMatrix);
                    }
                    valid = true;
                }
                if ((mType & SMT.Projection) != 0)
                {
                    if (!valid)
                    {
                        retVal = device.VRS.Projection.Top.ProjectionMatrix;
                    }
                    else
                    {
                        retVal = Microsoft.DirectX.Matrix.Multiply(retVal, device.VRS.Projection.Top.ProjectionMatrix);
                    }
                }
                if ((mType & SMT.Inverse) != 0)
                {
                    retVal.Invert();
                }
                if ((mType & SMT.Transpose) != 0)
                {
                    retVal = Microsoft.DirectX.Matrix.TransposeMatrix(retVal);
                }

                return retVal;
            }
        }

        /// <summary>
        /// Parameter set naming a default texture resource; ToString shows &lt;null&gt; for a
        /// missing name.
        /// </summary>
        protected struct PS
        {
            public string TextureName;

            public PS(string textureName)
            {
                this.TextureName = textureName;
            }

            public override string ToString()
            {
                return string.Format("PS DefaultShaderTex: {0} ", TextureName != null ? TextureName : "<null>");
            }
        }

        protected class DefaultShaderTexGenerator : IResourceGenerator
        {
            /// <summary>
            /// Shared generator instance; the class keeps no state between calls.
            /// </summary>
            public static DefaultShaderTexGenerator Singleton = new DefaultShaderTexGenerator();

            /// <summary>
            /// Builds the texture named in PS from the Zalrafen.Nodes assembly resources. A null or
            /// empty name, or a failed load, gives a resource holding a null texture rather than an
            /// exception.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                PS ps = (PS)parameterSet;
                Texture t = null;

                // Stays empty when no texture name is given, and is the name stored with the
                // resource.
                string name = "";

                if (ps.TextureName != null && ps.TextureName != "")
                {
                    try
                    {
                        // Any exception, including one from a missing resource stream, is logged
                        // under Shader and leaves t null.
                        name = ps.TextureName;
                        t = Microsoft.DirectX.Direct3D.Texture.FromStream(device.Device,
                            System.Reflection.Assembly.Load("Zalrafen.Nodes").GetManifestResourceStream(name), 0, Pool.Managed);
                    }
                    catch (Exception e)
                    {
                        Kernel.VLog.Error("Shader", "Failed to load default texture for shader", e);
                    }
                }

                // Check for reuse
                if (reuse != null)
                {
                    ((VResTexture)reuse).SetTexture(t, name);
                    // The reused resource, now holding the new texture and name, is handed back
                    // instead of a new one.
                    return reuse;
                }
                else
                {
                    // A new VResTexture is built, holding a null texture when loading failed or no
                    // name was given.
                    return new VResTexture(manager, device, t, name);
                }
            }
        }
    }
}

/*
 * Wraps a compiled Direct3D9 vertex shader and its constant table as a managed resource. RG
 * compiles the PS source with the given entry point and profile, then hands the result to
 * SetShader on a reused resource or to the constructor of a new one. SetShader releases the
 * previous shader and table before storing the new pair and bumping the generation. If compiling
 * or creating the shader throws, the error is logged and the shader stays null, so IsAlive and
 * IsValid report false.
 */
using System;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;

using Microsoft.Win32.SafeHandles;

using SlimDX.Direct3D9;

namespace Zalrafen.Shader
{
	[Description("VertexShader")]
	public class VResVertexShader : VResource
	{
		#region Parameter set
		public struct PS : IResourcePSName
		{
			public string Source;
			public string Profile;
			public string Entry;

			public PS(string Source, string Profile, string Entry)
			{
				this.Source = Source;
				this.Profile = Profile;
				this.Entry = Entry;
			}

			/// <summary>
			/// Every vertex shader parameter set gives the same label, whatever its source, entry
			/// or profile.
			/// </summary>
			public string GetResourcePSName()
			{
				return String.Format("Vertex Shader");
			}
		}
		#endregion

		protected VertexShader	shader;
		protected ConstantTable constantTable;

		#region Properties
		public override bool IsAlive
		{
			get { return shader != null; }
		}
		public override bool IsValid
		{
			get { return shader != null; }
		}
		public override object Value
		{
			get { return shader; }
		}
		public override ResourceInfo ResourceInformation
		{
			get
			{
				string name = null;
				if(ParameterSet is IResourcePSName) name = ((IResourcePSName)ParameterSet).GetResourcePSName();

				return new ResourceInfo(ResourceCategories.Data, name);
			}
		}
		public override ResourceMemoryLoad ResourceMemoryUse
		{
			get
			{
				if(shader == null) return ResourceMemoryLoad.None;
				// For example, a 1,024-byte function counts as 1,024 bytes in system memory, video
				// memory or both, depending on which flags the generator's pool has.
				uint len = (uint)shader.Function.Data.Length;
			
				MemoryUsage msys = MemoryUsage.None;
				MemoryUsage mvid = MemoryUsage.None;

				MemoryPools p = Generator.ResourceMemoryPool;
				if((p & MemoryPools.System) != 0) msys = new MemoryUsage(len, true);
				if((p & MemoryPools.Video)  != 0) mvid = new MemoryUsage(len, true);

				return new ResourceMemoryLoad(msys, mvid);
			}
		}

		public SlimDX.Direct3D9.VertexShader Shader		{ get { return shader; } }
		public SlimDX.Direct3D9.ConstantTable	ConstantTable		{ get { return constantTable; } }
		#endregion
		#region Functions
		public void SetShader(SlimDX.Direct3D9.VertexShader shader, SlimDX.Direct3D9.ConstantTable constantTable)
		{
			// Disposal must come first, because DisposeResourceInternal releases whatever the
			// fields hold; running it after the assignment would destroy the new shader. Passing
			// the current shader keeps it.
			if(this.shader != shader)
			{
				DisposeResourceInternal();
			}
			this.shader = shader;
            this.constantTable = constantTable;
			// Incremented on every call, even when nothing changed.
			++generation;
		}
		#endregion
		#region Ctor/Dtor
		public VResVertexShader(VResourceManager resManager, VDevice device, SlimDX.Direct3D9.VertexShader shader, SlimDX.Direct3D9.ConstantTable constantTable) : base(resManager, device)
		{
			SetShader(shader, constantTable);
		}

		protected override void DisposeResourceInternal()
		{
			if(shader != null)
			{
				this.shader.Dispose();
				this.shader = null;
			}
            if (constantTable != null)
            {
                this.constantTable.Dispose();
                this.constantTable = null;
            }
			// Base cleanup runs after both fields have been released and set to null.
			base.DisposeResourceInternal();
        }
		#endregion
		#region Resource Generator
		public class RG : IResourceGenerator
		{
			/// <summary>
			/// This is the single shared generator; the private constructor stops other instances.
			/// </summary>
			public static RG SINGLETON = new RG();

			private RG() { }

			#region IResourceGenerator Members

            public VResource GenerateResource(
                IVComponent creator, VResourceManager manager, VResource reuse, 
                System.ValueType parameterSet, VDevice device)
			{
				PS p = (PS)parameterSet;

                SlimDX.Direct3D9.VertexShader shader = null;
                SlimDX.Direct3D9.ShaderBytecode shaderByteCode = null;
                SlimDX.Direct3D9.ConstantTable constantTable = null;

                string errors = "";
                try
                {
                    // Compiled without macros or an include handler, using the entry point and
                    // profile from the parameter set.
                    shaderByteCode = SlimDX.Direct3D9.ShaderBytecode.Compile(p.Source, null, null, p.Entry, p.Profile, ShaderFlags.None, out errors);
                    // If device shader creation throws, the shader stays null and the constant
                    // table is never taken, so both reach SetShader as null.
                    shader = new SlimDX.Direct3D9.VertexShader(device.Device, shaderByteCode);

                    // The constant table comes from the bytecode. From here the resource owns it
                    // and disposes it in DisposeResourceInternal.
                    constantTable = shaderByteCode.ConstantTable;
                }
                catch (Exception ex)
                {
                    VLog.Error(creator, "Failed to compile vertex shader", ex, VPopup.Never);
                }

				// Reuse updates the existing resource in place, so anything holding it sees the
				// new shader on its next read.
				if(reuse != null)
				{
					// Update existing resource
					VResVertexShader res = (VResVertexShader)reuse;
                    res.SetShader(shader, constantTable);
					return res;
				}

				return new VResVertexShader(manager, device, shader, constantTable);
			}

			/// <summary>
			/// ResourceMemoryUse tests this pool value for its System and Video flags.
			/// </summary>
			public MemoryPools ResourceMemoryPool { get { return MemoryPools.Managed; } }
			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResShaderToken; } }

			#endregion
		}
		#endregion
	}
}

/*
 * Wraps a compiled Direct3D9 pixel shader and its constant table as a managed resource. The nested
 * RG generator compiles the source, entry point and profile from a PS parameter set, then either
 * updates a reused resource or creates a new one. Both routes go through SetShader, which releases
 * the previous shader, replaces the fields and bumps the generation. A failed build leaves the
 * shader null, so the resource reports itself as neither alive nor valid.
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
	[Description("PixelShader")]
	public class VResPixelShader : VResource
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
			/// Every pixel shader parameter set reports the same label, whatever its source, entry
			/// or profile.
			/// </summary>
			public string GetResourcePSName()
			{
				return String.Format("Pixel Shader");
			}
		}
		#endregion

		protected SlimDX.Direct3D9.PixelShader	shader;
		protected SlimDX.Direct3D9.ConstantTable constantTable;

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
				// The size is the length of the shader's function bytecode. It is counted in
				// system memory, video memory or both, depending on the generator's pool flags.
				uint len = (uint)shader.Function.Data.Length;
			
				MemoryUsage msys = MemoryUsage.None;
				MemoryUsage mvid = MemoryUsage.None;

				MemoryPools p = Generator.ResourceMemoryPool;
				if((p & MemoryPools.System) != 0) msys = new MemoryUsage(len, true);
				if((p & MemoryPools.Video)  != 0) mvid = new MemoryUsage(len, true);

				return new ResourceMemoryLoad(msys, mvid);
			}
		}

		public SlimDX.Direct3D9.PixelShader Shader		{ get { return shader; } }
		public SlimDX.Direct3D9.ConstantTable	ConstantTable		{ get { return constantTable; } }
		#endregion
		#region Functions
		public void SetShader(SlimDX.Direct3D9.PixelShader shader, SlimDX.Direct3D9.ConstantTable constantTable)
		{
			// Disposal has to run before the fields are overwritten, because
			// DisposeResourceInternal releases whatever shader and constant table the fields hold
			// at that moment. Passing the current shader again keeps it.
			if(this.shader != shader)
			{
				DisposeResourceInternal();
			}
			this.shader = shader;
            this.constantTable = constantTable;
			// Bumped on every call, even when the same shader is set again.
			++generation;
        }
		#endregion
		#region Ctor/Dtor
        public VResPixelShader(VResourceManager resManager, VDevice device, SlimDX.Direct3D9.PixelShader shader, SlimDX.Direct3D9.ConstantTable constantTable)
            : base(resManager, device)
		{
			SetShader(shader, constantTable);
		}

		protected override void DisposeResourceInternal()
		{
			// Each field is set to null after Dispose, so a second call does nothing for that
			// field.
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
			base.DisposeResourceInternal();
        }
		#endregion
		#region Resource Generator
		public class RG : IResourceGenerator
		{
			/// <summary>
			/// This is the single shared generator; the private constructor prevents other
			/// instances.
			/// </summary>
			public static RG SINGLETON = new RG();
			private RG() { }

			#region IResourceGenerator Members
            public VResource GenerateResource(
                IVComponent creator, VResourceManager manager, VResource reuse,
                System.ValueType parameterSet, VDevice device)
			{
				PS p = (PS)parameterSet;

				SlimDX.Direct3D9.PixelShader shader = null;
                SlimDX.Direct3D9.ShaderBytecode shaderByteCode = null;
                SlimDX.Direct3D9.ConstantTable constantTable = null;

                string errors = "";
				try
				{
                    shaderByteCode = SlimDX.Direct3D9.ShaderBytecode.Compile(p.Source, null, null, p.Entry, p.Profile, ShaderFlags.None, out errors);
                    shader = new SlimDX.Direct3D9.PixelShader(device.Device, shaderByteCode);
 
                    constantTable = shaderByteCode.ConstantTable;
                }
				catch(Exception ex)
				{
                    // The error is logged without a popup, and generation continues with null
                    // values, so a failed build still yields a resource.
                    VLog.Error(creator, "Failed to compile pixel shader", ex, VPopup.Never);
				}

				// Reuse updates the existing object in place, so holders of that resource see the
				// new shader.
				if(reuse != null)
				{
					// Update existing resource
					VResPixelShader res = (VResPixelShader)reuse;
					res.SetShader(shader, constantTable);
					return res;
				}

                return new VResPixelShader(manager, device, shader, constantTable);
			}

			public MemoryPools ResourceMemoryPool { get { return MemoryPools.Managed; } }
			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResShaderToken; } }

			#endregion
		}
		#endregion
	}
}

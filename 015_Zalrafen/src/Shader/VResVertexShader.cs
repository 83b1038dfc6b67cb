using System;
using Microsoft.DirectX;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using System.ComponentModel;

// This code is automatically generated, DO NOT EDIT
namespace Zalrafen.Shader
{
	/// <d3d:shader type="vertex" />
	[Description("VertexShader")]
	public class VResVertexShader : VResource
	{
		#region RG

		public struct PS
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
		}
		
		/// <d3d:shader type="vertex" />
		public class RG : IResourceGenerator
		{
			#region SINGLETON code
			private RG()
			{
			}

			/// <summary>
			/// Singleton instance
			/// </summary>
			public static RG SINGLETON = new RG();
			#endregion

			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				PS PS = (PS)parameterSet;
				#region Compile vertex shader

				Microsoft.DirectX.Direct3D.VertexShader shader = null;
				Microsoft.DirectX.Direct3D.ConstantTable constantTable = null;
				try
				{
				    string compilationErrors = null;
				    if (PS.Entry != null)
				    {
					using (Microsoft.DirectX.GraphicsStream byteCode = Microsoft.DirectX.Direct3D.ShaderLoader.CompileShader(PS.Source, PS.Entry, null, null, PS.Profile, Microsoft.DirectX.Direct3D.ShaderFlags.None, out compilationErrors, out constantTable)) 
				    {
					if (compilationErrors != null && compilationErrors.Trim() != "")
					    throw new Exception("Error compiling VertexShader: " + compilationErrors);
	
					shader = new Microsoft.DirectX.Direct3D.VertexShader(device.Device, byteCode);
				    }
				    }
				    else
				    {
					using (Microsoft.DirectX.GraphicsStream byteCode = Microsoft.DirectX.Direct3D.ShaderLoader.FromString(PS.Source, null, Microsoft.DirectX.Direct3D.ShaderFlags.None, out compilationErrors))
					{
                    if (compilationErrors != null && compilationErrors.Trim() != "")
					    throw new Exception("Error compiling VertexShader: " + compilationErrors);

				    	shader = new Microsoft.DirectX.Direct3D.VertexShader(device.Device, byteCode);
					}
				    }
				}
				catch (Exception e)
				{
					VLog.Error("Shader", "Failed to compile shader", e);
				}
				#endregion			
				if (reuse != null)
				{
					VResVertexShader res = (VResVertexShader)reuse;
					res.SetShader(shader, constantTable);
					return res;
				}
				return new VResVertexShader(manager, device, shader, constantTable);
			}
		}
		#endregion

		protected Microsoft.DirectX.Direct3D.VertexShader shader = null;
		/// <summary>
		/// Constant table for accessing variables to be used in the compiled shaders
		/// </summary>
		protected Microsoft.DirectX.Direct3D.ConstantTable constantTable = null;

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

		public Microsoft.DirectX.Direct3D.VertexShader Shader
		{
			get { return shader; }
		}
		public Microsoft.DirectX.Direct3D.ConstantTable ConstantTable
		{
			get { return constantTable; }
		}
		public void SetShader(Microsoft.DirectX.Direct3D.VertexShader shader, Microsoft.DirectX.Direct3D.ConstantTable constantTable)
		{
			if (this.shader != shader)
				DisposeResource();

			this.shader = shader;
			this.constantTable = constantTable;
		}

		public VResVertexShader(VResourceManager resManager, VDevice device, Microsoft.DirectX.Direct3D.VertexShader shader, Microsoft.DirectX.Direct3D.ConstantTable constantTable)
			: base(resManager, device, typeof(Microsoft.DirectX.Direct3D.VertexShader))
		{
			SetShader(shader, constantTable);
		}

		protected override void DisposeResource()
		{
			if (shader != null)
			{
				shader.Dispose();
				shader = null;
			}
			if (constantTable != null)
			{
				constantTable.Dispose();
				constantTable = null;
			}
			base.DisposeResource();
		}

	}
}

using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using System.ComponentModel;

// This code is automatically generated, DO NOT EDIT
namespace Zalrafen.Shader
{
	/// <d3d:generic type="VertexDeclaration" />
	[Description("VResVertexDecl")]
	public class VResVertexDecl : VResource
	{
		#region RG

		public struct PS
		{
			public VertexElement[] Declaration;
			public PS(VertexElement[] Declaration)
			{
				this.Declaration = Declaration;
			}

			public override int GetHashCode()
			{
				if (Declaration == null) return 0;
				return Declaration.Length;
			}

			public override bool Equals(object obj)
			{
				if (!(obj is PS)) return false;
				return object.Equals(((PS)obj).Declaration, Declaration);
			}
		}
		
		/// <d3d:generic type="VertexDeclaration" />
		public class RG : IResourceGeneratorEx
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
				#region Create the VertexDeclaration

				Microsoft.DirectX.Direct3D.VertexDeclaration vertexDecl = null;
				try
				{
					vertexDecl = new Microsoft.DirectX.Direct3D.VertexDeclaration(device.Device, PS.Declaration);
				}
				catch
				{
				}
				#endregion			
				if (reuse != null)
				{
					VResVertexDecl res = (VResVertexDecl)reuse;
					res.SetVertexDeclaration(vertexDecl);
					return res;
				}
				return new VResVertexDecl(manager, device, vertexDecl);
			}

			#region IResourceGeneratorEx Members
			public void DeviceReset(VResourceManager manager, VDevice vDevice, VResource res)
			{
				GenerateResource(null, manager, res, res.ParameterSet, vDevice);
			}
			public void DeviceLost(VResourceManager manager, VDevice vDevice, VResource res)
			{
				((VResVertexDecl)res).SetVertexDeclaration(null);
			}
			#endregion
		}
		#endregion

		protected Microsoft.DirectX.Direct3D.VertexDeclaration vertexDecl = null;

		public override bool IsAlive
		{
			get { return vertexDecl != null; }
		}

		public override bool IsValid
		{
			get { return vertexDecl != null; }
		}

		public override object Value
		{
			get { return vertexDecl; }
		}

		public Microsoft.DirectX.Direct3D.VertexDeclaration VertexDecl
		{
			get { return vertexDecl; }
		}
		public void SetVertexDeclaration(Microsoft.DirectX.Direct3D.VertexDeclaration vertexDecl)
		{
			if (this.vertexDecl != vertexDecl)
				DisposeResource();

			this.vertexDecl = vertexDecl;
		}

		public VResVertexDecl(VResourceManager resManager, VDevice device, Microsoft.DirectX.Direct3D.VertexDeclaration vertexDecl)
			: base(resManager, device, typeof(Microsoft.DirectX.Direct3D.VertexDeclaration))
		{
			SetVertexDeclaration(vertexDecl);
		}

		protected override void DisposeResource()
		{
			if (vertexDecl != null)
			{
				vertexDecl.Dispose();
				vertexDecl = null;
			}
			base.DisposeResource();
		}

	}
}

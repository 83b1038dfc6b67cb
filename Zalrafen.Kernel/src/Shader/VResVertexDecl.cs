/*
 * Wraps a Direct3D9 vertex declaration as a managed resource, built from a PS parameter set that
 * holds the element array. The nested RG generator creates the declaration and either updates a
 * reused resource or returns a new one. It also handles device loss and reset: loss disposes the
 * declaration through SetVertexDeclaration(null), and reset rebuilds it from the resource's stored
 * parameter set.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;

using Microsoft.Win32.SafeHandles;

using SlimDX.Direct3D9;

namespace Zalrafen.Shader
{
	[Description("VResVertexDecl")]
	public class VResVertexDecl : VResource
	{
		#region Parameter set
		public struct PS : IResourcePSName
		{
			public VertexElement[] Declaration;

			public PS(VertexElement[] Declaration)
			{
				this.Declaration = Declaration;
			}

			/// <summary>
			/// The hash is the element count; for example, a three-element declaration hashes to 3,
			/// and a null array hashes to 0.
			/// </summary>
			public override int GetHashCode()
			{
				if (Declaration == null) return 0;
				
				return Declaration.Length;
			}

			public override bool Equals(object obj)
			{
				if (!(obj is PS)) return false;
				// Object.Equals on arrays compares references. Two PS values are therefore equal
				// only when they share the same array or both hold null; equal contents in
				// different arrays do not match.
				return Object.Equals(((PS)obj).Declaration, Declaration );

			}

			public string GetResourcePSName()
			{
				return String.Format("Vertex Declaration");
			}
		}
		#endregion

		protected SlimDX.Direct3D9.VertexDeclaration vertexDecl;

		#region Properties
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
		public override ResourceInfo ResourceInformation
		{
			get
			{
				string name = null;
				if(ParameterSet is IResourcePSName) name = ((IResourcePSName)ParameterSet).GetResourcePSName();

				return new ResourceInfo(ResourceCategories.Misc, name);
			}
		}
		public override ResourceMemoryLoad ResourceMemoryUse
		{
			get
			{
				if(vertexDecl == null) return ResourceMemoryLoad.None;

				VertexElement[] ele = vertexDecl.Elements;
				uint len = 0;
				// The size is the element count times the marshalled size of VertexElement, and a
				// null element array counts as zero bytes.
				if(ele != null) len = (uint)(ele.Length * Marshal.SizeOf(typeof(VertexElement)));
			
				MemoryUsage msys = MemoryUsage.None;
				MemoryUsage mvid = MemoryUsage.None;

				MemoryPools p = Generator.ResourceMemoryPool;
				if((p & MemoryPools.System) != 0) msys = new MemoryUsage(len, true);
				if((p & MemoryPools.Video)  != 0) mvid = new MemoryUsage(len, true);

				return new ResourceMemoryLoad(msys, mvid);
			}
		}
		
		public VertexDeclaration		VertexDecl		{ get { return vertexDecl; } }
		#endregion
		#region Functions
		public void SetVertexDeclaration(VertexDeclaration vertexDecl)
		{
			// Disposal runs before the field is overwritten so that the old declaration is
			// released. Setting the same object again keeps it.
			if(this.vertexDecl != vertexDecl)
			{
				DisposeResourceInternal();
			}
			this.vertexDecl = vertexDecl;
			// Bumped on every call, including the null set done on device loss.
			++generation;
		}
		#endregion
		#region Ctor/Dtor
		public VResVertexDecl(VResourceManager resManager, VDevice device, VertexDeclaration vertexDecl) : base(resManager, device)
		{
			SetVertexDeclaration(vertexDecl);
		}

		protected override void DisposeResourceInternal()
		{
			if(vertexDecl != null)
			{
				this.vertexDecl.Dispose();
				this.vertexDecl = null;
			}
			base.DisposeResourceInternal();
		}
		#endregion
		#region Resource Generator
		public class RG : IResourceGeneratorEx
		{
			public static RG SINGLETON = new RG();

			private RG() { }

			#region IResourceGenerator Members

			public VResource GenerateResource(
                IVComponent creator, VResourceManager manager, VResource reuse,
                ValueType parameterSet, VDevice device)
			{
				PS p = (PS)parameterSet;

				SlimDX.Direct3D9.VertexDeclaration vertexDecl = null;
				try
				{
					// Any exception is swallowed without logging and leaves vertexDecl null. The
					// resource is still returned, but it reports neither alive nor valid.
					vertexDecl = new SlimDX.Direct3D9.VertexDeclaration(device.Device, p.Declaration);
				}
				catch
				{
				}

				if(reuse != null)
				{
					// Update existing resource
					VResVertexDecl res = (VResVertexDecl)reuse;
					res.SetVertexDeclaration(vertexDecl);
					return res;
				}

				return new VResVertexDecl(manager, device, vertexDecl);
			}

			public MemoryPools ResourceMemoryPool { get { return MemoryPools.Managed; } }
			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResShaderToken; } }

			#endregion

			#region IResourceGeneratorEx Members

			public void DeviceReset(VResourceManager manager, VDevice vDevice, VResource res)
			{
				// Passes the resource itself as reuse, so it is rebuilt in place from its own
				// parameter set. The creator is null here.
				GenerateResource(null, manager, res, res.ParameterSet, vDevice);
			}

			public void DeviceLost(VResourceManager manager, VDevice vDevice, VResource res)
			{
				((VResVertexDecl)res).SetVertexDeclaration(null);
			}

			#endregion
		}
		#endregion
	}
}

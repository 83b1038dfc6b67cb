/*
 * Wraps one engine geometry handle as a line resource. The handle starts as Null and is created on
 * the first GetGeo call; Draw uses whatever handle is stored and does not create one. IsAlive and
 * IsValid both mirror the handle's validity. Memory use is reported from the generator's pool
 * flags, and disposal destroys the handle before base cleanup.
 */
using System;
using System.Runtime.InteropServices;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// Simple line resource
	/// </summary>
	public class VResLines : VResource {
		
		[DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
		static extern void RtlMoveMemory(IntPtr dest, IntPtr src, uint len);

		/// <summary>
		/// Stays Null until GetGeo runs; later GetGeo calls return the same handle rather than
		/// creating another.
		/// </summary>
		GeometryHandle GeometryOnGpu = GeometryHandle.Null;

		public VResLines(VResourceManager resManager, VDevice device)
			: base(resManager, device) { }

		public GeometryHandle GetGeo() {
			if (GeometryOnGpu.IsNull){
				GeometryOnGpu = EngineApi.CreateGeometry();
			}
			return GeometryOnGpu;
		}

		public void Draw(){
			GeometryOnGpu.Draw(VertexFormat.Vertex3D, -1, 0f);
		}
		
		public override bool IsAlive
		{
			get { 
				return GeometryOnGpu.IsValid;
			}
		}

		public override object Value {
			get {
				return GeometryOnGpu;
			}
		}

		public override bool IsValid {
			get {
				return GeometryOnGpu.IsValid;
			}
		}

		public override ResourceMemoryLoad ResourceMemoryUse {
			get {
				MemoryUsage cpuMU = MemoryUsage.None;
				MemoryUsage gpuMU = MemoryUsage.None;
				MemoryPools pool = Generator.ResourceMemoryPool;
				
				// The pool is a flag set: with both System and Video set, CPU and GPU usage are
				// both reported, and with neither set, both stay None.
				if ((pool & MemoryPools.System) != 0){
					cpuMU = new MemoryUsage(GeometryOnGpu.CpuMemoryUsed(), true);
				}
				
				if ((pool & MemoryPools.Video) != 0)
				{
					gpuMU = new MemoryUsage(GeometryOnGpu.GpuMemoryUsed(), true);
				}
                
				return new ResourceMemoryLoad(cpuMU, gpuMU);
			}
		}

		/// <summary>
		/// Gets the resource information.
		/// </summary>
		/// <value>The resource information.</value>
		public override ResourceInfo ResourceInformation
		{
			get
			{
				string relPath = null;
				// relPath stays null when the parameter set does not supply a name.
				if (ParameterSet is IResourcePSName)
					relPath = ((IResourcePSName)ParameterSet).GetResourcePSName();
				return new ResourceInfo(
					ResourceCategories.Geometry | ResourceCategories.Polygon |
					ResourceCategories.GPUMemDefault | ResourceCategories.GPUMemSystem | ResourceCategories.MemoryCritical, relPath);
			}
		}

		/// <summary>
		/// Protected implementation of Dispose pattern. Has to be overriden, if managed resources
		/// of the inheriting destructor have to be disposed.
		/// </summary>
		protected override void DisposeResourceInternal()
		{
			GeometryOnGpu.Destroy();
			base.DisposeResourceInternal();
		}
	}
}

/*
 * Declares a component whose inputs are a texture, a normalized pick position and a pixel radius,
 * and whose output is a color. A static lookup table converts 8-bit sRGB channel values to linear
 * intensity. Its GPU resources are a grab texture and an array of CPU-side textures with a current
 * index. FreeResources releases all of them together, and it runs both on disposal and on device
 * reset. The category order it reports through IManagedCategories puts Texture before Pick.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Gfx;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;

namespace Zalrafen.Basics
{
	[MetaData]
	internal class ColorPicker : VComponent, IValueGenerator, IGlobalComponent, IManagedCategories
	{
		[OrdinaryProperty(BGroup = BGroup.B, Category = "Texture", Sort = 1), Description("Texture to pick from. Leaving this empty will take the final output.")]
		VResourceProperty<VResTexture> Texture;
		
		[OrdinaryProperty(BGroup = BGroup.B, Category = "Pick", Sort = 10, Min=0.0f, Max=1.0f, Step=0.005f, Default=0.5f), Description("Position to pick from. 0 = left, 1 = right")]
		VSingle PosX;
		[OrdinaryProperty(BGroup = BGroup.B, Category = "Pick", Sort = 11, Min=0.0f, Max=1.0f, Step=0.005f, Default=0.5f), Description("Position to pick from. 0 = top, 1 = bottom")]
		VSingle PosY;
		
		[OrdinaryProperty(BGroup = BGroup.A, Category = "Pick", Sort = 12, Min=1, Max=32, Default=1, Unit="px"), Description("Size of picker in pixels. The picker will output the average color.")]
		VInt32 Radius;
		
		[OrdinaryProperty(BGroup = BGroup.a, Category = "Output")]
		VColor Color;
		
		VTexture grabTex;
		VTexture[] cpuTextures;
		int curCpuTex;
		
		
		uint[] pixelz;
		float[] gatherWeights;
		
		/// <summary>
		/// Groups A, B and Z count as inputs; Color sits in group a, which this mask leaves out.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.A | BGroup.B | BGroup.Z;
			}
		}
		
		public ColorPicker(VSite site, string name) : base(site, name)
		{
		}
		
		/// <summary>
		/// Indexed by the 8-bit channel value using the sRGB decoding curve, linear below 0.04045
		/// and a 2.4 power above; e.g. 128 gives v≈0.502, then ((0.502+0.055)/1.055)^2.4≈0.216.
		/// </summary>
		static float[] srgb2Lin = new float[256];
		static ColorPicker()
		{
			for(int i=0; i<256; i++)
			{
				float v = i/255f;
				srgb2Lin[i] = v < 0.04045f ? (v / 12.92f) : Misc.Pow((v + 0.055f) / (1.055f), 2.4f);
			}
		}
		
		#region IDisposable Implementation

		protected override void Dispose(bool disposing)
		{
			FreeResources();
			base.Dispose(disposing);
		}

		private void FreeResources()
		{
			// The index and outOn are reset together with the array, so a later rebuild starts
			// from the first CPU texture with the flag cleared.
			if(cpuTextures != null)
			{
				foreach(VTexture t in cpuTextures)
					t.Dispose();
				cpuTextures = null;
				curCpuTex = 0;
				outOn = false;
			}
			
			if(grabTex != null)
				grabTex.Dispose();
			grabTex = null;
		}

		#endregion

		#region IGlobalComponent Members

		void IGlobalComponent.Activate(VRenderer renderer, int delay)
		{
		}

		void IGlobalComponent.Deactivate()
		{
		}

		/// <summary>
		/// Device-bound textures are released on reset; DeviceCreated does not recreate them.
		/// </summary>
		void IGlobalComponent.DeviceReset(VRenderer renderer)
		{
			FreeResources();
		}

		void IGlobalComponent.DeviceCreated(VRenderer renderer)
		{
		}

		void IGlobalComponent.SceneHierarchyModified()
		{
		}

		#endregion

		#region IManagedCategories Members

		bool IManagedCategories.CanSort
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Only Texture and Pick are ordered here; Output is not part of this list.
		/// </summary>
		string[] IManagedCategories.GetSortedCats()
		{
			return new string[] {
				"Texture",
				"Pick",
			};
		}

		string[] IManagedCategories.GetDefaultCollapsed()
		{
			return new string[] {
			};
		}

		#endregion
		
		private bool outOn=false;
	}
}

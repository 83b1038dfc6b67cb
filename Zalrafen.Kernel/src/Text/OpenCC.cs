/*
 * Visual component that converts its Input string with OpenCC and publishes the result as Output.
 * When group A is validated, it asks the resource manager for a VResOpenCC built by the RG
 * generator from the current Config. When group B is validated, it converts Input and raises the b
 * flag if Output changed. The resource owns its LibOpenCC and disposes it when it is replaced or
 * disposed. A blank or failing configuration gives an invalid resource, and Input then passes
 * through unchanged.
 */
using System;
using System.Text;
using System.Drawing.Design;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Text
{
	[MetaData]
	[Small]
	[PropertyBindingTransformer(typeof(string), typeof(VString), "Input", "Output")]
	public class OpenCC : VComponent
	{
		/// <summary>
		/// The value is handed to LibOpenCC as a configuration file name, and ".json" is added
		/// there.
		/// </summary>
		[OrdinaryProperty(Category = "OpenCC", BGroup = BGroup.A | BGroup.B, Sort = 5, Default = "t2s")]
		[Editor("Zalrafen.Designer.Wizards.OpenCC_TypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		internal VString Config;

		[OrdinaryProperty(Category = "OpenCC", BGroup = BGroup.B, Sort = 10, Default = true)]
		internal VBoolean Active;

		[OrdinaryProperty(Category = "OpenCC", BGroup = BGroup.B, Sort = 15)]
		internal VString Input;

		[OrdinaryProperty(Category = "OpenCC", BGroup = BGroup.b, Sort = 10)]
		internal VString Output;

		protected override BGroup InputGroups
		{
			get { return BGroup.A | BGroup.B; }
		}

		public OpenCC(VSite site, string name)
			: base(site, name)
		{
		}

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 1 is written after the base data, and Deserialize reads the same number, so
			// the two must change together.
			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
		}

		VResOpenCC resOpenCC;
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Group A is handled before group B, so the conversion below uses the resource for the
			// current Config.
			if (groups.HasFlag(BGroup.A))
			{
				resOpenCC = GetOpenCC(renderer.ResourceManager, resOpenCC, this, this.Config.Value);
			}
			if (groups.HasFlag(BGroup.B))
			{
				var inputValue = this.Input.Value;
				var outputValue = inputValue;
				// Output falls back to Input when the component is inactive, Input is null, no
				// valid resource exists, or the conversion throws (the error is logged).
				if (Active.Value && inputValue != null)
				{
					if(resOpenCC?.IsValid == true)
					{
						try
						{
							// Try convertion
							outputValue = resOpenCC.LibOpenCC.Convert(inputValue);
						}
						catch (Exception ex)
						{
							VLog.Error(this, global::SR.E20808, ex, VPopup.Never);
						}
					}
				}
				// The b flag is raised only when SetValue returns true.
				if (this.Output.SetValue(outputValue)) groups |= BGroup.b;
			}
			return base.ValidateComponent2(renderer, device, groups);
		}

		/// <summary>
		/// Valid and alive exactly while it holds a LibOpenCC. A failed or blank configuration
		/// still yields a resource object, but IsValid is false.
		/// </summary>
		public class VResOpenCC : VResource
		{
			internal LibOpenCC LibOpenCC { get; private set; }

			public override bool IsValid => LibOpenCC != null;

			public override bool IsAlive => LibOpenCC != null;

			public override object Value => LibOpenCC;

			public override ResourceInfo ResourceInformation => new ResourceInfo(ResourceCategories.Misc, "OpenCC Dictionaries");

			public override ResourceMemoryLoad ResourceMemoryUse => new ResourceMemoryLoad(MemoryUsage.DontKnow, MemoryUsage.None);

			public VResOpenCC(VResourceManager resManager)
				: base(resManager, null)
			{
				
			}

			/// <summary>
			/// Disposes the previous converter before storing the new one. Passing null just
			/// releases the old converter.
			/// </summary>
			internal void SetOpenCC(LibOpenCC libOpenCC)
			{
				if (this.LibOpenCC != null) this.LibOpenCC.Dispose();
				this.LibOpenCC = libOpenCC;
			}

			protected override void DisposeResourceInternal()
			{
				// Free all managed resources
				if (this.LibOpenCC != null) LibOpenCC.Dispose();

				// Forget all managed resource pointers
				this.LibOpenCC = null;
			}
		}

		/// <summary>
		/// The parameter set given to the resource manager; the generator reads its configuration
		/// name.
		/// </summary>
		private struct PS
		{
			public string ConfigName;
		}

		private class RG : IResourceGenerator
		{
			public static readonly RG Singleton = new RG();

			public MemoryPools ResourceMemoryPool => MemoryPools.System;

			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken => VResourceManager.VResOpenCC;

			/// <summary>
			/// Opens a converter only for a non-blank name, and a failure is logged and leaves it
			/// null. The reused resource is kept if it is a VResOpenCC, otherwise a new one is
			/// made. For example, Config "" opens nothing, the resource becomes invalid and Output
			/// mirrors Input.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				VResOpenCC oldresource = reuse as VResOpenCC;
				PS ps = (PS)parameterSet;

				LibOpenCC openCC = null;
				try
				{
					if (!string.IsNullOrWhiteSpace(ps.ConfigName))
					{
						openCC = new LibOpenCC(ps.ConfigName);
					}
				}
				catch(Exception ex)
				{
					VLog.Error(global::SR.OpenCC_Module, string.Format(global::SR.E20809, ps.ConfigName), ex, VPopup.DesignOnly);
				}

				if (oldresource == null) oldresource = new VResOpenCC(manager);

				oldresource.SetOpenCC(openCC);

				return oldresource;
			}
		}

		internal static VResOpenCC GetOpenCC(VResourceManager resManager, VResOpenCC oldResource, IVComponent creator, string config)
		{
			return (VResOpenCC)resManager.GetResource(creator, oldResource, RG.Singleton,
				new PS() { ConfigName = config });
		}
	}

}

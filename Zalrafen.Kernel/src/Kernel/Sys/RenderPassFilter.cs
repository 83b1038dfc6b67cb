/*
 * Keeps a condition per render pass, keyed by pass name, and shows each one as a dynamic
 * property-grid entry. GetProperties collects the passes reported by the backend nodes and stores
 * missing names with their default condition. It then builds one descriptor per stored name and
 * marks names no longer reported as unknown, which Cleanup uses to drop them. During rendering,
 * the backend node's Setup sets the device IsFiltered flag and checks each pass's Active state
 * against its condition, returning false when one fails. Restore puts the flag back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Runtime.Serialization;

using System.Diagnostics.Contracts;


using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Sys
{
	[MetaData]
	public class RenderPassFilter : RenderPassBase, IManagedCategories
	{
		/// <summary>
		/// Holds the pass name and its condition. Entries come from GetProperties and Deserialize
		/// and stay after their pass disappears, until Cleanup removes them.
		/// </summary>
		private Dictionary<string, RenderPassFilterType> filters;

		public RenderPassFilter(VSite site, string name) : base(site, name)
		{
			filters = new Dictionary<string, RenderPassFilterType>();
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 2 layout: the entry count, then for each entry the name string and the
			// condition as one byte. Deserialize reads it back in the same order.
			serializer.WriteVersion(2);
			serializer.Write(filters.Count);
			foreach (KeyValuePair<String, RenderPassFilterType> kv in filters)
			{
				serializer.Write(kv.Key);
				serializer.Write((byte)kv.Value);
			}
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// The map is rebuilt rather than merged, so entries held before loading are dropped.
			filters = new Dictionary<string, RenderPassFilterType>();
			deserializer.ReadVersion(2);
			int count = deserializer.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				string key = deserializer.ReadString();
				RenderPassFilterType value = (RenderPassFilterType)deserializer.ReadByte();
				// A name that appears twice in the stream makes Dictionary.Add throw
				// ArgumentException.
				filters.Add(key, value);

			}
		}

		protected override object FromInt32(Int32 value)
		{
			return (RenderPassFilterType)value;
		}

		public override void Cleanup()
		{
			// The loop runs over the descriptor array GetProperties built beforehand, so removing
			// from filters inside it is allowed. GetProperties has just added every reported pass,
			// so only names no backend node reports are removed.
			foreach (PropertyDescriptor pd in GetProperties(null))
			{
				if (pd is PPD && !((PPD)pd).found) filters.Remove(pd.Name);
			}
		}

		/// <summary>
		/// One property per stored pass name, read from and written to the owner's filters map.
		/// found says whether a current pass reports the name, and defaultValue is that pass's
		/// default, or Ignore when it is not found.
		/// </summary>
		private class PPD : PropertyDescriptor
		{
			private RenderPassFilter filter;
			private static Attribute[] NoAttributes = new Attribute[] { };
			public bool found = false;
			private RenderPassFilterType defaultValue;

			public PPD(RenderPassFilter filter, string name, bool found, RenderPassFilterType defaultValue)
				: base(name, NoAttributes)
			{
				this.filter = filter;
				this.found = found;
				this.defaultValue = defaultValue;
			}

			public override bool CanResetValue(object component)
			{
				RenderPassFilterType v;
				// The value can be reset when no entry exists or the stored value differs from the
				// default. For example, a default of On with a stored Off returns true.
				return !filter.filters.TryGetValue(Name, out v) || v != defaultValue;
			}

			public override Type ComponentType { get { return typeof(RenderPassFilter); } }

			public override object GetValue(object component)
			{
				RenderPassFilterType v;
				if (filter.filters.TryGetValue(Name, out v)) return v;
				else return defaultValue;
			}

			public override bool IsReadOnly { get { return false; } }

			public override Type PropertyType { get { return typeof(RenderPassFilterType); } }

			public override void ResetValue(object component)
			{
				filter.filters[Name] = defaultValue;
				// Invalidating the RenderPass group makes the backend nodes pick up the changed
				// condition.
				if (filter.absNodes != null) filter.absNodes.Invalidate(AbsGroup.RenderPass);
			}

			public override void SetValue(object component, object value)
			{
				// Values that are not a RenderPassFilterType are silently ignored.
				if (value is RenderPassFilterType)
				{
					filter.filters[Name] = (RenderPassFilterType)value;
					if (filter.absNodes != null) filter.absNodes.Invalidate(AbsGroup.RenderPass);
				}
			}

			public override bool ShouldSerializeValue(object component)
			{
				return true;
			}

			public override string Category
			{
				get
				{
					// The unknown category is also the one GetDefaultCollapsed lists, so stale
					// names start collapsed.
					if (found) { return "Pass Filter"; }
					else
						return "Unknown Pass Filter";
				}
			}

			public override string Description
			{
				get
				{
					return "Defines the condition the Pass '" + Name + "' must fullfill";
				}
			}

			public override bool IsBrowsable { get { return true; } }
		}

		protected override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			Dictionary<string, RenderPassFilterType> allPasses = new Dictionary<string, RenderPassFilterType>();
			// The node count is 0 when absNodes is null. Only nodes that implement IAbsRenderPass
			// and return a non-null pass list contribute.
			for (int i = 0, c = absNodes == null ? 0 : absNodes.Count; i < c; i++)
			{
				IAbsRenderPass irp = absNodes.Nodes[i] as IAbsRenderPass;
				if (irp == null) continue;

				List<AbsRenderPass> passes = irp.GetPasses();
				if (passes == null) continue;

				foreach (AbsRenderPass p in passes)
				{
					// Even this read path writes to filters: unseen pass names are stored with
					// their default so they are serialized later.
					if (!filters.ContainsKey(p.Name)) filters.Add(p.Name, p.DefaultFilter);
					// If several nodes report the same pass name, the default from the last one
					// wins.
					allPasses[p.Name] = p.DefaultFilter;
				}
			}


			List<PropertyDescriptor> props = new List<PropertyDescriptor>();

			foreach (string key in filters.Keys)
			{
				RenderPassFilterType def;
				if (allPasses.TryGetValue(key, out def))
				{
					props.Add(new PPD(this, key, true, def));
				}
				else
				{
					// A stored name that no pass reports gets found = false and Ignore as its
					// default.
					props.Add(new PPD(this, key, false, RenderPassFilterType.Ignore));
				}
			}

			return new PropertyDescriptorCollection(props.ToArray());
		}

		[Localizable(false)]
		public override string GetToolTip()
		{
			StringBuilder sb = new StringBuilder();
			int c = 0;
			bool added = false;

			if (absNodes != null && absNodes.Nodes != null)
				for (int i = 0; i < absNodes.Count; i++)
				{
					List<AbsRenderPass> passes = ((IAbsRenderPass)absNodes.Nodes[i]).GetPasses();
					if (passes == null || passes.Count <= 0) continue;
					foreach (AbsRenderPass p in passes)
					{
						RenderPassFilterType rpf;
						if (!filters.TryGetValue(p.Name, out rpf))
							rpf = p.DefaultFilter;

						switch (rpf)
						{
							case RenderPassFilterType.On:
								// c counts conditions across all nodes, so "Active if" appears
								// only once and every later condition starts with " and". For
								// example, A=On on node 1 and B=Off on node 2 give "Active if A is
								// ON\n and B is OFF\n".
								if (c == 0) sb.Append("Active if"); else sb.Append(" and");
								sb.AppendFormat(" {0} is ON", p.Name);
								c++;
								added = true;
								break;
							case RenderPassFilterType.Off:
								if (c == 0) sb.Append("Active if"); else sb.Append(" and");
								sb.AppendFormat(" {0} is OFF", p.Name);
								c++;
								added = true;
								break;
						}
					}
					// A line break is added after each node that contributed at least one On or
					// Off condition.
					if (added)
					{
						sb.Append("\n");
						added = false;
					}
				}
			// With no On or Off condition anywhere, whether because every pass is Ignore or there
			// are no passes, the text is "Always active".
			if (c == 0)
				sb.Append("Always active");
			return sb.ToString();


		}

		///////////////////////////////////////////////////////////////////

		#region Backend

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		private class ABS : AbsNode, IAbsRenderPass
		{
			private RenderPassFilter filter;
			/// <summary>
			/// Holds the device's IsFiltered value from before Setup, for Restore to write back.
			/// </summary>
			private bool saveIsFiltered;

			public ABS(RenderPassFilter filter) : base(filter) { this.filter = filter; }

			protected override void Validate2(VRenderer renderer, VDevice device, Boolean manualBlocked)
			{
				// The render pass is invalidated only when it is not manually blocked and the
				// InactiveRenderPass group is flagged invalid.
				if (!manualBlocked && (InvalidGroups & AbsGroup.InactiveRenderPass) != 0)
					InvalidateRenderPass();
			}

			protected override Boolean Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// The old flag is saved before any return false, so saveIsFiltered always holds
				// the prior value once Setup ends.
				saveIsFiltered = device.IsFiltered;
				device.IsFiltered = true;

				List<AbsRenderPass> passes = ((IAbsRenderPass)this).GetPasses();
				if (passes != null && passes.Count > 0)
				{
					foreach (AbsRenderPass p in passes)
					{
						RenderPassFilterType rpf;
						// The stored condition wins, and the pass's own DefaultFilter applies when
						// none is stored.
						if (!filter.filters.TryGetValue(p.Name, out rpf))
							rpf = p.DefaultFilter;

						switch (rpf)
						{
							// Off requires the pass to be inactive and On requires it to be
							// active, while any other value lets it through. For example, a stored
							// A=On while A.Active is false makes Setup return false.
							case RenderPassFilterType.Off: if (p.Active) return false; break;
							case RenderPassFilterType.On: if (!p.Active) return false; break;
						}
					}
				}
				else
				{
					// With no pass list, any On entry fails because no required pass can be
					// active. Off and Ignore entries pass.
					foreach (KeyValuePair<string, RenderPassFilterType> f in filter.filters)
						if (f.Value == RenderPassFilterType.On) return false;
				}

				return true;
			}

			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.IsFiltered = saveIsFiltered;
			}

			List<AbsRenderPass> IAbsRenderPass.GetPasses()
			{
				return RenderPass.GetPasses();
			}
		}

		#endregion

		bool IManagedCategories.CanSort { get { return false; } }
		string[] IManagedCategories.GetSortedCats() { return null; }
		/// <summary>
		/// The category of stale names starts collapsed in the grid.
		/// </summary>
		string[] IManagedCategories.GetDefaultCollapsed() { return new string[] { "Unknown Pass Filter" }; }
	}
}

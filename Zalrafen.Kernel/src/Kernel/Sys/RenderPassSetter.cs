/*
 * Defines a named render pass and stores a mode per earlier pass name, shown as dynamic
 * property-grid entries. Its backend node reports the pass list from RenderPass with an entry for
 * this pass appended at the end. That entry carries its name, its renderUnfiltered flag, its
 * active state and its default filter. During Setup the node sets the device's RenderUnfiltered
 * flag, and Restore resets it. GetProperties adds earlier pass names reported by the backend nodes
 * as Keep, Cleanup removes names no longer reported, and renaming invalidates the RenderPass
 * group.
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
	public class RenderPassSetter : RenderPassBase, IRenderPassSetter, IManagedCategories
	{
		#region Props
		[VCategory("Pass")]
		[DefaultValue(RenderPassFilterType.On)]
		public RenderPassFilterType DefaultFilter { get { return defaultFilter; } set { defaultFilter = value; } }
		/// <summary>
		/// Passed as the last argument of the AbsRenderPass entry that GetPasses appends for this
		/// pass.
		/// </summary>
		private RenderPassFilterType defaultFilter = RenderPassFilterType.On;

		#endregion

		public RenderPassSetter(VSite site, string name)
			: base(site, name)
		{
			setters = new Dictionary<string, RenderPassSetterMode>();

		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 2 layout: the default filter byte, the renderUnfiltered flag, the entry
			// count, then the name and mode byte of each entry. Deserialize reads it in exactly
			// this order.
			serializer.WriteVersion(2);
			serializer.Write((byte)defaultFilter);
			serializer.Write(renderUnfiltered);
			serializer.Write(setters.Count);
			foreach (KeyValuePair<String, RenderPassSetterMode> kv in setters)
			{
				serializer.Write(kv.Key);
				serializer.Write((byte)kv.Value);
			}
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2);
			defaultFilter = (RenderPassFilterType)deserializer.ReadByte();
			renderUnfiltered = deserializer.ReadBoolean();
			// The map is rebuilt from the stream, and a name that appears twice makes Add throw.
			setters = new Dictionary<string, RenderPassSetterMode>();
			int count = deserializer.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				string key = deserializer.ReadString();
				RenderPassSetterMode value = (RenderPassSetterMode)deserializer.ReadByte();
				setters.Add(key, value);

			}
		}


		protected override object FromInt32(Int32 value)
		{
			return (RenderPassSetterMode)value;
		}

		protected override void OnNameChanging(String newName)
		{
			// A null or empty name is rejected before the change takes effect, so a pass always
			// keeps a non-empty name.
			if (newName == null || newName == "") throw new InvalidOperationException(SR.E20057);
		}

		protected override void OnNameChanged()
		{
			// Invalidating makes the backend nodes report the pass under its new name.
			if (absNodes != null) absNodes.Invalidate(AbsGroup.RenderPass);
			base.OnNameChanged();
		}

		///////////////////////////////////////////////////////////////////

		#region Property Grid Stuff

		private Dictionary<string, RenderPassSetterMode> setters;
		/// <summary>
		/// When true, Setup copies it into device.RenderUnfiltered for as long as this node is set
		/// up.
		/// </summary>
		private bool renderUnfiltered = false;

		[VCategory("Pass")]
		[DefaultValue(false)]
		public bool RenderUnfiltered { get { return renderUnfiltered; } set { renderUnfiltered = value; } }


		public override void Cleanup()
		{
			foreach (PropertyDescriptor pd in GetProperties(null))
			{
				// GetProperties has just stored every reported pass, so only names that no longer
				// appear are removed.
				if (pd is PPD && !((PPD)pd).found) setters.Remove(pd.Name);
			}
		}

		protected override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{

			Dictionary<string, bool> exists = new Dictionary<string, bool>();
			for (int i = 0, c = absNodes == null ? 0 : absNodes.Count; i < c; i++)
			{
				IAbsRenderPass irp = absNodes.Nodes[i] as IAbsRenderPass;
				if (irp == null) continue;

				List<AbsRenderPass> passes = irp.GetPasses();
				if (passes == null) continue;

				// The last entry is skipped. For this class's own backend node that is the entry
				// GetPasses appends for this pass, so only earlier passes get modes. An empty list
				// gives a bound of -1 and the loop does not run.
				for (int j = 0; j < passes.Count - 1; j++)
				{
					AbsRenderPass p = passes[j];

					if (!setters.ContainsKey(p.Name)) setters.Add(p.Name, RenderPassSetterMode.Keep);
					// Marks the names reported in this call, so descriptors can tell current
					// passes from stale ones.
					exists[p.Name] = true;
				}
			}


			List<PropertyDescriptor> props = new List<PropertyDescriptor>();
			// The two plain properties come first in the grid. Passing noCustomTypeDesc as true
			// bypasses the component's custom type descriptor when they are looked up.
			props.Add(TypeDescriptor.GetProperties(this, true)["DefaultFilter"]);
			props.Add(TypeDescriptor.GetProperties(this, true)["RenderUnfiltered"]);

			foreach (string mod in setters.Keys)
			{
				// found is true only for names some backend node reported in this call.
				props.Add(new PPD(this, mod, exists.ContainsKey(mod)));
			}

			return new PropertyDescriptorCollection(props.ToArray());
		}

		/// <summary>
		/// One property per earlier pass name. Its mode defaults to Keep and is read from and
		/// written to the owner's setters map.
		/// </summary>
		private class PPD : PropertyDescriptor
		{
			private RenderPassSetter setter;
			private static Attribute[] NoAttributes = new Attribute[] { };
			public bool found = false;

			public PPD(RenderPassSetter setter, string name, bool found)
				: base(name, NoAttributes)
			{
				this.setter = setter;
				this.found = found;
			}

			public override bool CanResetValue(object component)
			{
				RenderPassSetterMode v;
				// The value can be reset when no entry exists or the stored mode is anything other
				// than Keep.
				return !setter.setters.TryGetValue(Name, out v) || v != RenderPassSetterMode.Keep;
			}

			public override Type ComponentType { get { return typeof(RenderPassSetter); } }

			public override object GetValue(object component)
			{
				RenderPassSetterMode v;
				if (setter.setters.TryGetValue(Name, out v)) return v;
				return RenderPassSetterMode.Keep;
			}

			public override bool IsReadOnly { get { return false; } }

			public override Type PropertyType { get { return typeof(RenderPassSetterMode); } }

			public override void ResetValue(object component)
			{
				setter.setters[Name] = RenderPassSetterMode.Keep;
			}

			public override void SetValue(object component, object value)
			{
				// Values that are not a RenderPassSetterMode are silently ignored.
				if (value is RenderPassSetterMode) setter.setters[Name] = (RenderPassSetterMode)value;
			}

			public override bool ShouldSerializeValue(object component)
			{
				return true;
			}

			public override string Category
			{
				get
				{
					if (found)
					{
						return "Previous Passes"; 
					}
					else
						return "Unknown Previous Passes";
				}
			}

			public override string Description
			{
				get
				{
					return "Defines how the state of the previous Pass '" + Name + "' gets modified";
				}
			}

			public override bool IsBrowsable { get { return true; } }
		}

		[Localizable(false)]
		public override string GetToolTip()
		{
			StringBuilder sb = new StringBuilder();

			// The first line is SET and the quoted name, and each listed pass adds a line with its
			// mode name upper-cased and the pass name in quotes.
			sb.AppendFormat("SET \"{0}\"", Name);

			if (renderUnfiltered)
			{
				sb.Append(" (render unfiltered)");
			}

			// Only names currently reported whose mode is not Keep are listed, so a pass left at
			// Keep adds nothing.
			foreach (PropertyDescriptor pd in this.GetProperties(null))
			{
				if (!(pd is PPD)) continue;
				if (!((PPD)pd).found) continue;
				RenderPassSetterMode v;
				if (!setters.TryGetValue(pd.Name, out v)) continue;
				if (v == RenderPassSetterMode.Keep) continue;
				sb.AppendFormat("\n{0} \"{1}\"", v.ToString().ToUpperInvariant(), pd.Name);
			}
			return sb.ToString();
		}
		#endregion

		#region Backend

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		class ABS : AbsNode, IAbsRenderPass
		{
			private RenderPassSetter setter;
			/// <summary>
			/// Holds the device's RenderUnfiltered value from before Setup, for Restore to write
			/// back.
			/// </summary>
			private bool saveRenderUnfiltered;

			public ABS(RenderPassSetter setter) : base(setter) { this.setter = setter; }

			protected override void Validate2(VRenderer renderer, VDevice device, Boolean manualBlocked)
			{
				if (!manualBlocked && (InvalidGroups & AbsGroup.InactiveRenderPass) != 0)
					InvalidateRenderPass();
			}


			protected override Boolean Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				saveRenderUnfiltered = device.RenderUnfiltered;
				// Setup never rejects the node. It only swaps the device flag for this pass's
				// setting.
				device.RenderUnfiltered = setter.renderUnfiltered;
				return true;
			}

			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.RenderUnfiltered = saveRenderUnfiltered;
			}

			List<AbsRenderPass> IAbsRenderPass.GetPasses()
			{
				List<AbsRenderPass> l = RenderPass.GetPasses();
				// A null list is replaced by an empty one so this pass's entry can still be
				// appended.
				if (l == null) l = new List<AbsRenderPass>();

				// This pass counts as active when _Inactive.Value is false. The entry always goes
				// last, which GetProperties relies on when it skips the final item.
				l.Add(new AbsRenderPass(setter.Name, setter.renderUnfiltered, !setter._Inactive.Value, setter.defaultFilter));

				return l;
			}
		}

		#endregion


		bool IManagedCategories.CanSort { get { return false; } }
		string[] IManagedCategories.GetSortedCats() { return null; }
		/// <summary>
		/// The category of stale pass names starts collapsed in the grid.
		/// </summary>
		string[] IManagedCategories.GetDefaultCollapsed() { return new string[] { "Unknown Previous Passes" }; }

		/// <summary>Whether the pass is on: the opposite of Inactive, as the pass list takes it.</summary>
		[Browsable(false)]
		public bool State { get { return !Inactive; } set { Inactive = !value; } }

		public string PassName
		{
			get
			{
				string n = Name;
				// PassName substitutes "<NoName>" for a null or empty name, so the name in the
				// pass list is never blank.
				if (n == null || n == "") n = "<NoName>";
				return n;
			}
		}
	}

}

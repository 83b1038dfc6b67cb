using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
	[
	CustomVerbs("Zalrafen.Designer.Wizards.MultiSwitcherCV, Zalrafen.Designer", typeof(ICustomVerbs)),
	CustomTransformer(typeof(MultiSwitcherTranformer)),
	MetaData,
	]
	public partial class MultiSwitcher : VComponent, IManagedCategories
	{
		private List<OutputBase> outputs;

		protected override BGroup InputGroups
		{
			get { return BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.E | BGroup.F | BGroup.G | BGroup.H | BGroup.I; }
		}

		internal int NumOutputs
		{
			get { return this.outputs.Count; }
		}

		// Index Properties
		protected VInt32 _Index;
		/// <summary>
		/// _Index belongs to all input groups, so changing it re-evaluates every output.
		/// </summary>
		[VCategory("Switcher"), System.ComponentModel.DefaultValue(0), MinMax(0,99)]
		public int Index
		{
			get { return this._Index.Value; }
			set { this._Index.SetValue(value); }
		}

		protected VInt32 _OutputCount;
		/// <summary>
		/// Published in group i and kept in step with the outputs list during validation.
		/// </summary>
		[VCategory("Misc"), VBindable(VBindableSupport.Source)]
		public int OutputCount
		{
			get { return this._OutputCount.Value; }
		}

		protected VInt32 _InputCount;
		[VCategory("Misc"), VBindable(VBindableSupport.Source)]
		public int InputCount
		{
			get { return this._InputCount.Value; }
		}


		public MultiSwitcher(VSite site, string name)
			: base(site, name)
		{
			this.outputs = new List<OutputBase>();

			this._Index = new VInt32(this.InputGroups, this, 0);
			this._OutputCount = new VInt32(BGroup.i, this, 0);
			this._InputCount = new VInt32(BGroup.i, this, 0);
		}

		#region Serialisation

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Version 3 adds the input count and version 2 the output count; Deserialize creates
			// zero-valued counters for older data.
			serializer.WriteVersion(3);
			serializer.Write(this._Index);
			serializer.Write(this.outputs.ToArray());
			serializer.Write(this._OutputCount);
			serializer.Write(this._InputCount);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			byte version = deserializer.ReadVersion(3);
			this._Index = (VInt32)deserializer.ReadObject();
			// Outputs are read as late data and placed in the list in OnDeserialization, once
			// every output has been rebuilt.
			deserializer.AddLateData(this, "outputs", (OutputBase[])deserializer.ReadObject());
			this._OutputCount = (version >= 2) ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.i, this, 0);
			this._InputCount = (version >= 3) ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.i, this, 0);
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			OutputBase[] outs;
			if (((IDeserializer)sender).TryGetLateData(this, "outputs", out outs))
			{
				this.outputs = new List<OutputBase>(outs);
			}
		}

		#endregion // Serialisation

		#region Operational Code

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			int outputCount = this.outputs.Count;
			int index = this.Index;

			for (int i=0 ; i<outputCount ; i++)
			{
				// Check if the current input has changed
				// Only if so, evaluates the output
				if (groups.HasFlag(GetInputBGroup(i)) && this.outputs[i].Validate(renderer, device, index))
				{
					groups |= GetOutputBGroup(i);
				}
			}

			if (groups.HasFlag(BGroup.I))
			{
				// Group i is added only when a count actually changed.
				if (this._OutputCount.SetValue(this.outputs != null ? this.outputs.Count : 0))
				{
					groups |= BGroup.i;
				}

				if (this._InputCount.SetValue((this.outputs != null && this.outputs.Count > 0) ? this.outputs[0].InputCount : 0))
				{
					groups |= BGroup.i;
				}
			}

			return groups;
		}

		public override void InvokeUnnamedMethod(VMethod method, object sender, EventArgs e)
		{
			int index = this.Index;
			foreach (var o in this.outputs)
			{
				o.InvokeUnnamedMethod(method, sender, e, index);
			}
		}

		#endregion // Operational Code
	}
}

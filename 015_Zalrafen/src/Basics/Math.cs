/*
 * Value nodes for the logic toolbox: a single float, a bool, and a float array built from a
 * variable number of float inputs. FloatValue and BoolValue each wrap one favored Input slot and
 * persist it under version 1. FloatArrayValue creates between 1 and 99 float input slots, each
 * shown as a dynamic property named ValueNN. In ValidateComponent2 it gathers their values into
 * one slot in the Array group. Its version 2 stream stores the array, the input slots and one tag
 * per property descriptor, and OnDeserialization rebuilds the descriptors from those tags.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Math;
using Zalrafen.Kernel.IO;
using System.ComponentModel;

namespace Zalrafen.Basics
{
	#region FloatValue

	[
	Category("Logic"), VToolBoxItem("Float", "Float", "Icons.Value.png", "Zalrafen.Nodes.Design", BaseItem=typeof(BaseValue), ParentItem=typeof(BaseValue)), ClassIcon("Icons.Value.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class FloatValue : BaseValue
	{
		public FloatValue(VSite site, string name) : base(site, name)
		{
            _Value = new VSingle(BGroup.Input, this, 0.0f);
            _Value.Favored = true;
		}

		public override string GetToolTip()
		{
			// Uses float.ToString(), so the tooltip follows the current culture's number format.
			return this._Value.Value.ToString();
		}

        [Category("Value"), DefaultValue(0.0f)]
        public float Value { get { return _Value.Value; } set { _Value.SetValue(value); } }

		protected VSingle _Value;

		protected override BGroup InputGroups
		{
			get { return BGroup.Input; }
		}

		/// <summary>
		/// Writes version 1 and then the single value slot, which Deserialize reads back in the
		/// same order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Value);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Value = (VSingle)deserializer.ReadObject();
		}
	}

	#endregion

	#region FloatArrayValue

	[
	 Category("Logic"), VToolBoxItem("Float Array", "Float Array", "Icons.Value.png", "Zalrafen.Nodes.Design", BaseItem=typeof(BaseValue), ParentItem=typeof(BaseValue)), ClassIcon("Icons.Value.png", "Zalrafen.Nodes.Design"), Zalrafen.Kernel.CModel.Creator("Zalrafen.Nodes.Design.FloatArrayCreator, Zalrafen.Nodes.Design", "Zalrafen.Designer.Shared.IComponentCreator, Zalrafen.Designer")]
	 [EditorBrowsable(EditorBrowsableState.Never)]
	public class FloatArrayValue : BaseValue
	{
		/// <summary>
		/// Holds one input slot per array element; the index matches the element index in the Array
		/// output.
		/// </summary>
		private VSingle[] properties;
		/// <summary>
		/// Parallel to properties: descriptor i exposes slot i in the property grid under the
		/// "Array" category.
		/// </summary>
		private VDynamicPropertyDescriptor[] pds;

		/// <summary>
		/// Without a count, the node starts with a single element.
		/// </summary>
		public FloatArrayValue(VSite site, string name) : this(site, name, 1)
		{
		}

		public FloatArrayValue(VSite site, string name, Int32 count) : base(site, name)
		{
			this._Array = new VSingleArray(BGroup.Array, this, null);

			// Clamps the count to 1..99, so 0 becomes 1 and 150 becomes 99. This keeps the names
			// at two digits.
			if (count<1) count=1;
			else
			if (count>99) count=99;

			this.properties=new VSingle[count];
			this.pds=new VDynamicPropertyDescriptor[count];
			for (int i=0 ; i<count ; ++i)
			{
				this.properties[i]=new VSingle(BGroup.Input, this, 0.0f);
                this.properties[i].Favored = true;
				// The "00" format and i+1 give names Value01 for i=0 up to Value99 for i=98.
				this.pds[i]=new VDynamicPropertyDescriptor(String.Format("Value{0:00}", i+1), "Array", true, this.properties[i], typeof(Single));
				this.Properties.Add(this.pds[i]);
			}
		}

        [VBindable(VBindableSupport.Get), Category("Value")]
        public float[] Array { get { return _Array.Value; } }
        protected VSingleArray _Array;


		protected override BGroup InputGroups
		{
			get { return BGroup.Input; }
		}

		/// <summary>
		/// Only when the Input group is being validated are the input values copied, in index
		/// order, into a new array. For example, inputs 1.5 and 2.0 give {1.5, 2.0}.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Input) == BGroup.Input)
			{
				int c=this.properties.Length;
				Single[] data=new Single[c];

				for (int i=0 ; i<c ; ++i)
				{
					data[i]=this.properties[i].Value;
				}
				// When SetValue reports true, the Array group is added to the returned groups.
				// Otherwise the groups are passed on unchanged.
				if (this._Array.SetValue(data))
				{
					groups|=BGroup.Array;
				}
			}

			return groups;
		}

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 2 layout is the array slot, the input slot array, the descriptor count, then
			// one SerialisationTag per descriptor.
			serializer.WriteVersion((byte)2);
			serializer.Write(this._Array);
			serializer.Write(this.properties);
			
			// A null descriptor array is written as count 0, so reading gets an empty tag list.
			int len = (this.pds != null ? this.pds.Length : 0);
			serializer.Write(len);
			for (int i=0  ; i<len ; ++i)
			{
				serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(this.pds[i]));
			}

		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2);
			this._Array=(VSingleArray)deserializer.ReadObject();

			this.properties = (VSingle[])deserializer.ReadObject();
			Int32 len = deserializer.ReadInt32();
			// The tags are only collected here. Turning them into descriptors is left to
			// OnDeserialization.
			this._deser=new object[len];
			for (int i=0  ; i<len ; ++i)
			{
				this._deser[i]=deserializer.ReadObject();
			}

		}
		protected override void OnDeserialization(object sender)
		{
			if (this._deser!=null)
			{
				this.pds=new VDynamicPropertyDescriptor[this._deser.Length];
				for (int i=0 ; i<this._deser.Length ; ++i)
				{				
					// Each tag is cast back and Create builds a descriptor, which is registered in
					// Properties in the saved order.
					pds[i]=((VDynamicPropertyDescriptor.SerialisationTag)this._deser[i]).Create();
					this.Properties.Add(pds[i]);
				}
			}
			// Clearing _deser means a later call rebuilds nothing. The base handler runs only
			// after the descriptors exist.
			this._deser=null;
			base.OnDeserialization(sender);
		}

		private object[] _deser;
        


	}
	#endregion

	#region BoolValue

	[
	Category("Logic"), 
	ClassIcon("Icons.Value.png", "Zalrafen.Nodes.Design"), EditorBrowsable(EditorBrowsableState.Never), VToolBoxItem("Boolean", "Bool", "Icons.Value.png", "Zalrafen.Nodes.Design", BaseItem=typeof(BaseValue), ParentItem=typeof(BaseValue))]
	
	public class BoolValue : BaseValue
	{
		public BoolValue(VSite site, string name) : base(site, name)
		{
            _Value = new VBoolean(BGroup.Input, this, false);
            _Value.Favored = true;
		}

		public override string GetToolTip()
		{
			// Shows bool.ToString(), which is "True" or "False".
			return this._Value.Value.ToString();
		}

        [DefaultValue(false), Category("Value")]
        public bool Value { get { return _Value.Value; } set { _Value.SetValue(value); } }
        protected VBoolean _Value;

		protected override BGroup InputGroups
		{
			get { return BGroup.Input; }
		}

		/// <summary>
		/// Writes version 1 and then the value slot; Deserialize checks the same version and reads
		/// the slot back.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Value);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Value = (VBoolean)deserializer.ReadObject();
		}

	}

	#endregion
}

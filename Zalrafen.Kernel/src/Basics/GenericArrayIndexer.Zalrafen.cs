/*
 * Copies a window of an input array into a chosen number of element properties and into an output
 * array. The window starts at IndexStart, and the element properties are created at run time,
 * named Value0000, Value0001 and so on. ValidateComponent2 fills the leading slots from the input
 * and resets the trailing slots to the default value. When anything changed, it adds group a and
 * queues the Changed event. The element count can grow or shrink through AddArrayComponent and
 * RemoveArrayComponent, and it is serialized as descriptor tags that are turned back into
 * properties in OnDeserialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;

#pragma warning disable 1591  // no documentation warnings...

namespace Zalrafen.Basics
{
	using Nodes = Zalrafen.Kernel.MetaData.Nodes;
/// <summary>Generates properties to index into an array and output the current value.</summary>
[Creator("Zalrafen.Designer.Wizards.ArrayIndexCreator, Zalrafen.Designer", "Zalrafen.Designer.Shared.IComponentCreator, Zalrafen.Designer", typeof(float))]
[CustomVerbs("Zalrafen.Designer.Wizards.ArraysCV, Zalrafen.Designer", typeof(ICustomVerbs))]
[MetaData]
public class GenericArrayIndexer<PRIMITIVE, VPROPERTY> : VComponent, IArrayCVImplementer, IManagedCategories where VPROPERTY : VProperty, new()
{
	#region Fields
	/// <summary>
	/// The offset into Array of the element copied into slot 0; it is in group A, so changing it
	/// triggers a recompute.
	/// </summary>
	protected VInt32 _IndexStart;
	protected VStaticEvent _Changed;
		/// <summary>
		/// vProperties and pds are parallel lists: entry i of each is the property object and
		/// descriptor for slot i.
		/// </summary>
		List<VPROPERTY> vProperties;
		List<VDynamicPropertyDescriptor> pds;
	
	protected VArray<PRIMITIVE> _Array = null, _NewArray = null;
	#endregion Fields

	protected override BGroup InputGroups { get { return BGroup.A /* A */; } }
	
	[VCategory("Index"), DefaultValue(0), MinMax(0)]
	[VBindable]
	public int IndexStart { get { return _IndexStart.Value; } set { _IndexStart.SetValue(value); } }
	
	#region Constructors
	public GenericArrayIndexer(VSite site, string name) : this(site, name, 1)
	{ }

		/// <summary>
		/// The number of slots that held input data when the trailing slots were last reset, or -1
		/// when all slots were filled from the input. Keeping it lets the defaults be written only
		/// when that number changes.
		/// </summary>
		int lastLeft = -1;

	/// <summary>
	/// The count is clamped to the range from 1 to BaseValue.ARRAYMAXSIZE; for example, 0 becomes
	/// 1.
	/// </summary>
	public GenericArrayIndexer(VSite site, string name, int count) : base(site, name)
	{

		_IndexStart = new VInt32 ( BGroup.A, this, 0);
		_Changed = new VStaticEvent(BGroup.a, this, "Changed", "Events", Nodes.GenericArrayIndexer_Event_Changed, "*");
		_Array = new VArray<PRIMITIVE>( BGroup.A, this , default(PRIMITIVE[]) );
		_NewArray = new VArray<PRIMITIVE>( BGroup.a, this , default(PRIMITIVE[]) );

		if(count < 1)
			count = 1;
		else if(count > BaseValue.ARRAYMAXSIZE)
			count = BaseValue.ARRAYMAXSIZE;

		vProperties = new List<VPROPERTY>(count);
		pds = new List<VDynamicPropertyDescriptor>(count);

		for(var i = 0; i < count; i++)
		{
			var p = new VPROPERTY();
			p.SetBGroup(BGroup.a);
			p.SetOwner(this);
			p.Favored = true;
			vProperties.Add(p);

			// The format gives four-digit names, so slot 12 is called Value0012.
			var pd = new VDynamicPropertyDescriptor(string.Format("Value{0:0000}", i), "Array Elements", false, p, typeof(PRIMITIVE));
			if (typeof(PRIMITIVE) == typeof(System.Drawing.Color)) pd.AddAttribute(WithAlphaAttribute.Yes);
			pds.Add(pd);
			Properties.Add(pd);
		}
	}
	#endregion Constructors

	#region Serialization
	protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
	{
		base.Serialize(serializer, context);

		// The order is IndexStart, Changed, Array, the slot count with one tag per descriptor, and
		// then NewArray. Deserialize must read in the same order.
		serializer.WriteVersion((byte)3);
		serializer.Write(_IndexStart);
		serializer.Write(_Changed);
		serializer.Write(_Array);

		{
			var cnt = pds != null ? pds.Count : 0;
			serializer.Write(cnt);
			for(var i = 0; i < cnt; i++)
				serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(pds[i]));
		}


		serializer.Write(_NewArray);
	}

	/// <summary>
	/// The descriptor tags are only stored in _deser here; the properties are rebuilt later in
	/// OnDeserialization.
	/// </summary>
	protected override void  Deserialize(Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
	{
		base.Deserialize(deserializer, context);

		deserializer.ReadVersion((byte)3);
		_IndexStart = (VInt32) deserializer.ReadObject();
		_Changed = (VStaticEvent)deserializer.ReadObject();
		_Array = (VArray<PRIMITIVE>) deserializer.ReadObject();

		{
			var cnt = deserializer.ReadInt32();
			_deser = new object[cnt];
			for(var i = 0; i < cnt; i++)
				_deser[i] = deserializer.ReadObject();
		}

		_NewArray = (VArray<PRIMITIVE>) deserializer.ReadObject();
	}

	object[] _deser;
	/// <summary>
	/// Rebuilds pds, vProperties and the Properties entries from the stored tags, in slot order.
	/// Setting lastLeft to -1 makes the next validation write defaults into any slots that extend
	/// past the input.
	/// </summary>
	protected override void OnDeserialization(object sender)
	{

		if(_deser != null)
		{
			pds = new List<VDynamicPropertyDescriptor>(_deser.Length);
			vProperties = new List<VPROPERTY>(_deser.Length);

			for(var i = 0; i < _deser.Length; i++)
			{
				var pd = ((VDynamicPropertyDescriptor.SerialisationTag)_deser[i]).Create();
				if (typeof(PRIMITIVE) == typeof(System.Drawing.Color)) pd.AddAttribute(WithAlphaAttribute.Yes);
				pds.Add(pd);
				Properties.Add(pd);
				vProperties.Add((VPROPERTY)pd.VProperty);
			}
		}


		_deser = null;
		lastLeft = -1;

		base.OnDeserialization(sender);
	}
	#endregion Serialization

	#region Properties
	[VCategory("Input")]
	[DefaultValue(null)]
	public PRIMITIVE[] Array { get { return _Array.Value; } set { _Array.SetValue(value); } }
	
	[VCategory("Output")]
	[DefaultValue(null)]
	[VBindable(VBindableSupport.Source)]
	public PRIMITIVE[] NewArray { get { return _NewArray.Value; } }
	#endregion Properties

	#region CalcPropagation
	/// <summary>
	/// Example: with an input of length 5, IndexStart 3 and 4 slots, arr[3] and arr[4] go into
	/// slots 0 and 1. left is 2, so slots 2 and 3 are reset to the default value. A null array, or
	/// an IndexStart at or beyond the input length, gives left 0.
	/// </summary>
	protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
	{
		if((groups & BGroup.A) != 0)
		{
			var something_changed = false;
			var vCount = vProperties.Count;
			var arrLen = 0;
			var sourceStart = 0; 

			var arr = _Array.Value;
			// A new output array is built on every run, so slots that receive nothing keep the
			// default value even when the reset loop is skipped.
			var na = new PRIMITIVE[vCount];

			if(arr != null)
			{
				arrLen = arr.Length;
				sourceStart = _IndexStart.Value;
				if(sourceStart < 0) sourceStart = 0;

				if(sourceStart < arrLen)
				{
					var arrEnd = sourceStart;
					var vEnd = 0;

					while(arrEnd < arrLen && vEnd < vCount)
					{
						na[vEnd] = arr[arrEnd];

						// The value goes into both the output array and the slot property, and the
						// property's SetValue result counts as a change.
						something_changed |= ((ISetValue<PRIMITIVE>)vProperties[vEnd++]).SetValue(arr[arrEnd++]);
					}
				}
			}

			// This branch runs only when the input cannot fill every slot; otherwise the else
			// branch sets lastLeft to -1.
			if(arrLen - sourceStart < vCount)
			{
				int left = arrLen - sourceStart;
				if(left < 0) left = 0;

				if(lastLeft != left)
				{
					for(var i = left; i < vCount; i++)
					{
						na[i] = default(PRIMITIVE);
						something_changed |= ((ISetValue<PRIMITIVE>)vProperties[i]).SetValue(default(PRIMITIVE));
					}
					lastLeft = left;
				}
			}
			else
				lastLeft = -1;

			something_changed |= _NewArray.SetValue(na);

			if(something_changed)
			{
				groups |= BGroup.a;
				// Changed is queued only when a slot property or NewArray reports a change.
				_Changed.EnqueueFire(EventArgs.Empty);
			}

		}


		return base.ValidateComponent2(renderer, device, groups);
	}

	/// <summary>
	/// Appends slots at the end, continuing the names from the current count. Invalidate(BGroup.A)
	/// makes the next validation fill the new slots.
	/// </summary>
	public void AddArrayComponent(int count)
	{
		if(count <= 0)
			return;

		for(var i = 0; i < count; i++)
		{
			var newIndex = vProperties.Count;
			var p = new VPROPERTY();
			p.SetBGroup(BGroup.A);
			p.SetOwner(this);
			p.Favored = true;
			vProperties.Add(p);

			var pd = new VDynamicPropertyDescriptor(string.Format("Value{0:0000}", newIndex), "Array Elements", false, p, typeof(PRIMITIVE), default(PRIMITIVE));
			if (typeof(PRIMITIVE) == typeof(System.Drawing.Color)) pd.AddAttribute(WithAlphaAttribute.Yes);
			pds.Add(pd);
			Properties.Add(pd);

			pd.ResetValue(this);
		}
		Invalidate(BGroup.A);
	}

	/// <summary>
	/// Removes slots from the end, always leaving at least one. For example, with 4 slots a request
	/// to remove 10 removes 3; with a single slot nothing is removed.
	/// </summary>
	public void RemoveArrayComponent(int count)
	{
		if(count <= 0)
			return;

		count = Math.Min(count, vProperties.Count-1);

		for(var i = 0; i < count; i++)
		{
			var oldIndex = vProperties.Count;
			var p = vProperties[oldIndex-1];
			SaveRemoveProperty(Properties, p.PropertyDescriptor);
			p.Dispose();
			vProperties.RemoveAt(oldIndex-1);
			pds.RemoveAt(oldIndex-1);
		}

		Invalidate(BGroup.A);
	}

	public bool CanSort { get { return true; } }

	[System.ComponentModel.Localizable(false)]
	static string[] SORTED = new[] { "Input", "Index", "Output", "Array Elements", "Events" };
	public string[] GetSortedCats() { return SORTED; }

	public string[] GetDefaultCollapsed() { return null; }
	#endregion CalcPropagation
}
}

#pragma warning restore 1591

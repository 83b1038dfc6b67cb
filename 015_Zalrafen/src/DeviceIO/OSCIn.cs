/*
 * Copies the arguments of incoming OSC messages into user-defined output properties, matching them
 * by the order those properties have in Properties. The ICustomModel members let an editor add
 * float, int, bool or string outputs, list and delete existing outputs, and change their category.
 * MoveItem reorders outputs, which changes which argument each one receives. Dynamic properties
 * are saved as tags, each preceded by true and the list ended by false. Deserialize only buffers
 * the tags in _deser, and OnDeserialization turns them back into properties after base
 * deserialization has run.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.OSC;

namespace DeviceIO
{
	[VToolBoxItem("OSC Input", "", "Icons.OSC_IN.png", "Zalrafen.Nodes.Design", ParentItem = typeof(OSCBase), BaseItem = typeof(OSCBase))]
	[ClassIcon("Icons.OSC_IN.png","Zalrafen.Nodes.Design")]
	[Serializable]
	[SortAttribute(321)]
    [Category("I/O")]
	public class OSCIn : OSCBase
		, ICustomModel
		, ICustomModelOrdered
	{
		/// <summary>
		/// Four fixed state values behind the read-only Arg1 to Arg4 outputs, each created with the
		/// value 0.
		/// </summary>
		protected VSingle _Arg1,_Arg2,_Arg3,_Arg4;

		[VBindable(VBindableSupport.Output)]
        [Category("Arguments")]
		public float Arg1 {
			get {
				return this._Arg1.Value;
			}
		}

		[VBindable(VBindableSupport.Output)]
        [Category("Arguments")]
		public float Arg2 {
			get {
				return this._Arg2.Value;
			}
		}

		[VBindable(VBindableSupport.Output)]
        [Category("Arguments")]
		public float Arg3 {
			get {
				return this._Arg3.Value;
			}
		}

		[VBindable(VBindableSupport.Output)]
        [Category("Arguments")]
		public float Arg4 {
			get {
				return this._Arg4.Value;
			}
		}
		
		public OSCIn(VSite site, string name)
			: base(site, name)
		{
			_Arg1 = new VSingle(BGroup.State, this, 0);
			_Arg2 = new VSingle(BGroup.State, this, 0);
			_Arg3 = new VSingle(BGroup.State, this, 0);
			_Arg4 = new VSingle(BGroup.State, this, 0);
		}

		/// <summary>
		/// Writes version 1, then true plus a tag for each dynamic descriptor, then false. For
		/// example, two dynamic outputs give true, tag, true, tag, false. Descriptors that are not
		/// dynamic are not written.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion((byte)1);

			foreach (PropertyDescriptor pd in Properties) {
				VDynamicPropertyDescriptor vdpd = pd as VDynamicPropertyDescriptor;
				if (vdpd != null) {
					serializer.Write(true);
					serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(vdpd));
				}
			}
			serializer.Write(false);
		}

		private ArrayList _deser;

		/// <summary>
		/// Reads the flag and tag pairs written by Serialize until it reads false. The tags are
		/// kept in saved order and are not yet turned into properties.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion((byte)1);

			_deser = new ArrayList();
			bool b = false;
			
			do {
				b = deserializer.ReadBoolean();
				if (b) { _deser.Add(deserializer.ReadObject()); }
			} while(b);
		}

		/// <summary>
		/// Adds the descriptors in saved order, which restores the argument-to-output mapping.
		/// Clearing _deser drops the buffered tags.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization (sender);
			foreach (VDynamicPropertyDescriptor.SerialisationTag x in _deser) {
				this.Properties.Add(x.Create());
			}
			_deser.Clear();
		}

		/// <summary>
		/// Collects the dynamic output descriptors in Properties order, then gives argument i to
		/// the i-th of them. Any surplus on either side is ignored. For example, three outputs and
		/// five args fill outputs 0 to 2, and a null Args assigns nothing.
		/// </summary>
		protected override void GetValues(OscElement element)
		{
			ArrayList propOutput = new ArrayList();
			foreach (PropertyDescriptor pd in Properties) {
				VDynamicPropertyDescriptor vdpd = pd as VDynamicPropertyDescriptor;
				if (vdpd != null && vdpd.IsOutput) propOutput.Add(vdpd);
			}

			int targetParams = propOutput.Count;
			int actualParams = (((object[])element.Args) == null) ? 0 : ((object[])element.Args).Length;

			for (int i = 0, count = Math.Min(targetParams, actualParams); i < count; i++) {
				object o = ((object[])element.Args)[i];
				VDynamicPropertyDescriptor vdpd = (VDynamicPropertyDescriptor)propOutput[i];

				// The conversion uses the invariant culture. A failed conversion or assignment
				// only logs a warning with a 1-based argument number, and the loop goes on with
				// the next argument.
				try {
					vdpd.SetValue(
						this,
						VConvert.ChangeType(o, vdpd.PropertyType, CultureInfo.InvariantCulture)
						);
				}
				catch (Exception ex) {
					VLog.Warning("OSC-Input",string.Format("Could not assign arg #{0} "+
						"to Property {1}",(i+1),vdpd.Name),ex);
				}
			}
		}

		#region ICustomModel Members

		CustomModelTypes ICustomModel.CanAdd
		{
			get { return CustomModelTypes.Output; }
		}

		/// <summary>
		/// Reports Output as soon as one dynamic output exists, and None when there is none.
		/// </summary>
		CustomModelTypes ICustomModel.CanDelete
		{
			get {
				foreach (PropertyDescriptor pd in Properties) {
					VDynamicPropertyDescriptor vdpd = pd as VDynamicPropertyDescriptor;
					if (vdpd != null && vdpd.IsOutput) return CustomModelTypes.Output;
				}

				return CustomModelTypes.None;
			}
		}

		/// <summary>
		/// Wraps each dynamic output property in an ITEM. A request for Input alone passes the
		/// outer test but adds nothing, so it returns an empty array.
		/// </summary>
		object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
		{
			ArrayList al = new ArrayList();
			if ((forType & (CustomModelTypes.Input | CustomModelTypes.Output)) != 0) {
				foreach (PropertyDescriptor pd in Properties) {
					VDynamicPropertyDescriptor vdpd = pd as VDynamicPropertyDescriptor;
					if (vdpd != null && (forType & CustomModelTypes.Output) != 0 && vdpd.IsOutput) 
						al.Add(new ITEM(vdpd.VProperty));
				}
			}

			return al.ToArray();
		}

		/// <summary>
		/// Plays two roles. One is a template for adding, which holds a title, type and isInput.
		/// The other wraps an existing VProperty for deleting, moving or recategorising. For
		/// templates, delObject is unset, so Property, Name, TypeName and Category return null.
		/// </summary>
		private class ITEM : ICustomModelItem
		{
			string title;
			Type addType;
			bool isInput;
			object delObject;

			public VProperty Property { get { return delObject as VProperty; } }
			public bool CanChangeName { get { return false; } }

			public string Name {
				get {
					return (delObject is VProperty) ? 
						((VProperty)delObject).PropertyDescriptor.Name :
						null;
				}
				set {
					// noop
				}
			}

			public string TypeName { 
				get { 
					return (delObject is VProperty) ?
						((VProperty)delObject).PropertyDescriptor.PropertyType.Name :
						null;
				}
			}

			public bool CanChangeCategory { get { return true; } }
			public string Category { 
				get { 
					return (delObject is VProperty) ?
						((VProperty)delObject).PropertyDescriptor.Category :
						null;
				}
				// Casts the descriptor to VDynamicPropertyDescriptor, since only those are wrapped
				// by GetDeleteItems.
				set {
					if (delObject is VProperty) 
						((VDynamicPropertyDescriptor) ((VProperty)delObject).PropertyDescriptor).SetCategory(value);
				}
			}

			public ITEM(VProperty p)
			{
				title = p.PropertyDescriptor.Name;
				delObject = p;
			}

			public ITEM(string title, System.Type type, bool isInput) 
			{
				this.title = title;
				this.isInput = isInput;
				this.addType = type; 
			}

			public override string ToString()
			{
				return title;
			}

			/// <summary>
			/// The isInput flag picks BGroup.Input or BGroup.State. Every template in
			/// propOutputItems passes false, so added outputs are state values. Any type other than
			/// the four listed returns false.
			/// </summary>
			public bool Add(OSCIn oscIn, string name, string category)
			{
				if (addType == typeof(float)) {
					oscIn.Properties.Add(new VDynamicPropertyDescriptor(
						name, category, isInput,
						new VSingle(isInput ? BGroup.Input : BGroup.State, oscIn, 0), typeof(float)));
					return true;
				}
				if (addType == typeof(int)) {
					oscIn.Properties.Add(new VDynamicPropertyDescriptor(
						name, category, isInput,
						new VInt32(isInput ? BGroup.Input : BGroup.State, oscIn, 0), typeof(int)));
					return true;
				}
				if (addType == typeof(bool)) {
					oscIn.Properties.Add(new VDynamicPropertyDescriptor(
						name, category, isInput,
						new VBoolean(isInput ? BGroup.Input : BGroup.State, oscIn, false), typeof(bool)));
					return true;
				}
				if (addType == typeof(string)) {
					oscIn.Properties.Add(new VDynamicPropertyDescriptor(
						name, category, isInput,
						new VString(isInput ? BGroup.Input : BGroup.State, oscIn, null), typeof(string)));
					return true;
				}
				
				return false;
			}

			/// <summary>
			/// Removes the descriptor from Properties before disposing the VProperty. Template
			/// items have no property and return false.
			/// </summary>
			public bool Delete(OSCIn oscIn)
			{
				if (delObject is VProperty) {
					VProperty vp = (VProperty)delObject;

					VComponent.SaveRemoveProperty(oscIn.Properties, vp.PropertyDescriptor);
					vp.Dispose();
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// The same static array is returned by every GetAddItems call that includes Output.
		/// </summary>
		private static ITEM[] propOutputItems = new ITEM[] {
			new ITEM("float",typeof(float),false),
			new ITEM("int",typeof(int),false),
			new ITEM("bool",typeof(bool),false),
			new ITEM("string",typeof(string),false),
		};

		object[] ICustomModel.GetAddItems(CustomModelTypes forType)
		{
			if ((forType & (CustomModelTypes.Output)) != 0) {
				return propOutputItems;
			}
			
			return null;
		}

		bool ICustomModel.DeleteItem(object item)
		{
			ITEM i = item as ITEM;
			if (i == null) return false;
			return i.Delete(this);
		}

		string ICustomModel.DefaultCategory {
			get { return "Args"; }
		}

		bool ICustomModel.AddItem(object item, string name, string cat)
		{
			ITEM i = item as ITEM;
			if (i == null) return false;

			return i.Add(this, name, cat);
		}

		#endregion

		#region ICustomModelOrdered Members

		/// <summary>
		/// Turns the target into an index, then adjusts it for the later removal. Take the item at
		/// 1 and the target at 3: with before, to is 3 minus 1, so 2, and removing then inserting
		/// puts the item just ahead of the target. With before false, to goes to 2 and back to 3,
		/// which lands after the target. With no target, the item steps one place up or down.
		/// </summary>
		public void MoveItem(object item, object target, bool before)
		{
			VProperty vpItem = (item as ITEM) == null ? null : ((ITEM)item).Property;
			VProperty vpTarget = (target as ITEM) == null ? null : ((ITEM)target).Property;
			
			if (vpItem != null) {
				int from = Properties.IndexOf(vpItem.PropertyDescriptor);
				int to = vpTarget == null ? -1 : Properties.IndexOf(vpTarget.PropertyDescriptor);

				if (to < 0) {
					if (before) to = from - 1; else to = from + 1;
				} 

				if (from >= 0 && to >= 0 && to < Properties.Count && from != to) {
					if (from<to) { to--; }
					if (!before) { to++; }

					for (int i = Properties.Count; i > 0; i >>=1 ) {
						if (i==1) {
							Properties.Add(vpItem.PropertyDescriptor);
							Properties.RemoveAt(Properties.Count - 1);
							break;
						}
					}

					// Removal comes first, so the insert index counts against the list without the
					// item.
					Properties.RemoveAt(from);
					Properties.Insert(to, vpItem.PropertyDescriptor);
				}
			}
		}

		#endregion
	}
}

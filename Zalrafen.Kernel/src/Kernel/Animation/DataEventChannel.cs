/*
 * Implements an event-style animation channel that holds a DataItem describing a method or event,
 * links that item back to the channel, and invalidates the animation's model whenever the item's
 * properties change. SetDataItem is the single place where the item is swapped: it unhooks the old
 * item's PropertyChanged handler and tag, then hooks the new one. Serialize writes the item
 * through DataItemSerializer, followed by the hidden AnimationMethod. Deserialize only stores the
 * item it reads, and OnDeserialization later attaches it through SetDataItem. DataItemSerializer
 * writes the filtered, writable properties as name/value pairs ended by a null, and reads them
 * back by name.
 */
using System;
using System.Runtime.Serialization;

using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using System.ComponentModel;
using System.Drawing;

using Zalrafen.Remoting4.SceneModel;
using Color = System.Drawing.Color;
using Enum = System.Enum;

namespace Zalrafen.Kernel.Animation
{
	internal class DataEventChannel : EventChannel, IDataAttributes, IDataChannel
	{
		/// <summary>
		/// Outside Deserialize, replace this only through SetDataItem so the PropertyChanged hookup
		/// and the tag's Channel stay consistent.
		/// </summary>
		Zalrafen.Remoting4.SceneModel.DataItem dataItem;

		/// <summary>
		/// True for VMethod, VEvent or any subclass of either; every other type gives false.
		/// </summary>
		public static bool IsSupportedDataType(Type type)
		{
			return
				type == typeof (VMethod) ||
				type.IsSubclassOf(typeof(VMethod)) ||
				type == typeof (VEvent) ||
				type.IsSubclassOf(typeof(VEvent));
		}

		/// <summary>
		/// Detaching first matters: otherwise the old item would keep calling
		/// DataItem_PropertyChanged and its tag would still point at this channel. Passing null
		/// only detaches.
		/// </summary>
		internal void SetDataItem(Zalrafen.Remoting4.SceneModel.DataItem dataItem)
		{
			if (this.dataItem != null)
			{
				this.dataItem.PropertyChanged -= DataItem_PropertyChanged;
				DataItemHelper.GetDataItemTag(this.dataItem).Channel = null;
			}

			this.dataItem = dataItem;

			if (this.dataItem != null)
			{
				this.dataItem.PropertyChanged += DataItem_PropertyChanged;
				DataItemHelper.GetDataItemTag(this.dataItem).Channel = this;
			}
		}

		public DataEventChannel(Animation animation)
			: base(animation)
		{
			// The method is hidden, and its usage follows the owning animation: scene data wins
			// over project data, and anything else is animation data. OnDeserialization repeats
			// the same mapping.
			this.vMethod = new AnimationMethod(this) { Hidden = true };
			this.vMethod.AnimationChannel =
				this.animation.IsSceneData
				? MemberUsage.SceneData
				: (this.animation.IsProjectData
					? MemberUsage.ProjectData
					: MemberUsage.AnimationData);

			// Every new channel, including those made by Clone and CreateCloneInstance, starts
			// with its own Trigger item.
			SetDataItem(new Zalrafen.Remoting4.SceneModel.Trigger());
		}

		public override bool HasStateValues { get { return false; } }
		public override bool IsDataChannel { get { return true; } }
		public override ChannelStyle Style { get { return ChannelStyle.Event; } }
		
		public override EventChannel Clone(IVComponent newTarget)
		{
			DataEventChannel clone = new DataEventChannel(this.Animation);
			CloneChannel(clone, newTarget);
			return clone;
		}
	
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Releasing the item removes the handler and clears its tag, so a live item stops
				// invalidating this animation.
				SetDataItem(null);
			}

			base.Dispose(disposing);
		}

		public override ChannelBase CreateCloneInstance(Animation forAnimation)
		{
			return new DataEventChannel(forAnimation);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The version must match ReadVersion(2), and the item is written before the method
			// because Deserialize reads them in that order.
			serializer.WriteVersion(2);
	
			DataItemSerializer.Serialize(serializer, context, this.dataItem);
			serializer.Write(this.vMethod);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2);
			
			// The item is stored without being hooked; OnDeserialization attaches it once the
			// object graph is complete.
			this.dataItem = DataItemSerializer.Deserialize(deserializer, context);
			this.vMethod = (AnimationMethod) deserializer.ReadObject();
		}

		protected override void OnDeserialization(object sender)
		{
			SetDataItem(this.dataItem);

			// A null method in the stream gets a fresh one, and usage and Hidden are then
			// reapplied either way.
			if (vMethod == null)
				vMethod = new AnimationMethod(this);

			this.vMethod.AnimationChannel =
				this.animation.IsSceneData
				? MemberUsage.SceneData
				: (this.animation.IsProjectData
					? MemberUsage.ProjectData
					: MemberUsage.AnimationData);
			
			this.vMethod.Hidden = true;

			base.OnDeserialization(sender);
		}

		internal void DataItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			InvalidateModel();
		}

		public void InvalidateModel()
		{
			this.animation.InvalidateModel();
		}

		void IDataChannel.ResetValue() { }
		bool IDataChannel.CanResetValue() { return false; }
		bool IDataChannel.GetCurrent(out object value) { value = null; return false; }
		bool IDataChannel.SetCurrentAsDefault() { return false; }

		public void TransferAttributes(object component, PropertyDescriptor pd, VMethod m, VEvent e)
		{
			// This is true when an item was present before the transfer; SetDataItem runs only
			// when none was present and one exists afterward.
			bool newItem = this.dataItem != null;

			if (m != null)
			{
				// When both m and e are given, the event is applied second, so its name and
				// description overwrite the method's.
				TransferAttributes(component, m, ref this.dataItem);
			}

			if (e != null)
			{
				TransferAttributes(component, e, ref this.dataItem);
			}

			if (!newItem && dataItem != null)
				SetDataItem(this.dataItem);
		}

		internal static void TransferAttributes(object component, VMethod m, ref Zalrafen.Remoting4.SceneModel.DataItem dataItem)
		{
			if (dataItem != null)
			{
				// A blank description is stored as null; any exception while reading or setting it
				// is swallowed, which leaves the previous description in place.
				dataItem.Label = m != null ? m.Name : "";

				if (m != null)
				{
					try
					{
						dataItem.Description = string.IsNullOrWhiteSpace(m.Description) ? null : m.Description;
					}
					catch { }
				}
			}
		}

		internal static void TransferAttributes(object component, VEvent e, ref Zalrafen.Remoting4.SceneModel.DataItem dataItem)
		{
			if (dataItem != null)
			{
				// Mirrors the VMethod overload, taking the label and description from the event
				// instead.
				dataItem.Label = e != null ? e.Name : "";

				if (e != null)
				{
					try
					{
						dataItem.Description = string.IsNullOrWhiteSpace(e.Description) ? null : e.Description;
					}
					catch { }
				}
			}
		}

		Zalrafen.Remoting4.SceneModel.DataItem IDataChannel.CreateDataItem(State state)
		{
			// A state that does not include this channel gets no item.
			if (state != null && (state.GetStateData(this) & StateData.Included) == 0) return null;
			if (dataItem != null)
			{
				// Callers get a clone, so setting Mode leaves the channel's own item untouched.
				// For example, 0 bound of 3 gives ApplicationDefined, 3 of 3 gives UserDefined,
				// and 1 of 3 gives Mixed; 0 of 0 meets the first test and gives
				// ApplicationDefined.
				Zalrafen.Remoting4.SceneModel.DataItem item = dataItem.Clone();

				int total;
				int bound = Animation.GetBoundNodes(this.TreeNode, out total, null).Length;
				if (bound == 0)
					item.Mode = DataMode.ApplicationDefined;
				else if (bound == total)
					item.Mode = DataMode.UserDefined;
				else if (total > 0)
					item.Mode = DataMode.Mixed;
				else
					item.Mode = DataMode.ApplicationDefined;

				return item;
			}
			else
				return null;
		}

		public IAnimation SubAnimation { get { return null; } }

		public Remoting4.SceneModel.DataItem GetDataItem()
		{
			return this.dataItem;
		}
	}


	#region Helper
	[System.ComponentModel.Localizable(false)]
	internal static class DataItemSerializer
	{
		/// <summary>
		/// Both Serialize and Deserialize use this filter, so both sides see the same property set.
		/// </summary>
		static Attribute[] attributes = new Attribute[] {
			BrowsableAttribute.Default,
			DesignerSerializationVisibilityAttribute.Default
		};

		public static void Serialize(ISerializer serializer, StreamingContext context, Zalrafen.Remoting4.SceneModel.DataItem dataItem)
		{
			if (dataItem == null)
			{
				// A null item is written in place of the type; Deserialize reads that as a null
				// type and returns null.
				serializer.WriteNull();
				return;
			}

			serializer.WriteType(dataItem.GetType());

			PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(dataItem, attributes);

			foreach (PropertyDescriptor pd in pdc)
			{
				if (pd.IsReadOnly) continue;

				try
				{
					object value = pd.GetValue(dataItem);
					// Each value is preceded by its property name, which Deserialize uses to look
					// the property up.
					serializer.Write(pd.Name);

					if (value == null)
					{
						serializer.WriteNull();
						continue;
					}

					if (value is string)
					{
						serializer.Write((string)value);
						continue;
					}

					if (value.GetType().IsPrimitive)
					{
						serializer.Write(value);
						continue;
					}

					Type type = value.GetType();

					if (type.IsEnum)
					{
						// Enums are stored as their name text and parsed back case-insensitively
						// on read.
						serializer.Write(value.ToString());
					}
					else if (type == typeof(Color))
					{
						serializer.Write((Color)value);
					}
					else if (type == typeof(Uri))
					{
						Uri u = (Uri)value;
						// A leading NUL character marks a relative URI, so Deserialize can rebuild
						// it with UriKind.Relative.
						string path = u.GetComponents(UriComponents.SerializationInfoString, UriFormat.UriEscaped);
						if (!u.IsAbsoluteUri)
							path = "\0" + path;
						serializer.Write(path);
					}
					else if (type.IsValueType)
					{
						// Other structs are refused; a null is written in place of the value so
						// the stream stays in step, and the catch logs it.
						serializer.WriteNull();
						throw new SerializationException("unable to serialize type " + type.Name);
					}
					else
					{
						serializer.Write(value);
					}

				}
				catch (Exception ex)
				{
					VLog.Error("Data", "Error writing data attributes", ex, VPopup.Never);
				}
			}

			// The trailing null ends the property list; Deserialize stops when ReadString returns
			// null.
			serializer.WriteNull();
		}

		public static Zalrafen.Remoting4.SceneModel.DataItem Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			Type type = deserializer.ReadType();
			if (type == null) return null;

			// The stored type is created through its public parameterless constructor.
			Zalrafen.Remoting4.SceneModel.DataItem item = (Zalrafen.Remoting4.SceneModel.DataItem)Activator.CreateInstance(type);

			PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(item, attributes);

			while (true)
			{
				string name = deserializer.ReadString();
				if (name == null) break;

				object value = deserializer.ReadObject();
				// The value is read even for unknown names, so the stream stays aligned with the
				// next pair.
				PropertyDescriptor pd = pdc[name];

				if (pd != null)
				{
					if (pd.IsReadOnly) continue;

					// For a Nullable enum, et is the enum itself; for a plain enum it is null, and
					// the property type is parsed instead. Text that fails to parse skips the
					// property, which keeps its current value.
					Type et = pd.PropertyType.IsEnum ? null : Nullable.GetUnderlyingType(pd.PropertyType);

					if (pd.PropertyType.IsEnum || (et != null && et.IsEnum))
					{
						try
						{
							value = Enum.Parse(et ?? pd.PropertyType, ((string)value).Trim(), true);
						}
						catch
						{
							continue;
						}
					}

					if (pd.PropertyType == typeof(Uri))
					{
						if (value is string)
						{
							try
							{
								string path = (string)value;
								// Strings starting with NUL are relative paths; any other string
								// must form an absolute URI, and a malformed one sets the property
								// to null.
								if (path.StartsWith("\0"))
									value = new Uri(path.Substring(1), UriKind.Relative);
								else
									value = new Uri( path, UriKind.Absolute);
							}
							catch { value = null; }
						}
						else value = value as Uri;
					}

					try
					{
						// Setter failures are ignored, so one bad property does not stop the rest
						// from loading.
						pd.SetValue(item, value);
					}
					catch { }
				}
			}

			return item;
		}
	}
	#endregion
}

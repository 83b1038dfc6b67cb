/*
 * Turns a typed input into a data channel: an animated property paired with a scene-model DataItem
 * that describes the input's type, label, default, range and options, or, for controller types, a
 * routing link to a sub-animation. CreateVProperty picks the item and property wrapper from the
 * property type through the static CreateDataItem factory. SetDataItem keeps the item's change
 * handler and tag back-reference in step, so edits to the item invalidate the owning animation's
 * model. TransferAttributes copies a property descriptor's component-model attributes onto the
 * item by reflection. Serialization writes the item and the controlled animation, and
 * OnDeserialization re-attaches both.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Remoting2;
using Zalrafen.Remoting4.SceneModel;
using Zalrafen.Utilities;

namespace Zalrafen.Kernel.Animation
{
	/// <summary>
	/// This Channel is for handling Data Channel inputs.
	/// </summary>
	[Localizable(false)]
	internal class DataChannel : 
		PropertyChannel, 
		IDataAttributes, 
		IDataChannel,
		IAnimationController,
		IControllerInterface
	{
		/// <summary>
		/// Scene-model description of this input. Change it through SetDataItem so the
		/// PropertyChanged subscription and the tag's Channel back-reference follow it; Deserialize
		/// assigns it directly and OnDeserialization then attaches it.
		/// </summary>
		Zalrafen.Remoting4.SceneModel.DataItem dataItem;

		public Zalrafen.Remoting4.SceneModel.DataItem GetDataItem()
		{
			return dataItem;
		}

		internal void SetDataItem(Zalrafen.Remoting4.SceneModel.DataItem dataItem)
		{
			// The old item is detached first, so it stops invalidating this channel's model and
			// its tag no longer points here. Passing null only detaches. Passing the current item
			// unsubscribes and then subscribes again, which leaves it with one handler.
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

		/// <summary>
		/// Supported types are float, double, int, byte, bool, string, Color, int-based enums,
		/// StringEnumAttribute, Uri, controller types and arrays. An enum declared on byte returns
		/// false. An array type passes only when its converter converts both from and to string.
		/// </summary>
		public static bool IsSupportedType(Type type)
		{
			if (type == typeof(float)) return true;
			if (type == typeof(double)) return true;
			if (type == typeof(int)) return true;
			if (type == typeof(byte)) return true;
			if (type == typeof(bool)) return true;
			if (type == typeof(string)) return true;
			if (type == typeof(System.Drawing.Color)) return true;
			if (type.IsEnum && System.Enum.GetUnderlyingType(type) == typeof(int)) return true;
			if (type == typeof(StringEnumAttribute)) return true;
			if (type == typeof(Uri)) return true;
			if (type.IsArray)
			{
				var tc = VTypeDescriptor.GetConverter(type);
				return tc.CanConvertFrom(typeof(string)) && tc.CanConvertTo(typeof(string));
			}
			if (type == typeof(IAnimationController)) return true;
			return false;
		}
		
		/// <summary>
		/// Scene-data and project-data animations get a prefix; otherwise the result reads like
		/// "Speed of Intro" for full name "Speed" in an animation named "Intro".
		/// </summary>
		public override string ToString()
		{
			if (animation.IsSceneData)
			{
				return string.Format("Scene {0}", TreeNode.FullName);
			}
			if (animation.IsProjectData)
			{
				return string.Format("Project {0}", TreeNode.FullName);
			}
			return string.Format("{0} of {1}", TreeNode.FullName, animation.Name);
		}

		public DataChannel(Animation animation, Type forType) : base (animation, forType)
		{
			
		}

		/// <summary>
		/// With createAssetAttr the channel starts with an Asset item attached. The other
		/// constructor leaves dataItem null until CreateVProperty or deserialization sets it.
		/// </summary>
		public DataChannel(Animation animation, Type forType, bool createAssetAttr) : base(animation, forType)
		{
			if (createAssetAttr)
			{
				SetDataItem(new Zalrafen.Remoting4.SceneModel.Asset());
			}
		}

		#region ISerializable Members

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Layout at version 2: a boolean, the data item, then the controlled animation or
			// null. Deserialize must read the same fields in the same order.
			serializer.WriteVersion(2);
			serializer.Write(false);
			DataItemSerializer.Serialize(serializer, context, dataItem);

			// Check if we are in selection mode
			var selCon = context.Context as SelectionContext;

			// Only include it if (either NO selection, or IS our parent or is it selected)
			if (selCon != null 
				&& controlledAnimation != null 
				&& ((VComponent)controlledAnimation).Parent == selCon.Selection.Container 
				&& selCon.Selection.IsSelected((VComponent)controlledAnimation) == SelectionMode.None)
			{
				// When serializing a selection, a controlled animation that sits in the
				// selection's container but is not selected is written as null, so the copy holds
				// no reference to it.
				serializer.WriteNull();
			}
			else
			{
				serializer.Write(controlledAnimation);
			}
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// Reads in Serialize's order. The item is stored without subscribing to it, and the
			// controlled animation is stored without hooking its events; OnDeserialization does
			// both.
			deserializer.ReadVersion(2);
			bool lagacy = deserializer.ReadBoolean();
			dataItem = DataItemSerializer.Deserialize(deserializer, context);
			controlledAnimation = (IAnimation)deserializer.ReadObject();
		}
		
		protected override void OnDeserialization(object sender)
		{
			// For a routing controller the property's value is set back to this channel, and the
			// restored controlled animation's events are hooked.
			if (VProperty is VController<IAnimationController> controller)
			{
				controller.SetValueByOwner(this);
				HookAnimation();
			}

			// Calling SetDataItem with the item already held wires up the handler and the tag
			// back-reference that Deserialize skipped.
			SetDataItem(dataItem);
			base.OnDeserialization(sender);
			if (VProperty != null)
			{
				VProperty.AdjustBGroup();
			}
		}

		#endregion

		#region IAnimation Members

		public override bool HasStateValues
		{
			get { return false; }
		}

		public override bool IsDataChannel
		{
			get { return true; }
		}

		public override ChannelStyle Style
		{
			get { return ChannelStyle.Data; }
		}

		public override ChannelBase CreateCloneInstance(Animation forAnimation)
		{
			return new DataChannel(forAnimation, PropertyType);
		}

		#endregion

		#region IChannel Members

		/// <summary>
		/// KeyFrameBase.NOVALUE reads without writing; ResetValue and GetCurrent use it. A
		/// controller property always stores the channel itself and ignores value. Each successful
		/// write invalidates BGroup.D | BGroup.E, and the method returns the property's value after
		/// any write.
		/// </summary>
		public override object SetValue(object value)
		{
			if (value != KeyFrameBase.NOVALUE)
			{
				if (VProperty is VController<IAnimationController>)
				{
					VProperty.Value = this;
				}
				else if (PropertyType.IsEnum)
				{
					// Enum properties accept the enum value itself, its name as a string (trimmed,
					// so " Left " parses), or a number converted with Enum.ToObject. If conversion
					// throws, the error is logged, the property keeps its old value and nothing is
					// invalidated.
					try
					{
						if (value != null && value.GetType() == PropertyType)
						{
							VProperty.Value = value;
							animation.Invalidate(BGroup.D | BGroup.E);
						}
						else if (value is string)
						{
							// This conversion is neccessary, because the PropertyGrid
							// is still using "bad/legacy" way of returning the strings
							// (with spaces)
							VProperty.Value = System.Enum.Parse(PropertyType, ((string)value).Trim());
							animation.Invalidate(BGroup.D | BGroup.E);
						}
						else
						{
							VProperty.Value = System.Enum.ToObject(PropertyType, value);
							animation.Invalidate(BGroup.D | BGroup.E);
						}
					}
					catch (Exception e)
					{
						VLog.Error(animation, "Invalid value for enumeration", e, VPopup.Never);
					}
				}
				else
				{
					VProperty.Value = value;
					animation.Invalidate(BGroup.D | BGroup.E);
				}
			}

			return VProperty.Value;
		}

		/// <summary>
		/// Returns null for every slice: data channels hold no control points.
		/// </summary>
		internal override KeyFrameCollection CreateControlPointCollection(Slice slice)
		{
			return null;
		}

		public override object LastAnimatedValue
		{
			get { return VProperty.Value; }
		}

		#endregion

		/// <summary>
		/// A controller type gets an Animation data item and a VController that refers back to this
		/// channel. Other types go through CreateDataItem with Animation as owner. For Uri, that
		/// factory returns a property but a null item, so any earlier item is detached here;
		/// TransferAttributes is where an Asset is built for Uri types.
		/// </summary>
		protected override VProperty CreateVProperty()
		{
			if (PropertyType == typeof(IAnimationController))
			{
				SetDataItem(new Zalrafen.Remoting4.SceneModel.Animation());
				return new VController<IAnimationController>(BGroup.b, Animation, this);
			}

			VProperty vProperty;
			SetDataItem(CreateDataItem(PropertyType, Animation, BGroup.D, out vProperty));

			if (dataItem != null || vProperty != null)
			{
				return vProperty;
			}
			else
            {
                throw new Exception("internal Error: DataChannel.CreateVProperty() failed");
            }
		}

		/// <summary>
		/// Returns only the item: with no owner, no VProperty is built and the BGroup passed has no
		/// effect.
		/// </summary>
		internal static DataItem CreateDataItem(Type type)
		{
			VProperty vProperty;
			return CreateDataItem(type, null, BGroup.None, out vProperty);
		}

		/// <summary>
		/// Each supported type maps to one DataItem class and, when an owner is given, to a
		/// property with a zero, false, empty or White initial value. int and byte share Integer
		/// and VInt32. Int-based enums are stored as VInt32 with an Enum item; StringEnumAttribute
		/// is stored as VString with an Enum item. Unsupported types return null with vProperty
		/// null.
		/// </summary>
		internal static DataItem CreateDataItem(Type type, VComponent vPropertyOwner, BGroup bGroup, out VProperty vProperty)
		{
			vProperty = null;

			if (type == typeof(float))
			{
				if (vPropertyOwner != null)
				{
					vProperty = new VSingle(bGroup, vPropertyOwner, 0f);
				}
				return new Float();
			}

			if (type == typeof(double))
			{
				if (vPropertyOwner != null)
				{
					vProperty = new VDouble(bGroup, vPropertyOwner, 0);
				}
				return new Zalrafen.Remoting4.SceneModel.Double();
			}

			if (type == typeof(int) || type == typeof(byte))
			{
				if (vPropertyOwner != null)
				{
					vProperty = new VInt32(bGroup, vPropertyOwner, 0);
				}
				return new Integer();
			}

			if (type == typeof(bool))
			{
				if (vPropertyOwner != null)
				{
					vProperty = new VBoolean(bGroup, vPropertyOwner, false);
				}
				return new Zalrafen.Remoting4.SceneModel.Boolean();
			}
			
			if (type == typeof(string))
			{
				if (vPropertyOwner != null)
				{
					vProperty = new VString(bGroup, vPropertyOwner, "");
				}
				return new Zalrafen.Remoting4.SceneModel.String();
			}

			if (type == typeof(System.Drawing.Color))
			{
				if (vPropertyOwner != null)
				{
					vProperty = new VColor(bGroup, vPropertyOwner, System.Drawing.Color.White);
				}
				return new Zalrafen.Remoting4.SceneModel.Color();
			}

			if (type.IsEnum && (System.Enum.GetUnderlyingType(type) == typeof(int)))
			{
				if (vPropertyOwner != null)
				{
					vProperty = new VInt32(bGroup, vPropertyOwner, 0);
				}
				return new Zalrafen.Remoting4.SceneModel.Enum();
			}

			if (type == typeof(StringEnumAttribute))
			{
				if (vPropertyOwner != null)
				{
					vProperty = new VString(bGroup, vPropertyOwner, "");
				}
				return new Zalrafen.Remoting4.SceneModel.Enum();
			}

			// Only one-dimensional arrays qualify, and the element type picks the array item.
			// VArray<T> is built by reflection around an empty array. Another element type, such
			// as long[], yields a null item and no property.
			if (type.IsArray && type.GetArrayRank() == 1)
			{
				Type cType = type.GetElementType();

				var item = (DataItem)null;
				if (cType == typeof(bool))
				{
					item = new BooleanArray();
				}
				else if (cType == typeof(int))
				{
					item = new IntegerArray();
				}
				else if (cType == typeof(float))
				{
					item = new FloatArray();
				}
				else if (cType == typeof(double))
				{
					item = new DoubleArray();
				}
				else if (cType == typeof(byte))
				{
					item = new ByteArray();
				}
				else if (cType == typeof(string))
				{
					item = new StringArray();
				}

				if (item != null && vPropertyOwner != null)
				{
					var arr = Array.CreateInstance(cType, 0);
					vProperty = (VProperty)Activator.CreateInstance(typeof(VArray<>).MakeGenericType(cType), bGroup, vPropertyOwner, arr);
				}
				return item;
			}

			if (type == typeof(Uri))
            {
                if (vPropertyOwner != null)
				{
					vProperty = new VUri(bGroup, vPropertyOwner);
				}

                return null;
            }

            return null;
		}

		/// <summary>
		/// Any change to the data item invalidates the owning animation's model.
		/// </summary>
		internal void DataItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			InvalidateModel();
		}

		public override PropertyChannel Clone(IVComponent newTarget)
		{
			DataChannel ret = new DataChannel(Animation, PropertyType);
			CloneChannel(ret, newTarget);
			return ret;
		}

		#region IDataAttributes Members
		/// <summary>
		/// SetDataItem is called whenever the static overload yields a different item, so the old one
		/// is detached and the new one gets its handler and back-reference. Otherwise the item is only
		/// updated in place.
		/// </summary>
		public virtual void TransferAttributes(object component, PropertyDescriptor pd, VMethod m, VEvent e)
		{
			DataItem item = dataItem;

			TransferAttributes(component, pd, PropertyType, ref item);
			if (item != dataItem)
			{
				SetDataItem(item);
			}
		}

		/// <summary>
		/// A Uri type always gets a fresh Asset, replacing the incoming item. Every item then gets
		/// its label and description, and optional properties are looked up by name with
		/// reflection, so an item class without, say, Min just skips it. Each reflective set has
		/// its own try/catch, so a type mismatch drops only that attribute.
		/// </summary>
		internal static void TransferAttributes(object /* IInstance */ component, PropertyDescriptor pd, Type propertyType, ref DataItem dataItem)
		{
			if (typeof(Uri).IsAssignableFrom(propertyType))
			{
				var asset = new Zalrafen.Remoting4.SceneModel.Asset();
				dataItem = asset;

				var dataPool = (DataPoolAttribute)pd.Attributes[typeof(DataPoolAttribute)];
				if (dataPool != null)
				{
					// For Images and Textures, the Recursive flag adds the other pool of the pair:
					// Images with Recursive gives Images | Textures. Other pools go through
					// ToAssetPool.
					switch (dataPool.DataPool)
					{
						case DataPoolEx.Images:
							asset.AssetPools = AssetPool.Images;
							if (dataPool.Flags.HasFlag(DataPoolFlags.Recursive))
							{
								asset.AssetPools |= AssetPool.Textures;
							}
							break;

						case DataPoolEx.Textures:
							asset.AssetPools = AssetPool.Textures;
							if (dataPool.Flags.HasFlag(DataPoolFlags.Recursive))
							{
								asset.AssetPools |= AssetPool.Images;
							}
							break;

						default:
							asset.AssetPools = AssetPools.ToAssetPool(dataPool.DataPool);
							break;
					}
				}
			}

			if (dataItem != null)
			{
				// The label is the descriptor's name, or an empty string when there is no
				// descriptor.
				dataItem.Label = pd != null ? pd.Name : "";

				if (pd != null)
				{
					var attr = pd.Attributes;
					try
					{
						// A blank or whitespace-only description is stored as null.
						dataItem.Description = !string.IsNullOrWhiteSpace(pd.Description) ? pd.Description : null;

						System.Reflection.PropertyInfo p;

						var defaultAttr = (DefaultValueAttribute)attr[typeof(DefaultValueAttribute)];
						// Attributes equal to their default instance are ignored here, as in the
						// later attribute checks.
						if (defaultAttr  != null && !defaultAttr.IsDefaultAttribute())
						{
							p = dataItem.GetType().GetProperty("Default");
							if (p != null)
							{
								try
								{
									var value = defaultAttr.Value;
									// Enum items keep their default as an invariant string from
									// the value's converter, so a member named Left becomes
									// "Left". Other items take the value unchanged.
									if (dataItem is Zalrafen.Remoting4.SceneModel.Enum)
									{
										if (value == null)
										{
											((Zalrafen.Remoting4.SceneModel.Enum)dataItem).Default = null;
										}
										else
										{
											var tc = TypeDescriptor.GetConverter(value);
											((Zalrafen.Remoting4.SceneModel.Enum)dataItem).Default = tc.ConvertToInvariantString(value);
										}
									}
									else
									{
										p.SetValue(dataItem, value, null);
									}
								}
								catch
								{
									
								}
							}
						}

						// Min, Max and Speed are each copied only when the attribute reports
						// having that part.
						var minmax = (MinMaxAttribute)attr[typeof(MinMaxAttribute)];
						if (minmax != null && !minmax.IsDefaultAttribute())
						{
							p = dataItem.GetType().GetProperty("Min");
							if (p != null && minmax.HasMin)
							{
								try
								{
									p.SetValue(dataItem, minmax.Min, null);
								}
								catch
								{

								}
							}

							p = dataItem.GetType().GetProperty("Max");
							if (p != null && minmax.HasMax)
							{
								try
								{
									p.SetValue(dataItem, minmax.Max, null);
								}
								catch
								{

								}
							}

							p = dataItem.GetType().GetProperty("Speed");
							if (p != null && minmax.HasSpeed)
							{
								try
								{
									p.SetValue(dataItem, minmax.Speed, null);
								}
								catch
								{

								}
							}
						}

						// Names come from, in order: the component, for StringEnumAttribute on an
						// IStringEnum; the real component and property behind an exposure
						// descriptor; or Enum.GetNames, which throws for a non-enum type, and that
						// exception is ignored.
						p = dataItem.GetType().GetProperty("Elements");
						if (p != null)
						{
							try
							{
								string[] names;

								if ((propertyType == typeof(StringEnumAttribute)) && (component is IStringEnum))
								{
									names = ((IStringEnum)component).GetNames(pd.Name);
								}
								else if (pd is VExposurePropertyDescriptor && ((VExposurePropertyDescriptor)pd).RealComponent is IStringEnum)
								{
									names = ((IStringEnum)((VExposurePropertyDescriptor)pd).RealComponent).GetNames(((VExposurePropertyDescriptor)pd).RealProperty.Name);
								}
								else
								{
									names = System.Enum.GetNames(propertyType);
								}

								p.SetValue(dataItem, names, null);
							}
							catch (Exception)
							{
								// Nevermind if this fails
							}
						}

						var te = (TextEditorAttribute)attr[typeof(TextEditorAttribute)];
						// A plain single-line text editor limits MaxLines to 1 (a uint).
						if (te != null && !te.IsDefaultAttribute() && te.TextType == VTextType.PlainSingleLine)
						{
							p = dataItem.GetType().GetProperty("MaxLines");
							if (p != null)
							{
								try
								{
									p.SetValue(dataItem, 1u, null);
								}
								catch
								{
								}
							}
						}

						var sa = (WithAlphaAttribute)attr[typeof(WithAlphaAttribute)];
						if (sa != null && !sa.IsDefaultAttribute())
						{
							p = dataItem.GetType().GetProperty("Alpha");
							if (p != null)
							{
								try
								{
									p.SetValue(dataItem, sa.WithAlpha, null);
								}
								catch
								{
								}
							}
						}

						// The pool is copied to DataPool. Images, Textures, Movies and Scenes are
						// each set true only for the matching pool, so at most one of them is
						// true.
						var dp = (DataPoolAttribute)attr[typeof(DataPoolAttribute)];
						if (dp != null && !dp.IsDefaultAttribute())
						{
							var dataPool = dp.DataPool;

							p = dataItem.GetType().GetProperty("DataPool");
							if (p != null)
							{
								try
								{
									p.SetValue(dataItem, dataPool, null);
								}
								catch
								{
								}
							}

							p = dataItem.GetType().GetProperty("Images");
							if (p != null)
							{
								try
								{
									p.SetValue(dataItem, dataPool == Zalrafen.Remoting2.DataPool.Images, null);
								}
								catch
								{
								}
							}

							p = dataItem.GetType().GetProperty("Textures");
							if (p != null)
							{
								try
								{
									p.SetValue(dataItem, dataPool == Zalrafen.Remoting2.DataPool.Textures, null);
								}
								catch
								{
								}
							}

							p = dataItem.GetType().GetProperty("Movies");
							if (p != null)
							{
								try
								{
									p.SetValue(dataItem, dataPool == Zalrafen.Remoting2.DataPool.Movies, null);
								}
								catch
								{
								}
							}

							p = dataItem.GetType().GetProperty("Scenes");
							if (p != null)
							{
								try
								{
									p.SetValue(dataItem, dataPool == Zalrafen.Remoting2.DataPool.Scenes, null);
								}
								catch
								{
								}
							}
						}

					}
					catch
					{

					}
				}
			}
		}
		#endregion

		#region IDataChannel Members

		bool IDataChannel.CanResetValue()
		{
			return ResetValue(true);
		}

		/// <summary>
		/// Returns false when the item is not both a Property and an IDataItemDefaultValue, or when
		/// a value-typed property has a null default. In test mode it returns whether the current
		/// value differs from the default; otherwise it writes the default and returns true. Enum
		/// defaults stored as strings are parsed first.
		/// </summary>
		private bool ResetValue(bool justTest)
		{
			var prop = dataItem as Zalrafen.Remoting4.SceneModel.Property;
			var def = dataItem as IDataItemDefaultValue;

			if (prop == null || def == null)
				return false;

			object defValue = def.Default;

			if (prop.PropertyType.IsValueType && defValue == null)
				return false;

			if (this.PropertyType != typeof(StringEnumAttribute))
			{
				try
				{
					if (defValue is string && this.PropertyType.IsEnum)
					{
						defValue = System.Enum.Parse(this.PropertyType, (string)defValue);
					}
				}
				catch
				{

				}
			}

			// Inspired by "SetDefaultValues" -> "DataChannel.SetValue"
			if (justTest)
			{
				// Current values of enum properties are held as ints by VInt32 and converted back
				// to the enum. For example, a default of "Right" parses to Right (1), a current 1
				// becomes Right, the values are equal, and there is nothing to reset.
				object value = SetValue(KeyFrameBase.NOVALUE);

				if (this.PropertyType != typeof(StringEnumAttribute))
				{
					try
					{
						if (this.PropertyType.IsEnum)
						{
							value = System.Enum.ToObject(this.PropertyType, value);
						}
					}
					catch
					{

					}
				}

				if (!object.Equals(defValue, value))
				{
					return true;
				}
				return false;
			}

			SetValue(defValue);
			return true;
		}

		/// <summary>
		/// Uses the same gate as ResetValue, and returns the raw property value with no enum
		/// conversion.
		/// </summary>
		bool IDataChannel.GetCurrent(out object value)
		{
			value = null;

			var prop = dataItem as Zalrafen.Remoting4.SceneModel.Property;
			var def = dataItem as IDataItemDefaultValue;

			if (prop == null || def == null)
				return false;

			value = SetValue(KeyFrameBase.NOVALUE);
			return true;
		}

		/// <summary>
		/// The raw current value is written to the item's Default by reflection, and only when
		/// GetCurrent succeeds and the item has that property.
		/// </summary>
		bool IDataChannel.SetCurrentAsDefault()
		{
			object value;
			if (((IDataChannel)this).GetCurrent(out value))
			{
				var pi = dataItem.GetType().GetProperty("Default");
				if (pi != null)
				{
					pi.SetValue(dataItem, value);
					return true;
				}
			}
			return false;
		}

		void IDataChannel.ResetValue()
		{
			ResetValue(false);
		}

		/// <summary>
		/// Returns null when the given state excludes this channel. Otherwise it returns a clone,
		/// so the mode set here never changes the held item. Animation items are named by the group
		/// path plus the full name without its root; other items are Bound when the property has a
		/// binding, else Off.
		/// </summary>
		DataItem IDataChannel.CreateDataItem(State state)
		{
			if (state != null && (state.GetStateData(this) & StateData.Included) == 0)
			{
				return null;
			}

			if (dataItem != null)
			{
				var di = dataItem.Clone();
				if (di is Zalrafen.Remoting4.SceneModel.Animation ai)
				{
					string name = animation.GroupPath + ChannelCollection.RemoveRootFromFullName(TreeNode.FullName);

					ai.AnimationName = name;

					// Off only when the animation is neither normal nor main and States[0]
					// excludes this channel.
					if (!animation.IsNormal && !animation.IsMainAnimation && (animation.Logic.States[0].GetStateData(this) & StateData.Included) == 0)
					{
						di.Mode = DataMode.Off;
					}
					else
					{
						di.Mode = DataMode.Active;
					}
				}
				else
				{
					di.Mode = (VProperty != null && VProperty.Binding != null) ? DataMode.Bound : DataMode.Off;
				}
				return di;
			}
			return null;
		}

		/// <summary>
		/// Detaching on dispose clears the item's handler and its back-reference to this channel.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				SetDataItem(null);
			}
			base.Dispose(disposing);
		}

		#endregion

		/// <summary>
		/// Sub-animation routed by this channel. It is set through
		/// IAnimationController.ControlledAnimation or restored by Deserialize.
		/// </summary>
		IAnimation controlledAnimation;
		public IAnimation SubAnimation => controlledAnimation;

		#region IAnimationController Members

		IAnimation IAnimationController.ControlledAnimation 
		{ 
			get 
			{ 
				return controlledAnimation; 
			} 
			set 
			{ 
				// Only null-to-value and value-to-null changes act; switching straight from one
				// animation to another does nothing. Clearing the link unhooks its events and
				// removes this channel from its animation's channels.
				if (controlledAnimation != value)
				{
					if (controlledAnimation == null && value != null)
					{
						controlledAnimation = value;
						HookAnimation();
						animation.Logic.NotifyStateTopologyChange();
					}
					else if (controlledAnimation != null && value == null)
					{
						UnhookAnimation();
						controlledAnimation = null;
						Animation.Channels.RemoveChannel(this, true);
					}
				}
			} 
		}

		AnimationControllerType IAnimationController.ControllerType
		{
			get { return AnimationControllerType.Routing; }
		}

		/// <summary>
		/// Pairs with UnhookAnimation; the events must be unhooked before the reference is dropped,
		/// or the old animation keeps calling into this channel.
		/// </summary>
		private void HookAnimation()
		{
			if (controlledAnimation != null)
			{
				controlledAnimation.Disposed += controlledAnimation_Disposed;
				controlledAnimation.ConnectionsChanged += controlledAnimation_ConnectionsChanged;
				controlledAnimation.StatesModified += controlledAnimation_StatesModified;
			}
		}

		private void UnhookAnimation()
		{
			if (controlledAnimation != null)
			{
				controlledAnimation.Disposed -= controlledAnimation_Disposed;
				controlledAnimation.ConnectionsChanged -= controlledAnimation_ConnectionsChanged;
				controlledAnimation.StatesModified -= controlledAnimation_StatesModified;
			}
		}

		/// <summary>
		/// Clearing through the setter unhooks the events and removes the channel once the routed
		/// animation is disposed.
		/// </summary>
		void controlledAnimation_Disposed(object sender, System.EventArgs e)
		{
			((IAnimationController)this).ControlledAnimation = null;
		}

		/// <summary>
		/// Connection and state changes in the sub-animation are reported as state-topology changes
		/// of this channel's animation.
		/// </summary>
		void controlledAnimation_ConnectionsChanged(object sender, System.EventArgs e)
		{
		    animation?.Logic.NotifyStateTopologyChange();
		}

		void controlledAnimation_StatesModified(object sender, System.EventArgs e)
		{
		    animation?.Logic.NotifyStateTopologyChange();
		}

		#endregion

		public void InvalidateModel()
        {
            animation?.InvalidateModel();
        }
	}
}

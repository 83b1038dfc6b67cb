/*
 * Holds an IMeshTester reference as a component property that either carries its own value or
 * follows a binding to another property. While a binding exists, reads pull the value through the
 * binding and cache it, and writes are ignored. Without a binding, SetValue(IMeshTester) stores
 * the value and invalidates the owner's group. Proxies keep a link to a base property, and that
 * link is what serialization writes.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

using System.Runtime.Serialization;
using System.Windows.Forms;

namespace Zalrafen.Basics
{
	public class VMeshTesterProperty : Zalrafen.Kernel.CModel.VProperty
	{
		#region Member variables
		private VMeshTesterProperty _baseProp = null;
		private IMeshTester _value = null;
		#endregion

		public VMeshTesterProperty(BGroup bGroup, VComponent owner, IMeshTester initialValue)
			: base(bGroup, owner)
		{
			this._value = initialValue;
		}

		#region Protected functions / overrides
		protected override void OnLostBindingOrInterfaceDisconnected()
		{
			if (PropertyDescriptor != null)
			{
				PropertyDescriptor.SetValue(Owner, null);
			}

			// The null literal resolves to the SetValue(IMeshTester) overload, which invalidates
			// the owner only if the stored value was not already null.
			SetValue(null);
		}
		#endregion

		#region VProperty Members

		public override Zalrafen.Kernel.CModel.VProperty BaseProperty
		{
			get
			{
				return this._baseProp;
			}
			set
			{
				this._baseProp = (VMeshTesterProperty)value;
			}
		}

		protected override object GetValue()
		{
			return this.Value;
		}

		protected override void SetValue(object value)
		{
			// The as cast turns any object that is not an IMeshTester into null. This path goes
			// through the Value setter, so unlike SetValue(IMeshTester) it does not invalidate the
			// owner.
			this.Value = value as IMeshTester;
		}

		public void SetValueByOwner(IMeshTester value)
		{
			this._value = value;
		}

		public bool SetValue(IMeshTester value)
		{
			// Returns true only when there is no binding and the stored reference actually
			// changes.
			if (binding != null)
			{
				return false;
			}
			else if (this._value != value)
			{
				this._value = value;

				Owner.Invalidate(bGroup);
				return true;
			}

			return false;
		}

		public IMeshTester Value
		{
			get
			{
				if (binding != null)
				{
					try
					{
						this._value = ((VMeshTesterBinding)binding).Value;
					}
					catch { }
				}

				return this._value;
			}

			set
			{
				if (binding != null)
				{
					// If we have a binding then we can't set anything
					return;
				}
				else if (this._value != value)
				{
					this._value = value;
				}
			}

		}

		public override bool IsPrimitive
		{
			get { return false; }
		}
		#endregion

		#region Proxy related

		internal override VProperty CreateProxy(IVContainer owner, VProperty baseProp)
		{
			// The proxy starts with no value of its own and records baseProp as its base.
			return new VMeshTesterProperty(baseProp.BGroup, (IVComponent)owner, (VMeshTesterProperty)baseProp);
		}

		internal override VProperty CreatePortProxy(BGroup bGroup, VComponent port, VProperty basedOn)
		{
			// A port proxy copies the current value, read from the source's owner through the
			// source's property descriptor.
			return new VMeshTesterProperty(bGroup, port, (IMeshTester)basedOn.PropertyDescriptor.GetValue(basedOn.Owner));
		}

		private VMeshTesterProperty(BGroup bGroup, IVComponent owner, VMeshTesterProperty baseProp)
			: base(bGroup, owner)
		{
			this._baseProp = baseProp;
		}
		#endregion

		#region Binding
		protected override VPropertyBinding CreateBinding(VProperty source, bool checkOnly)
		{

			return SetBinding(new VMeshTesterBinding(source, this), checkOnly);
		}

		#region VMeshTesterBinding class
		private class VMeshTesterBinding : VPropertyBinding
		{
			private VMeshTesterProperty direct = null;

			public IMeshTester Value
			{
				get
				{
					if (direct != null)
					{
						return direct.Value;
					}
					else
					{
						return (IMeshTester)this.GetValueViaMethod();
					}
				}
			}

			protected override object GetValue()
			{
				return this.Value;
			}

			public VMeshTesterBinding(VProperty source, VMeshTesterProperty target)
				: base(source, target)
			{
			}

			protected override void ExamineMethod()
			{
				// A source of this same property type is read directly through its Value. Any
				// other source falls back to GetValueViaMethod.
				direct = source as VMeshTesterProperty;
				if (direct != null)
				{
					bindMethod = VPropertyBindMethod.Direct;
				}

				base.ExamineMethod();

			}
		}
		#endregion
		#endregion

		#region Serialization
		protected override bool Serialize(ISerializer serializer, StreamingContext context)
		{
			bool res = base.Serialize(serializer, context);

			// The version number is written before the base property, and Deserialize reads them
			// back in the same order.
			serializer.WriteVersion(1);
			serializer.Write(this._baseProp);

			return res;
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			this._baseProp = (VMeshTesterProperty)deserializer.ReadObject();
		}
		#endregion

	}
}

/*
 * Keeps a boolean state that the callable methods On, Off and Toggle set. Each method invalidates
 * group Z only when SetValue reports that the stored value actually changed. Validation does no
 * work of its own: whenever Z is present it adds z, the group the State output belongs to. The
 * state and the three method objects are serialized in a fixed order that Deserialize reads back
 * in the same order.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
	[MetaData]
	public class LogicToggle : VComponent
	{
		protected VBoolean _State;

		private VStaticMethod	_Off;
		private VStaticMethod	_On;
		private VStaticMethod	_Toggle;

		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.Z;
			}
		}



		public LogicToggle(VSite site, string name)
			: base(site, name)
		{
			_State = new VBoolean(BGroup.z, this, false);

			_On			= new VStaticMethod(BGroup.Z, this, "On", "Method_On");
			_Off		= new VStaticMethod(BGroup.Z, this, "Off", "Method_Off");
			_Toggle		= new VStaticMethod(BGroup.Z, this, "Toggle", "Method_Toggle");
		}

		/// <summary>
		/// Unlike the other overrides here, this does not call base.ValidateComponent2; it returns
		/// the given groups with z added when Z is set.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// no validate work for us to do, just forward group 'Z' to 'z'
			if ((groups & BGroup.Z) != 0)
				groups |= BGroup.z;

			return groups;
		}



		[VBindable(VBindableSupport.Source)]
		[VCategory("State")]
		public bool State
		{
			get
			{
				return _State.Value;
			}
		}

		#region Methods 
		
		[VCategory("Toggle")]
		void Method_Off(object sender, EventArgs e)
		{
			// Calling Off while already off sets nothing, so no invalidation happens and nothing
			// downstream is revalidated.
			if (_State.SetValue(false)) Invalidate(BGroup.Z);
		}

		[VCategory("Toggle")]
		void Method_On(object sender, EventArgs e)
		{
			if (_State.SetValue(true)) Invalidate(BGroup.Z);
		}

		[VCategory("Toggle")]
		void Method_Toggle(object sender, EventArgs e)
		{
			// Toggle always flips the value, so it always invalidates Z, assuming SetValue reports
			// the change.
			if (_State.SetValue(!_State.Value)) Invalidate(BGroup.Z);
		}

		#endregion



		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1); // increment version number here!

			serializer.Write(_State);
			serializer.Write(_Off);
			serializer.Write(_On);
			serializer.Write(_Toggle);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1); // increment version number here!

			// Reads must follow the write order in Serialize exactly: state, then Off, On and
			// Toggle.
			_State = (VBoolean)deserializer.ReadObject();
			_Off = (VStaticMethod)deserializer.ReadObject();
			_On = (VStaticMethod)deserializer.ReadObject();
			_Toggle = (VStaticMethod)deserializer.ReadObject();

		}

		[Localizable(false)]
		public override string GetToolTip()
		{
			// For example, "<base tooltip> @ True".
			return string.Format("{0} @ {1}", base.GetToolTip(), _State.Value);
		}
	}
}

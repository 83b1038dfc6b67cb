/*
 * Passes an object from Input to Output one validation pass late, which cuts a binding cycle
 * running through this component. Group A work stages the input in newOutput and invalidates group
 * B. The group B pass then publishes the staged value and adds group b before calling the base
 * class. While Active is false nothing is staged, so Output keeps its last value.
 */
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Simple Component to break control loops.
	/// </summary>
	[MetaData]
	public class LoopBreaker : VComponent
	{
		#region Input Properties

		protected VBoolean _Active;

		protected override BGroup InputGroups
		{
			get
			{
				// Reports both A and B as input groups. B is also invalidated from inside
				// ValidateComponent2 whenever a new input is staged.
				return BGroup.A | BGroup.B;
			}
		}

		[VCategory("Input"), System.ComponentModel.DefaultValue(true)]
		public bool Active
		{
			get { return _Active.Value; }
			set { _Active.SetValue(value); }
		}

		protected VAnyObject _Input;
		[VCategory("Input"), System.ComponentModel.DefaultValue(null)]
		public object Input
		{
			get { return _Input.Value; }
			set { _Input.SetObjectValue(value); }
		}

		#endregion
		#region OutputProperties

		private VAnyObject _Output;
		[VBindable(VBindableSupport.Source)]
		public object Output
		{
			get { return _Output.Value; }
		}

		#endregion
		#region Constructor

		public LoopBreaker(VSite site, string name) : base(site, name)
		{
			_Active = new VBoolean(BGroup.A, this, true);
			_Input = new VAnyObject(BGroup.A, this, 0f);
			// _Output belongs to group b rather than A, matching the b flag that the B pass adds
			// after publishing.
			_Output = new VAnyObject(BGroup.b, this, 0f);
		}

		#endregion
		#region Serialization

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The version and the field order must match Deserialize exactly, because the reads
			// are positional casts.
			serializer.WriteVersion(1);
			serializer.Write(_Active);
			serializer.Write(_Input);
			serializer.Write(_Output);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Active = (VBoolean)deserializer.ReadObject();
			_Input = (VAnyObject)deserializer.ReadObject();
			_Output = (VAnyObject)deserializer.ReadObject();
		}

		protected override void OnDeserialization(object sender)
		{
			// Output is only refreshed when group B validates, so the staged value is seeded from
			// the restored input (or the restored output while inactive); otherwise the first B
			// pass after loading would push null.
			newOutput = _Active.Value ? _Input.Value : _Output.Value;
			base.OnDeserialization(sender);
		}

		#endregion
		#region Validation

		/// <summary>
		/// Staged by the A pass and published by the B pass. It keeps its previous value while
		/// inactive.
		/// </summary>
		object newOutput;
		protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0 && _Active.Value)
			{
				// Staging here instead of writing _Output directly keeps an input change from
				// reaching Output within the same pass.
				newOutput = _Input.Value;
				Invalidate(BGroup.B);
			}

			if ((groups & BGroup.B) != 0)
			{
				// This also runs while inactive, re-publishing the last staged value, such as one
				// seeded by OnDeserialization.
				_Output.SetObjectValue(newOutput);
				groups |= BGroup.b;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		#endregion
	}
}

/*
 * A logic node that inverts whatever value arrives on its input and publishes the result on a
 * read-only output. Input and TreatLogical belong to group P0, and Output belongs to group R0.
 * When P0 is among the groups passed to ValidateComponent2, it recomputes the output from the
 * input's runtime type. It adds R0 to the groups only when storing the new output reports true.
 * Serialize and Deserialize must handle the three values in the same order after the version
 * marker.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
	[VToolBoxItem("Invert", "", "Icons.InvertLogic.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.InvertLogic.png", "Zalrafen.Nodes.Design")]
	[Category("Logic"), Small, PropertyBindingTransformer("Input", "Output")]
	public class InvertLogic : VComponent
	{
		#region Interface Properties

		protected VAnyObject _Input;
		[Category("Value"), DefaultValue(null)]
		public object Input
		{
			get { return _Input.Value; }
			set { _Input.SetObjectValue(value); }
		}

		protected VBoolean _TreatLogical;
		/// <summary>
		/// If set to true, the input value will be treated as a Boolean (True or False) value and the inverted result will be true, if the input is false.
		/// </summary>
		[Category("Value"), DefaultValue(false)]
		public bool TreatLogical
		{
			get { return _TreatLogical.Value; }
			set { _TreatLogical.SetValue(value); }
		}

		private VAnyObject _Output;
		[VBindable(VBindableSupport.Read)]
		public object Output
		{
			get { return _Output.Value; }
		}
		#endregion

		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.P0;
			}
		}

		public InvertLogic(VSite site, string name) : base(site, name)
		{
			// Both settings share P0, the group ValidateComponent2 tests, while Output sits in R0,
			// the group it raises.
			_Input = new VAnyObject(BGroup.P0, this, null);
			_TreatLogical = new VBoolean(BGroup.P0, this, false);
			_Output = new VAnyObject(BGroup.R0, this, null);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Deserialize reads version 1 and then the same three objects in this exact order, so
			// reordering either method breaks saved data.
			serializer.WriteVersion(1);
			serializer.Write(_Input);
			serializer.Write(_TreatLogical);
			serializer.Write(_Output);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Input = (VAnyObject)deserializer.ReadObject();
			_TreatLogical = (VBoolean)deserializer.ReadObject();
			_Output = (VAnyObject)deserializer.ReadObject();
		}
		protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(VRenderer renderer, VDevice device, Zalrafen.Kernel.CModel.BGroup groups)
		{
			if ((groups & BGroup.P0) != 0)
			{
				object inputValue = _Input.Value;
				object outputValue = null;

				bool logical = _TreatLogical.Value;
				// In logical mode, null gives true and a bool is negated. A numeric zero gives 1
				// of the same type and any other number gives 0, so int 5 gives 0 and 0.0f gives
				// 1.0f. Any other type gives false.
				if (logical)
				{
					if (inputValue == null)
					{
						outputValue = true;
					}
					else if (inputValue is float)
					{
						outputValue = ((float)inputValue == 0.0f) ? 1.0f : 0.0f;
					}
					else if (inputValue is int)
					{
						outputValue = ((int)inputValue == 0) ? 1 : 0;
					}
					else if (inputValue is bool)
					{
						outputValue = ((bool)inputValue == false) ? true : false;
					}
					else if (inputValue is double)
					{
						outputValue = ((double)inputValue == 0.0) ? 1.0 : 0.0;
					}
					else
					{
						outputValue = false;
					}
				}
				else
				{
					// In arithmetic mode, null and unlisted types leave the output null, and
					// numbers are negated, so int -3 gives 3.
					if (inputValue != null)
					{
						if ((inputValue is float))
						{
							outputValue = -((float)inputValue);
						}
						else if ((inputValue is int))
						{
							outputValue = -((int)inputValue);
						}
						else if ((inputValue is bool))
						{
							outputValue = !((bool)inputValue);
						}
						else if ((inputValue is double))
						{
							outputValue = -((double)inputValue);
						}
						else if (inputValue is float[])
						{
							float[] input = (float[])inputValue;
							// A new array is filled so the caller's input array stays unchanged,
							// for example [1, -2, +Inf] becomes [-1, 2, -Inf].
							float[] output = new float[input.Length];

							for (int i = 0; i < input.Length; i++)
							{
								float f = input[i];

								if (float.IsNaN(f))
									output[i] = float.NaN;
								else if (float.IsPositiveInfinity(f))
									output[i] = float.NegativeInfinity;
								else if (float.IsNegativeInfinity(f))
									output[i] = float.PositiveInfinity;
								else
									output[i] = -f;
							}

							outputValue = output;
						}
					}
				}

				// R0 is added only when SetObjectValue returns true, and the base call then
				// receives the widened group set.
				if (_Output.SetObjectValue(outputValue))
				{
					groups |= BGroup.R0;
				}
			}

			return base.ValidateComponent2(renderer, device, groups);
		}
	}
}

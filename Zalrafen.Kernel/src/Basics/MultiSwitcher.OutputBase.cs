/*
 * Holds the per-output logic of the switcher. Each output owns an operator property, a list of
 * same-typed input properties and one output property, all registered in the owning component's
 * Properties collection. On each validation the generic layer copies the current input values into
 * an array and passes them, with the previous pass's values and the selected operator, to a typed
 * Validate; then it stores them as the new previous values. The float, double, int, bool, string
 * and texture outputs differ only in their operator sets, while the event output fires on method
 * calls instead of computing a value. Serialization writes descriptor tags, and OnDeserialization
 * rebuilds the properties and re-adds them to the owner.
 */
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
	public partial class MultiSwitcher
	{
		#region OutputBase base class

		/// <summary>
		/// Holds the owner, the output's position and the operator selector; the position picks the
		/// letter used in property names and the BGroup pair returned by GetInputBGroup and
		/// GetOutputBGroup.
		/// </summary>
		abstract class OutputBase : IVSerializable, IDeserializationCallback, IDisposable
		{
			/// <summary>
			/// Operator selector stored as an integer; typed subclasses cast its value to their
			/// operator enum, where 0 means Index.
			/// </summary>
			protected VInt32 _operator;
			/// <summary>
			/// Descriptor tag read in Deserialize and held only until OnDeserialization turns it
			/// back into _operator, after which it is null.
			/// </summary>
			VDynamicPropertyDescriptor.SerialisationTag _deser_operator;

			public MultiSwitcher MultiSwitcher
			{
				get;
				private set;
			}

			public int Index
			{
				get;
				private set;
			}

			public abstract int InputCount
			{
				get;
			}

			protected OutputBase(MultiSwitcher multiSwitcher, int index)
			{
				this.MultiSwitcher = multiSwitcher;
				this.Index = index;
			}

			void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
			{
				this.Serialize(serializer, context);
			}

			void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				this.Deserialize(deserializer, context);
			}

			void IDeserializationCallback.OnDeserialization(object sender)
			{
				this.OnDeserialization(sender);
			}

			/// <summary>
			/// Field order must match Deserialize: version, owner, position, operator tag;
			/// subclasses append their own block after this one.
			/// </summary>
			protected virtual void Serialize(ISerializer serializer, StreamingContext context)
			{
				serializer.WriteVersion(1);
				serializer.Write(this.MultiSwitcher);
				serializer.Write(this.Index);
				serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag((VDynamicPropertyDescriptor)this._operator.PropertyDescriptor));
			}

			protected virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				deserializer.ReadVersion(1);
				this.MultiSwitcher = (MultiSwitcher)deserializer.ReadObject();
				this.Index = deserializer.ReadInt32();
				this._deser_operator = (VDynamicPropertyDescriptor.SerialisationTag)deserializer.ReadObject();
			}

			/// <summary>
			/// Runs after the whole graph is read, so the owner's Properties can be used; the
			/// operator is recreated from its tag and registered again with the same sort attribute
			/// CreateOperation gives it.
			/// </summary>
			protected virtual void OnDeserialization(object sender)
			{
				this._operator = (VInt32)this._deser_operator.Create().VProperty;
				this._deser_operator = null;

				this.MultiSwitcher.Properties.Add(this._operator.PropertyDescriptor);
				((VDynamicPropertyDescriptor)this._operator.PropertyDescriptor).AddAttribute(new SortAttribute(0,0));
			}

			/// <summary>
			/// Returns true when the output property's value changed, which lets the owner flag
			/// this output's BGroup; index is the owner's Index property.
			/// </summary>
			public abstract bool Validate(VRenderer renderer, VDevice device, int index);

			public void Dispose()
			{
				this.Dispose(true);
			}

			/// <summary>
			/// Unregisters the operator from the owner before disposing it; subclasses call this
			/// first and then release their inputs and output.
			/// </summary>
			protected virtual void Dispose(bool disposing)
			{
				if (disposing)
				{
					VComponent.SaveRemoveProperty(this.MultiSwitcher.Properties, this._operator.PropertyDescriptor);
					this._operator.Dispose();
				}
			}

			/// <summary>
			/// Called for every output whenever a method of the owner is invoked; only the event
			/// output reacts.
			/// </summary>
			public abstract void InvokeUnnamedMethod(VMethod method, object sender, EventArgs e, int index);

			public abstract void AddInput();

			public abstract void RemoveInput();
		}

		#endregion // OutputBase base class

		#region OutputBase<pType, T, OpType> class

		/// <summary>
		/// Derived Class from OutputBase for typed Operations.
		/// 
		/// You have to implement the following Methods to resolve the actual 
		/// Operation (Calculations):
		/// 
		/// protected abstract bool Validate(T[] values, T[]prevValues, OpType opType, int index);
		/// 
		/// </summary>
		abstract class OutputBase<pType, T, OpType> : OutputBase
			where pType : VProperty
		{
			/// <summary>
			/// Inputs in order; the position in this list is the number in names like B05 and the
			/// position the Index operator selects.
			/// </summary>
			protected List<pType> _inputs;
			protected pType _output;

			/// <summary>
			/// Input values from the previous Validate pass, used by LastChanged; null until the
			/// first pass.
			/// </summary>
			T[] prevValues;
			/// <summary>
			/// Buffer reused between passes and resized to the current input count.
			/// </summary>
			T[] values;

			protected abstract bool Validate(T[] values, T[] prevValues, OpType opType, int index);

			public override int InputCount
			{
				get { return this._inputs.Count; }
			}

			public override bool Validate(VRenderer renderer, VDevice device, int index)
			{
				int inputCount = this._inputs.Count;

				// Resizing keeps the buffer when the count is unchanged; after a RemoveInput it
				// shrinks, so no entries for removed inputs reach the operator.
				Array.Resize(ref this.values, inputCount);

				for (int i = 0 ; i < inputCount ; i++)
				{
					this.values[i] = (T)this._inputs[i].Value;
				}

				// The operator goes through object because it is stored as an integer property;
				// the typed Validate must see last pass's values, so prevValues is updated only
				// after this call.
				bool isValid = Validate(this.values, this.prevValues, (OpType)(object)this._operator.Value, index);

				// prevValues gets its own copy, because sharing the buffer would make every input
				// look unchanged next pass. Example: input 0 goes from 1 to 3, so values[0]=3 and
				// prevValues[0]=1, and LastChanged picks input 0.
				Array.Resize(ref this.prevValues, inputCount);
				Array.Copy(this.values, this.prevValues, inputCount);

				return isValid;
			}

			public override void InvokeUnnamedMethod(VMethod method, object sender, EventArgs e, int index)
			{
			}

			/// <summary>
			/// Creates the operator and output properties; inputs are added later by the owner, so
			/// a fresh output has none.
			/// </summary>
			protected OutputBase(MultiSwitcher multiSwitcher, int index)
				: base(multiSwitcher, index)
			{
				this._inputs = new List<pType>();
				this.CreateOperation();
				this.CreateOutputProperty();
			}

			/// <summary>
			/// Registers the operator as an editable property of the owner, named like AOperation
			/// for position 0, shown as the OpType enum and starting at 0 (Index); it sits in the
			/// output's input BGroup, so changing it re-evaluates this output.
			/// </summary>
			protected void CreateOperation()
			{
				VDynamicPropertyDescriptor pd = new VDynamicPropertyDescriptor(
					MultiSwitcher.GetOperatorPropertyName(this.Index),
					MultiSwitcher.GetInputCategory(this.Index),
					true,
					this._operator = new VInt32(MultiSwitcher.GetInputBGroup(this.Index), MultiSwitcher, 0),
					typeof(OpType),
					0
					);

				this.MultiSwitcher.Properties.Add(pd);
				pd.AddAttribute(new SortAttribute(0, 0));
			}

			/// <summary>
			/// The output property is built with a parameterless constructor, owned by the
			/// switcher, placed in the output BGroup and registered as not editable with value type
			/// T.
			/// </summary>
			protected void CreateOutputProperty()
			{
				this._output = Activator.CreateInstance<pType>();
				this._output.SetOwner(this.MultiSwitcher);
				this._output.SetBGroup(MultiSwitcher.GetOutputBGroup(this.Index));

				this.MultiSwitcher.Properties.Add(new VDynamicPropertyDescriptor(
					MultiSwitcher.GetOutputName(this.Index),
					MultiSwitcher.GetOutputCategory(this.Index),
					false,
					this._output,
					typeof(T)
					));
			}

			/// <summary>
			/// Caps each output at 100 inputs, keeping two-digit names A00 to A99 in line with the
			/// 0 to 99 range of the owner's Index; calls beyond the cap do nothing.
			/// </summary>
			public override void AddInput()
			{
				int inputCount = this._inputs.Count;
				if (inputCount < 100)
				{
					var i = Activator.CreateInstance<pType>();
					i.SetOwner(this.MultiSwitcher);
					i.SetBGroup(GetInputBGroup(this.Index));

					// Registered as editable with default(T), which is 0, false or null depending
					// on T.
					MultiSwitcher.Properties.Add(new VDynamicPropertyDescriptor(
						GetInputName(this.Index, this._inputs.Count),
						MultiSwitcher.GetInputCategory(this.Index),
						true,
						i,
						typeof(T),
						default(T)
						));

					this._inputs.Add(i);
					// Hook runs after the property is registered and listed; the texture output
					// sets its resource type here.
					OnInputAdded(i);
				}
			}

			protected virtual void OnInputAdded(pType _input)
			{
			}

			/// <summary>
			/// Removes only the last input so the remaining names and positions stay contiguous;
			/// does nothing when there are none.
			/// </summary>
			public override void RemoveInput()
			{
				int inputCount = this._inputs.Count;
				if (inputCount > 0)
				{
					// Unregisters before Dispose so the owner never lists a disposed property.
					SaveRemoveProperty(this.MultiSwitcher.Properties, this._inputs[inputCount-1].PropertyDescriptor);
					this._inputs[inputCount-1].Dispose();
					this._inputs.RemoveAt(inputCount-1);
				}
			}

			/// <summary>
			/// Appends a separately versioned block after the base block: one tag array for the
			/// inputs in order, then the output tag.
			/// </summary>
			protected override void Serialize(ISerializer serializer, StreamingContext context)
			{
				base.Serialize(serializer, context);

				serializer.WriteVersion(1);
				serializer.Write(
					this._inputs.Select(p => new VDynamicPropertyDescriptor.SerialisationTag((VDynamicPropertyDescriptor)p.PropertyDescriptor)).ToArray()
					);
				serializer.Write(
					new VDynamicPropertyDescriptor.SerialisationTag((VDynamicPropertyDescriptor)this._output.PropertyDescriptor)
					);
			}

			/// <summary>
			/// Tags are kept as late data rather than turned into properties here, because
			/// recreating a property registers it with the owner, which happens in
			/// OnDeserialization; the read order mirrors Serialize.
			/// </summary>
			protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				base.Deserialize(deserializer, context);

				deserializer.ReadVersion(1);
				deserializer.AddLateData(
					this,
					"inputs",
					(VDynamicPropertyDescriptor.SerialisationTag[])deserializer.ReadObject()
					);
				deserializer.AddLateData(
					this,
					"output",
					(VDynamicPropertyDescriptor.SerialisationTag)deserializer.ReadObject()
					);
			}

			/// <summary>
			/// The base call restores the operator first; then the inputs are recreated in saved
			/// order and the output after them, each re-added to the owner; a late entry that is
			/// absent leaves that part untouched.
			/// </summary>
			protected override void OnDeserialization(object sender)
			{
				base.OnDeserialization(sender);

				VDynamicPropertyDescriptor.SerialisationTag[] ins;
				VDynamicPropertyDescriptor.SerialisationTag i;
				if (((IDeserializer) sender).TryGetLateData(this, "inputs", out ins))
				{
					this._inputs = new List<pType>(ins.Select(t => (pType)t.Create().VProperty).ToArray());
					foreach (var input in this._inputs)
					{
						this.MultiSwitcher.Properties.Add(input.PropertyDescriptor);
					}
				}

				if (((IDeserializer)sender).TryGetLateData(this, "output", out i))
				{
					this._output = (pType)i.Create().VProperty;
					this.MultiSwitcher.Properties.Add(this._output.PropertyDescriptor);
				}
			}

			/// <summary>
			/// Inputs are removed through RemoveInput, last first, so each is unregistered before
			/// it is disposed; the output follows.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);

				if (disposing)
				{
					while(this._inputs.Count > 0)
					{
						this.RemoveInput();
					}

					SaveRemoveProperty(this.MultiSwitcher.Properties, this._output.PropertyDescriptor);

					this._output.Dispose();
				}
			}
		}

		#endregion // OutputBase<pType, T, OpType> class

		#region OutputSingle class

		class OutputSingle : OutputBase<VSingle, float, OpSingle>
		{
			public OutputSingle(MultiSwitcher multiSwitcher, int index)
				: base(multiSwitcher, index)
			{
			}

			/// <summary>
			/// Index picks the input at the owner's Index and reports no change when it is out of
			/// range, e.g. Index 3 with 2 inputs. LastChanged outputs the lowest-numbered input
			/// whose value differs from the previous pass, and does nothing on the first pass or
			/// when nothing changed. The aggregates run over all inputs: 1, 2, 6 give Sum 9, Min 1,
			/// Max 6, Average 3.
			/// </summary>
			protected override bool Validate(float[] values, float[] prevValues, OpSingle opType, int index)
			{
				switch (opType)
				{
					case OpSingle.Index:
						// Index
						if (index >= 0 && index < values.Length)
						{
							return this._output.SetValue(values[index]);
						}
						break;
					case OpSingle.LastChanged:
						// Last Changed
						for (int i = 0; i < values.Length; i++)
						{
							// prevValues.Length > i skips inputs added since the last pass, which
							// have no previous value.
							if (prevValues != null && prevValues.Length > i && values[i] != prevValues[i])
							{
								return this._output.SetValue(values[i]);
							}
						}
						break;
					case OpSingle.Sum:
						return this._output.SetValue(values.Sum());
					case OpSingle.Min:
						return this._output.SetValue(values.Min());
					case OpSingle.Max:
						return this._output.SetValue(values.Max());
					case OpSingle.Average:
						return this._output.SetValue(values.Average());
				}

				return false;
			}
		}

		#endregion // OutputSingle class

		#region OutputDouble class

		/// <summary>
		/// Same operators as the float output, on doubles.
		/// </summary>
		class OutputDouble : OutputBase<VDouble, double, OpDouble>
		{
			public OutputDouble(MultiSwitcher multiSwitcher, int index)
				: base(multiSwitcher, index)
			{
			}

			protected override bool Validate(double[] values, double[] prevValues, OpDouble opType, int index)
			{
				switch (opType)
				{
					case OpDouble.Index:
						// Index
						if (index >= 0 && index < values.Length)
						{
							return this._output.SetValue(values[index]);
						}
						break;
					case OpDouble.LastChanged:
						// Last Changed
						for (int i = 0; i < values.Length; i++)
						{
							if (prevValues != null && prevValues.Length > i && values[i] != prevValues[i])
							{
								return this._output.SetValue(values[i]);
							}
						}
						break;
					case OpDouble.Sum:
						return this._output.SetValue(values.Sum());
					case OpDouble.Min:
						return this._output.SetValue(values.Min());
					case OpDouble.Max:
						return this._output.SetValue(values.Max());
					case OpDouble.Average:
						return this._output.SetValue(values.Average());
				}

				return false;
			}
		}

		#endregion // OutputDouble class

		#region OutputInt32 class

		class OutputInt32 : OutputBase<VInt32, int, OpInt32>
		{
			public OutputInt32(MultiSwitcher multiSwitcher, int index)
				: base(multiSwitcher, index)
			{
			}

			/// <summary>
			/// Index and LastChanged behave as in the float output.
			/// </summary>
			protected override bool Validate(int[] values, int[] prevValues, OpInt32 opType, int index)
			{
				switch (opType)
				{
					case OpInt32.Index:
						// Index
						if (index >= 0 && index < values.Length)
						{
							return this._output.SetValue(values[index]);
						}
						break;
					case OpInt32.LastChanged:
						// Last Changed
						for (int i = 0; i < values.Length; i++)
						{
							if (prevValues != null && prevValues.Length > i && values[i] != prevValues[i])
							{
								return this._output.SetValue(values[i]);
							}
						}
						break;
					// Enumerable.Sum over int is checked, so totals beyond the Int32 range throw
					// OverflowException instead of wrapping.
					case OpInt32.Sum:
						return this._output.SetValue(values.Sum());
					case OpInt32.Min:
						return this._output.SetValue(values.Min());
					case OpInt32.Max:
						return this._output.SetValue(values.Max());
					case OpInt32.Average:
						// The average is a double rounded to even at midpoints: 1 and 2 give 2,
						// and 2 and 3 give 2; Floor gives 1 and 2, Ceiling 2 and 3.
						return this._output.SetValue((int)Math.Round(values.Average()));
					case OpInt32.AverageFloor:
						return this._output.SetValue((int)Math.Floor(values.Average()));
					case OpInt32.AverageCeiling:
						return this._output.SetValue((int)Math.Ceiling(values.Average()));
				}

				return false;
			}
		}

		#endregion // OutputInt32 class

		#region OutputBoolean class

		class OutputBoolean : OutputBase<VBoolean, bool, OpBoolean>
		{
			public OutputBoolean(MultiSwitcher multiSwitcher, int index)
				: base(multiSwitcher, index)
			{
			}

			protected override bool Validate(bool[] values, bool[] prevValues, OpBoolean opType, int index)
			{
				switch (opType)
				{
					case OpBoolean.Index:
						// Index
						if (index >= 0 && index < values.Length)
						{
							return this._output.SetValue(values[index]);
						}
						break;
					case OpBoolean.LastChanged:
						// Last Changed
						for (int i = 0; i < values.Length; i++)
						{
							if (prevValues != null && prevValues.Length > i && values[i] != prevValues[i])
							{
								return this._output.SetValue(values[i]);
							}
						}
						break;
					case OpBoolean.AllOn:
						return this._output.SetValue(values.All(v => v));
					case OpBoolean.AllOff:
						return this._output.SetValue(values.All(v => !v));
					case OpBoolean.AnyOn:
						return this._output.SetValue(values.Any(v => v));
					case OpBoolean.AnyOff:
						return this._output.SetValue(values.Any(v => !v));
					// True only when exactly one input is true: true, false, false gives true, and
					// true, true, false gives false; SingleOff counts false inputs the same way.
					case OpBoolean.SingleOn:
						return this._output.SetValue(values.Where(v => v).Count() == 1);
					case OpBoolean.SingleOff:
						return this._output.SetValue(values.Where(v => !v).Count() == 1);
				}

				return false;
			}
		}

		#endregion // OutputBoolean class

		#region OutputString class

		class OutputString : OutputBase<VString, string, OpString>
		{
			public OutputString(MultiSwitcher multiSwitcher, int index)
				: base(multiSwitcher, index)
			{
			}

			protected override bool Validate(string[] values, string[] prevValues, OpString opType, int index)
			{
				switch (opType)
				{
					case OpString.Index:
						// Index
						if (index >= 0 && index < values.Length)
						{
							return this._output.SetValue(values[index]);
						}
						break;
					case OpString.LastChanged:
						// Last Changed
						for (int i = 0; i < values.Length; i++)
						{
							if (prevValues != null && prevValues.Length > i && values[i] != prevValues[i])
							{
								return this._output.SetValue(values[i]);
							}
						}
						break;
					case OpString.Concat:
						// String.Concat treats null entries as empty, so null inputs simply drop
						// out.
						return this._output.SetValue(String.Concat(values));
					case OpString.Longest:
						// Null counts as length 0; OrderByDescending is stable, so among equal
						// lengths the lowest-numbered input wins, e.g. ab, cd, x gives ab.
						return this._output.SetValue(values.OrderByDescending(s => (s != null) ? s.Length : 0).FirstOrDefault());
					case OpString.Shortest:
						return this._output.SetValue(values.OrderBy(s => (s != null) ? s.Length : 0).FirstOrDefault());
					case OpString.FirstNonEmpty:
						// First non-empty string
						for (int i = 0; i < values.Length; i++)
						{
							if (!String.IsNullOrEmpty(values[i]))
							{
								return this._output.SetValue(values[i]);
							}
						}
						break;
					case OpString.FirstNonEmptyTrimmed:
						// Trimmed First non-empty string
						for (int i = 0; i < values.Length; i++)
						{
							// Whitespace-only inputs are skipped and the chosen one is trimmed:
							// null, "  ", " hi " gives hi; if none qualifies the output keeps its
							// value.
							if (!String.IsNullOrWhiteSpace(values[i]))
							{
								return this._output.SetValue(values[i].Trim());
							}
						}
						break;
				}

				return false;
			}
		}

		#endregion // OutputString class

		#region OutputEvent class

		/// <summary>
		/// Event output: its inputs are callable methods and its output is an event, so there is no
		/// value to compute; it reacts in InvokeUnnamedMethod instead of Validate.
		/// </summary>
		class OutputEvent : OutputBase
		{
			protected List<VDynamicMethod> _inputs;
			protected VDynamicEvent _output;

			public override int InputCount
			{
				get { return this._inputs.Count; }
			}

			public OutputEvent(MultiSwitcher multiSwitcher, int index)
				: base(multiSwitcher, index)
			{
				this._inputs = new List<VDynamicMethod>();
				this.CreateOperation();
				this.CreateOutputEvent();
			}

			protected void CreateOperation()
			{
				VDynamicPropertyDescriptor pd = new VDynamicPropertyDescriptor(
					MultiSwitcher.GetOperatorPropertyName(this.Index),
					MultiSwitcher.GetInputCategory(this.Index),
					true,
					this._operator = new VInt32(MultiSwitcher.GetInputBGroup(this.Index), MultiSwitcher, 0),
					typeof(OpEvent),
					0
					);

				this.MultiSwitcher.Properties.Add(pd);
				pd.AddAttribute(new SortAttribute(0, 0));
			}

			/// <summary>
			/// The output event gets the same name, category and output BGroup a value output
			/// would.
			/// </summary>
			protected void CreateOutputEvent()
			{
				this._output = new VDynamicEvent(MultiSwitcher.GetOutputBGroup(this.Index), this.MultiSwitcher);
				this._output.Name = MultiSwitcher.GetOutputName(this.Index);
				this._output.Category = MultiSwitcher.GetOutputCategory(this.Index);
			}

			public override void AddInput()
			{
				int inputCount = this._inputs.Count;
				// Same 100-input cap as the value outputs; each input method is named like A00 and
				// grouped under the output's letter.
				if (inputCount < 100)
				{
					var i = new VDynamicMethod(GetInputBGroup(this.Index), this.MultiSwitcher);
					i.Name = MultiSwitcher.GetInputName(this.Index, this._inputs.Count);
					i.Category = MultiSwitcher.GetInputCategory(this.Index);

					this._inputs.Add(i);
				}
			}

			public override void RemoveInput()
			{
				int inputCount = this._inputs.Count;
				if (inputCount > 0)
				{
					((IDisposable)this._inputs[inputCount-1]).Dispose();
					this._inputs.RemoveAt(inputCount-1);
				}
			}

			protected override void Serialize(ISerializer serializer, StreamingContext context)
			{
				base.Serialize(serializer, context);

				serializer.WriteVersion(1);
				serializer.Write(this._inputs.ToArray());
				serializer.Write(this._output);
			}

			protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				base.Deserialize(deserializer, context);

				deserializer.ReadVersion(1);
				deserializer.AddLateData(this, "inputs", (VDynamicMethod[])deserializer.ReadObject());
				// The output event is read directly, while the inputs go through late data and are
				// placed in the list in OnDeserialization.
				this._output = (VDynamicEvent)deserializer.ReadObject();
			}

			protected override void OnDeserialization(object sender)
			{
				base.OnDeserialization(sender);

				VDynamicMethod[] ins;
				if (((IDeserializer) sender).TryGetLateData(this, "inputs", out ins))
				{
					this._inputs = new List<VDynamicMethod>(ins);
				}
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);

				if (disposing)
				{
					while (this._inputs.Count > 0)
					{
						this.RemoveInput();
					}

					((IDisposable)this._output).Dispose();
				}
			}

			/// <summary>
			/// Returning false keeps the owner from flagging this output's group.
			/// </summary>
			public override bool Validate(VRenderer renderer, VDevice device, int index)
			{
				return false;
			}

			/// <summary>
			/// Fires only when the invoked method is one of this output's inputs and its position
			/// equals the owner's Index, e.g. Index 1 fires on A01 and ignores A00; the caller's
			/// EventArgs are queued with the firing.
			/// </summary>
			public override void InvokeUnnamedMethod(VMethod method, object sender, EventArgs e, int index)
			{
				if (method is VDynamicMethod)
				{
					int i;
					if ((i = this._inputs.IndexOf((VDynamicMethod)method)) >= 0)
					{
						var op = (OpEvent)this._operator.Value;
						if (op == OpEvent.Index && index == i)
						{
							this._output.EnqueueFire(e);
						}
					}
				}
			}
		}

		#endregion // OutputEvent class

		#region OutputTexture class

		/// <summary>
		/// Inputs and output are resource properties whose type is set to VResTexture: the output's
		/// in the constructor, each input's in OnInputAdded.
		/// </summary>
		class OutputTexture : OutputBase<VResourceProperty, VResTexture, OpTexture>
		{
			public OutputTexture(MultiSwitcher multiSwitcher, int index)
				: base(multiSwitcher, index)
			{
				this._output.ChangeResType(typeof(VResTexture));
			}

			protected override bool Validate(VResTexture[] values, VResTexture[] prevValues, OpTexture opType, int index)
			{
				switch (opType)
				{
					case OpTexture.Index:
						if (index >= 0 && index < values.Length)
						{
							return this._output.SetValue(values[index]);
						}
						break;
					// Unlike the other operators, FirstValid always writes, storing null when no
					// input is non-null and valid, so the output is cleared rather than kept.
					case OpTexture.FirstValid:
						VResTexture v = null;
						for (int i = 0; i < values.Length; i++)
						{
							if (values[i] != null && values[i].IsValid)
							{
								v = values[i];
								break;
							}
						}
						return this._output.SetValue(v);
				}

				return false;
			}

			protected override void OnInputAdded(VResourceProperty _input)
			{
				_input.ChangeResType(typeof(VResTexture));
			}
		}

		#endregion // OutputTexture class
	}
}

/*
 * Computes summary values for an array of doubles: its length, minimum, maximum, whether it holds
 * positive, negative or zero elements, and whether it is null. The input array sits in group A,
 * the only group InputGroups reports, and each result sits in output group a. When validation runs
 * with group A, ValidateComponent2 scans the array once and stores every result through its
 * SetValue. If any of those calls returns true, group a is added to the groups passed to the base
 * class, so consumers of the outputs see a change. Serialize and Deserialize keep every property
 * object in one fixed order under version 1.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;

#pragma warning disable 1591  // no documentation warnings...

namespace Zalrafen.Basics
{
/// <summary>The Double Array Analysis component calculates some properties of an array.</summary>
[MetaData]
public class VDoubleArrayAnalysis : Zalrafen.Kernel.CModel.VComponent
{
	#region Fields
	/// <summary>
	/// The input property object belongs to group A, which is the group ValidateComponent2 tests
	/// before it recomputes anything.
	/// </summary>
	protected VArray<double> _Input = null;
	/// <summary>
	/// These result property objects belong to group a and hold zero or false until the first
	/// validation runs.
	/// </summary>
	protected VInt32 _Length;
	protected VDouble _Min, _Max;
	protected VBoolean _HasPositive, _HasNegative, _HasZero, _IsNull;
	#endregion Fields

	protected override BGroup InputGroups { get { return BGroup.A /* A */; } }
	
	#region Constructor
	public VDoubleArrayAnalysis(VSite site, string name) : base(site, name)
	{
		_Input = new VArray<double>( BGroup.A, this , default(double[]) );
		_Length = new VInt32( BGroup.a, this , 0);
		_Min = new VDouble( BGroup.a, this , 0.0);
		_Max = new VDouble( BGroup.a, this , 0.0);
		_HasPositive = new VBoolean( BGroup.a, this , false);
		_HasNegative = new VBoolean( BGroup.a, this , false);
		_HasZero = new VBoolean( BGroup.a, this , false);
		_IsNull = new VBoolean( BGroup.a, this , false);
	}
	#endregion Constructor

	#region Serialization
	
	/// <summary>
	/// The objects are written in the same order that Deserialize reads them back; the version byte
	/// must match the one Deserialize expects.
	/// </summary>
	protected override void  Serialize(Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
	{
		base.Serialize(serializer, context);
		serializer.WriteVersion((byte)1);
		serializer.Write(_Input);
		serializer.Write(_Length);
		serializer.Write(_Min);
		serializer.Write(_Max);
		serializer.Write(_HasPositive);
		serializer.Write(_HasNegative);
		serializer.Write(_HasZero);
		serializer.Write(_IsNull);
	}

	/// <summary>
	/// The objects written by Serialize are read back in the same order and replace the instances
	/// the constructor created.
	/// </summary>
	protected override void  Deserialize(Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
	{
		base.Deserialize(deserializer, context);
		deserializer.ReadVersion((byte)1);
		_Input = (VArray<double>) deserializer.ReadObject();
		_Length = (VInt32) deserializer.ReadObject();
		_Min = (VDouble) deserializer.ReadObject();
		_Max = (VDouble) deserializer.ReadObject();
		_HasPositive = (VBoolean) deserializer.ReadObject();
		_HasNegative = (VBoolean) deserializer.ReadObject();
		_HasZero = (VBoolean) deserializer.ReadObject();
		_IsNull = (VBoolean) deserializer.ReadObject();
	}
	#endregion Serialization

	#region Properties
	/// <summary>The array whose properties will be analysed.</summary>
	[VCategory("DoubleArray")]
	[DefaultValue(null)]
	[Sort(1, 0)]
	public double[] Input { get { return _Input.Value; } set { _Input.SetValue(value); } }
	 
	/// <summary>The number of elements of the input array.</summary>
	[VCategory("Analysis")]
	[VBindable(VBindableSupport.Source)]
	[Sort(0, 0)]
	public int Length { get { return _Length.Value; } }
	 
	/// <summary>The minimum value of the input array.</summary>
	[VCategory("Analysis")]
	[VBindable(VBindableSupport.Source)]
	[Sort(2, 0)]
	public double Min { get { return _Min.Value; } }
	 
	/// <summary>The maximum value of the input array.</summary>
	[VCategory("Analysis")]
	[VBindable(VBindableSupport.Source)]
	[Sort(3, 0)]
	public double Max { get { return _Max.Value; } }
	 
	/// <summary>
	/// True when at least one element is greater than zero; false for a null or empty array.
	/// </summary>
	[VCategory("Analysis")]
	[VBindable(VBindableSupport.Source)]
	[Sort(4, 0)]
	public bool HasPositive { get { return _HasPositive.Value; } }
	 
	/// <summary>
	/// True when at least one element is less than zero; false for a null or empty array.
	/// </summary>
	[VCategory("Analysis")]
	[VBindable(VBindableSupport.Source)]
	[Sort(5, 0)]
	public bool HasNegative { get { return _HasNegative.Value; } }
	 
	/// <summary>
	/// True when at least one element equals zero, including negative zero, because -0.0 == 0
	/// holds.
	/// </summary>
	[VCategory("Analysis")]
	[VBindable(VBindableSupport.Source)]
	[Sort(6, 0)]
	public bool HasZero { get { return _HasZero.Value; } }
	 
	/// <summary>
	/// True only when the last validation saw a null Input; an empty array gives false here.
	/// </summary>
	[VCategory("Analysis")]
	[VBindable(VBindableSupport.Source)]
	[Sort(7, 0)]
	public bool IsNull { get { return _IsNull.Value; } }
	#endregion Properties

	#region CalcPropagation
	/// <summary>
	/// Nothing is recomputed unless group A is in the requested groups; otherwise the groups go
	/// unchanged to the base class.
	/// </summary>
	protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
	{

		if((groups & BGroup.A) != 0)
		{
			var input = _Input.Value;
			bool changed = false;

			// A null array gives length 0, IsNull true, all three flags false, and Min and Max set
			// to the int extremes converted to double.
			if(input == null)
			{

				changed |= _Length.SetValue(0);
				changed |= _Min.SetValue(Int32.MaxValue);
				changed |= _Max.SetValue(Int32.MinValue);
				changed |= _HasPositive.SetValue(false);
				changed |= _HasNegative.SetValue(false);
				changed |= _HasZero.SetValue(false);
				changed |= _IsNull.SetValue(true);

			}
			else
			{
				changed |= _Length.SetValue(input.Length);
				changed |= _IsNull.SetValue(false);

				// Min and Max start at the opposite extremes so the first element replaces both.
				// An empty but non-null array keeps these starting values: Min = Double.MaxValue
				// and Max = Double.MinValue, the most negative double.
				double min = Double.MaxValue;
				double max = Double.MinValue;
				bool hasPos = false;
				bool hasNeg = false;
				bool hasZero = false;

				for(int n = input.Length, i = 0; i < n; i++)
				{
					var zw = input[i];

					// Each element sets at most one flag. A NaN element fails all three tests and
					// both comparisons below, so it affects neither a flag nor Min or Max. For
					// example, {-2, 0, 3} sets all three flags, with Min -2 and Max 3.
					if(zw == 0)
						hasZero = true;
					else if(zw > 0)
						hasPos = true;
					else if(zw < 0)
						hasNeg = true;

					if(zw < min) min = zw;
					if(zw > max) max = zw;
				}
				// The results are written only after the loop, so each SetValue runs once per
				// validation and its return value is ORed into changed.
				changed |= _Min.SetValue(min);
				changed |= _Max.SetValue(max);
				changed |= _HasPositive.SetValue(hasPos);
				changed |= _HasNegative.SetValue(hasNeg);
				changed |= _HasZero.SetValue(hasZero);

			}
			// Adding group a is the signal that tells dependents one or more outputs now hold a
			// new value.
			if(changed)
				groups |= BGroup.a;
		}

		return base.ValidateComponent2(renderer, device, groups);
	}
	#endregion CalcPropagation
}
}

#pragma warning restore 1591

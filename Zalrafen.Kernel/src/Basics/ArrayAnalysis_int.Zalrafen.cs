/*
 * Computes summary values for an int array: length, minimum, maximum, positive, negative and zero
 * flags, and a null flag. Input lives in group A and the results in group a. ValidateComponent2
 * recomputes only when group A is requested, scanning the array once and ORing every SetValue
 * result. If any result changed, it adds group a before handing over to the base class. Serialize
 * and Deserialize persist all property objects in one order under version 1.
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
/// <summary>The Int Array Analysis component calculates some properties of an array.</summary>
[MetaData]
public class VIntArrayAnalysis : Zalrafen.Kernel.CModel.VComponent
{
	#region Fields
	/// <summary>
	/// The input property object is in group A, the group listed by InputGroups and tested in
	/// ValidateComponent2.
	/// </summary>
	protected VArray<int> _Input;
	/// <summary>
	/// The result property objects are in group a and stay at 0 or false until the first
	/// validation.
	/// </summary>
	protected VInt32 _Length, _Min, _Max;
	protected VBoolean _HasPositive, _HasNegative, _HasZero, _IsNull;
	#endregion

	protected override BGroup InputGroups { get { return BGroup.A /* A */; } }
	
	#region Constructor

	public VIntArrayAnalysis(VSite site, string name) : base(site, name)
	{
		_Input = new VArray<int>( BGroup.A, this , default(int[]) ) ;
		_Length = new VInt32( BGroup.a, this , 0) ;
		_Min = new VInt32( BGroup.a, this , 0) ;
		_Max = new VInt32( BGroup.a, this , 0) ;
		_HasPositive = new VBoolean( BGroup.a, this , false) ;
		_HasNegative = new VBoolean( BGroup.a, this , false) ;
		_HasZero = new VBoolean( BGroup.a, this , false) ;
		_IsNull = new VBoolean( BGroup.a, this , false) ;

	}

	#endregion // Constructor

	#region Serialization
	
	/// <summary>
	/// The write order must stay the same as the read order in Deserialize, and both sides use
	/// version byte 1.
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
	/// The objects are read back in the order Serialize wrote them and replace the constructor's
	/// instances.
	/// </summary>
	protected override void  Deserialize(Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
	{
		base.Deserialize(deserializer, context);
		deserializer.ReadVersion((byte)1);
		_Input = (VArray<int>) deserializer.ReadObject();
		_Length = (VInt32) deserializer.ReadObject();
		_Min = (VInt32) deserializer.ReadObject();
		_Max = (VInt32) deserializer.ReadObject();
		_HasPositive = (VBoolean) deserializer.ReadObject();
		_HasNegative = (VBoolean) deserializer.ReadObject();
		_HasZero = (VBoolean) deserializer.ReadObject();
		_IsNull = (VBoolean) deserializer.ReadObject();
	}

	#endregion // Serialization

	#region Properties

	/// <summary>The array whose properties will be analysed.</summary>
	[VCategory("IntArray")]
	[DefaultValue(null)]
	[Sort(1, 0)]
	public int[] Input { get { return _Input.Value; } set { _Input.SetValue(value); } }
	 
	/// <summary>The number of elements of the input array.</summary>
	[VCategory("Analysis")]
	[VBindable(VBindableSupport.Source)]
	[Sort(0, 0)]
	public int Length { get { return _Length.Value; } }
	 
	/// <summary>The minimum value of the input array.</summary>
	[VCategory("Analysis")]
	[VBindable(VBindableSupport.Source)]
	[Sort(2, 0)]
	public int Min { get { return _Min.Value; } }
	 
	/// <summary>The maximum value of the input array.</summary>
	[VCategory("Analysis")]
	[VBindable(VBindableSupport.Source)]
	[Sort(3, 0)]
	public int Max { get { return _Max.Value; } }
	 
	/// <summary>
	/// True when any element is greater than zero.
	/// </summary>
	[VCategory("Analysis")]
	[VBindable(VBindableSupport.Source)]
	[Sort(4, 0)]
	public bool HasPositive { get { return _HasPositive.Value; } }
	 
	/// <summary>
	/// True when any element is less than zero.
	/// </summary>
	[VCategory("Analysis")]
	[VBindable(VBindableSupport.Source)]
	[Sort(5, 0)]
	public bool HasNegative { get { return _HasNegative.Value; } }
	 
	/// <summary>
	/// True when any element equals zero.
	/// </summary>
	[VCategory("Analysis")]
	[VBindable(VBindableSupport.Source)]
	[Sort(6, 0)]
	public bool HasZero { get { return _HasZero.Value; } }
	 
	/// <summary>
	/// Distinguishes a null Input from an empty one, since both report Length 0 and the same Min
	/// and Max.
	/// </summary>
	[VCategory("Analysis")]
	[VBindable(VBindableSupport.Source)]
	[Sort(7, 0)]
	public bool IsNull { get { return _IsNull.Value; } }
	
	#endregion // Properties

	#region CalcPropagation
	/// <summary>
	/// Recomputes only when group A is requested, then passes the possibly widened groups to the
	/// base class.
	/// </summary>
	protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
	{

		if((groups & BGroup.A) != 0)
		{
			var input = _Input.Value;
			bool changed = false;

			// A null array gets Length 0, IsNull true, no flags, Min = Int32.MaxValue and Max =
			// Int32.MinValue.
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

				// An empty non-null array never enters the loop and keeps these starting values.
				// That matches the null case except for IsNull.
				int min = Int32.MaxValue;
				int max = Int32.MinValue;
				bool hasPos = false;
				bool hasNeg = false;
				bool hasZero = false;

				for(int n = input.Length, i = 0; i < n; i++)
				{
					var zw = input[i];

					// Each element sets exactly one flag, because every int is zero, positive or
					// negative. For example, {5, -1, 7} gives HasPositive and HasNegative, no
					// HasZero, Min -1 and Max 7.
					if(zw == 0)
						hasZero = true;
					else if(zw > 0)
						hasPos = true;
					else if(zw < 0)
						hasNeg = true;

					if(zw < min) min = zw;
					if(zw > max) max = zw;
				}
				// Each result is set once after the scan; its SetValue return is ORed into
				// changed.
				changed |= _Min.SetValue(min);
				changed |= _Max.SetValue(max);
				changed |= _HasPositive.SetValue(hasPos);
				changed |= _HasNegative.SetValue(hasNeg);
				changed |= _HasZero.SetValue(hasZero);

			}
			// Group a is added only when some output changed, so unchanged results do not trigger
			// downstream work.
			if(changed)
				groups |= BGroup.a;
		}

		return base.ValidateComponent2(renderer, device, groups);
	}
	
	#endregion // CalcPropagation
}
}

#pragma warning restore 1591

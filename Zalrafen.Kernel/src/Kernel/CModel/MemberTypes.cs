using System;
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>What a member is as an interface of its container.</summary>
	public enum VInterfaceMemberType
	{
		None = 0,
		PropertyInput = 1,
		PropertyOutput = 2,
		Method = 3,
		Event = 4,
	}

	/// <summary>The state of a member towards the interface of its container.</summary>
	public enum VInterfaceMemberStatus
	{
		/// <summary>Not part of an interface.</summary>
		No = 0,
		None = No,
		/// <summary>An interface member connected to an inner member.</summary>
		Connected,
		/// <summary>An interface member without an inner member.</summary>
		Disconnected,
		/// <summary>A proxy of an inner member on the container.</summary>
		Proxy,
		/// <summary>An inner member that fills an interface.</summary>
		Member,
		NotMember,
		NotInterface,
		Incorporated,
		Free,
		Disabled,
	}

	/// <summary>How a property binding gets the target's value from the source's.</summary>
	public enum VPropertyBindMethod
	{
		/// <summary>No conversion possible: the binding is refused.</summary>
		None = 0,
		/// <summary>Same type: the value is taken as it is.</summary>
		Direct,
		/// <summary>The source's value is an instance of the target's type.</summary>
		AsType,
		Cast,
		Convert,
		TryConvert,
		ToBoolean,
		FromBoolean,
	}

	/// <summary>How a member can be extracted into a node of its own.</summary>
	[Flags]
	public enum MemberExtractionType
	{
		None = 0,
		Content = 1,
		Hierarchy = 2,
		PerInstance = 4,
		AllMembers = 8,
	}

	/// <summary>The wave form of a low frequency oscillator (<see cref="Lfo"/>); stored as a byte.</summary>
	public enum LfoType : byte
	{
		Linear,
		Triangle,
		Sine,
		HalfSine,
		Cosine,
		HalfCosine,
		Sqare,
		Noise,
		Infinite,
		ConstMin,
		ConstMax,
	}

	/// <summary>Why a node must not be optimized away.</summary>
	public enum OptimzationBanReason
	{
		Misc,
		Rendering,
		Sender,
		HierarchyLogic,
	}

	/// <summary>A member whose value can be set (returns whether the value changed).</summary>
	public interface ISetValue<T>
	{
		bool SetValue(T value);
	}

	/// <summary>Marks components that are not counted as nodes of a scene (containers, roots).</summary>
	public interface IDoNotCount
	{
	}

	/// <summary>How the property editor shows a value between a minimum and a maximum; Unset (the default) leaves it to MinMaxAttribute.</summary>
	public enum MinMaxDisplayMode
	{
		Unset,
		None,
		Bar,
		Line,
		Stripe,
		Numeric,
		Slider,
		Spinner,
		Text,
		OneZeroOne,
	}
}

namespace Zalrafen.Kernel
{
	/// <summary>
	/// Lists a class (and what derives from it) in the object browser, under a category and a name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
	public class JuicyObjectAttribute : Attribute
	{
		public Type BaseType { get; }
		public string Category { get; }
		public string Name { get; }

		public JuicyObjectAttribute(Type baseType, string category, string name)
		{
			BaseType = baseType;
			Category = category;
			Name = name;
		}
	}
}

using System;

namespace Zalrafen.Kernel
{
	/// <summary>
	/// A disposable object that tells whether it is disposed and when.
	/// </summary>
	public interface IDisposableEx : IDisposable
	{
		bool IsDisposed { get; }
		event EventHandler Disposed;
	}
}

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// Which ends of a binding a property supports: source (output), target (input), both, or none.
	/// NotBindable marks a property that can't even be exposed.
	/// </summary>
	[Flags]
	public enum VBindableSupport
	{
		None = 0,
		Source = 1,
		Target = 2,
		Both = Source | Target,
		NotBindable = 4,
	}

	/// <summary>
	/// Marks a component that generates values by itself (timers, oscillators, inputs): the module
	/// invalidates its per-frame group (BGroup.Z) every frame.
	/// </summary>
	public interface IValueGenerator
	{
	}

	/// <summary>
	/// How far a container is locked against editing (saved as a byte). Level0, the default, leaves
	/// it open; Level2 can't be unlocked; Zero and Level5 are shown with a hint to act on it.
	/// </summary>
	public enum Substance : byte
	{
		Level0 = 0,
		Level1 = 1,
		Level2 = 2,
		Level5 = 5,
		Zero = 6,
	}
}

namespace Zalrafen.Kernel
{
	/// <summary>
	/// Marks the flags of an enum that form one group inside a larger flags enum: the group's
	/// <see cref="Mask"/>, and whether its values exclude each other.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public partial class GroupFlagsAttribute : Attribute
	{
		public int Mask { get; }
		public bool Exclusive { get; }
		public string DisplayName { get; set; }

		public GroupFlagsAttribute(int mask, bool exclusive)
		{
			Mask = mask;
			Exclusive = exclusive;
		}
	}

	/// <summary>
	/// Names the group of flags given by <see cref="Mask"/> in a flags enum.
	/// </summary>
	[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Class, AllowMultiple = true)]
	public class GroupNameAttribute : Attribute
	{
		public int Mask { get; }
		public string GroupName { get; }

		public GroupNameAttribute(int mask, string groupName)
		{
			Mask = mask;
			GroupName = groupName;
		}
	}

	/// <summary>Where a setting is shown.</summary>
	[Flags]
	public enum SettingFlags
	{
		None = 0,
		DesignerOnly = 1,
		Hidden = 2,
	}

	/// <summary>
	/// Name, visibility and sort order of a setting.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public class SettingFlagsAttribute : Attribute
	{
		public string Name { get; }
		public SettingFlags Flags { get; }
		public int Sort { get; }

		public SettingFlagsAttribute(string name, SettingFlags flags, int sort)
		{
			Name = name;
			Flags = flags;
			Sort = sort;
		}

		public SettingFlagsAttribute(string name, SettingFlags flags) : this(name, flags, 0) { }
	}
}

namespace Zalrafen.Designer.Shared
{
	/// <summary>
	/// Names the icon (from the application's icon set) shown for a method, event or command.
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
	public class ManagedIconAttribute : Attribute
	{
		public string IconName { get; }

		public ManagedIconAttribute(string iconName)
		{
			IconName = iconName;
		}
	}
}

using System;

namespace Zalrafen.Basics
{
	/// <summary>
	/// A gesture behavior by preset name (resolved through the presets), with the behavior that
	/// stands for it. The default value has neither name nor behavior.
	/// </summary>
	public struct VGestureBehaviorRef : IEquatable<VGestureBehaviorRef>
	{
		private readonly string name;
		private readonly VGestureBehavior behavior;

		public VGestureBehaviorRef(string name, VGestureBehavior behavior)
		{
			this.name = name;
			this.behavior = behavior;
		}

		public VGestureBehaviorRef(VGestureBehavior behavior) : this(null, behavior)
		{
		}

		public string Name { get { return name; } }
		public VGestureBehavior Behavior { get { return behavior; } }
		public bool HasName { get { return !string.IsNullOrEmpty(name); } }
		public bool HasBehavior { get { return behavior != null; } }

		/// <summary> The same name with a copy of the behavior. </summary>
		public VGestureBehaviorRef Clone()
		{
			return new VGestureBehaviorRef(name, behavior != null ? behavior.Clone() : null);
		}

		/// <summary> Equal names (in any casing, as preset names are) and equal behavior values. </summary>
		public bool Equals(VGestureBehaviorRef other)
		{
			if(!string.Equals(name, other.name, StringComparison.InvariantCultureIgnoreCase))
				return false;
			if(behavior == null || other.behavior == null)
				return behavior == other.behavior;
			return behavior.ToString() == other.behavior.ToString();
		}

		public override bool Equals(object obj)
		{
			return obj is VGestureBehaviorRef && Equals((VGestureBehaviorRef)obj);
		}

		public override int GetHashCode()
		{
			return name != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(name) : 0;
		}

		public override string ToString()
		{
			return HasName ? name : (behavior != null ? behavior.ToString() : "");
		}
	}
}

/*
 * Abstract named preset that applies settings to a PropertyGroup and can be wrapped with an action
 * to run before them.
 */
using System;

namespace Zalrafen.Kernel.CModel
{
	public abstract class PropertyGroupPreset
	{
		public string Key { get; private set; }

		public PropertyGroupPreset(string key)
		{
			this.Key = key;
		}

		public abstract void Apply(PropertyGroup pg);

		public abstract PropertyGroupPreset WithPreAction(Action<PropertyGroup> preAction);
	}
}

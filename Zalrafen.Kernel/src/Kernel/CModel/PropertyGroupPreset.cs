/*
 * Named presets that set up a PropertyGroup. The base class exposes the key, the target group type
 * and Apply; the generic class keeps a typed apply action and an optional pre-action.
 * WithPreAction builds a new preset with the same key and apply action, so the original stays
 * unchanged. Apply acts only on groups of type T and silently ignores all others.
 */
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// Use this class on descriptors that can be chosen by <see cref="PropertyGroupOptionAttribute"/> and <see cref="UiPropertyGroup"/>
    /// </summary>
    public abstract class PropertyGroupPreset
    {
        public string Key { get; private set; }

        /// <summary>
        /// Localizable(false) marks the key as an identifier, not text to translate.
        /// </summary>
        protected PropertyGroupPreset([Localizable(false)] string key)
        {
            Key = key;
        }

        public abstract void Apply(PropertyGroup pg);
        public abstract PropertyGroupPreset WithPreAction(System.Action<PropertyGroup> preAction);
        /// <summary>The group type the preset is made for.</summary>
        public abstract System.Type GroupType { get; }
    }

    public class PropertyGroupPreset<T> : PropertyGroupPreset
        where T : PropertyGroup
    {
        System.Action<PropertyGroup> preAction;
        System.Action<T> applyAction;
        public PropertyGroupPreset([Localizable(false)] string key, System.Action<T> applyAction) : base(key)
        {
            this.applyAction = applyAction;
        }
        public override PropertyGroupPreset WithPreAction(System.Action<PropertyGroup> preAction)
            => new PropertyGroupPreset<T>(this, preAction);

        public override System.Type GroupType => typeof(T);

        /// <summary>
        /// Only the given pre-action is kept; any pre-action already on the source preset is
        /// dropped, not chained.
        /// </summary>
        public PropertyGroupPreset(PropertyGroupPreset<T> from, System.Action<PropertyGroup> preAction) : base(from.Key)
        {
            this.preAction = preAction;
            this.applyAction = from.applyAction;
        }

        public override void Apply(PropertyGroup _pg)
        {
            // A group of another type, or null, makes this call do nothing.
            if (_pg is T pg)
            {
                // The pre-action runs before the typed apply action, and either one may be null
                // and is then skipped.
                this.preAction?.Invoke(pg);
                this.applyAction?.Invoke(pg);
            }
        }
    }
}

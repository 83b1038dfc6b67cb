using System;
using System.Reflection;

namespace Zalrafen.Kernel.CModel
{
    public class UiPropertyGroup : PropertyGroup
    {
        public override string DisplayName { get { return null; } }
        public override string StaticName { get { return null; } }

        protected UiPropertyGroup() : base(false)
        {
        }

        #region Static part
        /// <summary>
        /// Looks up the private static field by name on the given closed type. It returns null for
        /// any type without a "SingletonImpl" field of type UiPropertyGroupImpl, and callers then
        /// do nothing.
        /// </summary>
        public static UiPropertyGroupImpl Implementation(Type t)
        {
            return t.GetField("SingletonImpl", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as UiPropertyGroupImpl;
        }

        public static UiPropertyGroupDetails GetUiDetails(Type t, IGroupProperty groupProperty)
        {
            // Returns null when the type has no implementation.
            return Implementation(t)?.GetUiDetails(groupProperty);
        }

        public static void Execute(Type t, IGroupProperty groupProperty, Action<Type, PropertyGroupPreset, bool> selectedAction)
        {
            Implementation(t)?.Execute(groupProperty, selectedAction);
        }
        #endregion
    }

    /// <summary>
    /// Each closed generic type gets its own static field, so there is one T instance per
    /// implementation type. Implementation(Type) reads it by reflection, so the field name must
    /// stay "SingletonImpl".
    /// </summary>
    public sealed class UiPropertyGroup<T> : UiPropertyGroup
        where T : UiPropertyGroupImpl, new()
    {
        /// <summary>
        /// Created when the closed type is first initialized, not per group instance.
        /// </summary>
        private static T SingletonImpl = new T();

        public UiPropertyGroup() : base() { }
    }

    /// <summary>
    /// Use this class as implementation for the <see cref="UiPropertyGroup"/> singleton usages
    /// </summary>
    public abstract class UiPropertyGroupImpl
    {
        /// <summary>
        /// Return the GUI-representation of the group.
        /// </summary>
        public abstract UiPropertyGroupDetails GetUiDetails(IGroupProperty groupProperty);

        /// <summary>
        /// Use this method to change the current groupProperty when the UI calls to <see cref="UiPropertyGroup.Execute(Type, IGroupProperty, Action{Type, PropertyGroupPreset, bool})"/>
        /// </summary>
        public abstract void Execute(IGroupProperty groupProperty, Action<Type, PropertyGroupPreset, bool> selectedAction);
    }

    /// <summary>
    /// GUI data for a <see cref="UiPropertyGroup"/>
    /// </summary>
    public class UiPropertyGroupDetails
    {
        /// <summary>
        /// Display Text ala ToolStripItem
        /// </summary>
        public string Text { get; set; }

        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        /// <summary>
        /// Tooltip to show on mouse over
        /// </summary>
        public string Tooltip { get; set; }
    }
}

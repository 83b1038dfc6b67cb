using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// This attribute marks a PropertyGroup member and indicates a list of types that should be available for selection in the UI.
    /// <para />
    /// When the <see cref="NullLabel"/> is not null, an empty group option will be created and this label is displayed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class PropertyGroupOptionAttribute : Attribute
    {
        public string NullLabel { get; private set; }
        private string en_nullLabel;
        private string loca_nullLabel;
        public string NullLabelLoca
        {
            get
            {
                if (en_nullLabel != NullLabel)
                {
                    en_nullLabel = NullLabel;
                    // Caches the translation per source label, so LocalizeMembers runs again only
                    // when NullLabel differs from the last one translated. Without a localizer,
                    // the untranslated label is returned.
                    loca_nullLabel = VComponent.LocalizeMembers?.Invoke(NullLabel) ?? NullLabel;
                }
                return loca_nullLabel;
            }
        }
        public Type[] Types { get; private set; }
        /// <summary>
        /// Unlike Types, this can be set in the attribute declaration.
        /// </summary>
        public Type[] Singletons { get; set; }

        /// <summary>
        /// <para>Add 'breaks' in the ToolStrip menu per well defined grouping of method signature</para>
        /// <list type="bullet">
        /// <item>
        /// <term>"assembly"</term>
        /// <description> Break for each new entry from another assembly</description>
        /// </item>
        /// <item>
        /// <term>"namespace"</term>
        /// <description> Break for each new entry with a different namespace than the last one</description>
        /// </item>
        /// <item>
        /// <term>"typename"</term>
        /// <description> Break for each new entry starting with a different first letter of Type.Name</description>
        /// </item>
        /// </list> <para />
        /// Everything else is interpreted as 'default'. In this case, break when using a character that is neither alphanumeric nor a dash at the current Type.Name position.
        /// </summary>
        public string Breaks { get; set; }
        public string Label { get; set; }
        private string en_label;
        private string loca_label;
        public string LabelLoca
        {
            get
            {
                // Same cache as NullLabelLoca: translates again only after Label changes. A null
                // Label yields null because en_label starts null.
                if (en_label != Label)
                {
                    en_label = Label;
                    loca_label = VComponent.LocalizeMembers?.Invoke(Label) ?? Label;
                }
                return loca_label;
            }
        }

        /// <summary>
        /// Presented as disabled in the UI
        /// </summary>
        public bool UIDisabled { get; set; }
        public bool NoIcons { get; set; }

        /// <summary>
        /// Display Style for popup menu.
        /// </summary>
        public System.Windows.Forms.ToolStripItemDisplayStyle TableLayout { get; set; }

        /// <summary>
        /// Default  is 16
        /// </summary>
        public int ImageSize { get; set; } = 16;

        /// <summary>
        /// Without a null label, no empty option is offered.
        /// </summary>
        public PropertyGroupOptionAttribute(params Type[] types)
        {
            Types = types;
        }

        public PropertyGroupOptionAttribute(string nullLabel, params Type[] types)
        {
            NullLabel = nullLabel;
            Types = types;
        }

        /// <summary>
        /// Yields typeof(string) first as the marker for the empty option, but only when NullLabel
        /// is set. A null Types array yields nothing further.
        /// </summary>
        public IEnumerable<Type> GetTypeEnumerator()
        {
            if (NullLabel != null)
                yield return typeof(string);
            if (Types != null)
                foreach (var subType in Types)
                    yield return subType;
        }
    }

    /// <summary>
    /// A component that chooses the group options of its own properties: what it returns for a
    /// property takes the place of the property's PropertyGroupOptionAttribute; null keeps that.
    /// </summary>
    public interface IPropertyGroupOptionOverride
    {
        PropertyGroupOptionAttribute GetPropertyGroupOptionAttribute(VPropertyDescriptor vpd);
    }
}

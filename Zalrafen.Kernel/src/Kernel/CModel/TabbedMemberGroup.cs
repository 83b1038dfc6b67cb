/*
 * Groups members into tabs where only one tab is meant to show at a time. A group counts as
 * effectless when every member has an effectless value, and hiding a group hides each of its
 * members. FindActiveTab picks the first group that is not effectless, and ActivateTab hides every
 * group except the chosen one.
 */
using System.ComponentModel;
using System.Linq;

namespace Zalrafen.Kernel.CModel
{
    public class TabbedMemberGroup
    {
        #region Properties

        public IMember[] Members { get; private set; }

        public string Label { get; private set; }

        public string IconNameNormal { get; private set; }

        public string IconNameEffectless { get; private set; }

        /// <summary>
        /// All returns true for an empty Members array, so an empty group counts as effectless and
        /// also reports Hidden as true.
        /// </summary>
        public bool HasEffectlessValue { get { return Members.All(m => m.HasEffectlessValue); } }

        public bool Hidden
        {
            get { return Members.All(m => m.Hidden); }
            set
            {
                foreach (IMember m in Members)
                    m.Hidden = value;
            }
        }

        #endregion

        #region Constructor(s)

        public TabbedMemberGroup(string label, [Localizable(false)] string icon, [Localizable(false)] string iconEffectless, params IMember[] member)
        {
            Members = member;
            Label = label;
            IconNameNormal = icon;
            IconNameEffectless = iconEffectless;
        }

        #endregion
    }

    internal static class TabbedMembersExt
    {
        #region Methods

        public static int? FindActiveTab(this ITabbedMembers tabbedMembers)
        {
            int i = 0;
            foreach (var g in tabbedMembers.Groups)
            {
                if (!g.HasEffectlessValue)
                    return i;

                i++;
            }

            // Null when there are no groups or every group is effectless.
            return null;
        }

        public static int? ActivateTab(this ITabbedMembers tabbedMembers, int? index)
        {
            int i = 0;

            int? activeIndex = null;

            foreach (var g in tabbedMembers.Groups)
            {
                if (i == index)
                    activeIndex = i;

                // With a null or out-of-range index, i != index holds for every group, so all
                // groups are hidden and null is returned.
                g.Hidden = i != index;
                i++;
            }

            return activeIndex;
        }

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace Zalrafen.Kernel
{
    /// <summary>
    /// Contains Help Information about a class/enum/flags or its members.
    /// </summary>
    public class HelpInfo : ICloneable
    {
        /// <summary>
        /// All help attributes of this info.
        /// </summary>
        public IEnumerable<HelpAttribute> HelpAttributes { get { return help; } }

        /// <summary>
        /// Hides every tagged entry whose tag matches the supplied predicate.
        /// </summary>
        public void HideEntries(Predicate<string> hideEntryByTag)
        {
            if (help?.Count > 0)
            {
                // Every entry is reassigned, so entries hidden by an earlier call that no longer
                // match become visible again. Untagged entries, or any call with a null predicate,
                // leave entries visible.
                foreach (HelpAttribute ha in help)
                    ha.Hidden = ha.Tag != null && hideEntryByTag != null && hideEntryByTag(ha.Tag);
            }
        }

        /// <summary>
        /// Makes all entries visible again.
        /// </summary>
        public void ShowAllEntries()
        {
            if (help?.Count > 0)
            {
                foreach (HelpAttribute ha in help)
                    ha.Hidden = false;
            }
        }

        /// <summary>
        /// True if no help attributes are available.
        /// </summary>
        public bool IsEmpty { get { return !(help?.Count > 0); } }

        /// <summary>
        /// Order matters: low-priority entries go in at index 0 and high-priority ones at the end.
        /// GetDescription keeps the first non-empty value found from index 0. IsEmpty counts hidden
        /// entries too.
        /// </summary>
        private List<HelpAttribute> help = new List<HelpAttribute>();

        /// <summary>
        /// Create a new HelpInfo
        /// </summary>
        public HelpInfo() { }

        /// <summary>
        /// Create a new HelpInfo with the supplied attribute
        /// </summary>
        public HelpInfo(HelpAttribute ha) { if (ha != null) help.Add(ha); }

        /// <summary>
        /// Create a new HelpInfo with the supplied attribute(s)
        /// </summary>
        public HelpInfo(HelpAttribute[] ha) { if (ha != null) help.AddRange(ha); }

        /// <summary>
        /// Insert new HelpInfo with lower priority.
        /// </summary>
        public void InsertLowPriority(HelpAttribute ha) { if (ha != null) help.Insert(0, ha); }

        /// <summary>
        /// Insert new HelpInfo with lower priority.
        /// </summary>
        public void InsertLowPriority(HelpInfo hi) { if (hi != null && hi.help.Count > 0) help.InsertRange(0, hi.help); }
        
        /// <summary>
        /// Append new HelpInfo with higher priority.
        /// </summary>
        public void InsertHighPriority(HelpAttribute ha) { if (ha != null) help.Add(ha); }

        /// <summary>
        /// Simple debug output.
        /// </summary>
        [Localizable(false)]
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            foreach (HelpAttribute hit in help)
                sb.AppendFormat("{0}: {1}\r\n", global::SR.HelpInfo_Available_Help, hit);

            return sb.ToString();
        }

        /// <summary>
        /// Returns the title of the HelpDescriptionAttribute or an empty string.
        /// </summary>
        /// <returns></returns>
        public string GetTitle()
        {
            string title, description;
            System.Drawing.Image image;
            bool moreHelpAvailable;
            // The result is null, not an empty string, when no description attribute has a
            // non-empty title.
            GetDescription(out title, out description, out image, out moreHelpAvailable);
            return title;
        }

        public string GetDescription(out string title)
        {
            string description;
            System.Drawing.Image image;
            bool moreHelpAvailable;
            GetDescription(out title, out description, out image, out moreHelpAvailable);
            return description;
        }

        /// <summary>
        /// Each output is filled independently, so title and description may come from different
        /// attributes. Hidden is not consulted. moreHelpAvailable is true if any other kind of help
        /// attribute is present.
        /// </summary>
        public void GetDescription(out string title, out string description, out System.Drawing.Image image, out bool moreHelpAvailable)
        {
            moreHelpAvailable = false;
            title = null;
            description = null;
            image = null;

            for (int i = 0; i < help.Count; i++)
            {
                HelpDescriptionAttribute hda = help[i] as HelpDescriptionAttribute;

                if (hda != null)
                {
                    if ((title == null) && (!string.IsNullOrEmpty(hda.Title)))
                        title = hda.Title;
                    if ((description == null) && (!string.IsNullOrEmpty(hda.Description)))
                        description = hda.Description;
                    // A null Image leaves the slot open for a later attribute.
                    if (image == null)
                        image = hda.Image;
                }
                else
                {
                    moreHelpAvailable = true;
                }
            }
        }

        /// <summary>
        /// Description attributes are left out unless includeDescription is set, and scene
        /// attributes need an open project. Hidden is not consulted. The result is an empty array,
        /// never null.
        /// </summary>
        public HelpAttribute[] CollectHelp(bool haveOpenProject, bool includeDescription)
        {
            List<HelpAttribute> attributes = new List<HelpAttribute>();

            if ((help != null) && (help.Count > 0))
            {
                foreach (HelpAttribute ha in help)
                {
                    if (includeDescription || !(ha is HelpDescriptionAttribute))
                        if (!(ha is HelpSceneAttribute) || haveOpenProject)
                            attributes.Add(ha);
                }
            }

            return attributes.ToArray();
        }

        object ICloneable.Clone() { return Clone(); }

        /// <summary>
        /// Clone this object and all HelpAttributes
        /// </summary>
        public HelpInfo Clone()
        {
            // Only the list is copied; the attribute instances, with their Tag and Hidden values,
            // stay shared with this object.
            return new HelpInfo(help.ToArray());
        }
    }
}

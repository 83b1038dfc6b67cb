using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{
    public static class CustomModelHelper
    {
        #region Member

        /// <summary>
        /// Tries to find a name that is not already in use
        /// 
        /// for example if a binding "LastBinding" already exists
        /// you will get "LastBinding1" back
        /// 
        /// </summary>         
        /// <param name="template">The preferred name</param>
        /// <returns>A name that does not collide with existing members</returns>         
        [Localizable(false)]
        public static string GetUniqueMemberName(IVComponent c, string template)
        {
            HashSet<string> names = new HashSet<string>();
            
            // Cached property lookups are dropped first so the name set reflects the component's
            // current properties, not a stale snapshot.
            VComponent.ClearCachedFoundProperties(c.Properties);

            // Only VPropertyDescriptor entries contribute a name; other property descriptors are
            // ignored for collision checks.
            foreach (var p in c.Properties)
            {
                VPropertyDescriptor vPropDesc = p as VPropertyDescriptor;
                if (vPropDesc != null)
                        names.Add(vPropDesc.VProperty.Name);
            }

            foreach (var m in c.Methods)
                        names.Add(m.Name);

            foreach (var e in c.Events)
                        names.Add(e.Name);

            
            if (!names.Contains(template))
                return template;

            // A null template is never in the set, so it reaches here and falls back to "A",
            // returning "A1" or the next free number.
            template = template ?? "A";

            // we don't want partsA1 if there is partA already, we want partsA2
            // so we remove trailing digits

            template = template.Trim().TrimEnd("0123456789".ToCharArray());
            // A template made only of digits or whitespace trims to empty and also falls back to
            // "A".
            if (template == "")
                template = "A";

            // Numbering starts at 1 and always terminates because the set of names is finite.
            int i = 1;
            while (true)
            {
                var t = string.Format("{0}{1}", template, i);
                if (!names.Contains(t))
                    return t;
                ++i;
            }
        }

        #endregion
    }
}

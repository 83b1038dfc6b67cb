using System.Collections.Generic;
using Zalrafen.Kernel.MetaData;
using System;
using System.Resources;
using System.Reflection;

namespace Zalrafen.Kernel
{
    /// <summary>
    /// Base class for help definitions
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public abstract class HelpAttribute : System.Attribute
    {
        /// <summary>
        /// Creation time sorting offset for the selection list
        /// </summary>
        public abstract int Sort { get; }

        /// <summary>
        /// Label displayed in the selection dialog.
        /// In the context of accompanying UI describing the content of this help item.
        /// </summary>
        public abstract string SelectionLabel { get; }

        /// <summary>
        /// This hint is displayed in the selection dialog as a hint.
        /// Describing context and content, i.e. if the help is internal or extern.
        /// </summary>
        public abstract string SelectionHint { get; }

        /// <summary>
        /// Accepts either an instance or a Type; the lookup itself is left to MetaDataManager.
        /// </summary>
        public static HelpInfo GetHelpInfo(object instance_or_type)
        {
            return MetaDataManager.GetHelpInfo(instance_or_type, true);
        }

        /// <summary>
        /// Shared by all derived attributes and keyed by assembly name; guarded by the lock in
        /// GetResourceManager.
        /// </summary>
        static Dictionary<string, ResourceManager> resourceManagers = new Dictionary<string, ResourceManager>();

        protected static ResourceManager GetResourceManager(string assembly)
        {
            lock (typeof(HelpAttribute))
            {
                ResourceManager r = null;

                // Any failure, such as a null name or an assembly that cannot be loaded, returns
                // null and caches nothing, so the next call tries again.
                try
                {
                    if (!resourceManagers.TryGetValue(assembly, out r))
                    {
                        r = new ResourceManager("", System.Reflection.Assembly.Load(assembly));

                        resourceManagers[assembly] = r;
                    }
                }
                catch
                {
                }

                return r;
            }
        }

        /// <summary>
        /// HelpInfo.HideEntries matches Tag and sets Hidden. The flag lives on the attribute
        /// instance, so every HelpInfo holding that instance sees the change.
        /// </summary>
        public string Tag { get; set; }

        public bool Hidden { get; set; }
    }
}

/*
 * Supplies two designer verbs for a Switcher. Verb 0 appends an output through AddOutput and verb
 * 1 removes one through RemoveOutput. The index passed to InvokeVerb matches the position in the
 * array GetVerbs returns, and nothing is offered or done until Instance holds a Switcher.
 */
using System;
using System.Windows.Forms;
using Zalrafen.Basics;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer.Wizards
{
    public class SwitcherCV : ICustomVerbs
    {
        private Switcher sw;

        #region ICustomVerbs Member

        public object Instance
        {
            get { return sw; }
            // Any value that is not a Switcher, including null, leaves the field null, so GetVerbs
            // returns an empty array and InvokeVerb does nothing.
            set { sw = value as Switcher; }
        }

        public CustomVerb[] GetVerbs()
        {
            if (sw == null)
                return new CustomVerb[] { };
            
            return new CustomVerb[] {
                new CustomVerb("Append Case", "Append Case",  global::Zalrafen.Designer.Properties.Resources.Add),
                new CustomVerb("Remove Case", "Remove Last Case", global::Zalrafen.Designer.Properties.Resources.Sub)
            };
        }

        public int DefaultToolboxVerb
        {
            get { return -1; }
        }

        public void InvokeVerb(int index)
        {
            if (sw != null)
            {
                try
                {
                    switch (index)
                    {
                        case 0: sw.AddOutput(); break;
                        case 1: sw.RemoveOutput(); break;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from adding or removing are logged with a popup rather than
                    // passed to the caller.
                    VLog.Error("Switcher", "Switcher Error", ex, VPopup.Normal);
                }
            }
        }

        #endregion
    }
}

/*
 * Supplies two designer verbs for a ValueSwitcher. Verb 0 calls AddCase and verb 1 calls
 * RemoveCase, and each then sends a Refresh notification for the instance through
 * VDesigner.NotifyEditors. Nothing is offered or done unless Instance holds a ValueSwitcher.
 */
using System;
using System.Windows.Forms;
using Zalrafen.Basics;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer.Wizards
{
    public class ValueSwitcherCV : ICustomVerbs
    {
        private ValueSwitcher sw;

        #region ICustomVerbs Member

        public object Instance
        {
            get { return sw; }
            // The cast turns null or any other type into null, which makes GetVerbs return an
            // empty array.
            set { sw = value as ValueSwitcher; }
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
                        // The refresh is sent only after the change returns; if AddCase or
                        // RemoveCase throws, the catch logs it and no refresh is sent.
                        case 0: sw.AddCase(); VDesigner.NotifyEditors(this, EditorServiceType.Refresh, sw); break;
                        case 1: sw.RemoveCase(); VDesigner.NotifyEditors(this, EditorServiceType.Refresh, sw); break;
                    }
                }
                catch (Exception ex)
                {
                    VLog.Error("ValueSwitch", "Unexpected Error", ex, VPopup.Normal);
                }
            }
        }

        #endregion
    }
}

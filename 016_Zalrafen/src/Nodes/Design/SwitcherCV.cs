/*
 * Offers two designer verbs on a Switcher, one that appends a case output and one that removes the
 * last one; they appear only while the assigned instance is a Switcher.
 */
namespace Zalrafen.Nodes.Design {
    using System;
    using System.ComponentModel.Design;
    using System.Windows.Forms;

    using Zalrafen.Designer;
    using Zalrafen.Designer.Shared;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;

    using Zalrafen.Basics;

    public class SwitcherCV : ICustomVerbs {
        Switcher sw;

        #region ICustomVerbs Members

        public object Instance {
            get { return this.sw; }
            set { this.sw = value as Switcher; }
        }


        public string[] GetVerbs() {

            if (sw == null)
                return new string[0];

            // The order of these names matches the case indices in InvokeVerb: 0 adds an output
            // and 1 removes one.
            return new string[] { "Append Case", "Remove Last Case" };
        }

        public void InvokeVerb(int index) {
            if (sw != null) {
                // An exception from adding or removing, for example when removing from a Switcher
                // that has no cases, is logged instead of reaching the designer.
                try {
                    switch (index) {

                        case 0:
                            sw.AddOutput();
                            break;
                        case 1:
                            sw.RemoveOutput();
                            break;
                    }
                } catch (Exception ex) {
                    VLog.Error("Switcher", "Switcher Error", ex);
                }
            }
        }

        #endregion


    }
}

using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel;
using System.Windows.Forms;
using Zalrafen.Basics;

namespace Zalrafen.Designer.Wizards
{
    /// <summary>
    /// is used in the designer to re-order the outputs of a container. 
    /// </summary>
    public class OutputCV : Zalrafen.Kernel.CModel.ICustomVerbs
    {
        private VOutputProxy verbOutput;
        private CustomVerb[] verbs;

        /// <summary>
        /// gives the output of the container which is to be re-ordered
        /// </summary>
        public object Instance
        {
            get
            {
                return verbOutput;
            }
            set
            {
                verbOutput = value as VOutputProxy;
                // Refreshing here keeps the Enabled flags in step with the newly assigned output;
                // a value that is not a VOutputProxy leaves both verbs disabled.
                GetVerbs();
            }
        }
        /// <summary>
        /// is called upon Ctrl+RightClick to display the verbs
        /// </summary>
        /// <returns></returns>
        public CustomVerb[] GetVerbs()
        {
            // The verb objects are built once and reused, so only their Enabled flags are
            // refreshed on each call.
            if (verbs == null)
            {
                verbs = new CustomVerb[] 
                {
                    new CustomVerb("Up", "Move the output of the container upwards", Zalrafen.Designer.Properties.Resources.Nodes17), 
                    new CustomVerb("Down", "Move the output of the container downwards", Zalrafen.Designer.Properties.Resources.Nodes18)
                };
            }
            // Up is offered only when the output is not already first, so index 0 never gets
            // swapped with -1.
            verbs[0].Enabled = verbOutput != null && verbOutput.LinkList != null && verbOutput.OutputIndex > 0;
            // Down is offered only when the output is not last; the bound is the owner's LinkLists
            // count minus one, e.g. with 3 outputs indices 0 and 1 can move down.
            verbs[1].Enabled = verbOutput != null && verbOutput.LinkList != null && verbOutput.OutputIndex < verbOutput.LinkList.Owner.LinkLists.Count-1;
            return verbs;
        }
        /// <summary>
        /// return -1, if the there is no default verb
        /// </summary>
        public int DefaultToolboxVerb { get { return -1; } }
        /// <summary>
        /// is called when the user selects on of the verbs
        /// </summary>
        /// <param name="index">0 = move the selected output up, 1 = move the selected output down</param>
        public void InvokeVerb(int index)
        {
            if (verbOutput == null || verbOutput.LinkList == null)
                return;
            int OutputIndex = verbOutput.OutputIndex;
            switch (index)
            {
                case 0:     // Up
                    // The bounds are checked again because a verb may be invoked even when it is
                    // disabled.
                    if (OutputIndex > 0)
                        verbOutput.LinkList.Owner.LinkLists.Swap(OutputIndex, OutputIndex - 1);
                    break;
                case 1:     // Down
                    if (OutputIndex < verbOutput.LinkList.Owner.LinkLists.Count - 1)
                        verbOutput.LinkList.Owner.LinkLists.Swap(OutputIndex, OutputIndex + 1);
                    break;
            }
            // After a swap the output's index changes, so the Enabled flags are recomputed.
            GetVerbs();
        }
    }
}

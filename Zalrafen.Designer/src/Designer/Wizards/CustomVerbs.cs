/*
 * Supplies design-time behaviour for ZSort components and for two toolbox wizards. ZSortCV wraps
 * whichever ZSort is assigned to Instance, offers two verbs and maps a chosen verb index back to
 * an add or remove call on that component. ZSortCreator asks for an item count through a dialog,
 * clamps it and builds a new ZSort in the given site and family. ProjectionWizard and ViewWizard
 * each create a companion component in the container from a type looked up by name, then bind a
 * property of the new component to the same-named property of the instance passed in.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Basics;


namespace Zalrafen.Designer.Wizards
{

	/// <summary>
	/// Custom Verbs for ZSort
	/// </summary>
    public class ZSortCV : ICustomVerbs
    {
        private ZSort zSort;

        public ZSortCV()
        {
        }

        public object Instance
        {
            get
            {
                return zSort;
            }
            set
            {
                // Values that are not a ZSort store null, which makes GetVerbs return an empty
                // array and InvokeVerb do nothing.
                zSort = value as ZSort;
            }
        }

        public CustomVerb[] GetVerbs()
        {
            if (zSort == null)
            {
                return new CustomVerb[0];
            }
            else
            {
                // The array order is the contract with InvokeVerb: index 0 appends and index 1
                // removes, so reordering here needs the same change in the switch below.
                CustomVerb[] ret = new CustomVerb[2];

                ret[0] = new CustomVerb("Append Item", "Append Item", Properties.Resources.Add);
                ret[1] = new CustomVerb("Remove Item", "Remove Last Item", Properties.Resources.Sub);

                return ret;
            }
        }

        public int DefaultToolboxVerb
        {
            get
            {
                return -1;
            }
        }

        public void InvokeVerb(int index)
        {
            if (zSort != null)
            {
                try
                {
                    // Indexes other than 0 and 1 match no case and have no effect.
                    switch (index)
                    {
                        case 0:     // Append Item

                            zSort.AddItem();
                            break;


                        case 1:     // Remove Item

                            zSort.RemoveItem();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Failures from the component are logged and not rethrown, so invoking a verb
                    // does not throw to its caller.
                    VLog.Error("ZSort", "ZSort Error", ex);
                }
            }
        }
    }


    public class ZSortCreator : Zalrafen.Designer.Shared.IComponentCreator
    {
        /// <summary>
        /// Static, so the dialog is created on the first call and then reused by every
        /// ZSortCreator.
        /// </summary>
        static ZSortCreatorForm form;

        public ZSortCreator()
        {
        }

        #region IComponentCreator Members

        public IVComponent CreateInstance(System.Windows.Forms.IWin32Window mainWindow, Type componentType, VSite site, string name, Guid family)
        {
            if (form == null)
                form = new ZSortCreatorForm();

            if (form.ShowDialog(mainWindow) == DialogResult.OK)
            {
                int number = form.Number;

                // Keeps the count within 0 to 1000; for example 1500 becomes 1000 and -3 becomes
                // 0.
                if (number < 0)
                    number = 0;
                else if (number > 1000)
                    number = 1000;


                ZSort ret = new ZSort(site, name, number);
                VComponentDT.SetFamily(ret, family);
                return ret;
            }

            // A dialog closed with any result other than OK yields null and creates nothing.
            return null;
        }

        #endregion
    }

    public class ProjectionWizard : Zalrafen.Designer.Shared.IToolBoxWizard
    {
	    public void  Invoke(System.Collections.IDictionary tbItems, Zalrafen.Kernel.CModel.IVContainer container, Zalrafen.Kernel.CModel.IVComponent instance, object tbCreateInstanceData, System.Guid family)
	    {
            // Type.GetType returns null if this assembly-qualified name cannot be resolved.
            Type type = Type.GetType("Zalrafen.Basics.ProjectionBase, Zalrafen.Kernel");

            IVComponent oc = Zalrafen.Designer.Shared.VDesigner.ToolBox.CreateInstance(family, type, container, "");
            if (oc != null)
            {
                // Binding happens only when the toolbox produced a component; both the new
                // component and the instance are cast to VComponent.
                VBinding.BindProperty((VComponent)oc, "Projection", (VComponent)instance, "Projection");
            }
	    }
    }

    public class ViewWizard : Zalrafen.Designer.Shared.IToolBoxWizard
    {
        public void Invoke(System.Collections.IDictionary tbItems, Zalrafen.Kernel.CModel.IVContainer container, Zalrafen.Kernel.CModel.IVComponent instance, object tbCreateInstanceData, System.Guid family)
        {
            Type type = Type.GetType("Zalrafen.Basics.ViewBase, Zalrafen.Kernel");

            IVComponent oc = Zalrafen.Designer.Shared.VDesigner.ToolBox.CreateInstance(family, type, container, "");
            if (oc != null)
            {
                // Same pattern as ProjectionWizard, binding the View property instead of
                // Projection.
                VBinding.BindProperty((VComponent)oc, "View", (VComponent)instance, "View");
            }
        }
    }

}

/*
 * Toolbox wizard that adds a ProjectionBase component to the container of the dropped component
 * and binds the new component's Projection property to the dropped component's Projection
 * property.
 */
namespace Zalrafen.Nodes.Design {
	using System;
	using System.Collections;
	using System.Diagnostics.CodeAnalysis;
	using System.Windows.Forms;

	using Zalrafen.Designer;
	using Zalrafen.Designer.Shared;
	using Zalrafen.Kernel;

	using Zalrafen.Kernel.CModel;


	public class ProjectionWizard : IToolBoxWizard {


        #region IToolBoxWizard Members

        public void Invoke(IDictionary tbItems, IVContainer container, IVComponent instance, object tbCreateInstanceData) {

            Type t = Type.GetType("Zalrafen.Basics.ProjectionBase, Zalrafen.Nodes");

            // The type is looked up by assembly-qualified name; nothing is bound when the toolbox
            // returns null instead of a component.
            IVComponent m = VDesigner.ToolBox.CreateInstance(t, container, "");

            if (m != null) {
                VBinding.BindProperty((VComponent)m, "Projection", (VComponent)instance, "Projection");
            }

        }

        #endregion

	}
}

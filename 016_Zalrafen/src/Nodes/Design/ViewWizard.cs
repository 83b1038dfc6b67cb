/*
 * Toolbox wizard that creates a ViewBase in the same container as the dropped component and binds
 * the new component's View property to the dropped component's View property.
 */
namespace Zalrafen.Nodes.Design
{
	using System;
	using System.Collections;
	using System.Diagnostics.CodeAnalysis;
	using System.Windows.Forms;

	using Zalrafen.Designer;
	using Zalrafen.Designer.Shared;
	using Zalrafen.Kernel;

	using Zalrafen.Kernel.CModel;


	public class ViewWizard : IToolBoxWizard
	{

		#region IToolBoxWizard Members

		public void Invoke(IDictionary tbItems, IVContainer container, IVComponent instance, object tbCreateInstanceData)
		{

			Type t = Type.GetType("Zalrafen.Basics.ViewBase, Zalrafen.Nodes");

			// Nothing is bound if the toolbox does not create the component; the cast to
			// VComponent assumes both objects derive from it.
			IVComponent m = VDesigner.ToolBox.CreateInstance(t, container, "");

			if (m != null)
			{
				VBinding.BindProperty((VComponent)m, "View", (VComponent)instance, "View");
			}


		}

		#endregion
	}
}

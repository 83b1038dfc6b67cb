/*
 * Toolbox wizard that, after a component is dropped, creates a MeshLoader in the same container
 * and binds its Mesh property to the dropped component's Mesh property.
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


	public class MeshWizard : IToolBoxWizard
	{

		#region IToolBoxWizard Members

		public void Invoke(IDictionary tbItems, IVContainer container, IVComponent instance, object tbCreateInstanceData)
		{

			Type t = Type.GetType("Zalrafen.Basics.MeshLoader, Zalrafen.Nodes");

			// When creation fails or is refused, m is null and no binding is made; the empty
			// string is passed as the name.
			IVComponent m = VDesigner.ToolBox.CreateInstance(t, container, "");

			if (m != null)
			{
				VBinding.BindProperty((VComponent)m, "Mesh", (VComponent)instance, "Mesh");
			}


		}

		#endregion
	}
}

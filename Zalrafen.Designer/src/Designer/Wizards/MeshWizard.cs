/*
 * A toolbox wizard that creates a MeshLoader in the same container as the new instance, then binds
 * the two components' Mesh properties.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Designer.Shared;
using System.Windows.Forms;
using System.Collections;


namespace Zalrafen.Designer.Wizards
{
  public class MeshWizard : IToolBoxWizard
  {

    public void Invoke(IDictionary tbItems, IVContainer container, IVComponent instance, object tbCreateInstanceData, Guid family)
    {      
      
      Type ml = Type.GetType("Zalrafen.Basics.MeshLoader, Zalrafen.Kernel");

      IVComponent comp = VDesigner.ToolBox.CreateInstance(family, ml, container, "");

      // If the toolbox returns no loader, no binding is made.
      if (comp != null){
        VBinding.BindProperty((VComponent) comp,"Mesh", (VComponent) instance, "Mesh");
      }


      return;

    }
  }
}

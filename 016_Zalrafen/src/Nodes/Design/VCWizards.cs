/*
 * Holds toolbox wizards that run for a newly placed component. Each one creates helper components
 * in the same container through the designer toolbox, then binds a helper's output property to an
 * input property of the new instance with VBinding. Which helpers are created depends on the
 * string passed as creation data, such as "ExplorerImage", "ExplorerTexture" or "NoSource".
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel.CModel;
using Zalrafen.Designer.Shared.VDesigner;
using System.Drawing.Design;
using Zalrafen.ImageProc;
using Zalrafen.Kernel.Mixing;
using Zalrafen.NodeSupport.Attributes;
using Zalrafen.NodeSupport.CModel;
using Zalrafen.NodeSupport.Shared;

namespace Zalrafen.Nodes.Design
{
  public class ImageToTextureWizard : Zalrafen.Designer.Shared.IToolBoxWizard
  {
    public void Invoke(IDictionary tbItems, IVContainer container, IVComponent instance, object tbCreateInstanceData)
    {
      // "ExplorerImage" adds an ImageLoader, "NoSource" adds nothing, and any other data adds an
      // ImageProvider; the new component's Image output feeds the instance's ImageSource.
      Type t = null;
      IVComponent comp = null;

      // Check if we have to provide an explorer image as source
      if (tbCreateInstanceData is string && (string)tbCreateInstanceData == "ExplorerImage")
      {
        t = Type.GetType("Zalrafen.ImageProc.ImageLoader, Zalrafen.Nodes");
        comp = ZalrafenDesigner.ToolBox.CreateInstance(t, container, "");
      }
      else
        if (!(tbCreateInstanceData is string && (string)tbCreateInstanceData == "NoSource"))
        {
          t = Type.GetType("Zalrafen.ImageProc.ImageProvider, Zalrafen.Nodes");
          comp = ZalrafenDesigner.ToolBox.CreateInstance(t, container, "");
        }

      if (comp != null)
        VBinding.BindProperty((VComponent)comp, "Image", (VComponent)instance, "ImageSource");
    }
  }
  public class SetAlphaMaskWizard : Zalrafen.Designer.Shared.IToolBoxWizard
  {
    public void Invoke(IDictionary tbItems, IVContainer container, IVComponent instance, object tbCreateInstanceData)
    {
      Type t = Type.GetType("Zalrafen.ImageProc.ImageLoader, Zalrafen.Nodes");
      IVComponent comp = ZalrafenDesigner.ToolBox.CreateInstance(t, container, "");
      if (comp != null)
      {
        // Renamed so it can be told apart from other loaders; its Image feeds the instance's
        // AlphaMaskSource.
        comp.Name = "Alpha Loader";
        VBinding.BindProperty((VComponent)comp, "Image", (VComponent)instance, "AlphaMaskSource");
      }
    }
  }
  public class TextureWizard : Zalrafen.Designer.Shared.IToolBoxWizard
  {
    public void Invoke(IDictionary tbItems, IVContainer container, IVComponent instance, object tbCreateInstanceData)
    {
      // An explorer image uses AdvImageToTexture and an explorer texture uses DDSLoader, with the
      // data string passed through; otherwise a TextureBase is created.
      Type t = null;
      IVComponent comp = null;


      // Check if we have to provide an explorer image as source
      if (tbCreateInstanceData is string && (string)tbCreateInstanceData == "ExplorerImage")
      {
        t = Type.GetType("Zalrafen.ImageProc.AdvImageToTexture, Zalrafen.Nodes");
        comp = ZalrafenDesigner.ToolBox.CreateInstance(t, container, tbCreateInstanceData);
      }
      else if (tbCreateInstanceData is string && (string)tbCreateInstanceData == "ExplorerTexture")
      {
        t = Type.GetType("Zalrafen.ImageProc.DDSLoader, Zalrafen.Nodes");
        comp = ZalrafenDesigner.ToolBox.CreateInstance(t, container, tbCreateInstanceData);
      }
      else
      {
        t = Type.GetType("Zalrafen.ImageProc.TextureBase, Zalrafen.Nodes");
        comp = ZalrafenDesigner.ToolBox.CreateInstance(t, container, "");

        // An image source cannot feed Texture directly, so an ImageToTexture converter is placed
        // between them. Its "NoSource" data is the value ImageToTextureWizard treats as a request
        // to add no source of its own.
        if (comp is ImageProvider)
        {
          t = Type.GetType("Zalrafen.ImageProc.ImageToTexture, Zalrafen.Nodes");
          IVComponent image = ZalrafenDesigner.ToolBox.CreateInstance(t, container, "NoSource");
          VBinding.BindProperty((VComponent)comp, "Image", (VComponent)image, "ImageSource");
          // comp now refers to the converter, so the Texture binding below takes the converter's
          // output.
          comp = image;
        }
      }

      // Did anything go wrong
      if (comp != null)
        VBinding.BindProperty((VComponent)comp, "Texture", (VComponent)instance, "Texture");


      // A 2D mapping is added and bound on every path, whichever texture source was chosen.
      t = Type.GetType("Zalrafen.ImageProc.TextureMapping2D, Zalrafen.Nodes");
      comp = ZalrafenDesigner.ToolBox.CreateInstance(t, container, "");
      if (comp != null)
        VBinding.BindProperty((VComponent)comp, "Mapping", (VComponent)instance, "Mapping");

    }
  }
  public class TextWizard : Zalrafen.Designer.Shared.IToolBoxWizard
  {
    public void Invoke(IDictionary tbItems, IVContainer container, IVComponent instance, object tbCreateInstanceData)
    {
      // A BlockText component is created and its TextSource output feeds the instance's Text
      // property.
      Type t = Type.GetType("Zalrafen.Text.BlockText, Zalrafen.Nodes");
      IVComponent comp = ZalrafenDesigner.ToolBox.CreateInstance(t, container, "");
      if (comp != null)
        VBinding.BindProperty((VComponent)comp, "TextSource", (VComponent)instance, "Text");

    }
  }

}

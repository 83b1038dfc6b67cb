/*
 * When a SlideManager is created from the toolbox, creates a VSlideManagerPivot inside it, loaded
 * by assembly-qualified type name, and links the manager root's Out connector to it.
 */
namespace Zalrafen.Kernel.Design
{
    using System.Collections;
    using global::Zalrafen.Kernel.CModel;
    using global::Zalrafen.Kernel.Sys;
    using global::Zalrafen.Designer.Shared;


    public class SlideManagerWizard : IToolBoxWizard
    {
        public void Invoke(IDictionary tbItems, IVContainer container, IVComponent instance, object tbCreateInstanceData)
        {
            SlideManager sm = (SlideManager)instance;

            System.Type ty = System.Type.GetType("Zalrafen.Kernel.Sys.VSlideManagerPivot, Zalrafen.Kernel");
            IVComponent l = VDesigner.ToolBox.CreateInstance(ty, sm, "");
            if (l != null)
            {
                ((VSingleLinkable)((VLinkableContainer)sm).Root).Out.LinkTo((VLinkable)l);
            }

        }
    }
}

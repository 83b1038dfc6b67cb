/*
 * When a slide manager is created from the toolbox, builds a pivot component, whose type is loaded
 * by name, in the same family and with the slide manager as container, then links the root's
 * output to it.
 */
namespace Zalrafen.Designer.Wizards {
    using Zalrafen.Kernel.Sys;
    using System.Collections;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Designer.Shared;
    using System;
    using Zalrafen.Kernel;
    using System.Runtime.Versioning;

    public class SlideManagerWizard : IToolBoxWizard {

        public void Invoke(IDictionary tbItems, IVContainer container, IVComponent instance, object tbCreateInstanceData, Guid family) {
            SlideManager slides = (SlideManager) instance;

            Type pivotType = Type.GetType("Zalrafen.Kernel.Sys.VSlideManagerPivot, Zalrafen.Kernel");

            IVComponent ivc = VDesigner.ToolBox.CreateInstance(family, pivotType, slides, "");
            // If the toolbox returns no component, the root is left unlinked and nothing is
            // reported.
            if (ivc != null) {
                ((VSingleLinkable) slides.Root).Out.LinkTo((VLinkable) ivc);
            }
        }
    }
}

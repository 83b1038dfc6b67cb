/*
 * When a toolbox item is placed, this creates a text provider component in the same content family
 * and binds that component's TextSource property to the instance's Text property.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Tools;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer.Wizards
{
    public class TextWizard
        : IToolBoxWizard
    {
        public void Invoke(
            IDictionary tbItems,
            IVContainer container,
            IVComponent instance,
            object tbCreateInstanceData,
            Guid family)
        {
            // An empty family means none was supplied, so one is derived from the container and
            // instance.
            if (family == Guid.Empty)
                family = ContentFamilies.CreateFamilyID(container, instance);

            System.Type type = System.Type.GetType("Zalrafen.Fonts.VTextProvider, Zalrafen.Kernel");
            IVComponent i = VDesigner.ToolBox.CreateInstance(family, type, container, "");
            // The binding is skipped if the toolbox could not create the provider.
            if (i != null)
                VBinding.BindProperty((VComponent)i, "TextSource", (VComponent)instance, "Text");
        }
    }
}

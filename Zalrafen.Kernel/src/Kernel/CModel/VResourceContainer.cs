/*
 * Abstract component container shown as a toolbox item, whose subclasses report a resource type
 * and a resulting component, both hidden from the property browser and marked
 * VBindableSupport.None.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;

namespace Zalrafen.Kernel.CModel
{
    [VToolBoxItem()]
    public abstract class VResourceContainer : VComponentContainer
    {
        public VResourceContainer(VSite site, string name)
            : base(site, name)
        {
        }

        [VBindable(VBindableSupport.None)]
        [Browsable(false)]
        public abstract Type ResourceType { get; }

        [VBindable(VBindableSupport.None)]
        [Browsable(false)]
        public abstract VComponent Result { get; }

    }
}

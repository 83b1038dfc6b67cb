/*
 * Supplies context-menu verbs for one or more selected containers: switching interfacing on or
 * off, and removing disconnected interface properties. Assigning Instances or Instance filters the
 * selection to distinct containers on one site and calls Update, which sets each verb's enabled,
 * visible and checked state from those containers. GetVerbs and InvokeVerb also call Update first,
 * so the verbs exist and match the current state. A verb's position in the array returned by
 * GetVerbs is the index InvokeVerb expects. Changes run between the site's BeginUpdate and
 * EndUpdate so they form one batch.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.CModel;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer.Wizards
{
    /// <summary>
    /// Default <see cref="ICustomVerbsMultiSelection"/> Implementation
    /// for <see cref="IVContainer"/>.
    /// </summary>
    public class ContainerCV : ICustomVerbsMultiSelection
    {
        /// <summary>
        /// Site of the first accepted container; only containers with this same site are kept.
        /// </summary>
        VSite site;
        /// <summary>
        /// Null when no container was accepted. A non-null list holds at least one item, because it
        /// is created only just before an add.
        /// </summary>
        List<IVContainer> containers;
        CustomVerb isInterfaceContainer;
        CustomVerb cleanUp;

        public object[] Instances
        {
            get { return (containers == null ? null : containers.ToArray()); }
            set 
            {
                // Both are reset first, so assigning null or a selection with no containers leaves
                // nothing selected.
                site = null;
                containers = null;

                if (value != null)
                {
                    foreach (object o in value)
                    {
                        IVContainer c = o as IVContainer;
                        if (c != null)
                        {
                            if (site == null)
                            {
                                site = c.Site;
                            }

                            // Containers on other sites are dropped. For example, from [A on site
                            // S, B on site T, A again] only A is kept.
                            if (site == c.Site)
                            {
                                if (containers == null)
                                {
                                    containers = new List<IVContainer>();
                                }

                                if (!containers.Contains(c))
                                {
                                    containers.Add(c);
                                }
                            }
                        }
                    }
                }
                Update();
            }
        }

        public object Instance
        {
            get
            {
                return (containers == null 
                    || containers.Count <= 0 
                    ? null : containers[0]);
            }
            // A single instance is kept as a selection of one.
            set { Instances = value == null ? null : new object[] { value }; }
        }

        public CustomVerb[] GetVerbs()
        {
            Update();
            // The order matches InvokeVerb: index 0 toggles interfacing and index 1 cleans up.
            return new CustomVerb[] { isInterfaceContainer, cleanUp };
        }

        public void InvokeVerb(int index)
        {
            Update();

            // Any index other than 0 or 1 does nothing beyond the Update call.
            switch(index)
            {
                case 0: ToggleIsInterfaceContainer(); Update(); break;
                case 1: CleanUp(); Update(); break;
            }
        }

        public int DefaultToolboxVerb
        {
            // -1 is not an index into the array from GetVerbs.
            get { return -1;  }
        }


        void Update()
        {
            // The verbs are created on the first Update and then reused, so later calls change
            // their flags in place.
            if (isInterfaceContainer == null)
            {
                isInterfaceContainer = new CustomVerb("Interfacing", "Enable interfacing", Zalrafen.Designer.Properties.Resources.ExTemplate, System.Windows.Forms.ToolStripItemDisplayStyle.ImageAndText);
                cleanUp = new CustomVerb("CleanUp", "Remove all disconnected properties from the interface", null, System.Windows.Forms.ToolStripItemDisplayStyle.Text);
            }

            // Each flag is true if any container has that property. Toggling is offered if at
            // least one container can change, and it shows checked if at least one is interfacing;
            // cleanup is offered only in that case.
            bool can = false, isi = false;

            if (containers != null)
            {
                foreach (IVContainer c in containers)
                {
                    if (c.CanChangeInterfaceState)
                    {
                        can = true;
                    }
                    if (c.IsInterfaceContainer)
                    {
                        isi = true;
                    }
                }
            }

            isInterfaceContainer.Enabled = can;
            isInterfaceContainer.Visible = can;
            isInterfaceContainer.Checked = isi;
            
            cleanUp.Enabled = isi;
            cleanUp.Visible = isi;
            cleanUp.Checked = false;
        }

        void ToggleIsInterfaceContainer()
        {
            if (containers != null && site != null)
            {
                site.BeginUpdate();
                try
                {
                    // The first changeable container decides the new state and the others follow,
                    // so a mixed selection becomes uniform. For example, states [true, false],
                    // both changeable, give b = false and both become false. Containers that
                    // cannot change are left alone.
                    bool? b = null;

                    foreach (IVContainer c in containers)
                    {
                        if (c.CanChangeInterfaceState)
                        {
                            if (!b.HasValue)
                            {
                                b = !c.IsInterfaceContainer;
                            }
                            c.IsInterfaceContainer = b.Value;
                        }
                    }

                }
                finally
                {
                    // EndUpdate runs in finally so it stays paired with BeginUpdate even if a
                    // setter throws.
                    site.EndUpdate();
                }
            }
        }

        void CleanUp()
        {
            if (containers != null && site != null)
            {
                site.BeginUpdate();
                try
                {
                    foreach (IVContainer c in containers)
                    {
                        c.CleanUpInterface();
                    }
                }
                finally
                {
                    site.EndUpdate();
                }
                // Editors are refreshed after the batch ends, and only when the cleanup actually
                // ran.
                VDesigner.NotifyEditors(this, EditorServiceType.Refresh, null);
            }
        }
    }
}

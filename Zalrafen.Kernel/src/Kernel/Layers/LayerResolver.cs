/*
 * Resolves a layer name held in a VString property to the one named Layer3D among the siblings of
 * the property's owner, and keeps that link current. Resolve scans the owner's parent container,
 * and an empty name, no match or more than one layer with the name leaves it unresolved. Assigning
 * Resolved moves event subscriptions and IResolvableLayer notifications from the old target to the
 * new one. A rename of the target is written back into the property, and disposal of the target
 * clears the link; both then invalidate the owner on the property's group.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Layers
{
    public class LayerResolver
    {
        VString layerProperty;
        BaseLayer _resolved;

        public LayerResolver(VString layerProperty)
        {
            this.layerProperty = layerProperty;
        }

        /// <summary>
        /// Yields nothing unless the container is a VModuleMainContainer; only its direct
        /// components are checked.
        /// </summary>
        public static IEnumerable<Zalrafen.Kernel.Layers.BaseLayer> Get3DLayers(IVContainer container)
        {
            var mmc = container as VModuleMainContainer;
            if (mmc != null)
            {
                foreach (var o in mmc.Components)
                {
                    if (IsReferencableLayer(mmc, o))
                    {
                        yield return o as BaseLayer;
                    }
                }
            }
        }

        /// <summary>
        /// Referencable means a Layer3D whose parent is exactly this container and whose name is
        /// not blank.
        /// </summary>
        public static bool IsReferencableLayer(IVContainer container, object component)
        {
            var l3d = component as Layer3D;
            return container != null && l3d != null && l3d.Parent == container && !string.IsNullOrWhiteSpace(l3d.Name);
        }

        /// <summary>
        /// Example: if two sibling layers are both named "Scene", the second match resets hit to
        /// null, so Resolved becomes null rather than picking one.
        /// </summary>
        public void Resolve()
        {
            string resolveName = layerProperty.Value;
            BaseLayer hit = null;

            if (!string.IsNullOrWhiteSpace(resolveName))
            {
                foreach (var l in Get3DLayers(layerProperty.Owner.Parent))
                {
                    if (l.Name == resolveName)
                    {
                        if (hit == null)
                        {
                            hit = l;
                        }
                        else
                        {
                            hit = null;
                            break;
                        }
                    }
                }
            }
            Resolved = hit;
        }

        public void Release()
        {
            Resolved = null;
        }

        public BaseLayer Resolved
        {
            get
            {
                return _resolved;
            }
            private set
            {
                // Skipping an unchanged value keeps the handlers from being attached twice and
                // avoids repeated Resolved and Unresolved notifications.
                if (_resolved != value)
                {
                    if (_resolved != null)
                    {
                        _resolved.Disposed -= new EventHandler(_resolved_Disposed);
                        _resolved.NameChanged -= new EventHandler(_resolved_NameChanged);
                        (_resolved as IResolvableLayer)?.Unresolved(this);
                    }
                    _resolved = value;
                    if (_resolved != null)
                    {
                        _resolved.Disposed += new EventHandler(_resolved_Disposed);
                        _resolved.NameChanged += new EventHandler(_resolved_NameChanged);
                        (_resolved as IResolvableLayer)?.Resolved(this);
                    }
                }
            }
        }

        /// <summary>
        /// Follows a rename by copying the new name into the property, so the name-based reference
        /// keeps matching. It is ignored once the owner is disposed or if the new name is blank.
        /// </summary>
        void _resolved_NameChanged(object sender, EventArgs e)
        {
            if (layerProperty.Owner?.IsDisposed == false)
            {
                var newName = _resolved?.Name;
                if (!string.IsNullOrWhiteSpace(newName))
                {
                    layerProperty.SetValue(newName);
                    InvalidateOwner();
                }
            }
        }

        /// <summary>
        /// Clearing through the Resolved setter unhooks both handlers from the disposed layer
        /// before the owner is invalidated.
        /// </summary>
        void _resolved_Disposed(object sender, EventArgs e)
        {
            Resolved = null;
            InvalidateOwner();
        }

        /// <summary>
        /// Invalidates only the property's own group, and does nothing if the owner is missing or
        /// disposed.
        /// </summary>
        void InvalidateOwner()
        {
            if (layerProperty.Owner?.IsDisposed == false)
            {
                layerProperty.Owner.Invalidate(layerProperty.BGroup);
            }
        }
    }
}

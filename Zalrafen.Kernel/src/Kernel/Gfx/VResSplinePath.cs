/*
 * Wraps a SplinePath as a renderer resource. Whether it is alive or valid, and the value it
 * exposes, all depend on whether a path is set, and its memory use is estimated from the segments'
 * point counts. It keeps at most one URI watch registered with the renderer's URI manager, and on
 * disposal it runs an optional callback after the base cleanup.
 */
using System;
using System.Linq;
using System.ComponentModel;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Gfx
{
    using Zalrafen.Utilities;

    [Description("Path")]
    public class VResSplinePath : VResource
    {
        SplinePath path = null;
        Uri watchUri;

        public override bool IsAlive
        {
            get { return path != null; }
        }

        public override object Value
        {
            get { return path; }
        }

        public override bool IsValid
        {
            get { return path != null; }
        }

        public override ResourceMemoryLoad ResourceMemoryUse
        {
            get
            {
                if (this.path == null)
                    return ResourceMemoryLoad.None;

                // Each segment costs sizeof(float) * points * 33 plus one float, so a segment of 2
                // points counts 4*2*33+4 = 268 bytes.
                return new ResourceMemoryLoad(
                    new MemoryUsage(this.path.segments.Sum(s => sizeof(float) * s.points.Length * 33 + sizeof(float))),
                    MemoryUsage.None);
            }
        }

        public override ResourceInfo ResourceInformation
        {
            get
            {
                return new ResourceInfo(ResourceCategories.Geometry, (ParameterSet as IResourcePSName)?.GetResourcePSName());
            }
        }

        public override string ToString()
        {
            return path?.ToString() ?? base.ToString();
        }

        public VResSplinePath(VResourceManager resManager, SplinePath sp)
            : base(resManager, null)
        {
            this.path = sp;
        }

        public SplinePath Path { get { return path; } }

        internal void SetPath(SplinePath p)
        {
            this.path = p;
        }

        public override void Watch(Uri uri)
        {
            // Unwatch runs first, so a new URI replaces the old registration, and passing null
            // just clears the watch.
            Unwatch();

            if (uri != null)
                try
                {
                    ResourceManager.Renderer.UriManager.Watch(uri, ResourceManager, this);
                    watchUri = uri;
                }
                catch
                {
                    // A failed registration is swallowed and leaves no URI recorded, so a later
                    // Unwatch does nothing.
                    watchUri = null;
                }
        }

        public override void Unwatch()
        {
            if (watchUri != null)
            {
                try
                {
                    ResourceManager.Renderer.UriManager.Unwatch(watchUri, this.ResourceManager, this);
                }
                finally
                {
                    // The field is reset in finally, even if unregistering throws; the exception
                    // still propagates.
                    watchUri = null;
                }
            }
        }

        public Action<VResSplinePath> OnDisposeResource = null;

        protected override void DisposeResourceInternal()
        {
            base.DisposeResourceInternal();

            // The callback runs after the base cleanup has finished.
            OnDisposeResource?.Invoke(this);
        }
    }
}

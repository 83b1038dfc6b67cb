/*
 * Turns a selectable geometry preset into a mesh resource. Geometry holds one of several preset
 * types and starts as a rectangle. When validation finds the A group dirty, the chosen preset
 * builds the geometry, the result is stored in GeoResource, and the a group is flagged. URI
 * handling, help filtering and the icon all work through the property groups or the active preset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using String = System.String;
using Type = System.Type;

namespace Zalrafen.Basics
{
    [CustomVerbs("Zalrafen.Designer.Wizards.MeshLoaderCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [MetaData]
    public class GeoProvider : VComponent, IUriLoader, IDynamicIcon, IProviderNode, Zalrafen.Kernel.IHelpFilter
    {
        [PropertyGroupOptionAttribute(new Type[] {
            typeof(PgRectangle), typeof(PgRoundedRectangle), typeof(PgCube), typeof(PgSphere), typeof(PgCircle),
            typeof(PgCylinder), typeof(PgCone), typeof(PgTorus), typeof(PgMeshLoader), typeof(PgSplinePathGeo) })]
        [OrdinaryPropertyAttribute(null, Category = "Setup", BGroup = BGroup.A)]
        protected VGroupProperty<PgGeometryBase> Geometry;

        [OrdinaryPropertyAttribute(null, BGroup = BGroup.a, Category = "Geometry", Sort = 10)]
        protected VResourceProperty<VResMesh> GeoResource;

        protected override BGroup InputGroups
        {
            get { return BGroup.A | BGroup.PG; }
        }

        void Zalrafen.Kernel.IHelpFilter.Filter(Zalrafen.Kernel.HelpInfo helpInfo)
        {
            // Hides each help entry whose tag differs from the selected preset's HelpTag, leaving
            // help for the active geometry type.
            helpInfo.HideEntries(tag => Geometry?.Value?.HelpTag != tag);
        }

        public GeoProvider(VSite site, String name)
            : base(site, name)
        {
            // Selecting the rectangle preset here gives Geometry a Value before the first
            // validation reads it. It is shown expanded.
            Geometry.SelectPreset<PgRectangle>(null).Collapsed = false;
        }

        internal VGroupProperty<PgGeometryBase> GeometryProperty
        {
            get { return Geometry; }
        }

        public VProperty SourceProperty
        {
            get { return Geometry; }
        }

        public VProperty OutputProperty
        {
            get { return GeoResource; }
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // The current resource goes in so the preset can build its result against it.
                var geo = Geometry.Value.GetGeometry(renderer, device, GeoResource.Resource);
                GeoResource.SetValue(geo);
                // Adding a marks the output as changed before the base class validates the
                // remaining groups.
                groups |= BGroup.a;
            }
            return base.ValidateComponent2(renderer, device, groups);
        }
        public Uri[] GetURIs(UriManager uriManager, Object context)
        {
           List<Uri> uriList = new List<Uri>();

            // Fills uriList with the resource URIs referenced by the property groups.
            GetResourceURIsFromPropertyGroups(uriManager, context, uriList);

            return uriList.ToArray();
        }
        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            // Returns true whether or not any reference matched, and does the replacement only
            // when test is not set.
            if (!test)
                ReplaceURIsInPropertyGroups(oldUri, newUri);

            return true;
        }
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // Gives null when no preset is selected.
            return Geometry?.Value?.GetImage(classIconProvider, renderer);
        }
    }
}

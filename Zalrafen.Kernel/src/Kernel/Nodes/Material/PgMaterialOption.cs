/*
 * Base for material option property groups. It declares the Setup/Restore pair that derived groups
 * implement around rendering. It also provides extraction, which moves options out of a linked
 * MaterialV6 into a new material placed between that material's former users and the material
 * itself. CanExtract enables extraction only when the owning component is a MaterialV6. The nested
 * extraction walks the selected property groups and creates the new material once, for the first
 * group that qualifies. It then migrates each group's settings across and clears or removes the
 * group in the source definition.
 */
namespace Zalrafen.Kernel.Nodes.Material
{
    using System.Collections.Generic;
    using System.Linq;
    using Zalrafen.Kernel.Engine;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.Sys;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Basics;

    [MetaData()]
    public abstract class PgMaterialOption : DeferrablePropertyGroup
    {
        #region Extraction

        /// <summary>
        /// Moves selected option groups from a material into a newly created material, which takes
        /// over the source's links and itself links to the source.
        /// </summary>
        private class PartialMaterialExtraction : MemberExtraction
        {
            public PartialMaterialExtraction()
                : base(null)
            {
            }

            public override bool Extract(List<IMember> members)
            {
                // Works on the property groups found among the members and returns true if at
                // least one of them was moved.
                return Extract(GetPropertyGroups(members), members);
            }
            private bool Extract(PropertyGroup[] multi, List<IMember> members)
            {
                if (multi == null)
                    return false;

                bool doneAny = false;

                // Passed by ref through the loop, so every group extracted in one call lands in
                // the same new material.
                MaterialV6 newMat = null;

                foreach (PropertyGroup pg in multi)
                {
                    if (Extract(pg, members, ref newMat))
                        doneAny = true;
                }
                return doneAny;
            }

            private bool Extract(PropertyGroup srcPG, List<IMember> members, ref MaterialV6 newMat)
            {
                if (srcPG == null)
                    return false;

                var srcMat = srcPG.Component as MaterialV6;
                // Only a material with at least one link is split; with zero links the group is
                // left alone and false is returned.
                if ((srcMat?.Links?.Count ?? 0) == 0)
                    return false;

                var ocpMat = srcMat.MaterialDefinition as PgMaterialDefinition;
                if (ocpMat == null)
                    return false;

                // The new material is added to the component list of this parent.
                var c = srcPG.Component.Parent;

                // Site, component and link updates are batched for the whole move. The finally
                // block ends them in reverse order, so they are also closed when a branch returns
                // false or migration throws.
                c.Site.BeginUpdate();
                c.Components.BeginUpdate();
                c.Site.BeginUpdateLinks();
                try
                {
                    //Lazy create new material
                    if (newMat == null)
                    {
                        newMat = new MaterialV6(srcMat.Site, "");
                        c.Components.Add(newMat);

                        // The links are copied to an array before the loops relink and dispose
                        // them. Each link's list is relinked to newMat at the same index, and then
                        // the old links are disposed. Finally newMat's first link list points at
                        // srcMat, so newMat sits between the former users and the source.
                        var allLinks = srcMat.Links.OfType<VLink>().ToArray();
                        foreach (var l in allLinks)
                        {
                            l.LinkList.LinkTo(newMat, l.Index);
                        }
                        foreach (var l in allLinks)
                        {
                            l.Dispose();
                        }

                        newMat.LinkLists[0].LinkTo(srcMat);
                    }

                    var ourMat = newMat.MaterialDefinition as PgMaterialDefinition;

                    //Get source/destination PropertyGroup
                    IGroupProperty src = null;
                    IGroupProperty dst = null;
                    PropertyGroup dstPg = null;
                    // PgMaterialElement is checked first: elements are entries in the M list, so a
                    // new entry of the same type is appended. Fixed slots such as Alpha or ZBuffer
                    // instead set src and dst, so the preset is selected below and the source slot
                    // is cleared afterwards.
                    if (srcPG is PgMaterialElement) { dstPg = ourMat.M.Value.Add(srcPG.GetType(), null); } //New elements don't have one yet, type is what we do

                    else if (srcPG is PgAlphaBase) { src = ocpMat.Alpha; dst = ourMat.Alpha; }
                    else if (srcPG is PgShadowOptions) { src = ocpMat.ShadowOptions; dst = ourMat.ShadowOptions; }
                    else if (srcPG is PgLightingModel) { src = ocpMat.LightingModel; dst = ourMat.LightingModel; }
                    else if (srcPG is PgDrawingBase) { src = ocpMat.Drawing; dst = ourMat.Drawing; }
                    else if (srcPG is PgColorWrite) { src = ocpMat.ColorWrite; dst = ourMat.ColorWrite; }
                    else if (srcPG is PgAlphaBlendingBase) { src = ocpMat.AlphaBlending; dst = ourMat.AlphaBlending; }
                    else if (srcPG is PgAlphaTestingBase) { src = ocpMat.AlphaTesting; dst = ourMat.AlphaTesting; }
                    else if (srcPG is PgZBufferBase) { src = ocpMat.ZBuffer; dst = ourMat.ZBuffer; }
                    else
                        return false;

                    //Create destination
                    if (dstPg == null)
                        dstPg = dst.SelectPreset(srcPG.GetType(), null, MigrationData.None);

                    //Extract settings
                    using (var mig = new JsonSelection.MigrationIssues(null))
                    {
                        // MigrationData.All copies every setting from the source group. Issues are
                        // only logged against the source component and do not stop the extraction.
                        dstPg.MigrateFrom(srcPG, mig, MigrationData.All);
                        if (mig.Count > 0)
                            VLog.Error(srcPG.Component, $"Property extraction: {mig.Count} issues\n{mig.AllMessages}", VPopup.Never);
                    }

                    //Remove from old material
                    if (src != null)
                    {
                        // Fixed slots are emptied by selecting no preset, while list elements are
                        // removed by their index in M. In both cases the member is also removed
                        // from the caller's list.
                        src.SelectPreset(null, null, MigrationData.None);
                        members.Remove(src);
                    }
                    else
                    {
                        ocpMat.M.Value.RemoveAt(srcPG.GroupProperty.Index);
                        members.Remove(srcPG.GroupProperty);
                    }

                    return true;
                }
                finally
                {
                    c.Site.EndUpdateLinks();
                    c.Components.EndUpdate();
                    c.Site.EndUpdate();
                }
            }
        }

        /// <summary>
        /// Hierarchy and per-instance extraction are both offered only for groups owned by a
        /// MaterialV6; any other owner gets None.
        /// </summary>
        public override MemberExtractionType CanExtract => (Component is MaterialV6) ? MemberExtractionType.Hierarchy | MemberExtractionType.PerInstance : MemberExtractionType.None;
        /// <summary>
        /// Each access returns a new extraction object, which keeps no state between calls.
        /// </summary>
        public override MemberExtraction Extraction { get { return new PartialMaterialExtraction(); } }

        #endregion Extraction

        /// <summary>
        /// Setup applies the option before drawing and Restore undoes it afterwards. Derived stages
        /// keep in fields what Restore needs, so the two are called as a pair.
        /// </summary>
        public abstract void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode, MaterialContext mtrl);
        public abstract void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode);

        protected PgMaterialOption(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }
    }
}

/*
 * Loads a mesh either from a vzm file URI or from geometry linked through the Cinema 4D manager.
 * Validate picks the generator and parameter pair that the base GetGeometry hands to the resource
 * manager. It chooses the Cinema 4D pair only when geometry was received for this group's tag.
 * OnRegister sets LinkedFile, UnlinkResource clears it, and Validate clears it when File no longer
 * matches. Before saving, Serialize copies the manager's geometry file URI into File.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;

using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
	#region PgMeshLoader

	[MetaData]
	public class PgMeshLoader : PgGeometryBase, ILiveLinkable
	{
		/// <summary>
		/// The data pool limits choices to files with the vzm extension.
		/// </summary>
		[DataPool(DataPoolEx.Files, DataPoolExtensions = new string[1] {"vzm"}),
		 OrdinaryProperty(null, Sort = 2 * 10 + 1, Category = "Mesh", Default = null, BGroup = BGroup.A),
		 Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof (UITypeEditor))]
		internal VUri File;

		[OrdinaryProperty(null, Sort = 1 * 10 + 1, Category = "Mesh", Default = true, BGroup = BGroup.A)]
		internal VBoolean AnimationFromCpu;

		public override string HelpTag {
            get { return "LDR"; }
        }

        public override string DisplayName {
            get { return ""; }
        }

        public override string StaticName {
            get { return DN; }
        }
		


        public PgMeshLoader(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            
            // New groups start with the internal cube mesh.
            File.Value = UriEx.FromAbsoluteUri("internal://Geometries/CubeVX.vzm");
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);
            // File and AnimationFromCpu both sit in group A, so only their changes rebuild the
            // resource pair.
            if ((groups & BGroup.A) != 0)
            {
				var c4dm = MachineManager.LocalInternal.Cinema4dManager;

	            // A File edited away from the linked URI ends the link and unregisters this group.
	            if (LinkedFile != null && File.Value != LinkedFile)
	            {
		            Cinema4dManager.UnregisterObject(this);
		            LinkedFile = null;
	            }

	            var guid = Cinema4dManager.GetCinema4dTag(this);

	            // File-based loading is the default. The Cinema 4D pair replaces it only when the
	            // manager exists, the tag is non-empty and geometry arrived for it.
	            ps = new VMesh.PS(File.Value, AnimationFromCpu.Value);
				rg = VMesh.MeshResourceGenerator.Singleton;
				if (c4dm != null && guid != Guid.Empty && c4dm.WasGeometryReceived(guid))
				{
					ps = new VMesh.PS_C4D(guid, AnimationFromCpu.Value);
					rg = VMesh.MeshResourceGenerator_C4D.Singleton;
				}
				
                groups |= BGroup.pg; // make sure we'll be called again
            }
		}

        public override void GetResourceURIs(UriManager uriManager, object context, List<Uri> fillMe)
        {
			base.GetResourceURIs(uriManager, context, fillMe);
			
			// The URI is listed only when File reports it should be serialized.
			if (File != null && File.ShouldSerializeUri()) fillMe.Add(File.Value);
        }

        public override void ReplaceResourceURI(Uri oldUri, Uri newUri)
        {
            // Bound values are left alone. Only an exact match with oldUri is replaced, and then
            // its group is invalidated so Validate rebuilds ps.
            if (!File.IsBound)
            {
                if (File.Value?.Equals(oldUri) ?? false)
                {
                    File.SetValue(newUri);
                    Invalidate(File.BGroup);
                }
            }
        }

		public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			Image re = null;
			// The mesh's own icon is used only when the cached mesh is valid and non-empty;
			// otherwise the VMesh class icon is used.
			if (vrm != null && vrm.IsValid && !vrm.IsEmpty) re = vrm.GetIcon(renderer);
			if (re != null) return re;
			return classIconProvider.GetClassIcon(typeof(VMesh));
		}


		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			var c4dm = MachineManager.IsInitialized ? MachineManager.Local.Cinema4dManager : null;

			if (c4dm != null)
			{
				var guid = Cinema4dManager.GetCinema4dTag(this);
				if (guid != Guid.Empty)
				{
					// Groups with a tag save the manager's geometry file URI in File, so it is
					// written by the base serialization.
					File.SetValue(c4dm.GetGeometryFile(guid, true));
				}
			}

			base.Serialize(serializer, context);
		}


		/// <summary>
		/// The URI set by OnRegister. Validate compares it with File to notice a user change.
		/// </summary>
		Uri LinkedFile;

		public void OnRegister(Guid guid)
		{
			var uri = MachineManager.Local.Cinema4dManager.GetGeometryFile(guid, false);
			this.File.SetValue(uri);
			LinkedFile = uri;
        }

        public void UnlinkResource(VResource resource, Uri newResourceUri)
        {
            // NeedSave is set only when File still held the linked URI and SetValue returned true.
            // LinkedFile is cleared either way.
            if (File.Value == LinkedFile && File.SetValue(newResourceUri))
            {
                Component.Site.NeedSave = true;
            }

            LinkedFile = null;
        }
	}
	#endregion
}

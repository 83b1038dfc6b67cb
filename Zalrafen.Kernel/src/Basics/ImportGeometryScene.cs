/*
 * Builds a new layered scene for an imported file: inside one update bracket it adds a 3D layer,
 * places a GeometryImport component named after the file in it and links that component into the
 * layer root. It then adjusts settings for glTF files and assigns the asset last.
 */
using System;

namespace Zalrafen.Basics
{
	using Kernel.Layers;
	using Kernel.IO;
	using Kernel.CModel;
	using Kernel.Sys;
	using Kernel;

	public class ImportGeometryScene : ISceneImporter
	{
		#region ISceneImporter Members

		public VScene Import(UriManager urimanager, Uri uri)
		{
			var scene = new VScene();
			scene.BeginUpdate();
			scene.BeginUpdateLinks();

			LayerManager.MakeLayeredScene(scene);

			var l = LayerManager.AddLayer(scene.MainContainer, new Layer3D(scene, null)) as Layer3D;
			var lr = l.LayerRoot as Layer3DRoot;

			// The component name is the file name without folder or extension, e.g. a URI ending
			// in "models/Chair.glb" gives "Chair".
			var gi = new GeometryImport(scene, System.IO.Path.GetFileNameWithoutExtension(UriEx.DisplayPathLocal(uri)));
			l.Components.Add(gi);

			lr.LinkLists[0].LinkTo(gi);

			scene.EndUpdateLinks();
			scene.EndUpdate();

			// Lower-casing lets ".GLB" or ".Gltf" take the same branch.
			var ext = System.IO.Path.GetExtension(UriEx.DisplayPathLocal(uri)).ToLower();
			if ((ext == ".glb") || (ext == ".gltf"))
			{
				gi.MergeAnimationSlices = false;
				lr.EngineProperty.SelectPreset<PgEngineHDR>(null);
			}			
			
			// The asset is assigned only after the update brackets close and the format-specific
			// options are set, so those options are already in place when it is given.
			gi.Asset = uri;

			return scene;
		}
		#endregion
	}

}

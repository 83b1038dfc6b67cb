/*
 * Copies data addressed by uris into data pools. Import proposes a destination in the given pool
 * named after the source's file name, lets the user confirm or change it in a save dialog, then
 * streams the bytes across with a percentage progress display. Any exception is logged, and Import
 * then returns null. ImportTextures copies each material's texture file into the texture pool, or
 * into the asset volume for .dds files, and skips names it has already copied.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer.Shared
{
	public class ImportFile
	{
		public static ZalrafenUri Import(UriManager uriManager, DataPool dataPool, ZalrafenUri uri)
		{
			string filename = Path.GetFileName(uri.PathAndQuery);
			ZalrafenUri source = ZalrafenUri.FromDataPool(dataPool, filename);

			// The dialog's result replaces the proposed destination; a null result skips the copy,
			// and the method returns null.
			source = UseFileDialogs.SelectFileForSave(dataPool, uriManager, source);
			if(source != null){
				try{
					using(ProgressForm pf = ProgressForm.Create()) {
						using(Stream srcSerialStream = uriManager.GetReadStream(uri))
							using(Stream dstSerialStream = uriManager.GetWriteStream(source)){
								ProgressItem p = new ProgressItem("Importing file", ProgressType.Percentage, 100, pf);
								IOUtils.CopyStream(srcSerialStream, dstSerialStream, p);
								// Returning inside the using blocks disposes both streams and the
								// progress form before the caller gets the destination uri.
								return source;
							}
					}
				}
				catch (Exception ex){
					VLog.Error("IMPORT", "Import failed", ex);
				}
			}
			return null;
		}

		public static bool ImportTextures(UriManager uriManager, SlimDX.Direct3D9.ExtendedMaterial[] materials)
		{
			if(materials == null || materials.Length == 0) return false;
			
			int numMaterial = materials.Length;
			bool ret = false;
			// Keys are bare file names, so two materials whose textures share a name in different
			// folders give one copy. A name is recorded only after its copy succeeds, so a later
			// material with the same name retries a failed copy.
			Hashtable existList = new Hashtable();
			
			for(int i=0; i<numMaterial; i++){
				if(materials[i].TextureFileName != null && 
					materials[i].TextureFileName.Trim() != ""){
					string texName = Path.GetFileName(materials[i].TextureFileName);
					ZalrafenUri srcU = ZalrafenUri.FromPath(materials[i].TextureFileName);
					DataPool dp = DataPool.Textures;
					// The test ignores case: "Wall.DDS" goes to AssetVolume, while "wall.png"
					// stays in Textures.
					if(texName.ToLower().EndsWith(".dds"))
						dp = DataPool.AssetVolume;
					ZalrafenUri dstU = ZalrafenUri.FromDataPool(dp, texName);
					if(!existList.ContainsKey(texName)){
						if(dstU != null){
							try{
								using(Stream srcSerialStream = uriManager.GetReadStream(srcU))
									using(Stream dstSerialStream = uriManager.GetWriteStream(dstU)){
										IOUtils.CopyStream(srcSerialStream, dstSerialStream);
									}
								existList.Add(texName, null);
								// The result is true if at least one texture was copied. Failures
								// are logged without a popup and do not stop the loop.
								ret = true;
							}
							catch (Exception ex){
								VLog.Error("IMPORT", "Import Texture failed", ex, VPopup.NoPopup);
							}
						}
					}
				}
			}
			
			return ret;
		}
	} // end ImportFile
} // end namespace

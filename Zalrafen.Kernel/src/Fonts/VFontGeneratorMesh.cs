using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Utilities;

namespace Zalrafen.Fonts
{
	#region Class declatation

	/// <summary>
	/// This class contains all the functions that create the polygons for the whole VFont.
	/// It also holds the intermediate data (polygon vertices)
	/// </summary>
	[System.ComponentModel.Localizable(false)]
	public class VFontGeneratorMesh
	{
		/// <summary>
		/// contains the version number of VFonts
		/// </summary>
		public static readonly int VFONT_VERSION = 2;
		/// <summary>
		/// contains the Reference DPI of VFonts
		/// </summary>
		public static readonly float REFERENCE_DPI = 96.0f;
		/// <summary>
		/// contains the extrusion depth of VFonts normally
		/// 
		/// This value is also internally supported as a special
		/// value for planar fonts (only 1 poly for front and back each).
		/// </summary>
		public static readonly float MESH_FONT_EXTRUSION = 171.0f;
		/// <summary>
		/// contains the extrusion depth of VFonts with one of the new parameters
		/// </summary>
		public static readonly float MESH_FONT_EXTRUSION_0_3 = 0.3f;
		public static readonly float MESH_FONT_SHRINKANGLETHRESH = 90.0f;
		public static readonly float MESH_FONT_EXTRUDEANGLETHRESH = 60.0f;
		/// <summary>
		/// contains the reference fontsize (point) for VFonts 
		/// </summary>
		public static readonly float FONT_POINTSIZE = 72.0f;
		/// <summary>
		/// contains the final drawing size for VFonts
		/// </summary>
		public static readonly float FONT_SCALING = 24.0f; 
		/// <summary>
		/// Ration between vertices and amount of polys
		/// </summary>
		private double meshToFontRatio;

		/// <summary>
		/// Variable to hold the provided font information
		/// </summary>
		private VFontMetrics vfMetrics;

		// We may exceed 65535 vertices!!!
		// Need to split the mesh in several submeshes...
		/// <summary>
		/// Max amount of vertices per polygon due to hardware limitations
		/// </summary>
		private uint maxVertexIndex = ushort.MaxValue;

		private SortedList<ushort, VPolygon> glyphPolygons;
		private System.Windows.Media.GlyphTypeface glyphTypeface;

		private List<ushort> glyphs;

		/// <summary>
		/// Number of steps used to created Beveled Vertices 
		/// </summary>
		private int bevelSteps;

		private bool extruded;

		private VExtruder extruder;

		private VBevelCurve bevelCurve;

		/// <summary>
		/// Flatness used to create Outlines from Fonts
		/// </summary>
		private double curveFlatness;

		private List<int> vertsPerChar;

		#endregion


		#region ctor
		/// <summary>
		/// Initializes a new instance of the <see cref="VFontGeneratorMesh"/> class.
		/// </summary>
		/// <param name="vfMetrics">The vF metrics.</param>
		/// <param name="flatness">The flatness.</param>
		/// <param name="glyphTypeface">The glyph typeface.</param>
		internal VFontGeneratorMesh(VFontMetrics vfMetrics, float flatness, System.Windows.Media.GlyphTypeface glyphTypeface)
		{
			if (vfMetrics == null || vfMetrics.Valid == false)
			{
				throw new ArgumentException("Invalid VFontMetrics");
			}

			this.glyphTypeface = glyphTypeface;

			this.curveFlatness = flatness;
			this.vfMetrics = vfMetrics;

			this.glyphs = vfMetrics.GetVisibleGlyphs();
		}
		#endregion

		#region Get and Load and Store
		/// <summary>
		/// Returns a cached font when the cache folder matches, otherwise builds one; any exception
		/// is logged and yields null rather than propagating.
		/// </summary>
		internal VMeshFont GetVMeshFont(VRenderer renderer, VMeshFontStyle meshFontStyle, byte version, CharacterSets chrSets, bool useCache)
		{
			VMeshFont meshFont = null;

			DeviceCaps deviceCaps = new DeviceCaps();
                                                                   
			try
			{
                EngineApi.GetDeviceCaps(ref deviceCaps);
				uint drvMaxVertexIndex = deviceCaps.MaxVertexIndex;
				this.maxVertexIndex = ushort.MaxValue;
				// Any driver limit above 65535 leaves the 16-bit ceiling in place, so meshes never
				// grow past ushort range.
				if (drvMaxVertexIndex <= this.maxVertexIndex)
				{
					// rounding to avoid incorrect rendering!
					// eg quad consist of 4 vertices(max:5) and 2 polys(max:3)
					this.maxVertexIndex = (drvMaxVertexIndex / 4) * 3;
				}

		
				if (! useCache)
				{
					return CreateVMeshFont(renderer, meshFontStyle, version, chrSets, useCache);
				}

				// A null result here means no usable cache, including one that was just deleted as
				// stale, so the font is regenerated.
				meshFont = LoadVMeshFont(renderer, meshFontStyle, version, chrSets);
				if (meshFont == null)
				{
					return CreateVMeshFont(renderer, meshFontStyle, version, chrSets, useCache);
				}
			}
				
			catch(Exception exception)
			{
				VLog.Warn("Text Mesh", "Can't get Mesh Font.\nReason: " + exception.ToString());

				return null;
			}

			return meshFont;
		}

		/// <summary>
		/// Create the font from the Win32 Font incl. extrusion
		/// </summary>
		/// <returns>A collection of geometry arrays denoting the combined geometry</returns>
		private VMeshFont CreateVMeshFont(VRenderer renderer, VMeshFontStyle meshFontStyle, byte version, CharacterSets chrSets, bool useCache)
		{
			if (renderer.Progress != null)
			{
				renderer.Progress.Message("Generating Mesh Font", this.vfMetrics.FontName, this.vfMetrics.FontStyle);
			}

			bool isProgressItemAddet = false;

			try
			{
	
				if (meshFontStyle == null)
				{
					VLog.Error(global::SR.FontGenerator_Module, "Can't create Mesh Font. No Mesh Font Style specified!",VPopup.Never);
					return null;
				}
			
				ulong startTime = PerformanceTimerHard.Now;

				// get  the curved extrusion
				float extrusionDepth = meshFontStyle.ExtrusionDepth;

				if (extrusionDepth > 0)
				{
					this.extruded = true;
				}
				else
				{
					this.extruded = false;
				}
				
				this.bevelCurve = VBevelCurve.CreateBevelCurve(meshFontStyle);
			
				this.extruder = new VExtruder(meshFontStyle, this.bevelCurve, false);
				
				this.CreatePolygonLookup();

				if (this.bevelCurve != null)
				{
					this.bevelSteps = this.bevelCurve.Bevel.Length;
				}
				else
				{
					this.bevelSteps = 0;
				}

				SlimDX.Vector2 min, max;
				float minX = float.MaxValue;
				float minY = float.MaxValue;
				float maxX = float.MinValue;
				float maxY = float.MinValue;

				foreach(KeyValuePair<ushort, VPolygon> pair in glyphPolygons)
				{
					if (pair.Value != null)
					{
						pair.Value.GetBoundingBox(out min, out max);
						if (min.X < minX)
						{
							minX = min.X;
						}
						if (min.Y < minY)
						{
							minY = min.Y;
						}
						if (max.X > maxX)
						{
							maxX = max.X;
						}
						if (max.Y > maxY)
						{
							maxY = max.Y;
						}
					}
				}


				CreateVertsFacesHashtable(meshFontStyle);			

				uint countGlyphs;

				// renderer.ProgressItem is needet if user doesn't want us to run "inside"
				// the debugger. We have nothing to do - just tells user that we are still aloive.

				double elapsed = PerformanceTimerHard.GetElapsed(startTime);
				if (renderer.Progress == null)
				{
					countGlyphs = (uint)glyphs.Count;
					if (useCache)
					{
						// With caching on, every glyph is counted twice so the progress range also
						// covers the later save step.
						countGlyphs *= 2u;
					}

					renderer.Progress = new ProgressItem("Creating Mesh Font", Zalrafen.Kernel.ProgressType.Percentage, (int)countGlyphs);
					isProgressItemAddet = true;
				}
				else
				{
					countGlyphs = (uint)glyphs.Count;
					if (useCache)
					{
						countGlyphs *= 2u;
					}

					renderer.Progress.Max += (int)countGlyphs;
				}

				if (renderer.Progress != null)
				{
					renderer.Progress.Message("Creating Mesh Font");
				}

				Hashtable locations = new Hashtable(glyphs.Count);
				List<int[]> drawInfo = new List<int[]>();
				List<GeometryHandle> lstMeshes = new List<GeometryHandle>();

				int l = 0;

				uint meshIndex = 0;

				int[] subsetBeginFace;
				GeometryHandle geometry;

				while (l < glyphs.Count)
				{
					if (renderer.Progress != null)
					{
						renderer.Progress.Increase("Create Font Mesh #{0}/{1}", l, glyphs.Count);
					}

					//re-init VMeshFontMesh arrays for each font mesh!
					double ratio = 0.0;
					subsetBeginFace = null;
					geometry = CreateFontMesh(
						(int)meshIndex,
						new SlimDX.Vector2(minX, minY),
						new SlimDX.Vector2(maxX, maxY),
						ref l, out ratio, ref locations, out subsetBeginFace);

					if (geometry.IsValid == false)
					{
						VLog.Error(global::SR.FontGenerator_Module, "Can't create Mesh Font.", VPopup.Never);
						return null;
					}
				
					lstMeshes.Add(geometry);
					drawInfo.Add(subsetBeginFace);
					meshIndex++;

					this.meshToFontRatio += ratio;
				}

				// If no glyph was processed, l is zero and this division gives NaN, but the value
				// is overwritten on the next line anyway.
				this.meshToFontRatio /= l;

				// This fixed ratio replaces the averaged one, so both the returned font and the
				// cache file always carry this constant.
				this.meshToFontRatio = 0.2221670000;


				ulong fileIoStartTimeStamp = PerformanceTimerHard.Now;
				double fileIoElapsed = 0.0;

				// A failed write is only logged; the freshly built font is still returned, and a
				// partial folder can be left behind for the next load to reject.
				if (useCache)
				{
					// store the generated mesh in the cache dir for next use
					try
					{
						if (renderer.Progress != null)
						{
							renderer.Progress.Message("Writing Mesh Font to disc");
						}

						DeviceCaps deviceCaps = new DeviceCaps();
						EngineApi.GetDeviceCaps(ref deviceCaps);

						// Bit count of the driver's index range, e.g. MaxVertexIndex 65535 gives
						// floor(log2(65536)) = 16; it becomes part of the cache path so different
						// hardware never shares a folder.
						int maxVertexIndexBits = (int)Math.Floor(Math.Log(deviceCaps.MaxVertexIndex + 1, 2));

						string folder = GetFolderName(
							this.vfMetrics.WinFontResource.VTypeface, meshFontStyle, maxVertexIndexBits,
							glyphTypeface.Version);
						if (! Directory.Exists(folder))
						{
							Directory.CreateDirectory(folder);
						}

						// write font information
						WriteFontInformation(
							folder, locations, chrSets, (ushort)lstMeshes.Count,
							this.maxVertexIndex, version);

						for (int i = 0;i < lstMeshes.Count;i++)
						{
							if (renderer.Progress != null)
							{
								renderer.Progress.Increase("Save Mesh {0}/{1}", i + 1, lstMeshes.Count);
							}

							using (Zalrafen.FileFormat.Document doc = new Zalrafen.FileFormat.Document())
							{
								doc.AddMesh(lstMeshes[i], true);

								if (!doc.Write(GetMeshFilename(folder, i)))
								{
									throw new IOException();
								}
							}
						}
					}
					catch (Exception ex)
					{
						// do not really abort! vtext will run fine without cashing - but notifiy user!
						string msg = "Writing Mesh Font to disc failed: " + ex.Message;
						VLog.Error("Mesh Text", msg, VPopup.Never);
					}
					fileIoElapsed = PerformanceTimerHard.GetElapsed(fileIoStartTimeStamp);
				}


				if (VLog.IsDebugLevel)
				{
					// inform user about about successfull log - for Debugging Issues
					string debugInfo = String.Format("Generated Mesh Font for {0} successfully!",
						this.vfMetrics.WinFontResource.VTypeface.ToString());

					VLog.Debug("VFontGenerator", debugInfo);
				}

				return new VMeshFont(lstMeshes.ToArray(), locations, (float)this.meshToFontRatio);
			}
			finally
			{
				if (renderer.Progress != null)
				{
					renderer.Progress.Message("Font Creation done");
				}
				if (isProgressItemAddet && renderer.Progress != null)
				{
					renderer.Progress.Finish();
					renderer.Progress = null;
				}
			}
		}

		private VMeshFont LoadVMeshFont(VRenderer renderer, VMeshFontStyle meshFontStyle, byte version, CharacterSets chrSets)
		{
			DeviceCaps deviceCaps = new DeviceCaps();

			if (renderer.Progress != null)
			{
				renderer.Progress.Message("Loading Mesh Font", this.vfMetrics.FontName, this.vfMetrics.FontStyle);
			}

			if (meshFontStyle == null)
			{
				VLog.Error(global::SR.FontGenerator_Module, "Can't load Mesh Font. No Mesh Font Style specified!", VPopup.Never);
				return null;
			}
			
			ulong startTimeStamp = PerformanceTimerHard.Now;
            EngineApi.GetDeviceCaps(ref deviceCaps);

			// Must match the computation used when saving, or the folder lookup misses the stored
			// cache.
			int maxVertexIndexBits = (int)Math.Floor(Math.Log(deviceCaps.MaxVertexIndex + 1, 2));
			string folder = GetFolderName(
				this.vfMetrics.WinFontResource.VTypeface, meshFontStyle, maxVertexIndexBits,
				glyphTypeface.Version);

			if (! Directory.Exists(folder))
			{
				return null;
			}

			// file exists => read information
			Hashtable locations;

			CharacterSets fileChrSets;
			Hashtable ubcMapping;
			int meshCount;
			uint vertexCountLimit;

			double meshToFontRatio;
			byte gLRFVersion = 0;
			double typefaceVersion = 0;
			// read font information
			if (ReadFontInformation(
				folder, out locations, out fileChrSets, out ubcMapping,
				out meshCount, out vertexCountLimit, out meshToFontRatio,
				out gLRFVersion, out typefaceVersion) == false)
			{
				return null;
			}
			
			// The cached font must cover every requested character set; a superset is accepted.
			if ((fileChrSets & chrSets) != chrSets)
			{
				// dir doesn't match characterSets => delete and regenerate
				Directory.Delete(folder, true);
				return null;
			}

			// Meshes split for a larger vertex limit than this device allows cannot be used here.
			if (vertexCountLimit > this.maxVertexIndex)
			{
				// dir doesn't match max vertex index => delete and regenerate
				Directory.Delete(folder, true);
				return null;
			}

			// An older file format or a changed typeface version invalidates the whole folder.
			if (gLRFVersion < version || this.glyphTypeface.Version != typefaceVersion)
			{
				// dir doesn't match version of renderer or typeface => delete and regenerate
				Directory.Delete(folder, true);
				return null;
			}

			GeometryHandle[] meshes = new GeometryHandle[meshCount];

			// open files and load subsets
            bool isProgressItemAdded = false;
            try
			{
				if (renderer.Progress == null)
				{
					renderer.Progress = new ProgressItem("Loading Font", Zalrafen.Kernel.ProgressType.Percentage, meshCount);
					isProgressItemAdded = true;
				}
				else
				{
					renderer.Progress.Max += meshCount;
				}

				try
				{
					for (int i = 0; i < meshCount; i++)
					{
						if (renderer.Progress != null)
						{
							renderer.Progress.Increase("Loading Mesh Font #{0}/{1}", i + 1, meshCount);
						}
						string meshFilePath = GetMeshFilename(folder, i);

						// A missing mesh file means the cache is incomplete, so the folder is
						// deleted and the font is rebuilt from the typeface.
						if (File.Exists(meshFilePath)==false)
						{
							// just prompt an exception - vtext will handle this message and try to read from font!
							Directory.Delete(folder, true);
							throw new FileNotFoundException("missing mesh font file", meshFilePath);
						}


						// read geometry and store into array
						using (Zalrafen.FileFormat.Document doc = new Zalrafen.FileFormat.Document())
						{
							doc.Read(meshFilePath, Zalrafen.FileFormat.sObjectType.Geometry, false);

							meshes[i] = EngineApi.CreateGeometry();
							if (!doc.CreateGeometry(meshes[i], doc.FindRootObject(Zalrafen.FileFormat.sObjectType.Geometry), true, BufferUpdatePattern.Dynamic, false, true))
							{
								throw new Exception();
							}
						}

					}
				}
				catch (Exception)
				{
					// Frees every slot on failure; this assumes Destroy tolerates handles that
					// were never created.
					for (int i = 0; i < meshCount; i++)
					{
						meshes[i].Destroy();
					}
					return null;
				}
			}
			finally
			{
				if (renderer.Progress != null)
				{
					renderer.Progress.Message("Loading Mesh Font done!");
				}

				if (isProgressItemAdded && renderer.Progress != null)
				{
					renderer.Progress.Finish();
					renderer.Progress = null;
				}
			}

			if (VLog.IsDebugLevel)
			{
				// inform user about about successfull load - for Debugging Issues
				string debugInfo = String.Format("Loaded Mesh Font from {0} successfully!", folder);
				VLog.Debug("VFontGenerator", debugInfo);
			}

			VMeshFont vmf = new VMeshFont(meshes, locations, (float)meshToFontRatio);

			return vmf;
		}

		
		/// <summary>
		/// Computes an array with the files indices to read
		/// </summary>
		private static int[] GetFileIndicesToRead(Hashtable ubcMapping, string[] blockNames)
		{
			if ((ubcMapping == null) || (blockNames == null))
			{
				return null;
			}
			// Contains all mapping indices from all input blocks and the corresponding lut files
			List<int> mapIndices;

			for (int i = 0; i < blockNames.Length; i++)
			{
				// find all not used blocks and set it to NULL
				if(ubcMapping.ContainsKey(blockNames[i]) == false)
				{
					blockNames[i] = null;
				}
			}

			// find the indices to all files we have to read
			// they reference data containing all required characters
			mapIndices = new List<int>();
			for(int i = 0; i < blockNames.Length; i++)
			{
				if (blockNames[i] != null && blockNames[i].Trim() != String.Empty)
				{
					int[] tempFileIndices = (int[])ubcMapping[blockNames[i]];
          
					for (int j = 0; j < tempFileIndices.Length; j ++)
					{
						if (mapIndices.Contains(tempFileIndices[j]) == false)
						{
							mapIndices.Add(tempFileIndices[j]);
						}
					}
				}
			}

			return mapIndices.ToArray();
		}


		/// <summary>
		/// Layout read here must match WriteFontInformation field by field: magic, format byte,
		/// typeface version double, mesh count ushort, vertex limit uint, ratio double, location
		/// count int, raw location records, character set int.
		/// </summary>
		private static bool ReadFontInformation(
			string directory,
			out Hashtable locations, out CharacterSets chrSets, out Hashtable ubcMapping,
			out int meshCount, out uint vertexCountLimit, out double meshToFontRatio,
			out byte version, out double typefaceVersion)
		{
			locations = null;
			chrSets = 0;
			ubcMapping = null;
			meshCount = 0;
			vertexCountLimit = 0;
			meshToFontRatio = 0;
			version = 0;
			// Minus one so a failed read never matches a real typeface version.
			typefaceVersion=-1;

			try
			{
				if (!Directory.Exists(directory))
				{
					return false;
				}

				if (!File.Exists(GetFontFilename(directory)))
				{
					return false;
				}


				using (Stream s = File.OpenRead(GetFontFilename(directory)))
				{
					using (BinaryReader br = new BinaryReader(s))
					{
						char[] magic = new char[4];
						magic[0] = (char)br.ReadByte();
						magic[1] = (char)br.ReadByte();
						magic[2] = (char)br.ReadByte();
						magic[3] = (char)br.ReadByte();
						string magicString = new String(magic);
						if (magicString != "VTFI")
						{
							VLog.Error("Mesh Text", "Can´t read Font Info file. Bad Magic!", VPopup.Never);
							return false;
						}
						version = br.ReadByte();
						typefaceVersion = br.ReadDouble();
						meshCount = (int)br.ReadUInt16();
						vertexCountLimit = br.ReadUInt32();
						
						locations = ReadUnicodeMeshLocations(br, out meshToFontRatio);

						chrSets = (CharacterSets) br.ReadInt32();
					}
				}

				return true;
			}
			catch
			{
				VLog.Error("Mesh Text", "Reading Mesh Font Info failed!", VPopup.Never);
				return false;
			}
		}

		/// <summary>
		/// Field order and widths are the file format; changing them without raising the version
		/// breaks ReadFontInformation on existing caches.
		/// </summary>
		private void WriteFontInformation(
			string directory, 
			Hashtable locations, CharacterSets chrSets,
			ushort meshCount, uint vertexCountLimit, byte version)
		{
			using (Stream s = File.Create(GetFontFilename(directory)))
			{
				using (BinaryWriter bw = new BinaryWriter(s))
				{
					bw.Write((byte)'V'); // Magic for VMesh
					bw.Write((byte)'T');
					bw.Write((byte)'F');
					bw.Write((byte)'I');
					bw.Write(version);
					bw.Write(this.glyphTypeface.Version);
					// Written as ushort, so more than 65535 meshes would be truncated.
					bw.Write(meshCount);
					bw.Write(vertexCountLimit);

					WriteUnicodeMeshLocations(bw, locations);

					bw.Write((int)chrSets);
				}
			}
		}

		
		private static Hashtable ReadUnicodeMeshLocations(BinaryReader br, out double meshToFontRatio)
		{
			meshToFontRatio = br.ReadDouble();
			int locationCount = br.ReadInt32();

			Hashtable locations = new Hashtable(locationCount);
			// Records are read as raw memory images of UnicodeMeshLocation, so that struct's
			// layout must not change without invalidating caches.
			byte[] buffer = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnicodeMeshLocation)) * locationCount];
			buffer = br.ReadBytes(buffer.Length);
			UnicodeMeshLocation[] mappings = (UnicodeMeshLocation[])GetArrayData(buffer, typeof(UnicodeMeshLocation));
			
			for (int i = 0; i < mappings.Length; i++)
			{
				// Hashtable.Add throws on a duplicate code, which ReadFontInformation turns into a
				// failed read.
				locations.Add((ushort)mappings[i].Unicode, mappings[i]);
			}

			return locations;
		} 
		
		private void WriteUnicodeMeshLocations(BinaryWriter bw, Hashtable locations)
		{
			// mesh font info				
			bw.Write(this.meshToFontRatio);
			bw.Write(locations.Count);
			IDictionaryEnumerator locationsEnumerator = locations.GetEnumerator();
			UnicodeMeshLocation[] mappings = new UnicodeMeshLocation[locations.Count];
			int index = 0;
			while(locationsEnumerator.MoveNext())
			{
				mappings[index++] = (UnicodeMeshLocation)locationsEnumerator.Value;
			}
			byte[] buffer = new byte[locations.Count * Marshal.SizeOf(typeof(UnicodeMeshLocation))];
			buffer = GetByteData(mappings);
			bw.Write(buffer);
		}

		
		private static Hashtable ReadMapping(BinaryReader br, out CharacterSets chrSet)
		{
			chrSet = (CharacterSets) br.ReadInt32();

			// get tables
			int   count = br.ReadInt32();
			Hashtable table = new Hashtable(count);
			int   indexCount;
			string blockName;

			for(int i=0;i<count;i++)
			{
				blockName = br.ReadString();
				indexCount = br.ReadInt32();
				int[] blockMapping = new int[indexCount];
				for(int j=0;j<indexCount;j++)
				{
					blockMapping[j] = br.ReadInt32();
				}
				table.Add(blockName, blockMapping);
			}

			return table;
		}

		/// <summary>
		/// Each block maps to every entry whose BlockName contains the block name followed by a
		/// comma.
		/// </summary>
		private static void WriteMapping(BinaryWriter bw, CharacterSets chrSets, UnicodeBlockCollection ubc)
		{
			// Mapping
			// writing unicode block-ids first
			string tempBlockName;
			string[] blocks = ubc.BlockNames;
			Queue[] mapIndices = new Queue[blocks.Length];
			for(int i=0;i<blocks.Length;i++)
			{
				mapIndices[i] = new Queue();
				// e.g. Cyrillic ->  CyrillicExtra => CyrillicExtra must be added too!
				// add a "," to ensure unambigous matching!!!
				tempBlockName = blocks[i] + ",";
				for (int j = 0; j < ubc.Count; j++)
				{
					if (ubc[j].BlockName.IndexOf(tempBlockName, 0) != -1)
					{
						mapIndices[i].Enqueue(j);
					}
				}
			}
			
			bw.Write((int)chrSets);
			bw.Write(blocks.Length);
			for (int i = 0; i < blocks.Length; i++) 
			{
				bw.Write(blocks[i]);
				bw.Write(mapIndices[i].Count);
				while (mapIndices[i].Count > 0)
				{
					bw.Write(((int)mapIndices[i].Dequeue()));
				}
			}
		}
		#endregion

		#region Faces/Vertices

		/// <summary>
		/// Creates a Vertex Hashtable for Lookup of number of faces and verticies per char
		/// </summary>
		private void CreateVertsFacesHashtable(VMeshFontStyle meshFontStyle)
		{
			int charCount = glyphs.Count;

			this.vertsPerChar = new List<int>(charCount);
			// Each flag is true when its style bit is clear, so a set bit excludes that part from
			// the count.
			bool front = ((meshFontStyle.Flags & VMeshFontFlags.FrontSide) == 0),
				hull = ((meshFontStyle.Flags & VMeshFontFlags.Hull) == 0),
				back = ((meshFontStyle.Flags & VMeshFontFlags.BackSide) == 0),
				frontBevel = ((meshFontStyle.Flags & VMeshFontFlags.FrontBevel) == 0),
				backBevel = ((meshFontStyle.Flags & VMeshFontFlags.BackBevel) == 0);

			for (int i = 0;i < charCount;i++)
			{
				ushort index = glyphs[i];
				// Throws if a glyph has no entry, so CreatePolygonLookup must run first.
				VPolygon p = glyphPolygons[index];
				//nasty hack
				if (p != null)
				{
					if (this.extruded)
					{
						p.GenerateBevelNormals(false);
					}

					this.vertsPerChar.Add(p.GetVertexNumberAfterExtrusion(this.bevelSteps,
						front, frontBevel, hull, back, backBevel));
				}
				else
				{
					// Glyphs without an outline still take a slot so indices stay aligned with
					// glyphs.
					this.vertsPerChar.Add(0);
				}
			}
		}
		#endregion

		#region Mesh

		/// <summary>
		/// Create all VMeshes for a VertexFontStyle
		/// </summary>
		/// <param name="meshIndex">Index of mesh</param>
		/// <param name="uvMin">Lower bound of the uv range</param>
		/// <param name="uvMax">Upper bound of the uv range</param>
		/// <param name="start">Index of the first char of this mesh</param>
		/// <param name="ratio">Used to compute vertex to polygon ratio</param>
		/// <param name="locations">Translation between unicode id and mesh index</param>
		private unsafe GeometryHandle CreateFontMesh(int meshIndex, SlimDX.Vector2 uvMin, SlimDX.Vector2 uvMax, 
			ref int start, out double ratio, ref Hashtable locations, out int[] subsetBeginFace)
		{
            // Fills one geometry with consecutive glyphs from start until the next glyph would
            // reach the vertex limit; start is advanced past the glyphs consumed.
            GeometryHandle geometry = EngineApi.CreateGeometry();

			List<uint> ind = new List<uint>(ushort.MaxValue * 2);
			List<CustomVertex.PositionNormalTextured> verts = new List<CustomVertex.PositionNormalTextured>(ushort.MaxValue);

			List<int> subsetBeginFaceList = new List<int>();
			subsetBeginFace = null;
			List<int> subsetBeginVertex = new List<int>();

			ratio = 0;

			try
			{
				int indexOffset = 0;
				uint vertexOffset = 0;
				CustomVertex.PositionNormalTextured[] vertices;
				uint[] indices;

				// The cast to ushort wraps indices above 65535.
				int numberOfVertsPerChar = this.vertsPerChar[(ushort)start];
				while (start < glyphs.Count)
				{
					// A single glyph needing the vertex limit or more never fits, and start then
					// stops advancing.
					if (verts.Count + numberOfVertsPerChar >= this.maxVertexIndex)
					{
						// "next time!"
						break;
					}

					ushort currentChar = glyphs[start++];

					// get the outline
					VPolygon polygon = null;
					
					this.glyphPolygons.TryGetValue(currentChar, out polygon);

					if (this.extruder.Extrude(
						polygon, vertexOffset,
						uvMin, uvMax,
						out vertices, out indices))
					{
						subsetBeginFaceList.Add(indexOffset);
						subsetBeginVertex.Add((int)vertexOffset);

						indexOffset += indices.Length / 3;
						vertexOffset +=  (uint)vertices.Length;

						SlimDX.Vector2 min, max;
						polygon.GetBoundingBox(out min, out max);

						ratio += (max.X - min.X) / vfMetrics.FaceHeight;


						verts.AddRange(vertices);

						ind.AddRange(indices);
					}
					else
					{
						// Glyphs that produce nothing still get an empty subset so subset numbers
						// equal glyph order within the mesh.
						subsetBeginFaceList.Add(indexOffset);
						subsetBeginVertex.Add((int)vertexOffset);
					}

					// Throws if the same glyph index is added twice, which aborts this mesh.
					locations.Add(currentChar, new UnicodeMeshLocation(currentChar, subsetBeginFaceList.Count - 1, meshIndex));

					if (start < this.vertsPerChar.Count)
					{
						numberOfVertsPerChar = this.vertsPerChar[(int)(ushort)start];
					}
				}

				// A closing sentinel lets each subset's count be taken as the difference to the
				// next entry, so the subset count is one less than the array length.
				subsetBeginFaceList.Add(indexOffset);
				subsetBeginVertex.Add((int)vertexOffset);
				subsetBeginFace = subsetBeginFaceList.ToArray();

                GeometryPara geometryPara = new GeometryPara();
                geometryPara.UpdatePattern = BufferUpdatePattern.Dynamic;
				geometryPara.Flags = GeometryParaFlags.VertexArraySeparate;
				geometryPara.Topology = Topology.TriangelList;
				geometryPara.VertexFormat = VertexFormat.PositionNormalTexturedV1;
				geometryPara.IndexFormat = IndexFormat.UInt32;

				geometryPara.VertexCount = verts.Count;
				geometryPara.IndexCount = ind.Count;

				geometryPara.SubsetCount = subsetBeginFace.Length - 1;

				CustomVertex.PositionNormalTextured* _vertices;
				uint* _indices;
				GeometrySubset* _subsets;
				if (geometry.TryBeginLoad(ref geometryPara, out *(void**)&_vertices, out *(void**)&_indices, out _subsets))
				{
					try
					{
						for (int j = 0;j < geometryPara.VertexCount;j++)
						{
							_vertices[j] = verts[j];
						}

						for (int j = 0;j < geometryPara.IndexCount;j++)
						{
							_indices[j] = ind[j];
						}

						for (int j = 0;j < geometryPara.SubsetCount;j++)
						{
							_subsets[j].VertexFirst = subsetBeginVertex[j];
							_subsets[j].VertexCount = subsetBeginVertex[j + 1] - subsetBeginVertex[j];

							// Face offsets are counted in triangles; times three gives index
							// positions, e.g. face 10 starts at index 30.
							_subsets[j].IndexFirst = subsetBeginFace[j] * 3;
							_subsets[j].IndexCount = (subsetBeginFace[j + 1] - subsetBeginFace[j]) * 3;
						}
					}
					catch
					{
						// Loading is cancelled on copy failure, but EndLoad still runs afterwards.
						geometry.CancelLoad();
					}
					geometry.EndLoad(-1, -1, -1);
				}

				return geometry;
			}
			catch (Exception exc)
			{
				{
					string info = String.Format("Mesh Font creation failed: {0}", exc.Message);
					VLog.Error("Fonts", info, VPopup.Never);
				}
			}
			return GeometryHandle.Null;
		}

		private void CreatePolygonLookup()
		{
			glyphPolygons = new SortedList<ushort, VPolygon>();
			foreach(ushort glyphIndex in glyphs)
			{
				// The 512 and 128 arguments and both angle thresholds feed the outline builder;
				// changing them changes geometry without changing the cache path.
				VPolygon polygon = GlyphOutline.GetGlyphPolygon(
					glyphTypeface, glyphIndex, 512, 128, curveFlatness,
					MESH_FONT_SHRINKANGLETHRESH, MESH_FONT_EXTRUDEANGLETHRESH, true);
				glyphPolygons.Add(glyphIndex, polygon);
			}

		}
		#endregion

		#region Utils

		/// <summary>
		/// Gets the cache folder for a typeface and mesh style
		/// </summary>
		/// <param name="vTypeface">Vtypeface.</param>
		/// <param name="style">Style</param>
		/// <param name="maxVertexIndexBits">Drivers index bits</param>
		/// <param name="glyphTypefaceVersion">Version of typeface (gl version)</param>
		/// <returns>Filesystem path</returns>
		private static string GetFolderName(VTypeface2 vTypeface, VMeshFontStyle style, int maxVertexIndexBits, double glyphTypefaceVersion)
		{
			if (vTypeface == null)
			{
				throw new ArgumentNullException("vTypeface", "Parameter is null! Can't create Folder name.");
			}

			if (style == null)
			{
				throw new ArgumentNullException("style", "Parameter is null! Can't create Folder name.");
			}

			string fontsFolder = IOConstants.FONTS;

			fontsFolder = Path.Combine(fontsFolder, vTypeface.ToString("f", null));
			// Invariant culture keeps the folder name the same across locales, e.g. version 1.5
			// always gives V1.500.
			fontsFolder = Path.Combine(fontsFolder, string.Format("V{0}",glyphTypefaceVersion.ToString("0.000",CultureInfo.InvariantCulture)));
			fontsFolder = Path.Combine(fontsFolder, "Mesh");
			fontsFolder = Path.Combine(fontsFolder, string.Format("{0}_I{1}",style.Quality, maxVertexIndexBits));
			fontsFolder = Path.Combine(fontsFolder, style.ToString("s", null));

			return fontsFolder;
		}

		/// <summary>
		/// Gets the filename for the information file in a specific font-load path
		/// </summary>
		/// <param name="folder">The folder.</param>
		private static string GetFontFilename(string folder)
		{
			return Path.Combine(folder, "font.vzf");
		}

		/// <summary>
		/// Gets the filename for a specific subset in a specific font-load path
		/// </summary>
		/// <param name="folder">The folder.</param>
		/// <param name="index">The index.</param>
		private static string GetMeshFilename(string folder, int index)
		{
			return Path.Combine(folder, string.Format("{0:000}.xz", index));
		}

		/// <summary>
		/// Gets the byte data.
		/// </summary>
		/// <param name="array">The array.</param>
		private static byte[] GetByteData(Array array)
		{
			if (array == null)
			{
				throw new ArgumentNullException("array");
			}
			if (array.Rank != 1)
			{
				throw new InvalidOperationException("only one dimensional array supported");
			}

			// Pinning keeps the array from moving while its memory is copied byte for byte.
			GCHandle arrayHandle = GCHandle.Alloc(array, GCHandleType. Pinned);

			try
			{
				byte[] buffer = new byte[System.Runtime.InteropServices.Marshal.SizeOf(array.GetType().GetElementType()) * array.Length];
				IntPtr arrayStart = arrayHandle.AddrOfPinnedObject();
				Marshal.Copy(arrayStart, buffer, 0, buffer.Length);
				return buffer;
			}
			finally
			{
				arrayHandle.Free();
			}
		}

		/// <summary>
		/// Gets the array data.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="arrayType">Type of the array.</param>
		private static Array GetArrayData(byte[] buffer, Type arrayType)
		{
			if (buffer == null)
			{
				throw new ArgumentNullException("buffer");
			}
			// Trailing bytes that do not fill a whole element are dropped by the integer division.
			int arraySize = buffer.Length / Marshal.SizeOf(arrayType);
			Array array = Array.CreateInstance(arrayType, arraySize);
			GCHandle arrayHandle = GCHandle.Alloc(array, GCHandleType. Pinned);
			try
			{
				IntPtr arrayStart = arrayHandle.AddrOfPinnedObject();
				Marshal.Copy(buffer, 0, arrayStart, arraySize * Marshal.SizeOf(arrayType));
				return array;
			} 
			finally
			{
				arrayHandle.Free();
			}
		}

		#endregion
	}
}

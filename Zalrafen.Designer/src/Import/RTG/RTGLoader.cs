/*
 * Turns an RTG text export into a Direct3D9 mesh, plus its materials and a group hierarchy. The
 * constructor reads the whole file once in PreParseGroupsFromRTG. That pass collects the file's
 * output flags into rtgInfo, builds the node tree with its transforms and counts repeated object
 * names. Create then calls LoadGeometryFromRTG, which reads the file a second time. That pass
 * parses materials and per-object vertex, normal, texcoord and polygon blocks, merges repeated
 * corners through AddVertex, and fills index and attribute lists for MeshBuilder. The second pass
 * relies on the flags, hierarchy and name counters from the first, so the constructor must finish
 * before Create runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SlimDX;
using SlimDX.Direct3D9;

namespace Zalrafen.Import.RTG
{
	internal class RTGLoader
	{
		/// <summary>
		/// Materials are appended in file order, so a material's position here is the index that
		/// subSet2MatIdx entries point at.
		/// </summary>
		private System.Collections.ArrayList extMatList = new System.Collections.ArrayList();
		/// <summary>
		/// Material names in first-seen order; USES_MATERIAL turns a name into an index by its
		/// position in this list.
		/// </summary>
		private System.Collections.ArrayList matNameList = new System.Collections.ArrayList();
		/// <summary>
		/// One entry per USES_MATERIAL line while parsing; it is rebuilt after parsing when
		/// materials are absent or grouping is Simple or ByMaterial.
		/// </summary>
		private System.Collections.ArrayList subSet2MatIdx = new System.Collections.ArrayList();
		private ExtendedMaterial[] extMaterials;

		private Device device;

		/// <summary>
		/// Vertex entries created for the object being parsed; they move into verticesGlobal at
		/// OBJECT_END.
		/// </summary>
		private System.Collections.ArrayList verticesLocal = new System.Collections.ArrayList();
		private System.Collections.ArrayList verticesGlobal = new System.Collections.ArrayList();
		/// <summary>
		/// Maps a position index of the current object to the list of distinct vertices already
		/// built from that position; cleared per object.
		/// </summary>
		private System.Collections.Hashtable vertexCache = new System.Collections.Hashtable();
		/// <summary>
		/// Count of vertices finished in earlier objects, added to every new local index so indices
		/// are global across the file.
		/// </summary>
		private int globalVertsOffs = 0;

		private Vertex[] verticesSorted;
		private System.Collections.Generic.List<uint> indices = new System.Collections.Generic.List<uint>();
		private System.Collections.Generic.List<int> attributes = new System.Collections.Generic.List<int>();

		private bool textured = false;
		private bool normals = false;
		private int subsets = 0;

		private string path;
		private string fileName;

		private GroupHierachy hierarchy;
		private bool gotHierarchy = false;
		private SubMeshGrouping grouping;

		/// <summary>
		/// Object names that occur more than once, each holding a counter that starts at 1 and is
		/// bumped per OBJECT_START to rebuild the "_2", "_3" suffixes of the hierarchy pass.
		/// </summary>
		private System.Collections.Hashtable multiNames = new System.Collections.Hashtable();
		/// <summary>
		/// A NumberFormatInfo built with its default constructor is culture independent, so numbers
		/// parse with '.' as decimal point regardless of the machine's culture.
		/// </summary>
		private System.Globalization.NumberFormatInfo numInfo = new NumberFormatInfo();

		private RTGFileInfo rtgInfo;

		#region --- Contructors ---

		/// <summary>
		/// Splits the given path into directory and file name, both reused for reopening the file
		/// and for resolving local texture paths.
		/// </summary>
		internal RTGLoader(Device device, string path)
		{
			if(device == null)
			{
				throw new ArgumentNullException("Device is Null!");
			}

			this.device = device;

			this.path = System.IO.Path.GetDirectoryName(path);
			this.fileName = System.IO.Path.GetFileName(path);

			if(!System.IO.File.Exists(path))
				throw new System.ArgumentException("Specified RTG-File not found");

			// Parsing here fills rtgInfo, gotHierarchy and multiNames, which LoadGeometryFromRTG
			// reads later.
			hierarchy = PreParseGroupsFromRTG();
		}
		#endregion

		#region --- Public properties ---

		/// <summary>
		/// Null until Create has run, since the array is filled at the end of Create.
		/// </summary>
		public ExtendedMaterial[] ExtMaterials
		{
			get
			{
				return extMaterials;
			}
		}

		public int Subsets
		{
			get
			{
				return subsets;
			}
		}

		public GroupHierachy GroupHierarchy
		{
			get
			{
				return hierarchy;
			}
		}
	
		#endregion

		#region --- Public methods ---

		/// <summary>
		/// Returns a copy of the subset to material map, so the caller may change it without
		/// affecting the loader.
		/// </summary>
		public ExtendedMaterial[] GetExtendedMaterials(out int[] subsetToMatIndexMap)
		{
			subsetToMatIndexMap = new int[this.subSet2MatIdx.Count];
			this.subSet2MatIdx.CopyTo(0, subsetToMatIndexMap, 0, this.subSet2MatIdx.Count);
			return this.extMaterials;
		}

		/// <summary>
		/// Runs the geometry pass, builds the mesh, then releases the vertex and index working
		/// lists so that only materials and hierarchy stay held by the loader.
		/// </summary>
		public Mesh Create(SubMeshGrouping grouping, FlipCoordinates flipCoord, FlipTextureCoordinates flipTex, FaceCreationMode faceMode, bool createNormals, bool flipNormals,
		                   bool singleMesh, bool localPath)
		{
			this.grouping = grouping;
			LoadGeometryFromRTG(flipCoord, flipNormals, flipTex, faceMode, singleMesh, localPath);
			Mesh mesh = MeshBuilder.BuildMesh(device, verticesSorted, indices, attributes, normals, textured);
			attributes = null;
			indices = null;
			vertexCache = null;
			verticesGlobal = null;
			verticesLocal = null;
			verticesSorted = null;

			System.GC.Collect();

			// An epsilon of 0 treats only exactly coincident vertices as shared when adjacency is
			// built.
			mesh.GenerateAdjacency(0.0f);
			// AttributeSort groups faces by their subset value from the attribute list, and
			// VertexCache reorders them for the vertex cache.
			mesh.OptimizeInPlace(MeshOptimizeFlags.AttributeSort | MeshOptimizeFlags.VertexCache);

			// When the file gave no normals, the mesh is cloned into a format with a normal
			// component and normals are computed on the clone; the original is disposed.
			if(normals == false && createNormals)
			{
				Mesh temp = mesh.Clone(device, mesh.CreationOptions, mesh.VertexFormat | VertexFormat.Normal);
				mesh.Dispose();
				temp.ComputeNormals();
				mesh = temp;
			}

			extMaterials = new ExtendedMaterial[extMatList.Count];
			extMatList.CopyTo(0, extMaterials, 0, extMatList.Count);

			return mesh;
		}

		#endregion

		#region --- Private methods ---

		/// <summary>
		/// Reads the file line by line into the fields above. Materials are built from
		/// MATERIAL_LIST, and each OBJECT_START to OBJECT_END block adds vertices and triangles.
		/// After the loop, subsets, the material map and the hierarchy are adjusted to the
		/// effective grouping, and verticesSorted is built.
		/// </summary>
		private void LoadGeometryFromRTG(FlipCoordinates flipCoord, bool flipNormals, FlipTextureCoordinates flipTex, FaceCreationMode faceMode, bool singleMesh, bool localPath)
		{
			Stream fs = File.OpenRead(System.IO.Path.Combine(path, fileName));
			StreamReader sr = new StreamReader(fs);

			ArrayList tempPosList = new ArrayList();
			ArrayList tempTexList = new ArrayList();
			ArrayList tempNormals = new ArrayList();

			string[] args = null;
			string command = null;
			float x, y, z, w;
			int offset = 0;
			bool materialStarted = false;

			SlimDX.Direct3D9.Material currentMat = new SlimDX.Direct3D9.Material();
			string currentTexName = null;
			GroupHierachy lastGroupHy = null;

			int currentSubSet = -1;

			float tx, ty, tz;
			float normX = float.NaN, normY = float.NaN, normZ = float.NaN;
			float u = float.NaN, v = float.NaN;

			int vertexCount = 0;
			int texCount = 0;
			int normalCount = 0;
			int faceCount = 0;

			#region --- Flip Variables ---
			float flipPosX = 1.0f, flipPosY = 1.0f, flipPosZ = 1.0f;
			bool flipU = false;
			bool flipV = false;
			#endregion
	
			#region --- Parse from RTG ---

			// With index counters on, every data row starts with a running number, so all column
			// indices shift right by one.
			int conShift = 0;

			if(rtgInfo.index_counters)
				conShift = 1;
			
			#region --- FlipMode ---
			if((flipCoord & FlipCoordinates.FlipX) == FlipCoordinates.FlipX)
				flipPosX = -1.0f;
			
			if((flipCoord & FlipCoordinates.FlipY) == FlipCoordinates.FlipY)
				flipPosY = -1.0f;

			if((flipCoord & FlipCoordinates.FlipZ) == FlipCoordinates.FlipZ)
				flipPosZ = -1.0f;

			if((flipTex & FlipTextureCoordinates.FlipU) == FlipTextureCoordinates.FlipU)
				flipU = true;

			if((flipTex& FlipTextureCoordinates.FlipV) == FlipTextureCoordinates.FlipV)
				flipV = true;

			#endregion
			
			// Grouping falls back in two steps: without a hierarchy ByObjectGroup becomes
			// ByMaterial, and without materials ByMaterial becomes Simple, so a file with neither
			// ends up Simple.
			if((grouping & SubMeshGrouping.ByObjectGroup) == SubMeshGrouping.ByObjectGroup && gotHierarchy == false)
				grouping = SubMeshGrouping.ByMaterial;

			if((grouping & SubMeshGrouping.ByMaterial) == SubMeshGrouping.ByMaterial && !rtgInfo.materials)
				grouping = SubMeshGrouping.Simple;

			while(sr.Peek() != -1)
			{
				command = LineParser.GetCmdAndArgs(sr.ReadLine(), out args);
				switch(command)
				{
					case "MATERIAL_LIST":
						while(sr.Peek() != -1 && command != "END_MATERIAL_LIST")
						{
							command = LineParser.GetCmdAndArgs(sr.ReadLine(), out args);
							switch(command)
							{
								case "MATERIAL":

									// A material is stored only when the next MATERIAL line or
									// END_MATERIAL_LIST closes it, so the values read in between
									// all belong to it.
									if(materialStarted)
									{
										ExtendedMaterial tempMat = new ExtendedMaterial();
										tempMat.MaterialD3D = currentMat;
										tempMat.TextureFileName = currentTexName;
										extMatList.Add(tempMat);
									}

									currentMat = new SlimDX.Direct3D9.Material();
									currentTexName = null;

									// Each new material starts black except for a white diffuse,
									// so values the file omits keep these defaults.
									currentMat.Emissive = new SlimDX.Color4(System.Drawing.Color.Black);
									currentMat.Ambient = new SlimDX.Color4(System.Drawing.Color.Black);
									currentMat.Specular = new SlimDX.Color4(System.Drawing.Color.Black);
									currentMat.Diffuse = new SlimDX.Color4(System.Drawing.Color.White); //Somtimes diffuse is not set i rtg but color appears as white anyway!
																						
									materialStarted = true;

									break;

								case "NAME":

									if(args == null || args[0].Trim() == "")
										break;

									// A name already in the list is not added again, so the list
									// holds each name once.
									if(matNameList.Contains(args[0]))
										break;

									matNameList.Add(args[0]);

									break;

								case "AMBIENT":
									x = float.Parse(args[0], numInfo);
									y = float.Parse(args[1], numInfo);
									z = float.Parse(args[2], numInfo);
									currentMat.Ambient = new SlimDX.Color4(x, y, z);
									break;

								case "DIFFUSE":
									x = float.Parse(args[0], numInfo);
									y = float.Parse(args[1], numInfo);
									z = float.Parse(args[2], numInfo);
									// The existing alpha is kept so a TRANSPARENCY line before
									// DIFFUSE is not lost. Color4 takes alpha first when given
									// four values.
									w = currentMat.Diffuse.Alpha;

									currentMat.Diffuse = new SlimDX.Color4(w, x, y, z);
									break;

								case "SPECULAR":
									x = float.Parse(args[0], numInfo);
									y = float.Parse(args[1], numInfo);
									z = float.Parse(args[2], numInfo);
									currentMat.Specular = new SlimDX.Color4(x, y, z);
									
									break;

								case "EMMISION":
									x = float.Parse(args[0], numInfo);
									y = float.Parse(args[1], numInfo);
									z = float.Parse(args[2], numInfo);
									currentMat.Emissive = new SlimDX.Color4(x, y, z);
									break;

								case "SHININESS":
									currentMat.Power = float.Parse(args[0], numInfo);									
									break;

								case "TRANSPARENCY":									
									SlimDX.Color4 tempcolor = currentMat.Diffuse;
									// Transparency becomes alpha: 0.25 gives alpha 0.75, while the
									// colour channels are kept.
									w = 1.0f - float.Parse(args[0], numInfo);
									currentMat.Diffuse = new SlimDX.Color4(w, tempcolor.Red, tempcolor.Green, tempcolor.Blue);
									break;

								case "TEXTURE_FILENAME":

									if(args == null || args[0].Trim() == "")
										break;
									
									string temp = "";

									// The tokenizer split the file name at spaces, so the pieces
									// are joined back with single spaces and the trailing one is
									// removed.
									for(int i = 0; i < args.Length; i++)
									{
										temp += args[i] + " ";
									}
									
									temp = temp.Remove(temp.Length - 1, 1);

									// With localPath only the bare file name is kept and placed in
									// the RTG file's directory.
									if(!localPath)
										currentTexName = temp;
									else
										currentTexName = System.IO.Path.Combine(path, System.IO.Path.GetFileName(temp));

									// A texture resets diffuse to opaque white, which also
									// overwrites an alpha set earlier in the same material.
									currentMat.Diffuse = new Color4(1, 1, 1);

									break;

								case "END_MATERIAL_LIST":
									
									if(materialStarted)
									{
										ExtendedMaterial tempmat = new ExtendedMaterial();
										tempmat.MaterialD3D = currentMat;
										tempmat.TextureFileName = currentTexName;
										extMatList.Add(tempmat);
									}
									break;
							}
						}
						break;

					case "OBJECT_START":
						
						// Each object becomes a new subset, except under Simple grouping, where
						// all objects share subset 0.
						currentSubSet++;
						
						if(grouping == SubMeshGrouping.Simple)
							currentSubSet = 0;

						string name = args[0];
						
						// For a name seen twice, the first object gets counter 1 and keeps its
						// name, and the second gets counter 2 and becomes name_2. This matches the
						// unique names given to hierarchy nodes in the first pass.
						if(multiNames.Contains(name))
						{
							int mIdxSn = (int)multiNames[name];

							multiNames[name] = mIdxSn + 1;

							if(mIdxSn > 1)
								name = name + "_" + mIdxSn;
						}
												
						lastGroupHy = hierarchy.GetGroupByName(name);

						#region Fix flat-hierarchy-option
						
						// Without a hierarchy in the file, a group is made per object and given
						// identity transforms, so later transform code treats it as untouched.
						if(!rtgInfo.hierarchy && lastGroupHy == null)
						{
							lastGroupHy = new GroupHierachy(name);
							hierarchy.AddGroup(lastGroupHy);
						}

						lastGroupHy.SubsetIndex = currentSubSet;

						if(!rtgInfo.hierarchy)
						{
							lastGroupHy.trans = new Vector3();
							lastGroupHy.rot = new Vector3();
							lastGroupHy.scal = new Vector3(1, 1, 1);
						}
						#endregion
						
						// Header tokens such as v12, n8, t10 or p6 give the row counts of the
						// following VERTEX, NORMAL, TEXCOORD and POLYGON blocks, which read
						// exactly that many lines.
						for(int i = 1; i < args.Length; i++)
						{
							if(args[i].StartsWith("v"))
							{
								vertexCount = int.Parse(args[i].Remove(0, 1), numInfo);
							}
							else if(args[i].StartsWith("n"))
							{
								normalCount = int.Parse(args[i].Remove(0,1), numInfo);
							}							
							else if(args[i].StartsWith("t"))
							{
								texCount = int.Parse(args[i].Remove(0, 1), numInfo);
							}
							else if(args[i].StartsWith("p"))
							{
								faceCount = int.Parse(args[i].Remove(0, 1), numInfo);
							}
						}
												
						while(sr.Peek() != -1 && command != "OBJECT_END")
						{
							command = LineParser.GetCmdAndArgs(sr.ReadLine(), out args);
							switch(command)
							{
								case "USES_MATERIAL":
									offset = matNameList.IndexOf(args[1]);
									this.subSet2MatIdx.Add(offset);

									// Under ByMaterial grouping the subset number is the material
									// index, so faces of one material share a subset across
									// objects.
									if(grouping == SubMeshGrouping.ByMaterial)
									{
										currentSubSet = offset;									
									}

									break;

								case "VERTEX":

									float objOffX = 0;
									float objOffY = 0;
									float objOffZ = 0;
									float objScaleX = 1;
									float objScaleY = 1;
									float objScaleZ = 1;

									// When groups won't carry their own transforms (any grouping
									// but ByObjectGroup, or singleMesh), the ancestors'
									// translation and scale are baked into the positions.
									if(grouping != SubMeshGrouping.ByObjectGroup || singleMesh)
									{
										if(gotHierarchy)
										{
											//Get initial translations
											GroupHierachy tempGh = lastGroupHy;
											// The walk goes from the object's group up toward the
											// root. Each step adds the group's translation and
											// multiplies by its parent's scale, and the scale
											// product gathers each group's own scale. For a group
											// with trans.X 1 and scal.X 2 under a parent with
											// scal.X 0.5, the first step gives offset 0.5 and
											// scale 2.
											while(tempGh.Root != null)
											{
												//Calculate offsets and compensate for scale of parent(s) and self
												objOffX = (objOffX + tempGh.trans.X) * tempGh.Root.scal.X;
												objOffY = (objOffY + tempGh.trans.Y) * tempGh.Root.scal.Y;
												objOffZ = (objOffZ + tempGh.trans.Z) * tempGh.Root.scal.Z;
												
												//new scale
												objScaleX = objScaleX * tempGh.scal.X;
												objScaleY = objScaleY * tempGh.scal.Y;
												objScaleZ = objScaleZ * tempGh.scal.Z;
												
												tempGh = tempGh.Root;
											}
										}
									}

									for(int i = 0; i < vertexCount; i++)
									{
										string[] split = LineParser.Tokenize(sr.ReadLine(), new char[]{' '});
										// A position is scaled, then offset, then mirrored. With
										// scale 2 and offset 0.5, x 3 gives 6.5, or -6.5 with
										// FlipX. Z is negated and its offset subtracted to change
										// handedness.
										tx = ((float.Parse(split[0 + conShift], numInfo) * objScaleX) + objOffX) * flipPosX;
										ty = ((float.Parse(split[1 + conShift], numInfo) * objScaleY) + objOffY) * flipPosY;
										tz = ((-float.Parse(split[2 + conShift], numInfo) * objScaleZ) - objOffZ) * flipPosZ; //Flip handedness of z
										tempPosList.Add(new Vector3(tx, ty, tz));
									}
									
									break;

								case "NORMAL":
									for(int i = 0; i < normalCount; i++)
									{
										string[] split = LineParser.Tokenize(sr.ReadLine(), new char[]{' '});
										
										// The default path negates only z, for handedness;
										// flipNormals instead negates x and y and keeps z, which
										// reverses the converted normal.
										if(!flipNormals)
										{
											normX = float.Parse(split[0 + conShift], numInfo);
											normY = float.Parse(split[1 + conShift], numInfo);
											normZ = -float.Parse(split[2 + conShift], numInfo); // Flip handedness of z
										}
										else
										{
											normX = -float.Parse(split[0 + conShift], numInfo);
											normY = -float.Parse(split[1 + conShift], numInfo);
											normZ = float.Parse(split[2 + conShift], numInfo); // Flip handedness of z
										}										
										
										tempNormals.Add(new Vector3(normX, normY, normZ));
									}
									break;

								case "TEXCOORD":
									for(int i = 0; i < texCount; i++)
									{
										string[] split = LineParser.Tokenize(sr.ReadLine(), new char[]{' '});

										u = float.Parse(split[0 + conShift], numInfo);
										// V is mirrored by default: file coords (0.2, 0.3) become
										// (0.2, 0.7), and FlipV undoes this to give 0.3 again.
										// FlipU turns u 0.2 into 0.8.
										v = 1.0f - float.Parse(split[1 + conShift], numInfo);

										if(flipU)
											u = 1.0f - u;

										if(flipV)
											v = 1.0f - v;
										
										tempTexList.Add(new Vector2(u, v));
									}
									break;

								case "POLYGON":

									System.Collections.Generic.List<uint> face = new System.Collections.Generic.List<uint>();
									int[] offSet = new int[3];
									int num = 0;

									for(int i = 0; i < faceCount; i++)
									{
										string[] split = LineParser.Tokenize(sr.ReadLine(), new char[]{' '});
										// Marker positions for normals and texcoords start at -1
										// so a row without them skips those lookups.
										for(int c = 1; c < 3; c++ )
										{
											offSet[c] = -1;
										}

										num = conShift;

										// The row is scanned for the markers "v", "n" and "t". The
										// index list for each attribute follows its marker, and
										// num takes the position of the first marker found.
										for(int j = 0; j < split.Length; j++)
										{
											if(split[j] == "v")
											{
												offSet[0] = j;
												if(num == conShift)
													num = j;
											}
											else if(split[j] == "n")
											{
												offSet[1] = j;
												if(num == conShift)
													num = j;
											}
											else if(split[j] == "t")
											{
												offSet[2] = j;
												if(num == conShift)
													num = j;
											}
										}

										if(num < 3)
											num = split.Length;
										
										// After removing the leading columns, num is used as the
										// corner count; each list supplies its j-th index at
										// marker position + 1 + j.
										num = num - (conShift + 1);

										for(int j = 0; j < num; j++)
										{
											Vertex temp;
											temp = new Vertex();
											offset = int.Parse(split[offSet[0] + j + 1], numInfo);
											temp.pos = (Vector3)tempPosList[offset];

											if(offSet[1] != -1)
											{
												int nOff = 0;
												nOff = int.Parse(split[offSet[1] + j + 1], numInfo);												
												temp.normal = (Vector3)tempNormals[nOff];
											}

											if(offSet[2] != -1)
											{
												int nOff = 0;
												
												nOff = int.Parse(split[offSet[2] + j + 1], numInfo);																								
												temp.tex = (Vector2)tempTexList[nOff];
											}

											// The position index is the cache key, so corners with
											// equal position and attributes reuse one vertex.
											face.Add((uint)AddVertex(offset, temp));											
										}

										// Polygons are fan-triangulated from the first corner:
										// corners a,b,c,d give (a,c,b),(a,d,c), or (b,c,a),(c,d,a)
										// in the other mode. Each triangle adds one attribute
										// entry with the current subset.
										if(faceMode == FaceCreationMode.CounterClockwise)
										{										
											for(int j = 0; j < num - 2; j++)
											{		
												indices.Add(face[0]);
												indices.Add(face[2+j]);
												indices.Add(face[1+j]);
												attributes.Add(currentSubSet);
											}
										}
										else
										{
											for(int j = 0; j < num - 2; j++)
											{
												indices.Add(face[1+j]);
												indices.Add(face[2+j]);
												indices.Add(face[0]);
												attributes.Add(currentSubSet);
											}
										}
										face.Clear();
									}

									break;

								case "OBJECT_END":

									// The object's vertices move to the global list, and the
									// offset advances so the next object's indices continue after
									// them. The per-object lists, cache and counts are reset
									// because the next object's indices are local to it.
									verticesGlobal.AddRange(verticesLocal);
									globalVertsOffs = verticesGlobal.Count;
									tempPosList.Clear();
									tempNormals.Clear();
									tempTexList.Clear();
									vertexCache.Clear();
									verticesLocal.Clear();
									vertexCount = 0;
									normalCount = 0;
									texCount = 0;
									faceCount = 0;

									break;
							}
						}

						break;

					default:
						break;
				}
			}
			#endregion

			// Under ByObjectGroup this is the number of objects; the blocks below override it for
			// Simple and ByMaterial.
			subsets = currentSubSet + 1;
			sr.Close();
			fs.Close();

			#region --- Flat hierarchy specific ---

			// Without materials in the file, one default material replaces any parsed ones, and
			// every subset points to it.
			if(!rtgInfo.materials)
			{
				CreateDefaultMaterial(); //Create one default material for whole file
				subSet2MatIdx.Clear();
				for(int i = 0; i < subsets; i++)
				{
					subSet2MatIdx.Add(0);
				}
			}

			#endregion

			#region --- Group Hierarchy StandIn for "SubMeshGrouping.Simple" ---
			// Simple grouping replaces the hierarchy with one top-level "default" group for subset
			// 0 and a single default material.
			if(grouping == SubMeshGrouping.Simple)
			{
				GroupHierachy singleGroup = new GroupHierachy("default");
				singleGroup.SubsetIndex = 0;
				singleGroup.ArtfObject = true;
				hierarchy = new GroupHierachy();
				hierarchy.AddGroup(singleGroup);
				subsets = 1;

				CreateDefaultMaterial(); //Create one default material for whole file
				subSet2MatIdx.Clear();
				subSet2MatIdx.Add(0);
			}
			#endregion

			#region --- Group Hierarchy Stand-In for  "SubMeshGrouping.ByMaterials" ---
			else if(grouping == SubMeshGrouping.ByMaterial)
			{
				// ByMaterial grouping replaces the hierarchy with one group per material name, so
				// subset i, group i and material i line up.
				hierarchy = new GroupHierachy();
				subSet2MatIdx.Clear();
				for(int i = 0; i < matNameList.Count; i++)
				{
					GroupHierachy newGroup = new GroupHierachy((string)matNameList[i]);
					newGroup.SubsetIndex = i;
					hierarchy.AddGroup(newGroup);
					subSet2MatIdx.Add(i);
				}

				subsets = matNameList.Count;
			}
			#endregion

			#region --- Has normals and/or texture ---
			// The NaN start values stay in place unless a NORMAL or TEXCOORD row was parsed, so
			// these checks tell whether the file supplied normals or texcoords.
			if(!float.IsNaN(normX) && !float.IsNaN(normY) && !float.IsNaN(normZ))
			{
				normals = true;
			}

			if(!float.IsNaN(u) && !float.IsNaN(v))
			{
				textured = true;
			}
			#endregion

			int globalVertexCount = verticesGlobal.Count;
			verticesSorted = new Vertex[globalVertexCount];

			// Each entry is stored at its own global index, giving the vertex array MeshBuilder
			// indexes into.
			for(int i = 0; i < globalVertexCount; i++)
			{
				Vertex temp = ((VertexEntry)verticesGlobal[i]).vertex;
				verticesSorted[((VertexEntry)verticesGlobal[i]).index] = temp; //Sort out vertices
			}
		}

		/// <summary>
		/// Clears extMatList first, so this single grey material (diffuse 0.7, specular 0.4, power
		/// 30, black ambient and emissive) becomes the only material.
		/// </summary>
		private void CreateDefaultMaterial()
		{
			// Render object will use this material
			extMatList.Clear();
			SlimDX.Direct3D9.Material mat = new SlimDX.Direct3D9.Material();
			mat.Emissive = new SlimDX.Color4(1.0f, 0.0f, 0.0f, 0.0f);
			mat.Diffuse = new SlimDX.Color4(1.0f, 0.7f, 0.7f, 0.7f);
			mat.Ambient = new SlimDX.Color4( 1.0f, 0.0f, 0.0f, 0.0f );
			mat.Specular = new SlimDX.Color4( 1.0f, 0.4f, 0.4f, 0.4f );
			mat.Power = 30.0f;

			ExtendedMaterial tempExtMat = new ExtendedMaterial();
			tempExtMat.TextureFileName = null;
			tempExtMat.MaterialD3D = mat;			
			extMatList.Add(tempExtMat);
		}

		/// <summary>
		/// Reads the file once for settings and the HIERARCHY_LIST, builds the node tree, and makes
		/// node names unique. It then records object names that repeat and, when a hierarchy
		/// exists, rewrites each node's rotation pivot relative to its ancestors. An OUTPUT_DEGREES
		/// line takes effect only for rotations that come after it in the file.
		/// </summary>
		private GroupHierachy PreParseGroupsFromRTG()
		{
			Stream fs = File.OpenRead(System.IO.Path.Combine(path, fileName));
			StreamReader sr = new StreamReader(fs);
			string[] args = null;
			string command = null;
			float x, y, z;
			GroupHierachy groupMap = new GroupHierachy();

			GroupHierachy current_Group = groupMap;

			int lastHierarcyCount = -1;
			System.Collections.Hashtable tempNames = new System.Collections.Hashtable();			

			while(sr.Peek() != -1)
			{				
				command = LineParser.GetCmdAndArgs(sr.ReadLine(), out args);

				switch(command)
				{
					case "HIERARCHY_LIST":
						// This flag makes ByObjectGroup grouping and transform baking available in
						// the geometry pass.
						gotHierarchy = true;

						while(sr.Peek() != -1 && command != "END_HIERARCHY_LIST")
						{
							command = LineParser.GetCmdAndArgs(sr.ReadLine(), out args);
							switch(command)
							{									
								// Transform lines apply to current_Group, which is the node most
								// recently added.
								case "tran:":
									x = float.Parse(args[0], numInfo);
									y = float.Parse(args[1], numInfo);
									z = float.Parse(args[2], numInfo);
									current_Group.trans = new Vector3(x, y, z);
									break;

								case "rot:":
									x = float.Parse(args[0], numInfo);
									y = float.Parse(args[1], numInfo);
									z = float.Parse(args[2], numInfo);
									float convA = 1.0f;
									if(rtgInfo.degrees)
									{
										// Degrees are converted with pi / 180. The angles are then
										// stored negated.
										convA = 0.0174532925f;
										x = x * convA;
										y = y * convA;
										z = z * convA;
									}
									current_Group.rot = new Vector3(-x, -y, -z);
									break;

								case "scal:":
									x = float.Parse(args[0], numInfo);
									y = float.Parse(args[1], numInfo);
									z = float.Parse(args[2], numInfo);
									current_Group.scal = new Vector3(x,y,z);
									break;

								case "sPiv:":
									x = float.Parse(args[0], numInfo);
									y = float.Parse(args[1], numInfo);
									z = float.Parse(args[2], numInfo);
									current_Group.scalPiv = new Vector3(x,y,z);
									
									break;

								case "rPiv:":								
									x = float.Parse(args[0], numInfo);
									y = float.Parse(args[1], numInfo);
									z = float.Parse(args[2], numInfo);
									current_Group.rotPiv = new Vector3(x,y,z);

									break;

								case "END_HIERARCHY_LIST":
									// The counts are cleared so the OBJECT_START lines later count
									// object names from zero rather than node names.
									tempNames.Clear();
									break;

								default:
									// Hierarchy node: "<depth> P|G <name>"
									int depth = -1;

									if(command != null)
									{
										try
										{
											depth = int.Parse(command);
										}
										catch(Exception)
										{
											depth = -1;
										}
									}

									if(depth >= 0 && args.Length == 2)
									{
										if(args[0] == "P" || args[0] == "G")
										{
											// A node at the same depth as the previous one is its
											// sibling, so the walk climbs one level first. A
											// shallower node climbs (last depth - depth + 1)
											// levels. A deeper one becomes a child of the previous
											// node. Depths 0,1,1,0 give A under the root, B under
											// A, C under A, and D under the root.
											if(depth == lastHierarcyCount)
											{
												current_Group = current_Group.Root;
											}
											else if(depth < lastHierarcyCount)
											{
												for(int i = 0; i < lastHierarcyCount - depth + 1; i++)
												{
													current_Group = current_Group.Root;
												}
											}

											string nodeName = args[1];

											// Ensure that all names are unique
											if(tempNames.Contains(nodeName))
											{
												// The first occurrence keeps its name; the second
												// becomes name_2, the third name_3.
												tempNames[nodeName] = ((int)tempNames[nodeName]) + 1;
												nodeName = nodeName + "_" + tempNames[nodeName].ToString();
											}
											else
												tempNames.Add(nodeName, 1);

											GroupHierachy newGroup = new GroupHierachy(nodeName);
											current_Group.AddGroup(newGroup);
											current_Group = newGroup;
											lastHierarcyCount = depth;
										}
									}

									break;
							}
						}

						break;

					#region --- RTG Info ---
					case "NUMBER_OF_OBJECTS":
						rtgInfo.numObjects = int.Parse(args[0], numInfo);
						break;

					case "OUTPUT_VERT_NORMS":
						if(args[0] == "on")
							rtgInfo.vert_norms = true;

						break;

					case "OUTPUT_VERT_COLORS":
						if(args[0] == "on")
							rtgInfo.vert_colors = true;

						break;

					case "OUTPUT_TEX_COORDS":
						if(args[0] == "on")
							rtgInfo.tex_coords = true;

						break;

					case "OUTPUT_POLY_NORMS":
						if(args[0] == "on")
							rtgInfo.poly_norms = true;

						break;

					case "OUTPUT_HIERARCHY":
						if(args[0] == "on")
							rtgInfo.hierarchy = true;

						break;

					case "OUTPUT_LOCAL":
						if(args[0] == "on")
							rtgInfo.local = true;

						break;
					case "SHOW_INDEX_COUNTERS":
						if(args[0] == "on")
							rtgInfo.index_counters = true;

						break;
					case "OUTPUT_MATERIALS":
						if(args[0] == "on")
							rtgInfo.materials = true;

						break;
					case "OUTPUT_ANIMATION":
						if(args[0] == "on")
							rtgInfo.animation = true;

						break;
					case "OUTPUT_ALL_NODES":
						if(args[0] == "on")
							rtgInfo.all_nodes = true;

						break;
					case "OUTPUT_DECOMP":
						if(args[0] == "on")
							rtgInfo.decomp = true;

						break;
					case "OUTPUT_DEGREES":
						if(args[0] == "on")
							rtgInfo.degrees = true;

						break;
					#endregion

					case "OBJECT_START":
						string name = args[0];
						
						// Count how often each name occurs
						if (tempNames.Contains(name))
							tempNames[name] = ((int)tempNames[name]) + 1;
						else
							tempNames.Add(name, 1);
						break;

					default:
						break;									
				}
				
			}

			sr.Close();
			fs.Close();

			#region --- Check for multinames in tempNames ---
			// Only names that occur more than once are kept, each with counter 1 for the geometry
			// pass to increment.
			if(tempNames.Count > 0)
			{				
				//All names which occurs more than once are added to multiNames
				System.Collections.IDictionaryEnumerator enumm = tempNames.GetEnumerator();

				while(enumm.MoveNext())
				{
					if((int)enumm.Value > 1)
					{
						multiNames.Add((string)enumm.Key, 1); //Used as counter in above function (reset to 1)
					}
				}
			}
			#endregion

			#region --- Translate rotPivs to local space ---

			// Use rotPiv and to transform mesh relative to hierachy in file's origin
			// Ignore scalPiv
			
			if(rtgInfo.hierarchy)
			{				
				double ccrot = 0;
				double cy, cyy;
				float relPosX = 0, relPosY = 0, relPosZ = 0;

				int maxDepth = groupMap.GetMaxDepth();

				// Deeper levels are handled first, so the ancestor pivots read in the inner loop
				// have not yet been rewritten.
				for(; maxDepth > 0; maxDepth--)
				{
					GroupHierachy[] arr = groupMap.GetLeafsOfDepth(maxDepth);

					for(int j = 0; j < arr.Length; j++)
					{
						GroupHierachy ghCurrent = arr[j];
						GroupHierachy gh = ghCurrent.Root;
						double tempOffX = ghCurrent.rotPiv.X;
						double tempOffY = ghCurrent.rotPiv.Y;
						double tempOffZ = ghCurrent.rotPiv.Z;
						
						// For each ancestor, the pivot is moved to that ancestor's pivot, rotated
						// about Z, then Y, then X by the ancestor's stored angle negated, and
						// moved back. About Z with angle 90 degrees, offset (1,0) becomes (0,-1).
						while(gh != null)
						{
							tempOffX = tempOffX - gh.rotPiv.X;
							tempOffY = tempOffY - gh.rotPiv.Y;
							tempOffZ = tempOffZ - gh.rotPiv.Z;
							cy = gh.rot.Z * -1;

							ccrot = tempOffX * Math.Cos(cy) + tempOffY * Math.Sin(cy);
							cyy = - tempOffX * Math.Sin(cy) + tempOffY * Math.Cos(cy);

							tempOffX = ccrot;
							tempOffY = cyy;
							
							cy = gh.rot.Y * -1;

							ccrot = tempOffX * Math.Cos(cy) - tempOffZ * Math.Sin(cy);
							cyy = tempOffX * Math.Sin(cy) + tempOffZ * Math.Cos(cy);

							tempOffX = ccrot;
							tempOffZ = cyy;

							cy = gh.rot.X * -1;

							ccrot = tempOffY * Math.Cos(cy) + tempOffZ * Math.Sin(cy);
							cyy = - tempOffY * Math.Sin(cy) + tempOffZ * Math.Cos(cy);

							tempOffY = ccrot;
							tempOffZ = cyy;
							
							tempOffX = tempOffX + gh.rotPiv.X;
							tempOffY = tempOffY + gh.rotPiv.Y;
							tempOffZ = tempOffZ + gh.rotPiv.Z;
							
							ghCurrent = gh;
							gh = ghCurrent.Root;
						}
						
						relPosX = 0;
						relPosY = 0;
						relPosZ = 0;
						gh = arr[j];

						// The same translation and scale accumulation as in the VERTEX block is
						// computed and subtracted, leaving the pivot relative to the node's baked
						// position.
						while(gh.Root != null)
						{
							//Calculate offsets and compensate for scale of parent(s) and self
							relPosX = (relPosX + gh.trans.X) * gh.Root.scal.X;
							relPosY = (relPosY + gh.trans.Y) * gh.Root.scal.Y;
							relPosZ = (relPosZ + gh.trans.Z) * gh.Root.scal.Z;
							gh = gh.Root;
						}

						arr[j].rotPiv = new Vector3((float)tempOffX - relPosX, (float)tempOffY - relPosY, (float)tempOffZ - relPosZ);
						arr[j].scalPiv = new Vector3(0,0,0);
					}										
				}
			}
			#endregion

			return groupMap;
		}

		/// <summary>
		/// Returns the global index for a corner, reusing an existing vertex from the same position
		/// index when Equals matches. Otherwise a new entry is appended with index
		/// verticesLocal.Count + globalVertsOffs. With 5 vertices from earlier objects, the first
		/// new vertex of an object gets 5.
		/// </summary>
		private int AddVertex(int hash, Vertex vertex)
		{
			int index = 0;
			bool found = false;
			
			//Known hash
			if(vertexCache.ContainsKey(hash))
			{
				ArrayList vertexList = (ArrayList)vertexCache[hash];
				int num = vertexList.Count;

				for (int i = 0; i < num; ++i)
				{
					if(vertex.Equals((((VertexEntry)vertexList[i]).vertex)))
					{
						found = true;
						index = ((VertexEntry)vertexList[i]).index;
						break;
					}
				}
				if (!found)
				{
					index = verticesLocal.Count + globalVertsOffs;
					VertexEntry temp = new VertexEntry(vertex, index);
					verticesLocal.Add(temp);
					vertexList.Add(temp);
					found = true;
				}
			}
			
			//New hash / normal
			if (!found)
			{
				index = verticesLocal.Count + globalVertsOffs;
				VertexEntry temp = new VertexEntry(vertex, index);
				verticesLocal.Add(temp);
				ArrayList arr = new ArrayList();
				arr.Add(temp);
				vertexCache.Add(hash, arr);
			}

			return index;			
		}
		
		#endregion
	}
}

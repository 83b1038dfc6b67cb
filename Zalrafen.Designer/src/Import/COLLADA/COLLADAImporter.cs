/*
 * Imports a COLLADA .dae file into the scene tree. COLLADALoader reads the file into one mesh, a
 * group hierarchy and a camera list. Import saves that mesh as a .vzm file in the Geometries data
 * pool and builds the scene through TreeBuilder. AddGroup walks the hierarchy recursively, turning
 * each group into an Axis, or a Group with projection and view nodes for cameras, followed by
 * material, texture and mesh nodes. ColladaOptions holds the user settings in a versioned
 * serialized form. Import resets the animation fields and sets useSingleAnimNode, and AddGroup
 * relies on them being set first.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using Zalrafen.Basics;
using Zalrafen.ImageProc;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Designer.Shared;

using SlimDX;
using SlimDX.Direct3D9;

namespace Zalrafen.Import.COLLADA
{
	
	/// <summary>
	/// Geometry importer for the "dae" extension; format detection goes by extension and filter
	/// only, since TestStreamForFormat always answers false.
	/// </summary>
	public class COLLADAImporter : ImporterBase
	{
		#region class ColladaOptions

		/// <summary>
		/// Import settings object, edited in a property grid grouped by VCategory names and
		/// persisted through IVSerializable in a format that is currently version 3.
		/// </summary>
		internal class ColladaOptions : IVSerializable, IManagedCategories
		{
			void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
			{ 
				// The write order must match the read order in Deserialize exactly. Fields from
				// version 2 (localPath to animationSpeed) and version 3 (camera settings) come
				// last, so older streams end before them.
				serializer.WriteVersion(3);
				serializer.Write((int)subMeshGrouping);
				serializer.Write(singleMesh);
				serializer.Write((int)flipCoordinates);
				serializer.Write((int)flipTextureCoordinates);
				serializer.Write((int)faceCreationMode);
				serializer.Write(normalsCreate);
				serializer.Write(importTex2Project);
				serializer.Write(normalsFlip);
				serializer.Write(localPath);
				serializer.Write(importAnimation);
				serializer.Write(singleAnimationNode);
				serializer.Write(animationSpeed);
				serializer.Write(importCameras);
				serializer.Write(createCameraSwitch);
			}

			void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				// ver tells which trailing blocks the stream contains: a version 1 stream ends
				// after normalsFlip, and a version 2 stream ends after animationSpeed.
				byte ver = deserializer.ReadVersion(3);

				subMeshGrouping = (SubMeshGrouping) deserializer.ReadInt32();
				singleMesh = deserializer.ReadBoolean();
				flipCoordinates = (FlipCoordinates) deserializer.ReadInt32();
				flipTextureCoordinates = (FlipTextureCoordinates) deserializer.ReadInt32();
				faceCreationMode = (FaceCreationMode) deserializer.ReadInt32();
				normalsCreate = deserializer.ReadBoolean();
				importTex2Project = deserializer.ReadBoolean();
				normalsFlip = deserializer.ReadBoolean();

				if (ver >= 2)
				{
					localPath = deserializer.ReadBoolean();
					importAnimation = deserializer.ReadBoolean();
					singleAnimationNode = deserializer.ReadBoolean();
					animationSpeed = deserializer.ReadSingle();
				}
				else
				{
					// Values for streams older than version 2; they equal the field initializers,
					// so loading an old file behaves like a fresh option set.
					localPath = false;
					importAnimation = false;
					singleAnimationNode = true;
					animationSpeed = 10;
				}

				if (ver >= 3)
				{
					importCameras = deserializer.ReadBoolean();
					createCameraSwitch = deserializer.ReadBoolean();
				}
				else
				{
					// Camera defaults for streams older than version 3, again matching the field
					// initializers.
					importCameras = false;
					createCameraSwitch = true;
				}
			}

			#region General

			/// <summary>
			/// Field initializers are the defaults; the DefaultValue attributes on the properties
			/// repeat them, so the grid shows non-default values as changed.
			/// </summary>
			SubMeshGrouping subMeshGrouping = SubMeshGrouping.ByMaterial;
			FaceCreationMode faceCreationMode = FaceCreationMode.CounterClockwise;
			bool singleMesh = false;
			bool normalsCreate = true;
			bool normalsFlip = false;
			FlipCoordinates flipCoordinates = FlipCoordinates.Default;
			FlipTextureCoordinates flipTextureCoordinates = FlipTextureCoordinates.Default;
			bool importTex2Project = true;
			bool localPath = false;
			bool importAnimation = false;
			bool singleAnimationNode = true;
			float animationSpeed = 10;
			bool importCameras = false;
			bool createCameraSwitch = true;
			
			#endregion

			#region Properties

			#region Backward Compatibility
			/// <summary>
			/// Hidden from the grid, which edits the individual bits through FlipX, FlipY and FlipZ
			/// instead; this keeps the combined flag value reachable by code.
			/// </summary>
			[Browsable(false)]
			public FlipCoordinates FlipCoordinates
			{
				get { return flipCoordinates; }
				set { flipCoordinates = value; }
			}

			[Browsable(false)]
			public FlipTextureCoordinates FlipTextureCoordinates
			{
				get { return flipTextureCoordinates; }
				set { flipTextureCoordinates = value; }
			}
			#endregion

            [DefaultValue(FaceCreationMode.CounterClockwise)]
			[VCategory("Faces")]
			public FaceCreationMode Faces
			{
				get { return faceCreationMode; }
				set { faceCreationMode = value; }
			}

			[VCategory("Grouping")]
			[DefaultValue(SubMeshGrouping.ByMaterial)]
			public SubMeshGrouping Grouping
			{
				get { return subMeshGrouping; }
				set { subMeshGrouping = value; }
			}

			[VCategory("Grouping")]
			[DefaultValue(false)]
			public bool SingleMesh
			{
				get { return singleMesh; }
				set { singleMesh = value; }
			}

			[VCategory("Flip Coordinates")]
			[DefaultValue(false)]
			public bool FlipX
			{
				// Reads and writes one bit of the flag set; clearing FlipX on FlipX|FlipZ leaves
				// FlipZ, and setting it twice leaves the value unchanged.
				get { return (flipCoordinates & FlipCoordinates.FlipX) != 0; }
				set
				{
					if (value)
						flipCoordinates |= FlipCoordinates.FlipX;
					else
						flipCoordinates &= ~FlipCoordinates.FlipX;
				}
			}

			[DefaultValue(false)]
			[VCategory("Flip Coordinates")]
			public bool FlipY
			{
				get { return (flipCoordinates & FlipCoordinates.FlipY) != 0; }
				set
				{
					if (value)
						flipCoordinates |= FlipCoordinates.FlipY;
					else
						flipCoordinates &= ~FlipCoordinates.FlipY;
				}
			}

			[DefaultValue(false)]
			[VCategory("Flip Coordinates")]
			public bool FlipZ
			{
				get { return (flipCoordinates & FlipCoordinates.FlipZ) != 0; }
				set
				{
					if (value)
						flipCoordinates |= FlipCoordinates.FlipZ;
					else
						flipCoordinates &= ~FlipCoordinates.FlipZ;
				}
			}

			[VCategory("Flip Texture Coordinates")]
			[DefaultValue(false)]
			public bool FlipU
			{
				// Same single-bit scheme as FlipX, applied to the texture coordinate flags.
				get { return (flipTextureCoordinates & FlipTextureCoordinates.FlipU) != 0; }
				set
				{
					if (value)
						flipTextureCoordinates |= FlipTextureCoordinates.FlipU;
					else
						flipTextureCoordinates &= ~FlipTextureCoordinates.FlipU;
				}
			}

			[VCategory("Flip Texture Coordinates")]
			[DefaultValue(false)]
			public bool FlipV
			{
				get { return (flipTextureCoordinates & FlipTextureCoordinates.FlipV) != 0; }
				set
				{
					if (value)
						flipTextureCoordinates |= FlipTextureCoordinates.FlipV;
					else
						flipTextureCoordinates &= ~FlipTextureCoordinates.FlipV;
				}
			}

			[VCategory("Normals")]
			[DefaultValue(true)]
			public bool NormalsCreate
			{
				get { return normalsCreate; }
				set { normalsCreate = value; }
			}

			[DefaultValue(false)]
			[VCategory("Normals")]
			public bool NormalsFlip
			{
				get { return normalsFlip; }
				set { normalsFlip = value; }
			}

			[VCategory("Textures")]
			[DefaultValue(true)]
			public bool Import
			{
				get { return importTex2Project; }
				set { importTex2Project = value; }
			}

			[DefaultValue(false)]
			[VCategory("Textures")]
			public bool LocalPath
			{
				get { return localPath; }
				set { localPath = value; }
			}

			[VCategory("Animation")]
			[Sort(1)]
			[DefaultValue(false)]
			public bool AnimationImport
			{
				get { return importAnimation; }
				set
				{
					// The message is only a warning: the value is stored either way. It appears
					// only when turning animation on while Grouping is not ByObjectGroup.
					if (value == true && this.Grouping != SubMeshGrouping.ByObjectGroup)
					{
						System.Windows.Forms.MessageBox.Show(
							"You´ve choosen to import animations. To import animations of geometry objects you need to set the Grouping option to 'ByObjectGroup'",
							"Warning");
					}
					importAnimation = value;
				}
			}

			[VCategory("Animation")]
			[Sort(2)]
			[DefaultValue(true)]
			public bool SingleAnimationNode
			{
				get { return singleAnimationNode; }
				set { singleAnimationNode = value; }
			}

			[VCategory("Animation")]
			[Sort(3)]
			[DefaultValue(10f)]
			public float AnimationSpeed
			{
				get { return animationSpeed; }
				set { animationSpeed = value; }
			}

			[VCategory("Camera")]
			[Sort(1)]
			[DefaultValue(false)]
			public bool CameraImport
			{
				get { return importCameras; }
				set { importCameras = value; }
			}

			[VCategory("Camera")]
			[Sort(2)]
			[DefaultValue(true)]
			public bool CreateCameraSwitch
			{
				get { return createCameraSwitch; }
				set { createCameraSwitch = value; }
			}

			#endregion

			#region IManagedCategories Members

			[Browsable(false)]
			public bool CanSort { get { return true; } }

			[Browsable(false)]
			public string[] GetSortedCats()
			{
				// Order in which the grid lists the categories; the names must equal the VCategory
				// strings used above.
				return new string[] { "Faces", "Flip Coordinates", "Flip Texture Coordinates", "Grouping", "Normals", "Textures", "Camera", "Animation" };
			}

			[Browsable(false)]
			public string[] GetDefaultCollapsed()
			{
				// Null means no category list is supplied for collapsing.
				return null;
			}

			#endregion

			public override string ToString()
			{
				return "Import Options COLLADA";
			}

			/// <summary>
			/// Shared instance that Import falls back on when it receives no ColladaOptions.
			/// Changing its properties changes the fallback for every later import.
			/// </summary>
			public static readonly ColladaOptions Default = new ColladaOptions();
		}

		#endregion

		/// <summary>
		/// Animation node shared by all animated groups when SingleAnimationNode is set; it is
		/// created by the first animated group and cleared at the start and end of Import.
		/// </summary>
		Animation globalAnimation;
		/// <summary>
		/// Separate shared animation for cameras placed in the camera container, which lives in a
		/// different container than the scene root.
		/// </summary>
		Animation globalCamAnimation;
		/// <summary>
		/// Copied from the options at the start of Import so that the recursive AddGroup calls can
		/// read it.
		/// </summary>
		bool useSingleAnimNode;

		public COLLADAImporter()
			: base()
		{
		}

		#region Name, ImporterType, DefaultOptions

		public override string Name
		{
			get
			{
				return "DAE";
			}
		}

		public override object DefaultOptions
		{
			get { return ColladaOptions.Default; }
		}

		public override ImporterType ImporterType
		{
			get { return Zalrafen.Import.ImporterType.Geometry; }
		}

        public override string[] GetManagedExtensions()
        {
            return new string[] { "dae" };
        }

		#endregion

		public override string GetFilter()
		{
			return "Collada DAE (*.dae)|*.dae";
		}

		protected override bool TestStreamForFormat(Stream importStream)
		{
			// Always false, so this importer is never picked by probing the stream content.
			return false;	// no stream.				
		}

		public override string ToString()
		{
			return "";
		}


		protected override bool Import(Device device, string path, UriManager uriManager, IVContainer container, VLinkable selected, TreeBuilder treeBuilder, object options)
		{
			// Starts with 4 steps; the non-single-mesh path later adds the number of groups to the
			// total.
			VProgressEventArgs progress = new VProgressEventArgs(0, 4, "Importing COLLADA");

			COLLADALoader importer = null;
			try
			{
				// Missing options, or options of another type, fall back to the shared defaults.
				ColladaOptions o = options as ColladaOptions ?? ColladaOptions.Default;

				//import collada and extract group names and material names if existing
				importer = new COLLADALoader(device, path);
				// Set before any AddGroup call. Clearing both animations keeps a node from a
				// previous import from being reused.
				useSingleAnimNode = o.SingleAnimationNode;
				globalAnimation = null;
				globalCamAnimation = null;

                // Create fills the mesh and GroupHierarchy. If no child holds a mesh or a camera,
                // nothing is added to the tree and the import reports failure.
                Mesh mesh = importer.Create(o);
                if (!(importer.GroupHierarchy.MeshInChild || importer.GroupHierarchy.CameraInChild))
                    return false;

				ZalrafenUri vmfName = null;

                int[] material2subset = null;
                ExtendedMaterial[] mats = null;
                bool imported = false;

				if (mesh != null)
				{
					// material2subset maps a subset index to an index in mats; AddGroup receives
					// it as subs2mat.
					mats = importer.GetExtendedMaterials(out material2subset);
					if (o.Import && (mats != null) && mats.Length > 0)
					{
						// Texture import errors are swallowed. imported then stays false, and
						// texture nodes later point at the original file paths instead of the data
						// pool.
						try { imported = ImportFile.ImportTextures(uriManager, mats); }
						catch { }
					}

					//create a ZalrafenUri and an output-stream
					string vmfPureName = Path.GetFileNameWithoutExtension(path);
					// Picks the first unused name: for "ship.dae" it tries ship.vzm, then
					// ship_1.vzm, ship_2.vzm and so on until uriManager reports no such file.
					int vmfi = 0;
					while (true)
					{
						string vmfFileName = (vmfi != 0) ? string.Format("{0}_{1}", vmfPureName, vmfi) : (vmfPureName);
						vmfName = ZalrafenUri.FromDataPool(DataPool.Geometries, vmfFileName + ".vzm");
						if (!uriManager.Exists(vmfName)) break;
						vmfi++;
					}
					// The mesh is written before any tree node refers to vmfName.
					using (System.IO.Stream stream = uriManager.GetWriteStream(vmfName))
						VEncapsulatedMesh.Save(stream, mesh);
				}

				#region Standard Scene, no GroupHierarchy
				// Either a full node tree mirroring the hierarchy, or a single VMesh node for the
				// whole file.
				if (!o.SingleMesh)
				{
					progress.AddTotal(importer.GroupHierarchy.GetTotalGroupCount());

					VLinkableContainer root = treeBuilder.CreateContainer(container, Path.GetFileNameWithoutExtension(path));

					VLinkableContainer cameraContainer = null;
					Switcher cameraSwitch = null;
					VOutputProxy cameraProxy = null;
					int cameraCount = importer.GroupHierarchy.GetCameraCount();
					// A switch is built only for two or more cameras; a single camera's nodes are
					// linked in place instead.
					if (o.CreateCameraSwitch && cameraCount > 1)
					{
						// Create Camera-Container, -Switch and -OutputProxy
						cameraContainer = treeBuilder.CreateContainer(root, "CameraHead");
						// The camera head hangs off the root's output, and the switch goes into
						// its first link list.
						treeBuilder.LinkTo(cameraContainer, root.Root.Out);
						
						// One link list per camera; the switch's Case property is exposed as
						// "Camera Index" in the "Camera" category, so users pick the active camera
						// from outside.
						cameraSwitch = treeBuilder.CreateSwitcher(cameraContainer, "CameraSwitch", cameraCount);
						treeBuilder.LinkTo(cameraSwitch, cameraContainer.Root.LinkLists[0]);
						((VPropertyDescriptor)cameraSwitch.Properties["Case"]).VProperty.Expose("Camera Index", "Camera");
						
						// AddGroup links each camera's view node to this proxy.
						cameraProxy = treeBuilder.CreateOutputProxy(cameraContainer, "Out");
					}

					// Recursion starts below the root's first link list, with the root as the
					// container for all new nodes except camera nodes.
					AddGroup(progress, vmfName, root.Root.LinkLists[0], importer.GroupHierarchy, Path.GetDirectoryName(path), root,
						treeBuilder, mats, material2subset, imported, importer.Cameras, 
						cameraContainer, cameraSwitch, cameraProxy);
						
					// The new root goes under the selected node's first link list if it has one,
					// otherwise under the container's root. If neither applies, it stays unlinked.
					if (selected != null && selected.LinkLists.Count > 0)
						treeBuilder.LinkTo(root, selected.LinkLists[0]);
					else if (container is VLinkableContainer)
						((VLinkableContainer) container).Root.LinkLists[0].LinkTo(root);
				}
				#endregion
				#region Single Mesh
				else
				{
					// A Subset of -1 instead of an index of 0 or more, so this one node refers to
					// the saved file as a whole.
					VMesh m = treeBuilder.CreateMesh(container);
					m.Subset = -1;
					m.File = vmfName;

					if (selected != null && selected.LinkLists.Count > 0)
						treeBuilder.LinkTo(m, selected.LinkLists[0]);
					else if (container is VLinkableContainer)
						((VLinkableContainer) container).Root.LinkLists[0].LinkTo(m);

				}
				#endregion

                // The mesh has already been saved to the .vzm file, so its in-memory copy is
                // released.
                if (mesh != null)
                    mesh.Dispose();

				//dispose member
				globalAnimation = null;
				globalCamAnimation = null;
			}
			finally
			{
				// Only drops the loader reference; exceptions still propagate to the caller.
				importer = null;
			}

			// Reached once the tree has been built, for either path.
			return true;
		}

		/// <summary>
		/// Depth-first walk over group.Groups. Each child gets a chain of nodes: an Axis, or a
		/// Group with projection and view, then material, texture and mesh. The recursive call for
		/// the child's own children attaches them to the Axis or Group link list, not below the
		/// material or texture nodes.
		/// </summary>
		private void AddGroup(VProgressEventArgs progress, ZalrafenUri uri, ILinkList linkList, GroupHierachy group,
			string path, IVContainer master, TreeBuilder treeBuilder,
			ExtendedMaterial[] mats, int[] subs2mat, bool imported, ArrayList cameras,
			IVContainer cameraContainer, Switcher cameraSwitch, VOutputProxy cameraProxy)
		{
			// Could be a collada file without hierarchical data, don´t do anything.
			if (group.Groups == null)
				return;

			foreach (GroupHierachy g in group.Groups)
			{
				Axis axis = null;
				Group groupNode = null;
				ILinkList newLinkList = null;

				#region Create MeshGroup (Axis or Group)
				// Ordinary groups become an Axis holding the imported translation, rotation, scale
				// and rotation order.
				if (!g.ArtfObject)
				{
					axis = treeBuilder.CreateAxis(master, g.GroupName);
					axis.PositionX = g.trans.X;
					axis.PositionY = g.trans.Y;
					axis.PositionZ = g.trans.Z;

					axis.RotationX = g.rot.X;
					axis.RotationY = g.rot.Y;
					axis.RotationZ = g.rot.Z;

					axis.ScalingX = g.scal.X;
					axis.ScalingY = g.scal.Y;
					axis.ScalingZ = g.scal.Z;

					axis.RotationOrder = g.rotationOrder;

					treeBuilder.LinkTo(axis, linkList, int.MaxValue);
					newLinkList = axis.LinkLists[0];

					if (g.IsAnimated)
					{
						#region Create Animation
						ArrayList anims = g.AnimationChannels;
						int animCount = anims.Count;


						Animation animation = null;
						// Either the shared animation named after the container, or one animation
						// per animated group named after it.
						if (useSingleAnimNode)
						{
							if (globalAnimation == null)
								globalAnimation = treeBuilder.Anim_Create(master, master.Name);
							animation = globalAnimation;
						}
						else
							animation = treeBuilder.Anim_Create(master, g.GroupName);

						for (int c = 0; c < animCount; c++)
						{
							AnimationChannel anim = (AnimationChannel)anims[c];

							//Create Channel
							bool started = false;
							KeyFrameCollection channel = null;

							try
							{
								if (anim.IsValid)
								{
									// Before binding, the channel flips position Z and rotation X
									// and Y; the camera branch below flips rotation Z instead.
									anim.FlipChannels(TransformationChannel.Position, TransformationComponent.Z);
									anim.FlipChannels(TransformationChannel.Rotation, TransformationComponent.X | TransformationComponent.Y);

									// Identifies the channel by group name, transformation channel
									// and component, with the Angle bit masked off the component.
									object[] param = new object[] {
										g.GroupName,
										anim.Channel.ToString(),
										(anim.Component & ~TransformationComponent.Angle).ToString(),
									};
									string target = ImportedKeyFrame.CreateTargetPropertyName(anim.Channel,
										anim.Component, AnimationTargetType.Axis);

									// The channel targets the property of this axis named by
									// CreateTargetPropertyName for an Axis target.
									channel = treeBuilder.Anim_CreateChannel(animation, typeof(float), param, axis, target);

									// Begin and End enclose the key additions. started makes the
									// catch block call End only when Begin has run.
									treeBuilder.Anim_BeginUpdateChannel(channel);
									started = true;

									ImportedKeyFrame[] keys = (ImportedKeyFrame[]) anim.KeyframeCollection.ToArray(typeof(ImportedKeyFrame));
									int keyCount = keys.Length;

									for (int k = 0; k < keyCount; k++)
									{
										treeBuilder.Anim_AddKeyFrame(channel, keys[k].xPosition, keys[k].yValue,
											keys[k].interpolationMode,
											keys[k].HandleLeftAbs,
											keys[k].HandleRightAbs);											
									}

									treeBuilder.Anim_EndUpdateChannel(channel);
								}
							}
							catch (Exception e)
							{
								// A failing channel is logged and skipped, and the loop moves on
								// to the next one, so one bad channel does not stop the import.
								VLog.Error("Collada Importer", "Could not bind Animation to Node: " + g.GroupName, e);

								if (started && channel != null)
									treeBuilder.Anim_EndUpdateChannel(channel);
							}

							// "Pre-Animate"
							if (animation != null && animation.Slices != null)
							{
								// Plays every slice at time 0 so the animated properties take
								// their first-frame values. In this branch it runs after each
								// channel.
								SliceCollection slices = animation.Slices;
								for (int i = 0; i < slices.Count; i++)
									animation.Animate(slices[i], 0, AnimateMode.Play);
							}
						}

						#endregion
					}
				}
				#endregion
				#region Create ArtfGroup (Group/Xform)
				else
				{
					// Defaults for where the group's nodes are created and linked; a switched
					// camera redirects both.
					IVContainer thisCont = master;
					ILinkList ll = linkList;

					int camIndex = g.CameraIndex;
					if (camIndex > -1)
					{
						if (cameraContainer != null && cameraSwitch != null)
						{
							// The camera gets an extra container and will be added to the switch
							thisCont = cameraContainer;
							// With a camera switch, the camera's nodes live in the camera
							// container and go into the switch slot numbered by its camera index.
							if (cameraSwitch.LinkLists[camIndex] != null)
								ll = cameraSwitch.LinkLists[camIndex];
						}
					}

					groupNode = treeBuilder.CreateGroup(thisCont, g.GroupName);
					treeBuilder.LinkTo(groupNode, ll, int.MaxValue);
					newLinkList = groupNode.LinkLists[0];

					// Camera?
					if (camIndex > -1 && cameras != null && camIndex < cameras.Count)
					{
						CameraParameter p = (CameraParameter)cameras[camIndex];

						if (p.IsValid)
						{
							SetProjection setProj = null;
							SetView setView = null;

							// A FOV camera gets a fixed-aspect vertical field-of-view projection.
							// An orthogonal camera gets a sized ortho projection, with constants
							// 30, 0 and 0 in its remaining slots.
							if (p.Projection == ProjectionType.FOV)
							{
								// Undistorted
								treeBuilder.CreateProjectionFovy(thisCont, g.GroupName,
									VCoordinateSystem.RightHanded, p.AspectRatio, ProjectionFovy.AspectType.Fixed,
									p.FovY, ProjectionFovy.FovAxisType.Vertical, p.CenterX, p.CenterY, p.ZNear, p.ZFar,
									out setProj);
								
								treeBuilder.LinkTo(setProj, newLinkList, int.MaxValue);
								newLinkList = setProj.LinkLists[0];
							}
							else if (p.Projection == ProjectionType.Orthogonal)
							{
								treeBuilder.CreateProjectionOrtho(thisCont, g.GroupName,
									VCoordinateSystem.RightHanded, p.SizeX, p.SizeY, p.CenterX, p.CenterY, 30, 0, 0, p.ZNear, p.ZFar,
									out setProj);

								treeBuilder.LinkTo(setProj, newLinkList, int.MaxValue);
								newLinkList = setProj.LinkLists[0];
							}

							// Rotation is passed as Y, X, Z, in that order, to the view camera's
							// parameter list.
							ViewCamera cam = treeBuilder.CreateViewCamera(thisCont, g.GroupName,
								g.trans.X, g.trans.Y, g.trans.Z, g.rot.Y, g.rot.X, g.rot.Z, out setView);
							treeBuilder.LinkTo(setView, newLinkList, int.MaxValue);
							newLinkList = setView.LinkLists[0];

							// Only present when a camera switch exists; the proxy then outputs
							// this camera's view.
							if (cameraProxy != null)
								treeBuilder.LinkTo(cameraProxy, newLinkList);
								
							if (g.IsAnimated)
							{
								#region Create Animation
								ArrayList anims = g.AnimationChannels;
								int animCount = anims.Count;

								Animation animation = null;
								if (useSingleAnimNode)
								{
									// Cameras in the separate camera container get their own
									// shared animation there, instead of globalAnimation in the
									// scene root.
									if (cameraContainer == null)
									{
										if (globalAnimation == null)
											globalAnimation = treeBuilder.Anim_Create(thisCont, thisCont.Name);
										animation = globalAnimation;
									}
									else
									{
										// If we have a cam container we need a separate animation
										if (globalCamAnimation == null)
											globalCamAnimation = treeBuilder.Anim_Create(thisCont, thisCont.Name);
										animation = globalCamAnimation;
									}
								}
								else
									animation = treeBuilder.Anim_Create(thisCont, g.GroupName);

								for (int c = 0; c < animCount; c++)
								{
									AnimationChannel anim = (AnimationChannel)anims[c];

									//Create Channel
									bool started = false;
									KeyFrameCollection channel = null;

									try
									{
										if (anim.IsValid)
										{
											anim.FlipChannels(TransformationChannel.Position, TransformationComponent.Z);
											// Camera channels flip position Z and rotation Z.
											anim.FlipChannels(TransformationChannel.Rotation, TransformationComponent.Z);

											object[] param = new object[] {
											g.GroupName,
											anim.Channel.ToString(),
											(anim.Component & ~TransformationComponent.Angle).ToString(),
										};
											string target = ImportedKeyFrame.CreateTargetPropertyName(anim.Channel,
												anim.Component, AnimationTargetType.SimpleCamera);

											// Binds to the view camera created above, using the
											// SimpleCamera target naming.
											channel = treeBuilder.Anim_CreateChannel(animation, typeof(float), param, cam, target);

											treeBuilder.Anim_BeginUpdateChannel(channel);
											started = true;

											ImportedKeyFrame[] keys = (ImportedKeyFrame[])anim.KeyframeCollection.ToArray(typeof(ImportedKeyFrame));
											int keyCount = keys.Length;

											for (int k = 0; k < keyCount; k++)
											{
												treeBuilder.Anim_AddKeyFrame(channel, keys[k].xPosition, keys[k].yValue,
													keys[k].interpolationMode,
													keys[k].HandleLeftAbs,
													keys[k].HandleRightAbs);
											}

											treeBuilder.Anim_EndUpdateChannel(channel);
										}
									}
									catch (Exception e)
									{
										VLog.Error("Collada Importer", "Could not bind Animation to Node: " + g.GroupName, e);

										if (started && channel != null)
											treeBuilder.Anim_EndUpdateChannel(channel);
									}
								}

								// "Pre-Animate"
								if (animation != null && animation.Slices != null)
								{
									// Here the pre-animate step runs once, after all channels are
									// bound.
									SliceCollection slices = animation.Slices;
									for (int i = 0; i < slices.Count; i++)
										animation.Animate(slices[i], 0, AnimateMode.Play);
								}
								#endregion
							}
							// New Linklist for further childs
							if (cameraContainer != null)
								linkList = ((VLinkableContainer)cameraContainer).LinkLists[0];
							else if(cameras.Count == 1)
								linkList = setView.LinkLists[0];
						}
					}
				}
				#endregion

				// Subset
				int subset = g.SubsetIndex;
				// A subset index of 0 or more means this group owns part of the mesh, so it gets
				// its own material, optional texture and mesh nodes.
				if (subset >= 0)
				{
					#region Material
					// The subset index is mapped through subs2mat to its material: with subs2mat
					// {2, 0}, subset 1 uses mats[0].
					ExtendedMaterial material = mats[subs2mat[subset]];

					SetMaterial mat = treeBuilder.CreateMaterial(master);

					mat.Ambient = material.MaterialD3D.Ambient.ToColor();
					mat.Emissive = material.MaterialD3D.Emissive.ToColor();
					mat.Specular = material.MaterialD3D.Specular.ToColor();
					// Diffuse is made fully opaque, and transparency moves into AlphaValue as a
					// percentage: a diffuse alpha of 0.4 gives 40.
					mat.Diffuse = System.Drawing.Color.FromArgb(255,material.MaterialD3D.Diffuse.ToColor());
					mat.Sharpness = material.MaterialD3D.Power;
					mat.AlphaValue = material.MaterialD3D.Diffuse.Alpha * 100;

					treeBuilder.LinkTo(mat, newLinkList, int.MaxValue);
					newLinkList = mat.LinkLists[0];
					#endregion

					#region Texture
					// Texture nodes are added only for a non-blank file name.
					if (material.TextureFileName != null && material.TextureFileName.Trim() != "")
					{
						try
						{
							SetTexture teco = null;
							string texName = material.TextureFileName.ToLower();
							// .dds files use a DDSLoader and the Textures pool, and other images
							// use an ImageLoader and the Images pool. Pool entries are found by
							// file name alone, and only when the textures were imported.
							if (texName.EndsWith(".dds"))
							{
								teco = treeBuilder.CreateTexture(master, out DDSLoader loader);
								if (imported == true) loader.File = ZalrafenUri.FromDataPool(DataPool.Textures, Path.GetFileName(material.TextureFileName));
								else loader.File = ZalrafenUri.FromPath(material.TextureFileName);
							}
							else
							{
								teco = treeBuilder.CreateTexture(master, out ImageLoader loader);
								if (imported == true) loader.File = ZalrafenUri.FromDataPool(DataPool.Images, Path.GetFileName(material.TextureFileName));
								else loader.File = ZalrafenUri.FromPath(material.TextureFileName);
							}
							
							treeBuilder.LinkTo(teco, newLinkList);
							newLinkList = teco.LinkLists[0];

						}
						catch (Exception e)
						{
							// A texture failure is only a warning; the mesh then links directly
							// under the material.
							string msg = string.Format("Could not load texture {0}: {1}", material.TextureFileName, e.Message);
							VLog.Warning("Collada Importer", msg);
						}
					}
					#endregion

					// The mesh node draws only its subset of the .vzm file saved by Import.
					VMesh mesh = treeBuilder.CreateMesh(master);
					mesh.Subset = subset;
					treeBuilder.LinkTo(mesh, newLinkList);

					mesh.File = uri;
				}

				//recursive call
				if (!g.ArtfObject)
					AddGroup(progress, uri, axis.LinkLists[0], g, path, master, treeBuilder,
						mats, subs2mat, imported, cameras, cameraContainer, cameraSwitch, cameraProxy);
				else 
					AddGroup(progress, uri, groupNode.LinkLists[0], g, path, master, treeBuilder,
						mats, subs2mat, imported, cameras, cameraContainer, cameraSwitch, cameraProxy);
			}
		}
	}
}

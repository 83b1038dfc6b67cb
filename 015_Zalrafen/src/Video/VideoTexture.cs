/*
 * Exposes a live video input as a texture node whose capture device is picked by an ordinal. When
 * group B0 is validated, ValidateComponent2 clamps the ordinal and asks the renderer's resource
 * manager for a VResFilterGraphTexture keyed by a PS value. VideoResourceGenerator builds that
 * resource from the active LiveVideo profile, either as a DirectShow CaptureGraph or as a
 * non-DirectShow input. The node keeps whichever source it got, so Pause and Continue can drive
 * it, and the generator forwards device loss and reset to the capture graph.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using Microsoft.DirectX.Direct3D;
using Zalrafen.ImageProc;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel;



namespace Zalrafen.Video
{
	[CategoryAttribute("Texture"), VToolBoxItem("Live Video", "", "Icons.VideoTexture.png", "Zalrafen.Nodes.Design", BaseItem=typeof(Zalrafen.ImageProc.TextureBase), ParentItem = typeof(Zalrafen.ImageProc.SetTexture)), ClassIcon("Icons.VideoTexture.png","Zalrafen.Nodes.Design"), Browsable(true)]
	public class VideoTexture : TextureBase, IValueGenerator, Zalrafen.Kernel.CModel.IDynamicIcon
	{
		#region Internal Types
		/// <summary>
		/// Carries the clamped ordinal to the generator as its parameter set.
		/// </summary>
		struct PS
		{
			public int Ordinal;

			public PS (int Ordinal)
			{
				this.Ordinal = Ordinal;
			}

			public override string ToString ()
			{
				return String.Format ("PS VideoTexture: #{0}", Ordinal);
			}
		}
		#endregion

		/// <summary>
		/// _Ordinal sits in group B0, which triggers the resource lookup in ValidateComponent2; the
		/// two method entries sit in B7 and name the Pause and Continue handlers.
		/// </summary>
		VInt32 _Ordinal;
		VStaticMethod _Pause, _Continue;

		public VideoTexture (VSite site, string name)
			: base (site, name)
		{
			_Ordinal = new VInt32 (BGroup.B0, this, 0);
			_Pause = new VStaticMethod (BGroup.B7, this, "Pause", "Pause");
			_Continue = new VStaticMethod (BGroup.B7, this, "Continue", "Continue");

			_Ordinal.Favored = true;
			_Pause.Favored = true;
			_Continue.Favored = true;
		}

		/// <summary>
		/// Matches the groups the constructor assigns to its values.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.B7 | BGroup.B0;
			}
		}

		public override bool CanChangeName
		{
			get
			{
				return false;
			}
		}

		public override string Name
		{
			get
			{
				// Uses the validated ordinal rather than the property and shows it one-based, so
				// ordinal 0 gives "#1"; the setter is ignored, in line with CanChangeName
				// returning false.
				if (ordinal >= 0)
					return "#" + (ordinal + 1);
				return "None"; 
			}
			set
			{
				// empty
			}
		}

		[CategoryAttribute("Video"), MinMax(0), DefaultValue(0), 
		 VProfile (HardwareSetType.LiveVideo)]
		public int Ordinal
		{
			get
			{
				return _Ordinal.Value;
			}

			set
			{
				_Ordinal.SetValue (value);
			}
		}

		#region Video Control

		[CategoryAttribute("Video Control"), Icon("Icons.Pause.ico", "Zalrafen.Nodes.Design")]
		void Pause (object sender, EventArgs e)
		{
			if (myFilterGraph != null) 
			{
				try
				{
					myFilterGraph.Pause ();
				}
				catch
				{
					// ignored.
				}
			}

			if (nonDS != null)
			{
				try 
				{
					nonDS.Pause ();
				}
				catch
				{
					// ignored
				}
			}
		}

		[CategoryAttribute("Video Control"), Icon("Icons.Continue.ico", "Zalrafen.Nodes.Design")]
		void Continue (object sender, EventArgs e)
		{
			if (myFilterGraph != null) 
			{
				try 
				{
					myFilterGraph.Run ();
				}
				catch
				{
					// ignored.
				}
			}

			if (nonDS != null)
			{
				try 
				{
					nonDS.Continue ();
				}
				catch
				{
					//ignored
				}
			}
		}
		#endregion

		#region Serialization Code
		protected override void Serialize (ISerializer serializer, StreamingContext context)
		{
			base.Serialize (serializer, context);
			// Deserialize reads the version and then the same three objects in this order, so both
			// methods must change together.
			serializer.WriteVersion (1);
			serializer.Write (_Ordinal);
			serializer.Write (_Pause);
			serializer.Write (_Continue);
		}

		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize (deserializer, context);

			deserializer.ReadVersion (1);

			_Ordinal = (VInt32) deserializer.ReadObject ();
			_Pause = (VStaticMethod) deserializer.ReadObject ();
			_Continue = (VStaticMethod) deserializer.ReadObject ();
		}
		#endregion

		FilterGraph myFilterGraph;
		INoneDirectShowVideoInput nonDS;

		/// <summary>
		/// Cached clamped ordinal, set during validation and read by Name.
		/// </summary>
		int ordinal;
		protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
		{
			// Only a change in B0 reloads the source; for example, an ordinal of -3 is clamped to
			// 0, giving PS(0), the resource name "LiveVideo 0" and the node name "#1".
			if ((groups & BGroup.B0) != 0)
			{
				ordinal = _Ordinal.Value;
				if (ordinal < 0)
					ordinal = 0;

				VResFilterGraphTexture tex = (VResFilterGraphTexture) renderer.ResourceManager.GetResource (this, _Texture.Value, 
					VideoResourceGenerator.Singleton, new PS (ordinal), device, true);

				_Texture.Value = tex;

				nonDS = tex.NoneDirectShowVideoInput;

				// double check the found FilterGraph and it's texture
				if (tex != null && tex.Texture != null && tex.FilterGraph != null)
					myFilterGraph = tex.FilterGraph;
				else
					myFilterGraph = null;
			
				// Adds B8 to the groups returned to the caller.
				groups |= BGroup.B8;
			}
			return groups;
		}

		private class VideoResourceGenerator : IResourceGeneratorEx
		{
			public static VideoResourceGenerator Singleton = new VideoResourceGenerator ();

			/// <summary>
			/// Any missing profile, device or exception leaves tex and fg null, and a resource
			/// holding that null texture is still returned after the error is logged; a reuse
			/// candidate is updated in place, otherwise a new resource is built, and both are
			/// marked profile dependent.
			/// </summary>
			public VResource GenerateResource (IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				PS ps = (PS) parameterSet;
				Texture tex = null;
				FilterGraph fg = null;
				INoneDirectShowVideoInput 
					noneds = null;
				String Name = "LiveVideo " + ps.Ordinal.ToString ();
				bool noneDS = false;

				if (ps.Ordinal >= 0)
				{
					try
					{
						int j = ps.Ordinal;

						if (ActiveProfile.Profile != null)
						{
							IProfile_VideoInput vi = ActiveProfile.Profile [HardwareSetType.LiveVideo] as IProfile_VideoInput;

							if (vi != null)
							{
								IProfile_VideoInputConfig vic;
								VideoInputDevice vid = vi.GetVideoInputDevice (j, out vic);

								if (vid != null)
								{
									// A DirectShow device becomes a CaptureGraph, which serves as
									// both texture source and filter graph; any other input is
									// started at once with Continue.
									if (vid.IsDirectShow)
									{
                                        CaptureGraph cg = new CaptureGraph(device.Device, vid, vic);

										tex = cg.Texture;
										fg = cg;
									}
									else
									{
										noneds = vid.GetNoneDirectShowVideoInput (device);
										tex = noneds.Texture;
										noneds.Continue ();
										noneDS = true;
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						VLog.Error ("LiveVideo", "Failed to initialize Live video functionality", ex);
					}
				}
				
				if (reuse != null)
				{
					if (noneDS)
                        ((VResFilterGraphTexture)reuse).Set (noneds, Name);
					else
                        ((VResFilterGraphTexture)reuse).Set (tex, fg, Name);
					
					reuse.IsProfileDependent = true;

					return reuse;
				}

                VResFilterGraphTexture r;

				if (noneDS)
				{
                    r = new VResFilterGraphTexture(manager, device, noneds, Name);
					r.IsProfileDependent = true;
					return r;
				}

                r = new VResFilterGraphTexture(manager, device, tex, fg, Name);
				r.IsProfileDependent = true;
				return r;
			}

			public void DeviceReset (VResourceManager manager, VDevice vDevice, VResource res)
			{
				// A CaptureGraph is rebuilt against the reset device and its new texture attached;
				// non-DirectShow resources are left with a null texture.
				VResFilterGraphTexture f = res as VResFilterGraphTexture;

				if (f != null)
				{
					CaptureGraph cg = f.FilterGraph as CaptureGraph;
					if (cg != null)
					{
						cg.DeviceReset (vDevice.Device);
						f.SetTextureInternal (cg.Texture);
					}
					else
					{
						f.SetTextureInternal (null);
					}
				}
			}

			public void DeviceLost (VResourceManager manager, VDevice vDevice, VResource res)
			{
				// The texture is cleared in both branches, but only a CaptureGraph is told the
				// device was lost.
				VResFilterGraphTexture f = res as VResFilterGraphTexture;

				if (f != null)
				{
					CaptureGraph cg = f.FilterGraph as CaptureGraph;
					if (cg != null)
					{
						cg.DeviceLost (vDevice.Device);
						f.SetTextureInternal (null);
					}
					else
					{
						f.SetTextureInternal (null);
					}
				}
			}

		}

		public Image GetImage (IClassIconProvider classIconProvider, VRenderer renderer)
		{
			// The class icon is returned whatever the renderer's state.
			return classIconProvider.GetClassIcon (GetType ());
		}
	}
}

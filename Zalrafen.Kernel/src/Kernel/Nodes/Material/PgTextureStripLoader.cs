/*
 * Loads an image file as a texture split into a grid of frames, using the file URI plus the Hint,
 * CountX, CountY and Reduce members as the load parameters. Validate requests the texture from the
 * renderer's resource manager whenever group A is flagged, and swaps in a global error texture
 * when loading fails, recording that failure in emptyTexture. GetTexture, GetTextureHandle and
 * GetImage read the resource stored by Validate, so they return null or a dummy handle until
 * Validate has run. The file URI is serialized here, reported and replaced through the resource
 * URI methods, and exposed to the solid layer along with the grid members.
 */
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Drawing.Design;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.ImageProc;
using Zalrafen.Basics;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public class PgTextureStripLoader : PgTextureSource
	{
		private VUri _File;

		[OrdinaryProperty(Sort = 4, PropertyType = typeof(GammaAndPremul), Default = GammaAndPremul.GAMMAANDPREMUL_AUTO)]
		protected VInt32 Hint;

		[OrdinaryProperty(Sort = 11, Min = 1, Max = 256, Default = 4)]
		protected VInt32 CountX;

		[OrdinaryProperty(Sort = 12, Min = 1, Max = 256, Default = 4)]
		protected VInt32 CountY;

		[OrdinaryProperty(Sort = 13, Min = 0, Max = ushort.MaxValue, Default = 0)]
		protected VInt32 Reduce;

		private VResTexture resTexture;

		private bool emptyTexture = false;

		public override MemberExtractionType CanExtract { get { return MemberExtractionType.Content; } }
		public override MemberExtraction Extraction => new PgToNodeExtraction(typeof(PgTextureProperty), "Texture", typeof(AdvImageToTexture), pg => "", "Texture");

		public override string StaticName => DN;

		public override string DisplayName => File != null ? UriExTypeConverter.Singleton.ConvertToInvariantString(File) : "";

		protected override bool MigrateFrom(string srcNS, string name)
		{
			// For the File member coming from the SVG or animation loader types this returns
			// false; every other member and source returns true.
			if (srcNS.Contains("PgSvgFileLoader") || srcNS.Contains("PgTextureAnimationLoader"))
				if (name == "File")
					return false;

			return true;
		}
		#region Properties
		[VBindable]
		[VCategory("Texture")]
		[DefaultValue(null)]
		[Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[DataPool(DataPoolEx.DataPoolOnly, DataPoolFlags.StaticValue)]
		[Sort(1, 0)]
		public Uri File
		{
			get { return _File.Value; }
			set { _File.SetValue(value); }
		}

		public VUri FileProperty { get { return _File; } }

		#endregion
		public override void ExposeToSolidLayer()
		{
			_File.Expose(null, "Layer");
			Hint.Expose(null, "Layer");
			CountX.Expose(null, "Layer");
			CountY.Expose(null, "Layer");
			Reduce.Expose(null, "Layer");
		}

		public PgTextureStripLoader(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		protected override void CreateMembers()
		{
			base.CreateMembers();
			_File = new VUri(BGroup.A, Component);
			_File.Favored = true;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_File);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);

			_File = (VUri)deserializer.ReadObject();
		}

		#region Resource
		public override void GetResourceURIs(UriManager uriManager, object context, List<Uri> fillMe)
		{
			base.GetResourceURIs(uriManager, context, fillMe);
			// The URI is added only when the member exists and ShouldSerializeUri is true.
			if (_File != null && _File.ShouldSerializeUri())
				fillMe.Add(_File.Value);
		}

		public override void ReplaceResourceURI(System.Uri oldUri, System.Uri newUri)
		{
			// A bound file member is left unchanged, and an unset value compares as false through
			// the null-conditional. _File was created in group A, which Validate watches, so
			// invalidating its group makes the next Validate load from the new URI.
			if(!_File.IsBound)
				if (_File.Value?.Equals(oldUri) ?? false)
				{
					_File.SetValue(newUri);
					Invalidate(_File.BGroup);
				}
		}

		public string GetFileName()
		{
			if (_File != null && File != null)
				return File.AbsolutePath;
			return null;
		}

		public override void InvalidateResource()
		{
			var r = resTexture;
			if (r != null)
			{
				// The field keeps its reference, and Validate passes it back to GetResource as the
				// previous resource.
				r.ForceRecreation();
				r.Dispose();
			}
		}
		#endregion

		public override VTexture GetTexture()
		{
			if (resTexture == null)
				return null;
			return resTexture.Texture;
		}

		public override bool GetTextureEmpty()
		{
			return emptyTexture;
		}

		public override TextureHandle GetTextureHandle()
		{
			// A missing resource, a missing texture or an invalid texture all yield
			// TextureHandle.Dummy rather than null.
			return resTexture == null || resTexture.Texture == null || (!resTexture.Texture.IsValid)
				? TextureHandle.Dummy : resTexture.Texture.Handle;
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				// The request uses strip animation mode with CountX by CountY frames and Reduce,
				// passing the current resTexture in as the previous resource.
				resTexture = (VResTexture)renderer.ResourceManager.GetResource(Component, resTexture, AdvImageToTexture.RG.Singleton, new AdvImageToTexture.PS(_File.Value, false, false, true, VAdvImageResize.Auto, VAdvImageResize.Auto, GetHashCode(), false, (GammaAndPremul)Hint.Value, 0, AdvImageToTexture.PS.AnimationMode.Strip, CountX.Value, CountY.Value, Reduce.Value), device);
				// A failure is logged only when a non-empty file URI was set, so an unset file
				// silently yields the error texture.
				if (!resTexture.IsValid && _File.Value != null && !string.IsNullOrEmpty(_File.Value.OriginalString))
					VLog.Error(Component, string.Format("Could not load file: {0}", _File.Value), VPopup.Never);
				// emptyTexture records the failure before resTexture is overwritten with the
				// global no-input error texture, so GetTextureEmpty still reports the failed load.
				emptyTexture = !resTexture.IsValid;
				if (emptyTexture)
					resTexture = (VResTexture)renderer.ResourceManager.GetResource(Component, resTexture, RGGlobalTexture.SINGLETON, new PSGlobalTexture(DeviceTexResource.ErrorNoInput), device);

				// Group pg is added to the caller's flags after every reload.
				groups = groups | BGroup.pg;
			}
		}
		protected override void Dispose(bool disposing)
		{
			var t = resTexture;
			// The field is cleared before RemoveCreator, so GetTexture and GetImage return null
			// afterwards.
			resTexture = null;
			if (t != null)
				t.RemoveCreator(Component);

			base.Dispose(disposing);
		}

		public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			var r = resTexture;
			if (r == null)
				return null;
			return r.GetIcon(renderer);
		}

		public override IMember DefaultEditMember { get { return _File; } }
	}
}

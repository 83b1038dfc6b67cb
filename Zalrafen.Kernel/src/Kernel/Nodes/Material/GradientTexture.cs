/*
 * A gradient texture node whose four settings are bindable values in group A. When validation
 * finds group A changed, the generator builds a 1D texture from all four settings and stores it in
 * the texture output. Dispose releases that texture. Serialization writes a version and then the
 * four values, and reading takes them back in the same order.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Gfx.Gradients;
using Zalrafen.Kernel.IO;

namespace Zalrafen.ImageProc
{
	/// <summary>
	/// A node that makes a 1D texture from a gradient, with the settings of the gradient texture
	/// source (PgGradient1D), whose extraction gives this node. Any change of a setting makes the
	/// texture anew.
	/// </summary>
	[MetaData]
	public class GradientTexture : TextureBase
	{
		VGradient _Gradient;
		VBoolean _Vertical;
		VBoolean _Linear;
		VBoolean _Premultiplied;
		VResTexture resource;

		[VBindable, VCategory("Gradient"), Sort(1)]
		[DefaultValue(typeof(ImmutableGradient), "RGBA;c0:(1, 1, 1);c1:(0, 0, 0);a0:(1)")]
		public ImmutableGradient Gradient { get => _Gradient.Value; set => _Gradient.SetValue(value); }

		[VBindable, VCategory("Gradient"), Sort(2)]
		[DefaultValue(true)]
		public bool Vertical { get => _Vertical.Value; set => _Vertical.SetValue(value); }

		[VBindable, VCategory("Gradient"), Sort(3)]
		[DefaultValue(false)]
		public bool Linear { get => _Linear.Value; set => _Linear.SetValue(value); }

		[VBindable, VCategory("Gradient"), Sort(4)]
		[DefaultValue(false)]
		public bool Premultiplied { get => _Premultiplied.Value; set => _Premultiplied.SetValue(value); }

		public GradientTexture(VSite site, string name)
			: base(site, name)
		{
			_Gradient = new VGradient(BGroup.A, this) { Favored = true };
			_Vertical = new VBoolean(BGroup.A, this, true) { Favored = true };
			_Linear = new VBoolean(BGroup.A, this, false) { Favored = true };
			_Premultiplied = new VBoolean(BGroup.A, this, true);
			// Starts from the first RGBA preset, so a new node has a gradient before any edit.
			_Gradient.SetValue(ImmutableGradient.PRESETS_RGBA[0]);
		}

		protected override BGroup InputGroups => BGroup.A;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// All four settings belong to group A, so a change to any of them makes a new texture
			// here. Without such a change, the base validation runs on the groups as passed in.
			if (groups.HasFlag(BGroup.A))
			{
				// The previous texture is handed in so the generator can reuse or release it.
				resource = GradientResourceGenerator.Generate(this, renderer.ResourceManager, resource, device,
					Gradient, Vertical, Linear, Premultiplied);
				_Texture.SetValue(resource);
				// The base validation gets the groups with flag a added, after _Texture already
				// holds the new resource.
				groups |= BGroup.a;
			}
			return base.ValidateComponent2(renderer, device, groups);
		}

		protected override void Dispose(bool disposing)
		{
			if (resource != null)
			{
				// This node is unregistered as the resource's creator before the reference is
				// cleared. A second Dispose call then finds null and skips this step.
				resource.RemoveCreator(this);
				resource = null;
			}
			base.Dispose(disposing);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Gradient);
			serializer.Write(_Vertical);
			serializer.Write(_Linear);
			serializer.Write(_Premultiplied);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// The values are read in the same order Serialize writes them after version 1. A
			// change to either method needs the matching change in the other.
			deserializer.ReadVersion(1);
			_Gradient = (VGradient)deserializer.ReadObject();
			_Vertical = (VBoolean)deserializer.ReadObject();
			_Linear = (VBoolean)deserializer.ReadObject();
			_Premultiplied = (VBoolean)deserializer.ReadObject();
		}
	}
}

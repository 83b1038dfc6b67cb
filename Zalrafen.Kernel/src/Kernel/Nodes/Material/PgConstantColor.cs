/*
 * Provides one constant color as a texture stage source. The color is held in a VColor member that
 * CreateMembers ties to bit group A, and it is written and read after the base class's data,
 * behind a version marker. Validate copies the current value into UseColorGDI and the Color4
 * UseColor only when group A is in the passed flags, so both keep their old value until the next
 * such call. GetImage draws a swatch icon from UseColorGDI and caches it until that color changes.
 * Dispose releases that icon.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.ComponentModel.Design;
using SlimDX;
using SlimDX.Direct3D9;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Tools;
using System.Runtime.Serialization;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public class PgConstantColor : PgTextureStageSource
	{
		#region Statics

		internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] { };

		#endregion

		#region BaseImplementation

		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return ""; } }

		#endregion

		#region Members + Properties

		protected VColor _Color;

		[System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "White")]
		[Sort(100)]
		[VBindable]
		[WithAlpha(true)]
		public System.Drawing.Color Color
		{
			// Reads and writes go straight through _Color, so the property only works after
			// CreateMembers or Deserialize has set that field.
			get { return _Color.Value; }
			set { _Color.SetValue(value); }
		}

		/// <summary>
		/// Color captured by the last Validate that included group A; GetImage also compares it
		/// against the cached icon's Tag.
		/// </summary>
		System.Drawing.Color UseColorGDI;

		/// <summary>
		/// The same captured color converted to a SlimDX Color4; it is set only in Validate and
		/// stays default until then.
		/// </summary>
		internal SlimDX.Color4 UseColor
		{
			get; private set;
		}

		public override void ExposeToSolidLayer()
		{
			_Color.Expose(null, "Layer");
		}

		#endregion

		#region c'tors + BasicOperations

		public PgConstantColor(IGroupProperty groupProperty
			, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		protected override void CreateMembers()
		{
			base.CreateMembers();

			// Starts as white, matching the DefaultValue attribute on Color, and is bound to group
			// A, which is the flag Validate checks.
			_Color = new VColor(BGroup.A, Component, System.Drawing.Color.White) { Favored = true };
		}

		protected override void Dispose(bool disposing)
		{
			if (this.icon != null) this.icon.Dispose();
			// Clearing the field makes any later GetImage build a new bitmap instead of returning
			// the disposed one.
			this.icon = null;

			base.Dispose(disposing);
		}

		protected override void Serialize(
			  ISerializer serializer
			, StreamingContext context
			)
		{
			base.Serialize(serializer, context);

			// The version is written after the base data and before the color, and Deserialize
			// reads them back in this same order.
			serializer.WriteVersion(1);

			serializer.Write(_Color);
		}

		protected override void Deserialize(
			  IDeserializer deserializer
			, StreamingContext context
			)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);

			// Replaces the instance made by CreateMembers with the stored one.
			_Color = (VColor)deserializer.ReadObject();
		}

		#endregion

		private System.Drawing.Bitmap icon;

		public override void Validate(
			  VRenderer renderer
			, VDevice device
			, ref BGroup groups
			)
		{
			if (groups.HasFlag(BGroup.A))
			{
				this.UseColorGDI = _Color.Value;
				this.UseColor = new Color4(this.UseColorGDI);
			}

		}

		public override IMember DefaultEditMember
		{
			get
			{
				return _Color;
			}
		}

		public override System.Drawing.Image GetImage(
			  Zalrafen.Kernel.CModel.IClassIconProvider classIconProvider
			, Zalrafen.Kernel.Gfx.VRenderer renderer
			)
		{
			if (this.icon != null)
			{
				// Tag holds the color the icon was drawn with. If Validate has since changed
				// UseColorGDI from White to Red, the test fails and the icon is rebuilt.
				if ((System.Drawing.Color)this.icon.Tag == this.UseColorGDI)
				{
					return this.icon;
				}
				else
				{
					this.icon.Dispose();
					this.icon = null;
				}
			}

			var size = UIStyle.IconSize;

			this.icon = new System.Drawing.Bitmap(size
				, size
				, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			this.icon.Tag = this.UseColorGDI;

			using (var g = System.Drawing.Graphics.FromImage(this.icon))
			{
				// The checker pattern shows through wherever the color's alpha is below 255.
				g.FillRectangle(Zalrafen.Kernel.Tools.Icons.CheckerBrush
					, 0, 0, size, size);
				using (var sb = new System.Drawing.SolidBrush(this.UseColorGDI))
				{
					g.FillRectangle(sb, 0, 0, size, size);
				}
			}

			// The bitmap stays cached on this object, which disposes it when it is replaced or the
			// object is disposed.
			return this.icon;
		}
	}
}
